/*
 * Harmony patches that hook the calculator's database setup, recipe rate math, solver and windows,
 * and hand most of the work to CalcFixes, RecipeUpdates, Loops or Balance. Once the database is
 * built, the proliferator tables are rebuilt from the three native items plus any further level a
 * model accepts as spray. Recipes from the two optional mods are then pruned and reordered. During
 * a solve, Solve's prefix clears the per-thread failure flag and the loop counter and may reject
 * the selection, the product line postfix records failures, and Solve's postfix and finalizer turn
 * a recorded failure or a loop limit into a false result. The IL rewrites count their matches and
 * throw when the count differs, so a changed target method is never patched halfway.
 */
using BepInEx;
using BepInEx.Bootstrap;
using DSPCalculator.Compatibility;
using DSPCalculator.Logic;
using DSPCalculator.Logic.LP;
using DSPCalculator.UI;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.UI;

namespace CalculatorPatch
{
    // Calculator compatibility and layout fixes.
    public static class Patches
    {
        /// <summary>
        /// Recipe type that IsAlternative and ArrangeOwnRecipes compare against
        /// NormalizedRecipe.type to recognise reclamation recipes.
        /// </summary>
        public const int ReclamationType = 97;

        // Overrides for the optional mod detection, null defers to whether the mod is loaded.
        public static bool? EnrichmentOverride;
        public static bool? ReclamationOverride;

        // Whether any product line of the current solve failed to place proliferators.
        [ThreadStatic] static bool proliferatorLineFailed;

        // The cap must be off while the item list is built
        [HarmonyPrefix]
        [HarmonyPatch(typeof(CalcDB), "TryInit")]
        static void BeforeInit()
        {
            CalcDB.maxBeltItemSpeedPreSec = 0;
        }

        /// <summary>
        /// Runs after TryInit has filled CalcDB. It replaces the proliferator id list and both
        /// ability maps with ones built from NativeProliferatorItems, completes the recipe catalog,
        /// and then collects every recipe id that any tech unlocks so ArrangeOwnRecipes can tell
        /// which enrichment recipes are reachable.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(CalcDB), "TryInit")]
        static void AfterInit()
        {
            List<int> natives = NativeProliferatorItems();
            CalcDB.proliferatorItemIds = natives;
            CalcDB.proliferatorAbilitiesMap = new Dictionary<int, int>();
            CalcDB.proliferatorAbilityToId = new Dictionary<int, int>();
            foreach (int id in natives)
            {
                // The entry starts at 0, so an id whose item is missing still has a level. An
                // Ability above 10 is stored as 10 and a negative one stays 0, so 4 maps to 4 and
                // 12 maps to 10.
                CalcDB.proliferatorAbilitiesMap[id] = 0;
                ItemProto ip = LDB.items.Select(id);
                if (ip != null)
                {
                    if (ip.Ability > 10) CalcDB.proliferatorAbilitiesMap[id] = 10;
                    else if (ip.Ability >= 0) CalcDB.proliferatorAbilitiesMap[id] = ip.Ability;
                    // The reverse map is keyed by the unclamped Ability, so when two ids share an
                    // Ability the later one in the list wins.
                    CalcDB.proliferatorAbilityToId[ip.Ability] = ip.ID;
                }
            }
            RecipeUpdates.CompleteCatalog();
            HashSet<int> unlocked = new HashSet<int>();
            foreach (TechProto tp in LDB.techs.dataArray)
                if (tp?.UnlockRecipes != null) unlocked.UnionWith(tp.UnlockRecipes);
            ArrangeOwnRecipes(Enrichment, ReclamationLoaded, unlocked,
                out int dropped, out int moved, out int raw);
            // The summary is logged only when at least one of the mods is active, and its counts
            // are the out values of ArrangeOwnRecipes.
            if (Enrichment || ReclamationLoaded)
                Plugin.Log.LogInfo($"BUG mods: {moved} items list their alternative recipes after the " +
                    $"normal ones, {dropped} recipes that can never be unlocked left out, " +
                    $"{raw} Dark Fog items kept as drops (raw)");
        }

