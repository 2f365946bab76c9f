// Stand-in for the calculator mod's database and rate math: CalcDB is built from the game's tables
// at TryInit, and RecipeInfo turns recipe time, counts and machine speed into counts and speeds.
// Speeds are items per second.
using System;
using System.Collections.Generic;

namespace DSPCalculator.Logic {
    public static class CalcDB {
        public static bool inited;
        public static double maxBeltItemSpeedPreSec;
        public static int maxStackSize = 4;
        public static Dictionary<int, ItemData> itemDict = new Dictionary<int, ItemData>();
        public static Dictionary<int, NormalizedRecipe> recipeDict = new Dictionary<int, NormalizedRecipe>();
        public static Dictionary<int, AssemblerData> assemblerDict = new Dictionary<int, AssemblerData>();
        public static Dictionary<int, List<AssemblerData>> assemblerListByType = new Dictionary<int, List<AssemblerData>>();
        public static List<int> proliferatorItemIds = new List<int>();
        public static Dictionary<int, int> proliferatorAbilitiesMap = new Dictionary<int, int>();
        public static Dictionary<int, int> proliferatorAbilityToId = new Dictionary<int, int>();

        public static void TryInit() {
            itemDict = new Dictionary<int, ItemData>();
            recipeDict = new Dictionary<int, NormalizedRecipe>();
            assemblerDict = new Dictionary<int, AssemblerData>();
            assemblerListByType = new Dictionary<int, List<AssemblerData>>();
            // The fastest belt, never below what was found before.
            foreach (ModelProto m in LDB.models.dataArray)
                if (m?.prefabDesc != null && m.prefabDesc.isBelt)
                    maxBeltItemSpeedPreSec = Math.Max(maxBeltItemSpeedPreSec, m.prefabDesc.beltSpeed * 6.0);
            foreach (ItemProto item in LDB.items.dataArray)
                if (item != null) itemDict[item.ID] = new ItemData(item.ID);
            // Only recipes placed in the picker grid are cataloged.
            foreach (RecipeProto r in LDB.recipes.dataArray) {
                if (r == null || r.GridIndex <= 0) continue;
                var nr = new NormalizedRecipe(r);
                recipeDict[r.ID] = nr;
                foreach (int product in nr.products)
                    if (itemDict.TryGetValue(product, out ItemData data) && !data.recipes.Contains(nr)) data.recipes.Add(nr);
            }
            foreach (ItemData data in itemDict.Values) data.defaultAsOre = data.recipes.Count == 0;
            foreach (ItemProto item in LDB.items.dataArray) {
                PrefabDesc desc = item == null ? null : LDB.models.Select(item.ModelIndex)?.prefabDesc;
                if (desc == null || !desc.isAssembler) continue;
                var a = new AssemblerData(item, desc);
                assemblerDict[item.ID] = a;
                int type = (int)desc.assemblerRecipeType;
                if (!assemblerListByType.TryGetValue(type, out List<AssemblerData> list)) assemblerListByType[type] = list = new List<AssemblerData>();
                list.Add(a);
            }
            proliferatorItemIds = new List<int> { 1141, 1142, 1143 };
            proliferatorAbilitiesMap = new Dictionary<int, int>();
            proliferatorAbilityToId = new Dictionary<int, int>();
            foreach (int id in proliferatorItemIds) {
                ItemProto p = LDB.items.Select(id);
                if (p == null) continue;
                proliferatorAbilitiesMap[id] = p.Ability;
                proliferatorAbilityToId[p.Ability] = id;
            }
            inited = true;
        }
    }

    public class ItemData {
        public int ID;
        public List<NormalizedRecipe> recipes = new List<NormalizedRecipe>();
        public bool defaultAsOre;
        public ItemData(int id) { ID = id; }
    }

    public class NormalizedRecipe {
        public const int factionateType = 8;
        public int ID, type;
        public RecipeProto oriProto;
        public double time;
        public int[] products, productCounts, resources, resourceCounts;
        public NormalizedRecipe(RecipeProto r) {
            ID = r.ID; type = (int)r.Type; oriProto = r;
            products = r.Results; productCounts = r.ResultCounts;
            resources = r.Items; resourceCounts = r.ItemCounts;
            time = r.TimeSpend / 60.0;
            // A fractionator turns one passing item in ItemCounts[0] into the product.
            if (type == factionateType) { resourceCounts = r.ResultCounts; time = r.ItemCounts[0]; }
        }
    }

    public class AssemblerData {
        public int ID;
        public double speed;
        public long workEnergyPerTick;
        public AssemblerData(ItemProto item, PrefabDesc desc) {
            ID = item.ID; speed = desc.assemblerSpeed / 10000.0; workEnergyPerTick = desc.workEnergyPerTick;
        }
    }

