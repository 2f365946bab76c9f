/*
 * Extends and audits the calculator's recipe catalog and adjusts some of its figures.
 * CompleteCatalog registers machines found in the game's item and model data, adds recipes that
 * pass ValidRecipe and are not yet cataloged, attaches matching machines to each recipe type, then
 * removes duplicate machines per type. ValidateSelection syncs solver state and refuses selections
 * that would force a ContextDependent recipe. ExtraPower and FractionatorSpray take an existing
 * figure and return it adjusted, and WriteCatalog dumps every game recipe to a CSV file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using DSPCalculator.Compatibility;
using DSPCalculator.Logic;

public static class RecipeUpdates
{
    /// <summary>
    /// Looked up by reflection; it is null when RecipeProto has no public PowerFactor field, and
    /// both uses check for that.
    /// </summary>
    static readonly FieldInfo PowerFactor = typeof(RecipeProto).GetField("PowerFactor");
    public static int PickerColumns() { return CompatManager.GB ? 17 : 14; }
    public static int PickerRows() { return CompatManager.GB ? 7 : 8; }
    public static int ProliferatorCount() { return CalcDB.proliferatorItemIds.Count; }

    /// <summary>
    /// Rejects recipes with missing or mismatched arrays, no results, no time, non-positive counts
    /// or item ids unknown to LDB.items. A recipe with no inputs still passes here.
    /// </summary>
    public static bool ValidRecipe(RecipeProto r) {
        if (r == null || r.Items == null || r.ItemCounts == null || r.Results == null || r.ResultCounts == null ||
            r.Items.Length != r.ItemCounts.Length || r.Results.Length != r.ResultCounts.Length || r.Results.Length == 0 || r.TimeSpend <= 0) return false;
        for (int i = 0; i < r.Items.Length; i++)
            if (r.ItemCounts[i] <= 0 || LDB.items.Select(r.Items[i]) == null) return false;
        for (int i = 0; i < r.Results.Length; i++)
            if (r.ResultCounts[i] <= 0 || LDB.items.Select(r.Results[i]) == null) return false;
        if (r.Type == ERecipeType.Fractionate) {
            // Fractionation turns one input into one different output and never
            // yields more than it consumes.
            if (r.Items.Length != 1 || r.Results.Length != 1 || r.ResultCounts[0] > r.ItemCounts[0] || r.Items[0] == r.Results[0]) return false;
        }
        return true;
    }
    /// <summary>
    /// True only when CompatManager.GB is set and the recipe id is 429.
    /// </summary>
    public static bool ContextDependent(RecipeProto r) { return CompatManager.GB && r.ID == 429; }

    public static void CompleteCatalog() {
        var localTypes = new Dictionary<int, List<AssemblerData>>();
        foreach (ItemProto item in LDB.items.dataArray) {
            if (item == null) continue;
            PrefabDesc desc = LDB.models.Select(item.ModelIndex)?.prefabDesc;
            // Only items whose model is an assembler or a fractionator are collected.
            if (desc == null || (!desc.isFractionator && !desc.isAssembler)) continue;
            int type = (int)desc.assemblerRecipeType;
            AssemblerData a;
            // Existing entries are reused, so the dictionary keeps one AssemblerData per item id.
            if (!CalcDB.assemblerDict.TryGetValue(item.ID, out a)) { a = new AssemblerData(item, desc); CalcDB.assemblerDict[item.ID] = a; }
            // Fractionator throughput is bounded by belt speed and stack size.
            if (desc.isFractionator) a.speed = CalcDB.maxBeltItemSpeedPreSec * CalcDB.maxStackSize;
            List<AssemblerData> group;
            // Groups machines by recipe type, keyed by the integer value that each recipe's Type
            // is matched against below.
            if (!localTypes.TryGetValue(type, out group)) localTypes[type] = group = new List<AssemblerData>();
            group.Add(a);
        }

        foreach (RecipeProto r in LDB.recipes.dataArray) {
            // Recipes already in recipeDict are left untouched.
            if (!ValidRecipe(r) || CalcDB.recipeDict.ContainsKey(r.ID)) continue;
            if (r.Results.Length == 1 && r.Results[0] == 9500) continue;
            // Recipes without inputs are skipped unless context-dependent.
            if (r.Items.Length == 0 && !ContextDependent(r)) continue;
            var nr = new NormalizedRecipe(r);
            CalcDB.recipeDict[r.ID] = nr;
            int type = (int)r.Type;
            List<AssemblerData> machines;
            if (!CalcDB.assemblerListByType.TryGetValue(type, out machines)) CalcDB.assemblerListByType[type] = machines = new List<AssemblerData>();
            List<AssemblerData> local;
            // Machines are appended only if the list does not already contain them.
            if (localTypes.TryGetValue(type, out local)) foreach (AssemblerData a in local) if (!machines.Contains(a)) machines.Add(a);
            // Outputs of context-dependent recipes default to raw materials.
            if (ContextDependent(r)) foreach (int product in nr.products) { ItemData item; if (CalcDB.itemDict.TryGetValue(product, out item)) item.defaultAsOre = true; }
        }
        // Removes later entries whose ID was already seen, keeping the first; i-- keeps the index
        // on the element that moved into the removed slot.
        foreach (List<AssemblerData> list in CalcDB.assemblerListByType.Values) {
            var seen = new HashSet<int>();
            for (int i = 0; i < list.Count; i++) if (!seen.Add(list[i].ID)) list.RemoveAt(i--);
        }
        CalcFixes.AddGBFilterMachines();
        CalcFixes.GBPreferMainOutputRecipes();
        WriteCatalog();
    }

    // Rejects selections that force a context-dependent recipe.
    public static bool ValidateSelection(SolutionTree tree) {
        // These calls run even when the selection is then rejected.
        CalcFixes.SyncRecipeTimes();
        if (tree.userPreference.useLinearSolver) CalcFixes.ClearAutoRaw(tree.userPreference); else CalcFixes.BreakForcedLoops(tree);
        foreach (ItemConfig cfg in tree.userPreference.itemConfigs.Values) {
            NormalizedRecipe r;
            // An item forced not to be raw, with an explicitly chosen context-dependent recipe.
            if (!cfg.consideredAsOre && cfg.forceNotOre && cfg.recipeID > 0 && CalcDB.recipeDict.TryGetValue(cfg.recipeID, out r) && ContextDependent(r.oriProto)) {
                UIRealtimeTip.Popup("GenesisBook material recovery depends on incoming trash, power and free inventory space; it has no fixed input ratio.", true);
                return false;
            }
        }
        foreach (ItemConfig cfg in tree.userPreference.itemConfigs.Values) {
            ItemData item;
            // With no recipe chosen, the item's first recipe would be used, so the selection is
            // rejected if that recipe is context-dependent.
            if (!cfg.consideredAsOre && cfg.forceNotOre && cfg.recipeID <= 0 && CalcDB.itemDict.TryGetValue(cfg.ID, out item) && item.recipes.Count != 0 &&
                ContextDependent(item.recipes[0].oriProto)) {
                UIRealtimeTip.Popup("GenesisBook material recovery is a context-dependent recycling process. Supply its output externally.", true);
                return false;
            }
        }
        return true;
    }
    public static double ExtraPower(RecipeInfo recipe, double existing) {
        // Returns the figure unchanged unless CompatManager.GB is set, useIA is off, the field
        // exists, the factor is at least 2 and the machine is an assembler.
        if (!CompatManager.GB || recipe.useIA || PowerFactor == null) return existing;
        int factor = (int)PowerFactor.GetValue(recipe.recipeNorm.oriProto);
        if (factor < 2) return existing;
        ItemProto assembler = LDB.items.Select(recipe.assemblerItemId);
        PrefabDesc desc = assembler == null ? null : LDB.models.Select(assembler.ModelIndex)?.prefabDesc;
        if (desc == null || !desc.isAssembler) return existing;
        int incLevel = recipe.incLevel;
        // A proliferator level outside the table falls back to a ratio of 1.
        double power = incLevel >= 0 && incLevel < Cargo.powerTableRatio.Length ? DSPCalculator.Utils.GetPowerRatio(incLevel, recipe.userPreference) : 1;
        int speed = desc.assemblerSpeed;
        // When isInc is false, the speed is scaled by 1 plus GetAccMilli for the level and
        // truncated to int.
        if (!recipe.isInc && incLevel >= 0 && incLevel < Cargo.accTableMilli.Length) speed = (int)(speed * (1 + DSPCalculator.Utils.GetAccMilli(incLevel, recipe.userPreference)));
        // extra power grows with speed * factor / 2
        long extraSpeed = (long)speed * factor / 2;
        // Example: speed 10000 and factor 3 give 15000; with 2 machines and power ratio 1 this
        // adds 2 × 15000 × 60 = 1,800,000. The long cast keeps speed * factor from overflowing
        // int, and the division by 2 truncates.
        return existing + recipe.assemblerCount * extraSpeed * 60.0 * power;
    }
    public static double FractionatorSpray(RecipeInfo recipe, double existing) {
        // Non-fractionation recipes pass through unchanged. Example: 4 with an input count of 2
        // gives 2.
        if (recipe.recipeNorm.type != NormalizedRecipe.factionateType) return existing;
        // Scale by the recipe's real input count.
        return existing / recipe.recipeNorm.oriProto.ItemCounts[0];
    }
    /// <summary>
    /// Semicolons keep each array inside one CSV field; an empty array gives an empty string.
    /// </summary>
    static string Join(int[] values) { string s = ""; for (int i = 0; i < values.Length; i++) s += (i == 0 ? "" : ";") + values[i]; return s; }
    internal static void WriteCatalog() {
        try {
            // Written beside the plugin assembly and overwritten each time; UTF8Encoding(true)
            // emits a byte-order mark.
            string path = Path.Combine(Path.GetDirectoryName(typeof(DSPCalculator.DSPCalculatorPlugin).Assembly.Location), "DSPCalculator-recipes.csv");
            using (var w = new StreamWriter(path, false, new UTF8Encoding(true))) {
                w.WriteLine("id,name,type,seconds,input_ids,input_counts,output_ids,output_counts,productive,power_factor,in_calculator,context_dependent");
                // Every recipe with item and result arrays is listed, including ones absent from
                // recipeDict, which the in_calculator column flags.
                foreach (RecipeProto r in LDB.recipes.dataArray) {
                    if (r == null || r.Items == null || r.Results == null) continue;
                    // Names are quoted with inner quotes doubled; TimeSpend is divided by 60 and
                    // printed with invariant culture so a locale decimal comma cannot split the
                    // field.
                    w.WriteLine(r.ID + ",\"" + (r.name ?? r.Name ?? "").Replace("\"", "\"\"") + "\"," + (int)r.Type + "," + (r.TimeSpend / 60.0).ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "," +
                        Join(r.Items) + "," + Join(r.ItemCounts ?? new int[0]) + "," + Join(r.Results) + "," + Join(r.ResultCounts ?? new int[0]) + "," +
                        r.productive + "," + (PowerFactor != null ? (int)PowerFactor.GetValue(r) : 0) + "," + CalcDB.recipeDict.ContainsKey(r.ID) + "," + ContextDependent(r));
                }
            }
        } catch (Exception e) { DSPCalculator.Utils.logger.LogWarning("Could not write recipe audit: " + e.Message); }
    }
}