        /// <summary>
        /// Returns proliferator item ids in the order they are found: the three native ids first,
        /// then at most one extra item per Ability level taken from model spray lists.
        /// </summary>
        public static List<int> NativeProliferatorItems()
        {
            // The three native levels are fixed.
            List<int> list = new List<int> { 1141, 1142, 1143 };
            // The native abilities are seeded here, so a modded item that shares a native level is
            // never added.
            HashSet<int> abilities = new HashSet<int>();
            foreach (int id in list)
            {
                ItemProto ip = LDB.items.Select(id);
                if (ip != null) abilities.Add(ip.Ability);
            }
            // Further levels are picked up from the items the models accept as spray
            foreach (ModelProto mp in LDB.models.dataArray)
            {
                // Models without a prefab or without a spray list are skipped.
                int[] incIds = mp?.prefabDesc?.incItemId;
                if (incIds == null) continue;
                foreach (int id in incIds)
                {
                    ItemProto ip = LDB.items.Select(id);
                    // Missing items and items with an Ability outside 1 to 10 are not treated as
                    // proliferator levels.
                    if (ip == null || ip.Ability <= 0 || ip.Ability > 10) continue;
                    // Its level needs an entry in each of the three cargo tables and
                    // must not be taken yet
                    if (ip.Ability >= Cargo.accTableMilli.Length
                        || ip.Ability >= Cargo.incTableMilli.Length
                        || ip.Ability >= Cargo.powerTableRatio.Length
                        || list.Contains(id) || !abilities.Add(ip.Ability)) continue;
                    // abilities.Add comes last in the condition, so a level is recorded only after
                    // every other check has passed. For example, a second item with Ability 5,
                    // found after one was already taken, fails there and is skipped.
                    list.Add(id);
                }
            }
            return list;
        }

        // Recipe id ranges of the ore enrichment mod.
        public static bool IsEnrichmentRecipe(int recipeId) =>
            recipeId > 7000 && recipeId < 9000 || recipeId >= 9501 && recipeId <= 9599
            || recipeId >= 9601 && recipeId <= 9699 || recipeId > 10000 && recipeId < 12000;

        // Whether the ore enrichment and trash station mods are present.
        internal static bool Enrichment =>
            EnrichmentOverride ?? SafeLoaded(Plugin.OreEnrichment);
        /// <summary>
        /// Both properties are evaluated on every read, so an override set later takes effect at
        /// the next check.
        /// </summary>
        internal static bool ReclamationLoaded =>
            ReclamationOverride ?? SafeLoaded(Plugin.Reclamation);

        // Probing the plugin registry may throw, that counts as not loaded
        static bool SafeLoaded(string guid)
        {
            // PluginInfos is keyed by plugin GUID, and a null registry counts as not loaded, just
            // as an exception does.
            try { return Chainloader.PluginInfos != null && Chainloader.PluginInfos.ContainsKey(guid); }
            catch { return false; }
        }

        /// <summary>
        /// Reads the live Enrichment and ReclamationLoaded values, while ArrangeOwnRecipes uses the
        /// flags it is passed; for the same flags both classify a recipe the same way.
        /// </summary>
        public static bool IsAlternative(NormalizedRecipe r) =>
            Enrichment && IsEnrichmentRecipe(r.ID) || ReclamationLoaded && r.type == ReclamationType;

