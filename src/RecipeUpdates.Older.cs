/*
 * Extends the calculator's recipe catalog from the game's own recipe data. CompleteCatalog adds
 * each valid recipe missing from CalcDB.recipeDict and registers the machines whose prefab serves
 * that recipe type. It then drops duplicate machine rows, runs the CalcFixes adjustments and
 * writes a CSV audit. ValidateSelection runs before solving and refuses configurations that force
 * the context-dependent recipe, while ExtraPower and FractionatorSpray adjust per-recipe figures.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using DSPCalculator;
using DSPCalculator.Compatibility;
using DSPCalculator.Logic;

public static class RecipeUpdates
{
    /// <summary>
    /// This field is read by reflection and is null when RecipeProto has no public PowerFactor
    /// field; both readers check for null first.
    /// </summary>
    private static readonly FieldInfo PowerFactor = typeof(RecipeProto).GetField("PowerFactor");

    public static int PickerColumns()
    {
        return CompatManager.GB ? 17 : 14;
    }

    public static int PickerRows()
    {
        return CompatManager.GB ? 7 : 8;
    }

    public static int ProliferatorCount()
    {
        return CalcDB.proliferatorItemIds.Count;
    }

    public static bool ValidRecipe(RecipeProto r)
    {
        // Missing or mismatched arrays, recipes with no outputs and non-positive times are
        // rejected; zero inputs pass here and are filtered later.
        if (r == null || r.Items == null || r.ItemCounts == null || r.Results == null || r.ResultCounts == null
            || r.Items.Length != r.ItemCounts.Length || r.Results.Length != r.ResultCounts.Length || r.Results.Length == 0 || r.TimeSpend <= 0) {
            return false;
        }
        for (int i = 0; i < r.Items.Length; i++) {
            if (r.ItemCounts[i] <= 0 || LDB.items.Select(r.Items[i]) == null) {
                return false;
            }
        }
        for (int i = 0; i < r.Results.Length; i++) {
            if (r.ResultCounts[i] <= 0 || LDB.items.Select(r.Results[i]) == null) {
                return false;
            }
        }
        // A fractionation recipe must turn one item into one different item, with no more out than
        // in; for example, 100 in and 1 out passes, while 1 in and 2 out fails.
        if (r.Type == ERecipeType.Fractionate && (r.Items.Length != 1 || r.Results.Length != 1 || r.ResultCounts[0] > r.ItemCounts[0] || r.Items[0] == r.Results[0])) {
            return false;
        }
        return true;
    }

    public static bool ContextDependent(RecipeProto r)
    {
        return CompatManager.GB && r.ID == 429;
    }

    public static void CompleteCatalog()
    {
        foreach (RecipeProto r in LDB.recipes.dataArray) {
            // Recipes the calculator already knows keep their existing entry.
            if (!ValidRecipe(r) || CalcDB.recipeDict.ContainsKey(r.ID)) {
                continue;
            }
            if (r.Results.Length == 1 && r.Results[0] == 9500) {
                // A virtual internal sink. Keep it out of the calculator.
                continue;
            }
            // Recipes without inputs are skipped, except the context-dependent recovery recipe.
            if (r.Items.Length == 0 && !ContextDependent(r)) {
                continue;
            }
            var n = new NormalizedRecipe(r);
            CalcDB.recipeDict[r.ID] = n;
            int type = (int)r.Type;
            if (!CalcDB.assemblerListByType.ContainsKey(type)) {
                CalcDB.assemblerListByType[type] = new List<AssemblerData>();
            }

            foreach (ItemProto it in LDB.items.dataArray) {
                if (it == null) {
                    continue;
                }
                PrefabDesc d = LDB.models.Select(it.ModelIndex)?.prefabDesc;
                // Only items whose model prefab is an assembler or fractionator of exactly this
                // recipe type become machines.
                if (d == null || (!d.isFractionator && !d.isAssembler) || (int)d.assemblerRecipeType != type) {
                    continue;
                }
                AssemblerData row;
                if (!CalcDB.assemblerDict.TryGetValue(it.ID, out row)) {
                    row = new AssemblerData(it, d);
                    CalcDB.assemblerDict[it.ID] = row;
                }
                if (d.isFractionator) {
                    // Fractionator speed is reset to belt speed times stack size on every pass.
                    row.speed = CalcDB.maxBeltItemSpeedPreSec * CalcDB.maxStackSize;
                }
                // The same machine is appended again for each new recipe of this type, and the
                // loop after the catalog pass removes the repeats.
                CalcDB.assemblerListByType[type].Add(row);
            }
            if (ContextDependent(r)) {
                foreach (int output in n.products) {
                    // Outputs of the context-dependent recipe default to raw ore, and each output
                    // must already have an entry in CalcDB.itemDict.
                    CalcDB.itemDict[output].defaultAsOre = true;
                }
            }
        }

        foreach (var rows in CalcDB.assemblerListByType.Values) {
            var seen = new HashSet<int>();
            for (int i = 0; i < rows.Count; i++) {
                if (!seen.Add(rows[i].ID)) {
                    // Stepping i back rechecks the element that shifted into this slot, so the
                    // first occurrence of each ID is the one kept.
                    rows.RemoveAt(i--);
                }
            }
        }
        CalcFixes.AddGBFilterMachines();
        CalcFixes.GBPreferMainOutputRecipes();
        WriteCatalog();
    }

    /// <summary>
    /// This syncs recipe times and either clears auto raw items or breaks forced loops, depending
    /// on the solver. It returns false with a popup when an item forced to be produced would need
    /// the context-dependent recipe, either pinned or by default.
    /// </summary>
    public static bool ValidateSelection(SolutionTree tree)
    {
        CalcFixes.SyncRecipeTimes();
        if (tree.userPreference.useLinearSolver) {
            CalcFixes.ClearAutoRaw(tree.userPreference);
        } else {
            CalcFixes.BreakForcedLoops(tree);
        }
        foreach (ItemConfig c in tree.userPreference.itemConfigs.Values) {
            if (c.consideredAsOre || !c.forceNotOre) {
                continue;
            }
            if (c.recipeID > 0 && CalcDB.recipeDict.TryGetValue(c.recipeID, out NormalizedRecipe r) && ContextDependent(r.oriProto)) {
                UIRealtimeTip.Popup("GenesisBook material recovery depends on incoming trash, power and free inventory space; it has no fixed input ratio.", true, 0);
                return false;
            }
        }
        foreach (ItemConfig c in tree.userPreference.itemConfigs.Values) {
            // With no recipe pinned, the item's first recipe is the one that would be used; items
            // unknown to CalcDB or with no recipes are skipped.
            if (c.consideredAsOre || !c.forceNotOre || c.recipeID > 0 || !CalcDB.itemDict.TryGetValue(c.ID, out ItemData item) || item.recipes.Count == 0) {
                continue;
            }
            if (ContextDependent(item.recipes[0].oriProto)) {
                UIRealtimeTip.Popup("GenesisBook material recovery is a context-dependent recycling process. Supply its output externally.", true, 0);
                return false;
            }
        }
        return true;
    }

    public static double ExtraPower(RecipeInfo recipe, double existing)
    {
        // The existing value is returned unchanged unless CompatManager.GB is set, recipe.useIA is
        // false and the PowerFactor field exists.
        if (!CompatManager.GB || recipe.useIA || PowerFactor == null) {
            return existing;
        }
        int factor = (int)PowerFactor.GetValue(recipe.recipeNorm.oriProto);
        if (factor < 2) {
            return existing;
        }
        ItemProto machine = LDB.items.Select(recipe.assemblerItemId);
        PrefabDesc prefab = machine == null ? null : LDB.models.Select(machine.ModelIndex)?.prefabDesc;
        if (prefab == null || !prefab.isAssembler) {
            return existing;
        }
        int level = recipe.incLevel;
        double ratio = level >= 0 && level < Cargo.powerTableRatio.Length ? Utils.GetPowerRatio(level, recipe.userPreference) : 1;
        int speed = prefab.assemblerSpeed;
        // When isInc is false, the machine speed is multiplied by 1 plus GetAccMilli for this
        // level and truncated.
        if (!recipe.isInc && level >= 0 && level < Cargo.accTableMilli.Length) {
            speed = (int)(speed * (1 + Utils.GetAccMilli(level, recipe.userPreference)));
        }
        // Round move count before converting the movement cost to watts.
        long moves = (long)speed * factor / 2;
        // Example: a speed of 10001 and a factor of 3 give 30003 / 2 = 15001 moves, so each
        // machine adds 15001 * 60 * ratio.
        return existing + recipe.assemblerCount * moves * 60.0 * ratio;
    }

    public static double FractionatorSpray(RecipeInfo recipe, double existing)
    {
        if (recipe.recipeNorm.type != NormalizedRecipe.factionateType) {
            return existing;
        }
        // Example: an existing value of 20 with 100 inputs per batch gives 0.2; non-fractionator
        // recipes keep their existing value.
        RecipeProto r = recipe.recipeNorm.oriProto;
        // Retains spray down to one product. Fractionation itself still requires one full batch.
        return existing / r.ItemCounts[0];
    }

    private static string Join(int[] values)
    {
        string s = "";
        for (int i = 0; i < values.Length; i++) {
            s += (i == 0 ? "" : ";") + values[i];
        }
        return s;
    }

    // Debug audit: written directly from game data, separate from CalcDB's pruned calculator data.
    private static void WriteCatalog()
    {
        try {
            string dir = Path.GetDirectoryName(typeof(DSPCalculatorPlugin).Assembly.Location);
            // The file beside the plugin assembly is overwritten each time, written as UTF-8 with
            // a byte order mark.
            using (var w = new StreamWriter(Path.Combine(dir, "DSPCalculator-recipes.csv"), false, new UTF8Encoding(true))) {
                w.WriteLine("id,name,type,seconds,input_ids,input_counts,output_ids,output_counts,productive,power_factor,in_calculator,context_dependent");
                foreach (RecipeProto r in LDB.recipes.dataArray) {
                    if (r == null || r.Items == null || r.Results == null) {
                        continue;
                    }
                    // Names are quoted with inner quotes doubled, seconds are TimeSpend / 60 in
                    // invariant round-trip form, and missing count arrays become empty fields.
                    w.WriteLine(r.ID + ",\"" + (r.name ?? r.Name ?? "").Replace("\"", "\"\"") + "\"," + (int)r.Type + ","
                        + (r.TimeSpend / 60.0).ToString("R", CultureInfo.InvariantCulture) + "," + Join(r.Items) + "," + Join(r.ItemCounts ?? new int[0]) + ","
                        + Join(r.Results) + "," + Join(r.ResultCounts ?? new int[0]) + "," + r.productive + "," + (PowerFactor != null ? (int)PowerFactor.GetValue(r) : 0) + ","
                        + CalcDB.recipeDict.ContainsKey(r.ID) + "," + ContextDependent(r));
                }
            }
        } catch (Exception e) {
            // A failed write is only logged, so CompleteCatalog still finishes.
            Utils.logger.LogWarning("Could not write recipe audit: " + e.Message);
        }
    }
}