    public class ItemConfig {
        public int ID;
        public int recipeID;
        public bool consideredAsOre, forceNotOre;
        public ItemConfig(int id) { ID = id; }
    }

    public class UserPreference {
        public Dictionary<int, ItemConfig> itemConfigs = new Dictionary<int, ItemConfig>();
        public bool useLinearSolver, solveProliferators, inferior, dirac, roundUp, bluebuff, energyBurst, customIncMilli, customAccMilli, mixbelt;
        // Proliferator level (Ability) and whether it adds output (true) or speed.
        public int incAbility = 4;
        public bool isInc = true;
    }

    public class RecipeInfo {
        public int ID;
        public NormalizedRecipe recipeNorm;
        public UserPreference userPreference;
        public double count;
        public Dictionary<int, int> productIndices = new Dictionary<int, int>();
        public Dictionary<int, int> resourceIndices = new Dictionary<int, int>();
        public double bonusFactor = 1, bonusInc;
        public int incLevel;
        public bool isInc, useIA;
        public int assemblerItemId;
        double assemblerSpeed = 1;
        long workEnergyPerTick;

        public RecipeInfo(NormalizedRecipe recipe, UserPreference pref) {
            ID = recipe.ID; recipeNorm = recipe; userPreference = pref;
            for (int i = 0; i < recipe.products.Length; i++) productIndices[recipe.products[i]] = i;
            for (int i = 0; i < recipe.resources.Length; i++) resourceIndices[recipe.resources[i]] = i;
            incLevel = pref.solveProliferators ? pref.incAbility : 0;
            isInc = pref.isInc;
            // The first machine of the recipe's type.
            if (CalcDB.assemblerListByType.TryGetValue(recipe.type, out List<AssemblerData> list) && list.Count > 0) {
                assemblerItemId = list[0].ID; assemblerSpeed = list[0].speed; workEnergyPerTick = list[0].workEnergyPerTick;
            }
        }

        bool Boosted => incLevel > 0 && incLevel < Cargo.incTableMilli.Length;
        double Multiplier(int itemId) => (1 + CalcOutputDiracInc(itemId) + bonusInc + (isInc && Boosted ? Utils.GetIncMilli(incLevel, userPreference) : 0)) * bonusFactor;

        public double assemblerCount => count / (assemblerSpeed * (!isInc && Boosted ? 1 + Utils.GetAccMilli(incLevel, userPreference) : 1));

        // With the Dirac option a particle recipe makes its first product twice.
        public double CalcOutputDiracInc(int itemId) {
            return userPreference.dirac && recipeNorm.type == (int)ERecipeType.Particle && itemId == recipeNorm.products[0] ? 1 : 0;
        }
        public double CalcCountByOutputSpeed(int itemId, double speed) {
            int i = productIndices[itemId];
            return speed / recipeNorm.productCounts[i] * recipeNorm.time / Multiplier(itemId);
        }
        public double GetOutputSpeedByChangedCount(int itemId, double changedCount) {
            int i = productIndices[itemId];
            return changedCount * recipeNorm.productCounts[i] / recipeNorm.time * Multiplier(itemId);
        }
        public double GetOutputSpeedOriProto(int index, double changedCount) {
            return changedCount * recipeNorm.oriProto.ResultCounts[index] / (recipeNorm.oriProto.TimeSpend / 60.0) * Multiplier(recipeNorm.oriProto.Results[index]);
        }
        public double GetOutputSpeedByItemId(int itemId) { return productIndices.ContainsKey(itemId) ? GetOutputSpeedByChangedCount(itemId, count) : 0; }
        public double GetInputSpeedByChangedCount(int itemId, double changedCount) {
            return changedCount * recipeNorm.resourceCounts[resourceIndices[itemId]] / recipeNorm.time;
        }
        public double GetTotalEnergyConsumption() {
            double ratio = Boosted && incLevel < Cargo.powerTableRatio.Length ? Utils.GetPowerRatio(incLevel, userPreference) : 1;
            return assemblerCount * workEnergyPerTick * 60 * ratio;
        }
        // Proliferator item of this recipe's level, and the sprays per second it takes: one per
        // input item of each craft.
        public int GetProliferatorUsed(out double proliferatorCount) {
            double crafts = count / (recipeNorm.oriProto.TimeSpend / 60.0), inputs = 0;
            foreach (int c in recipeNorm.oriProto.ItemCounts) inputs += c;
            proliferatorCount = crafts * inputs;
            CalcDB.proliferatorAbilityToId.TryGetValue(incLevel, out int id);
            return id;
        }
    }
}