        // Leaves out enrichment recipes that can never be unlocked, marks items made only
        // by reclamation as raw and lists alternative recipes after the normal ones.
        public static void ArrangeOwnRecipes(bool enrichment, bool reclamation,
            HashSet<int> unlocked, out int dropped, out int moved, out int raw)
        {
            // The out parameters must be assigned on every path, including the early return below.
            dropped = moved = raw = 0;
            // Uses the passed flags instead of the properties, so callers can arrange recipes for
            // a chosen mod set whatever is actually loaded.
            bool IsAlt(NormalizedRecipe r) => enrichment && IsEnrichmentRecipe(r.ID)
                || reclamation && r.type == ReclamationType;
            // Iterates over a copy of the values because entries are removed from recipeDict
            // inside the loop. An enrichment recipe is dropped only when its prototype has
            // GridIndex 0 and no tech unlocks it, and it is then removed from every item's recipe
            // list as well.
            if (enrichment)
                foreach (NormalizedRecipe r in new List<NormalizedRecipe>(CalcDB.recipeDict.Values))
                    if (r != null && IsEnrichmentRecipe(r.ID) && r.oriProto?.GridIndex == 0
                        && !unlocked.Contains(r.ID))
                    {
                        CalcDB.recipeDict.Remove(r.ID);
                        foreach (ItemData item in CalcDB.itemDict.Values) item.recipes.Remove(r);
                        dropped++;
                    }
            // With neither mod active nothing counts as an alternative, so the reorder pass would
            // change nothing.
            if (!enrichment && !reclamation) return;
            foreach (ItemData item in CalcDB.itemDict.Values)
            {
                // only recipes beside an alternative ever get reordered, everything else keeps its order
                if (reclamation && item.recipes.Count > 0
                    && item.recipes.TrueForAll(r => r.type == ReclamationType))
                {
                    // An item is marked raw only if it has at least one recipe and all of them are
                    // of the reclamation type; an item with no recipes is left alone.
                    item.defaultAsOre = true;
                    raw++;
                }
                // The partition keeps the relative order inside the normal recipes and inside the
                // alternative ones.
                var normal = new List<NormalizedRecipe>();
                var alts = new List<NormalizedRecipe>();
                foreach (NormalizedRecipe r in item.recipes)
                {
                    (IsAlt(r) ? alts : normal).Add(r);
                }
                // Items that have only normal or only alternative recipes keep their list
                // unchanged.
                if (alts.Count == 0 || normal.Count == 0) continue;
                // The list is already arranged when its first normal.Count entries are exactly the
                // normal recipes, because the alternatives then fill the rest. Example: [N1, A,
                // N2] gives normal [N1, N2]; entry 1 is A rather than N2, so the list is rewritten
                // to [N1, N2, A] and moved becomes 1. [N1, N2, A] passes the check and is skipped.
                bool arranged = true;
                for (int i = 0; i < normal.Count; i++)
                {
                    arranged &= item.recipes[i] == normal[i];
                }
                if (arranged) continue;
                item.recipes.Clear();
                item.recipes.AddRange(normal);
                item.recipes.AddRange(alts);
                moved++;
            }
        }

        /// <summary>
        /// These rate prefixes return false, so the calculator's own math never runs and __result
        /// comes entirely from CalcFixes.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(RecipeInfo), nameof(RecipeInfo.CalcCountByOutputSpeed))]
        static bool CountByOutput(RecipeInfo __instance, int itemId, double speed, ref double __result)
        {
            __result = CalcFixes.CalcCountByOutputSpeed(__instance, itemId, speed);
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(RecipeInfo), nameof(RecipeInfo.GetOutputSpeedByChangedCount))]
        static bool OutputByCount(RecipeInfo __instance, int itemId, double changedCount, ref double __result)
        {
            // Every count-to-rate recalculation is counted by Loops.Step, and BeforeSolve restarts
            // that count.
            Loops.Step();
            __result = CalcFixes.GetOutputSpeedByChangedCount(__instance, itemId, changedCount);
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(RecipeInfo), nameof(RecipeInfo.GetOutputSpeedOriProto))]
        static bool OutputOriProto(RecipeInfo __instance, int index, double changedCount, ref double __result)
        {
            __result = CalcFixes.GetOutputSpeedOriProto(__instance, index, changedCount);
            return false;
        }

        /// <summary>
        /// The original total is computed first and then handed to RecipeUpdates to be adjusted.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(RecipeInfo), nameof(RecipeInfo.GetTotalEnergyConsumption))]
        static void Power(RecipeInfo __instance, ref double __result)
        {
            __result = RecipeUpdates.ExtraPower(__instance, __result);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(RecipeInfo), nameof(RecipeInfo.GetProliferatorUsed))]
        static void Spray(RecipeInfo __instance, ref double proliferatorCount)
        {
            // proliferatorCount is a ref argument of the original, so rewriting it changes the
            // value the caller receives.
            proliferatorCount = RecipeUpdates.FractionatorSpray(__instance, proliferatorCount);
        }

        // A selection that fails validation fails the solve before the tree is built
        [HarmonyPrefix]
        [HarmonyPatch(typeof(SolutionTree), nameof(SolutionTree.Solve))]
        static bool BeforeSolve(SolutionTree __instance, ref bool __result)
        {
            // Both resets must happen before the original Solve, so failures and counts from an
            // earlier solve on this thread do not carry over.
            proliferatorLineFailed = false;
            Loops.Reset();
            if (RecipeUpdates.ValidateSelection(__instance))
                return true;
            // Returning false skips the original Solve. __result is already false, so AfterSolve
            // leaves it unchanged.
            __result = false;
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(SolutionTree), nameof(SolutionTree.CalcProliferator))]
        static void Rebalance(SolutionTree __instance)
        {
            // Balance.Optimize runs just before proliferators are computed, and only when the
            // linear solver is not in use.
            if (!__instance.userPreference.useLinearSolver) Balance.Optimize(__instance);
        }

        // The linear solver reads each item's recipe list through CalcFixes.LpRecipes
        [HarmonyTranspiler]
        [HarmonyPatch(typeof(LPProductionCalculator), "BuildModel")]
        static IEnumerable<CodeInstruction> LpCandidateRecipes(IEnumerable<CodeInstruction> instructions)
        {
            // Each load of ItemData.recipes is replaced by loading this.pref next to the ItemData
            // still on the stack and calling LpRecipes(item, pref), whose return value takes the
            // list's place. The original instruction's labels move to the first new instruction so
            // that branches into it still land.
            FieldInfo recipesField = AccessTools.Field(typeof(ItemData), nameof(ItemData.recipes));
            FieldInfo prefField = AccessTools.Field(typeof(LPProductionCalculator), "pref");
            MethodInfo filter = AccessTools.Method(typeof(CalcFixes), nameof(CalcFixes.LpRecipes),
                new[] { typeof(ItemData), typeof(UserPreference) });
            int found = 0;
            foreach (CodeInstruction c in instructions)
            {
                if (c.opcode == OpCodes.Ldfld && Equals(c.operand, recipesField))
                {
                    found++;
                    yield return new CodeInstruction(OpCodes.Ldarg_0).WithLabels(c.labels);
                    yield return new CodeInstruction(OpCodes.Ldfld, prefField);
                    yield return new CodeInstruction(OpCodes.Call, filter);
                }
                else yield return c;
            }
            // Exactly one read is expected; any other count throws during patching instead of
            // filtering some reads and not others.
            if (found != 1) throw new InvalidOperationException(
                "LP BuildModel recipe list read: " + found + " instead of 1");
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(LPProductionCalculator), "GetEffectiveRates")]
        static void LpOutputRates(NormalizedRecipe recipe, ref Dictionary<int, double> outputRates,
            UserPreference ___pref, Dictionary<int, RecipeInfo> ___recipeInfoCache)
        {
            // recipeInfoCache can still be null here
            RecipeInfo ri = null;
            // A cached RecipeInfo for the recipe is used when there is one; otherwise a new one
            // with count 1.0 is built from the same preference.
            if (___recipeInfoCache != null) ___recipeInfoCache.TryGetValue(recipe.ID, out ri);
            if (ri == null) ri = new RecipeInfo(recipe, ___pref) { count = 1.0 };
            // FixLpOutputRates receives the dictionary the original produced and adjusts it in
            // place.
            CalcFixes.FixLpOutputRates(ri, recipe, outputRates);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SolutionTree), nameof(SolutionTree.CalcProliferatorInProductLine))]
        static void ProliferatorLine(bool __result)
        {
            // One failed line is enough to fail the solve: the flag is only set here and only
            // cleared in BeforeSolve.
            proliferatorLineFailed |= !__result;
        }

        // A solve in which a product line found no proliferator placement fails
        [HarmonyPostfix]
        [HarmonyPatch(typeof(SolutionTree), nameof(SolutionTree.Solve))]
        static void AfterSolve(SolutionTree __instance, ref bool __result)
        {
            // Applies only when proliferators are being solved and the solve otherwise succeeded.
            if (__result && proliferatorLineFailed && __instance.userPreference.solveProliferators)
                __result = false;
        }

        [HarmonyTranspiler]
        [HarmonyPatch(typeof(SolutionTree), "CalcProliferatorInProductLine")]
        static IEnumerable<CodeInstruction> ProliferatorCount(IEnumerable<CodeInstruction> instructions)
        {
            // the level count appears nine times in this method
            int found = 0;
            foreach (CodeInstruction c in instructions)
            {
                // Each constant 3 becomes a call to RecipeUpdates.ProliferatorCount, so these
                // sizes come from that method. The constant's labels are kept on the call.
                if (c.opcode == OpCodes.Ldc_I4_3)
                {
                    found++;
                    yield return new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(RecipeUpdates), nameof(RecipeUpdates.ProliferatorCount)))
                        .WithLabels(c.labels);
                }
                else yield return c;
            }
            // Nine matches are required; any other count throws so a changed method is not patched
            // partially.
            if (found != 9) throw new InvalidOperationException(
                "proliferator matrix: " + found + " sizes instead of 9");
        }

        [HarmonyTranspiler]
        [HarmonyPatch(typeof(RecipePickerPatcher), nameof(RecipePickerPatcher.RecipePickerPrefix))]
        static IEnumerable<CodeInstruction> PickerGrid(IEnumerable<CodeInstruction> instructions)
        {
            // Both kinds of constant become calls, so RecipeUpdates decides the picker grid size.
            // Exactly one row constant and two column constants must be found.
            int rows = 0, columns = 0;
            foreach (CodeInstruction c in instructions)
            {
                if (c.opcode == OpCodes.Ldc_I4_8)
                {
                    // Ldc_I4_8 is about the row count only in this method
                    rows++;
                    yield return new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(RecipeUpdates), nameof(RecipeUpdates.PickerRows)))
                        .WithLabels(c.labels);
                }
                else if (c.opcode == OpCodes.Ldc_I4_S && Convert.ToInt32(c.operand) == 14)
                {
                    // Ldc_I4_S 14 are the two column sizes in this method
                    columns++;
                    yield return new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(RecipeUpdates), nameof(RecipeUpdates.PickerColumns)))
                        .WithLabels(c.labels);
                }
                else yield return c;
            }
            if (rows != 1 || columns != 2) throw new InvalidOperationException(
                "recipe picker grid: " + rows + " row and " + columns + " column sizes instead of 1 and 2");
        }

        [HarmonyTranspiler]
        [HarmonyPatch(typeof(UICalcWindow), MethodType.Constructor, new[] { typeof(int) })]
        static IEnumerable<CodeInstruction> AssemblyButton(IEnumerable<CodeInstruction> instructions)
        {
            // The 415 float load is located first, then the nearest GB flag load above it.
            // Patching throws if either is missing or if they are more than twelve instructions
            // apart.
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            FieldInfo gb = AccessTools.Field(typeof(CompatManager), "GB");
            int placement = code.FindIndex(c => c.opcode == OpCodes.Ldc_R4
                && c.operand is float f && f == 415);
            // the nearest read of the GB flag above the 415 placement
            int gbRead = -1;
            for (int i = placement; i >= 0 && gbRead < 0; i--)
                if (code[i].opcode == OpCodes.Ldsfld && Equals(code[i].operand, gb)) gbRead = i;
            if (placement < 0 || gbRead < 0 || placement - gbRead > 12)
                throw new InvalidOperationException("interstellar assembly button placement not found");
            // that read becomes a constant false
            code[gbRead] = new CodeInstruction(OpCodes.Ldc_I4_0).WithLabels(code[gbRead].labels);
            return code;
        }

        // A solve stopped by the loop limit fails instead of throwing
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(SolutionTree), nameof(SolutionTree.Solve))]
        static Exception SolveLimit(Exception __exception, ref bool __result)
        {
            // A loop limit exception is swallowed by returning null, and the solve reports false.
            // Any other exception is returned and so rethrown unchanged.
            if (__exception is Loops.LimitException lx)
            {
                Plugin.Log?.LogWarning($"Calculator: {lx.Message}, solve stopped");
                __result = false;
                return null;
            }
            return __exception;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SolutionTree), nameof(SolutionTree.Pop))]
        static void CloseLoop(SolutionTree __instance, ref ItemNode __result)
        {
            // The node returned by Pop goes through Loops.ClosePopped, which may replace it before
            // the solver uses it.
            __result = Loops.ClosePopped(__instance, __result);
        }

        [HarmonyTranspiler]
        [HarmonyPatch(typeof(UICalcWindow), nameof(UICalcWindow.RefreshProductContent))]
        static IEnumerable<CodeInstruction> ListedNeed(IEnumerable<CodeInstruction> instructions)
        {
            // Matches a needSpeed load followed directly by a positive double constant and a
            // greater-than compare. Only the field load is swapped for CalcFixes.ListedNeed, which
            // takes the same ItemNode off the stack, so the compare uses its value instead.
            // Exactly two such checks must be found.
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            FieldInfo field = AccessTools.Field(typeof(ItemNode), nameof(ItemNode.needSpeed));
            int changed = 0;
            for (int i = 0; i + 2 < code.Count; i++)
                if (code[i].opcode == OpCodes.Ldfld && Equals(code[i].operand, field)
                    && code[i + 1].opcode == OpCodes.Ldc_R8 && code[i + 1].operand is double d && d > 0
                    && code[i + 2].opcode == OpCodes.Cgt)
                {
                    code[i] = new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(CalcFixes), nameof(CalcFixes.ListedNeed))).WithLabels(code[i].labels);
                    changed++;
                }
            if (changed != 2) throw new InvalidOperationException(
                "product list demand checks: " + changed + " instead of 2");
            return code;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(UICalcWindow), nameof(UICalcWindow.RefreshResourceNeedAndByProductContent))]
        static void Sources(UICalcWindow __instance)
        {
            // Runs after the original has filled the resource and by-product lists.
            CalcFixes.AddSourcesSection(__instance);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(UIItemNodeSimple), nameof(UIItemNodeSimple.RemoveThisFromRawOre))]
        static bool RemoveFromRaw(UIItemNodeSimple __instance)
        {
            // Replaces the original handler completely.
            CalcFixes.RemoveFromRaw(__instance);
            return false;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(UICalcWindow), nameof(UICalcWindow.RefreshCheckBoxes))]
        static void CheckBoxLabels(UICalcWindow __instance)
        {
            CalcFixes.FitCheckBoxLabels(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(UIItemNode), MethodType.Constructor,
            new[] { typeof(ItemNode), typeof(UICalcWindow) })]
        static void IncSwitchInside(UIItemNode __instance)
        {
            // Runs once for each constructed UIItemNode, after its controls exist: the layout fix
            // first, then the right-click hookup.
            CalcFixes.FitIncSwitch(__instance);
            CalcFixes.RightClickToRaw(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(UIItemNode), nameof(UIItemNode.RefreshAssemblerDisplay))]
        static void SharedRecipe(UIItemNode __instance)
        {
            // Runs after every assembler display refresh, so the mark matches the recipe currently
            // shown.
            CalcFixes.MarkSharedRecipe(__instance);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(WindowsManager), nameof(WindowsManager.OnUpdate))]
        static void PendingWindows()
        {
            // Runs at the start of every WindowsManager update, before the original.
            CalcFixes.ApplyPendingWindows();
        }
    }
}
