/*
 * Static helpers that change how a calculator mod behaves and what it shows. They keep the
 * increase switch inside the visible scroll area and save calculator windows to a binary stream.
 * Restoring them waits until the game and calculator database are ready. Other helpers mark items
 * as raw so forced recipe loops are broken, adjust the shown numbers and side cards, reorder
 * recipes and add machines when the GB flag is set, and compute machine counts and output speeds.
 * Two pieces of state are shared: autoRaw links BreakForcedLoops to SaveWindows, and the pending
 * lists link LoadWindows to ApplyPendingWindows.
 */
using System.IO;
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using CalculatorPatch;
using BepInEx;
using DSPCalculator;
using DSPCalculator.Logic;
using HarmonyLib;
using UnityEngine.UI;
using DSPCalculator.UI;
using DSPModSave;
using UnityEngine;

public static class CalcFixes
{
    // ================= inc switch inside window =================

    public static void FitIncSwitch(UIItemNode ui)
    {
        // Any missing link in the chain from node to scroll rect ends the method without moving
        // anything.
        if (ui == null || ui.incToggleObj == null || ui.parentCalcWindow == null || ui.parentCalcWindow.contentScrollRect == null) return;
        Transform switchArea = ui.incToggleObj.transform;
        RectTransform region = switchArea.Find("inc-switch") as RectTransform;
        RectTransform thumb = switchArea.Find("inc-switch/switch-thumb") as RectTransform;
        ScrollRect scroll = ui.parentCalcWindow.contentScrollRect;
        // When the scroll rect has no viewport, its own rectangle serves as the visible area.
        RectTransform viewport = scroll.viewport != null ? scroll.viewport : scroll.transform as RectTransform;
        // The parent's x scale must be positive because OverflowLocal divides by it to turn world
        // units into local units.
        if (region == null || thumb == null || viewport == null || switchArea.parent == null || switchArea.parent.lossyScale.x <= 0f) return;

        Vector3[] corners = new Vector3[4];
        viewport.GetWorldCorners(corners);
        // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so corners[2].x is
        // the viewport's right edge.
        float limit = corners[2].x;
        if (scroll.verticalScrollbar != null && scroll.verticalScrollbar.gameObject.activeInHierarchy)
        {
            ((RectTransform)scroll.verticalScrollbar.transform).GetWorldCorners(corners);
            // A visible vertical scrollbar moves the limit left to its own left edge
            // (corners[0].x), so the switch is not covered by it.
            limit = Mathf.Min(limit, corners[0].x);
        }

        region.GetWorldCorners(corners);
        float right = corners[2].x;
        thumb.GetWorldCorners(corners);
        // The right edge is widened by (10 minus the thumb's anchored x) in world units. For
        // example, an anchored x of -10 with a parent scale of 0.01 adds 0.2 world units.
        right = Mathf.Max(right, corners[2].x + (10f - thumb.anchoredPosition.x) * thumb.parent.lossyScale.x);
        float overflow = OverflowLocal(right, limit, switchArea.parent.lossyScale.x);
        // The switch is only ever pushed left. After one shift its right edge sits 8 local units
        // inside the limit, so a repeat call computes 0 and does not move it again.
        if (overflow > 0f) switchArea.localPosition = switchArea.localPosition - new Vector3(overflow, 0f, 0f);
    }

    public static float OverflowLocal(float rightWorld, float limitWorld, float scale)
    {
        // World overflow is divided by the scale to get local units, and an 8-unit margin is
        // added. Right 105, limit 100, scale 0.5 gives 18. Right 98 gives -4 + 8 = 4, so the
        // result can be positive even when nothing yet crosses the limit. A scale of zero or below
        // returns 0.
        return scale <= 0f ? 0f : (rightWorld - limitWorld) / scale + 8f;
    }

    // ================= save/restore calculator windows =================

    public static void SaveWindows(BinaryWriter w)
    {
        // Closed windows are collected first and open ones after them, so the saved closed count
        // marks how many leading entries must be closed again on load. Entries without a windowObj
        // are skipped in both lists.
        List<UICalcWindow> all = new List<UICalcWindow>();
        if (WindowsManager.closedWindows != null)
            foreach (UICalcWindow c in WindowsManager.closedWindows)
                if (c.windowObj != null) all.Add(c);
        int closed = all.Count;
        if (WindowsManager.windows != null)
            foreach (UICalcWindow o in WindowsManager.windows)
                if (o.windowObj != null) all.Add(o);

        // windows are written without the automatic raw marks
        List<ItemConfig> autoSet = autoRaw == null ? new List<ItemConfig>() : new List<ItemConfig>(autoRaw);
        // The finally block puts the marks back even when a write throws, so the live calculation
        // keeps its loop breaking.
        foreach (ItemConfig cfg in autoSet) cfg.consideredAsOre = false;
        try
        {
            // Record layout: an int version, the closed count, the total count, and then for each
            // window the Copy() string, the x and y floats and the large flag. LoadWindows reads
            // the same order; z is not stored.
            w.Write(1); // format version
            w.Write(closed);
            w.Write(all.Count);
            foreach (UICalcWindow item in all)
            {
                Vector3 currentPos = item.windowObj.transform.localPosition;
                w.Write(item.Copy());
                w.Write(currentPos.x);
                w.Write(currentPos.y);
                w.Write(item.isLargeWindow);
            }
        }
        finally
        {
            foreach (ItemConfig cfg in autoSet) cfg.consideredAsOre = true;
        }
    }

    /// <summary>
    /// These fields hold decoded windows between LoadWindows and ApplyPendingWindows. A null
    /// pendingData means nothing is waiting, and the other lists are only read when it is set.
    /// </summary>
    private static List<string> pendingData;
    private static List<float> pendingX, pendingY;
    private static List<bool> pendingLarge;
    private static int pendingClosed;

    public static void LoadWindows(BinaryReader r)
    {
        // Reset first so an unknown version or a read that throws leaves nothing pending.
        pendingData = null;
        // Any version other than 1 is ignored and the rest of the record is left unread.
        if (r.ReadInt32() != 1) return;
        int closed = r.ReadInt32();
        int count = r.ReadInt32();
        List<string> data = new List<string>();
        pendingX = new List<float>(); pendingY = new List<float>(); pendingLarge = new List<bool>();
        for (int i = 0; i < count; i++)
        {
            data.Add(r.ReadString()); pendingX.Add(r.ReadSingle()); pendingY.Add(r.ReadSingle()); pendingLarge.Add(r.ReadBoolean());
        }
        pendingClosed = closed;
        // Assigned last, so pendingData only becomes non-null once every parallel list is
        // complete.
        pendingData = data;
    }

    public static void ClearPendingWindows()
    {
        pendingData = null;
    }

    // called after the save is loaded and the calculator database is ready; saves are
    // sometimes applied before that, in which case the data waits here
    public static void ApplyPendingWindows()
    {
        // When any precondition fails the data stays pending, and a later call can apply it.
        if (pendingData == null || !GameMain.isRunning || DSPGame.IsMenuDemo || !CalcDB.inited || WindowsManager.windows == null) return;
        List<string> data = pendingData;
        // Cleared before restoring so a second call cannot restore the same windows twice.
        pendingData = null;
        // drop the windows opened so far before restoring
        for (int i = WindowsManager.windows.Count - 1; i >= 0; i--) WindowsManager.windows[i].CloseWindow();
        foreach (UICalcWindow c in WindowsManager.closedWindows) UnityEngine.Object.Destroy(c.windowObj);
        WindowsManager.closedWindows.Clear();

        for (int i = 0; i < data.Count; i++)
        {
            UICalcWindow w = WindowsManager.OpenOne(true);
            // A failed paste only logs a warning; the window still stays open and receives the
            // saved position and size flag.
            if (!w.TryPaste(data[i]))
            {
                Utils.logger.LogWarning("Saved calculator window " + i.ToString() + " could not be restored.");
            }
            Vector3 p = w.windowObj.transform.localPosition;
            w.windowObj.transform.localPosition = new Vector3(pendingX[i], pendingY[i], p.z);
            w.isLargeWindow = pendingLarge[i];
            // Closed windows were written first, so with closed = 2 and five entries, windows 0
            // and 1 are closed again and 2 to 4 stay open.
            if (i < pendingClosed) w.CloseWindow();
        }
    }

    // ================= patch obvious forced-loop recipes =================

    private static HashSet<ItemConfig> autoRaw;

    /// <summary>
    /// An item unknown to CalcDB counts as raw, as does one marked ore by default or with no
    /// recipes. consideredAsOre adds rawness, and forceNotOre removes it only when recipes exist.
    /// </summary>
    private static bool IsRaw(UserPreference pref, int itemId)
    {
        ItemData data;
        if (!CalcDB.itemDict.TryGetValue(itemId, out data)) return true;
        bool raw = data.defaultAsOre || data.recipes.Count == 0;
        ItemConfig cfg;
        if (pref.itemConfigs.TryGetValue(itemId, out cfg))
        {
            raw = cfg.consideredAsOre || raw;
            if (cfg.forceNotOre && data.recipes.Count > 0) raw = false;
        }
        return raw;
    }

    /// <summary>
    /// Depth-first test of whether every way of making itemId consumes target. path stops cycles by
    /// returning false on a revisit. no caches items proven not to need target. Raw items never
    /// need it.
    /// </summary>
    private static bool MustNeed(UserPreference pref, int itemId, int target, HashSet<int> path, HashSet<int> no)
    {
        if (itemId == target) return true;
        if (no.Contains(itemId) || IsRaw(pref, itemId) || !path.Add(itemId)) return false;
        bool need;
        ItemConfig cfg;
        NormalizedRecipe main;
        if (pref.itemConfigs.TryGetValue(itemId, out cfg) && cfg.recipeID > 0 && CalcDB.recipeDict.TryGetValue(cfg.recipeID, out main))
            // the recipe actually chosen decides it
            need = RecipeNeeds(pref, main, target, path, no);
        else
        {
            need = true; // every option of an unpicked item must reach the target to count as a forced loop
            foreach (NormalizedRecipe r in CalcDB.itemDict[itemId].recipes)
                if (!RecipeNeeds(pref, r, target, path, no)) { need = false; break; }
        }
        // Removing the item from path lets other branches visit it again. Only negative results
        // are cached, because a true result can depend on the current path.
        path.Remove(itemId);
        if (!need) no.Add(itemId);
        return need;
    }

    /// <summary>
    /// A recipe needs the target when any ingredient with a positive count must need it; entries
    /// with zero or negative counts are ignored.
    /// </summary>
    private static bool RecipeNeeds(UserPreference pref, NormalizedRecipe r, int target, HashSet<int> path, HashSet<int> no)
    {
        for (int i = 0; i < r.resources.Length; i++)
            if (r.resourceCounts[i] > 0 && MustNeed(pref, r.resources[i], target, path, no)) return true;
        return false;
    }

    /// <summary>
    /// Recomputes each recipe's time in seconds from its prototype's ticks at 60 per second, so 120
    /// ticks become 2.0. Null entries, negative IDs and the factionate type are skipped, and a
    /// non-positive tick count leaves time unchanged.
    /// </summary>
    public static void SyncRecipeTimes()
    {
        if (CalcDB.recipeDict == null) return;
        foreach (NormalizedRecipe r in CalcDB.recipeDict.Values)
        {
            if (r == null || r.oriProto == null || r.ID < 0 || r.type == NormalizedRecipe.factionateType) continue;
            int ticks = r.oriProto.TimeSpend;
            if (ticks > 0) r.time = ticks / 60.0;
        }
    }

    /// <summary>
    /// Finds loops where a chosen recipe's ingredient cannot be made without the item itself. For
    /// example, A's recipe uses B and every recipe of B uses A. Such ingredients are marked raw so
    /// the solver treats them as inputs. Marks made earlier in the loop change later IsRaw results,
    /// so the outcome follows the iteration order of itemConfigs.
    /// </summary>
    public static void BreakForcedLoops(SolutionTree tree)
    {
        UserPreference pref = tree.userPreference;
        if (autoRaw == null) autoRaw = new HashSet<ItemConfig>();
        foreach (ItemConfig c in pref.itemConfigs.Values)
            if (autoRaw.Remove(c)) c.consideredAsOre = false;

        foreach (ItemConfig cfg in new List<ItemConfig>(pref.itemConfigs.Values)) // new configs may be added while iterating
        {
            NormalizedRecipe main;
            if (cfg.recipeID <= 0 || IsRaw(pref, cfg.ID) || !CalcDB.recipeDict.TryGetValue(cfg.recipeID, out main)) continue;
            // ingredients that cannot be made without this item
            List<int> forced = new List<int>();
            bool protectedRoot = false;
            for (int i = 0; i < main.resources.Length; i++)
            {
                int res = main.resources[i];
                // Each ingredient gets fresh path and no sets, so cached negatives from one search
                // do not leak into another.
                if (main.resourceCounts[i] <= 0 || IsRaw(pref, res) || !MustNeed(pref, res, cfg.ID, new HashSet<int>(), new HashSet<int>())) continue;
                forced.Add(res);
                ItemConfig rc;
                // An ingredient the user forced to be non-raw cannot be cut, so the loop is broken
                // at this item instead.
                if (pref.itemConfigs.TryGetValue(res, out rc) && rc.forceNotOre) protectedRoot = true;
            }
            if (forced.Count == 0) continue;

            // when such an ingredient is forced not to be raw, this item counts as raw
            // instead. Never applies when the item is a calculation target.
            if (protectedRoot)
            {
                // forceNotOre on the item, or the item being a target, leaves the loop unbroken.
                // The continue also skips marking the forced ingredients.
                if (!cfg.forceNotOre && !IsTarget(tree, cfg.ID))
                {
                    cfg.consideredAsOre = true;
                    autoRaw.Add(cfg);
                }
                continue;
            }
            foreach (int res in forced)
            {
                ItemConfig rc;
                // Ingredients without a config get a new one. This is why the outer loop walks
                // over a copy of the values.
                if (!pref.itemConfigs.TryGetValue(res, out rc)) { rc = new ItemConfig(res); pref.itemConfigs[res] = rc; }
                rc.consideredAsOre = true;
                autoRaw.Add(rc);
            }
        }
    }

    private static bool IsTarget(SolutionTree tree, int itemId)
    {
        foreach (ItemTarget t in tree.targets) if (t.itemId == itemId) return true;
        return false;
    }

    // ================= listed need numbers =================

    /// <summary>
    /// The need shown for an item node: a raw item whose need is fully covered by
    /// by-products and not by ore shows 0.
    /// </summary>
    public static double ListedNeed(ItemNode n)
    {
        // The comparisons allow 1e-3 of tolerance. Need 10, satisfied 9.9995, ore speed 0, with
        // by-product recipes present and the item counted as ore, shows 0.
        if (n.byProductRecipes.Count > 0 && n.speedFromOre <= 1e-3
            && n.satisfiedSpeed >= n.needSpeed - 1e-3 && n.IsOre(n.solutionTree.userPreference)) return 0.0;
        return n.needSpeed;
    }

    // ================= mark recipes shared by several rows =================

    /// <summary>
    /// When another item row builds the exact same recipe, this row's machines are the same
    /// buildings working for them. The number is kept (one build for both rows) and just
    /// put between parentheses.
    /// </summary>
    public static void MarkSharedRecipe(DSPCalculator.UI.UIItemNode ui)
    {
        // The first row in uiItemNodes with the same recipe ID keeps the plain number. Later rows
        // get parentheses and 45% alpha. Calling this again does not wrap the number twice,
        // because the "(" prefix is checked.
        if (ui.assemblerCountText == null || ui.itemNode == null || ui.itemNode.mainRecipe == null || ui.parentCalcWindow == null) return;
        DSPCalculator.UI.UIItemNode firstOwner = null;
        foreach (DSPCalculator.UI.UIItemNode o in ui.parentCalcWindow.uiItemNodes)
            if (o.itemNode != null && o.itemNode.mainRecipe != null && o.itemNode.mainRecipe.ID == ui.itemNode.mainRecipe.ID) { firstOwner = o; break; }

        UIButton b = (UIButton)ui.assemblerCountTextObj.GetComponent(typeof(UIButton));
        string text = ui.assemblerCountText.text;
        bool marked = text.StartsWith("(");
        if (firstOwner == null || firstOwner == ui)
        {
            // Unwrapping drops the first and last characters, the parentheses added below.
            if (marked) ui.assemblerCountText.text = text.Substring(1, text.Length - 2);
            ui.assemblerCountText.color = DSPCalculator.UI.UICalcWindow.TextWhiteColor;
            return;
        }
        if (!marked) ui.assemblerCountText.text = "(" + text + ")";
        Color c = DSPCalculator.UI.UICalcWindow.TextWhiteColor;
        ui.assemblerCountText.color = new Color(c.r, c.g, c.b, 0.45f);
        if (b != null)
        {
            b.tips.tipTitle = "Shared machines";
            b.tips.tipText = "Same " + ((Proto)ui.itemNode.mainRecipe.recipeNorm.oriProto).name + " machines as the "
                + Utils.GetItemName(firstOwner.itemNode.itemId) + " row. Build them once.";
        }
    }

    // ================= item sources summary =================

    private static void AddSourceCard(DSPCalculator.UI.UICalcWindow w, int focusItem, Sprite icon, double speed, string title, string text)
    {
        // The card is built around a new ItemNode with speed 0 for focusItem. Its number, icon and
        // tooltip are then replaced. The tip's item id is set to 0 and a fixed width of 220 is
        // used.
        DSPCalculator.UI.UIItemNodeSimple card = new DSPCalculator.UI.UIItemNodeSimple(new ItemNode(focusItem, 0.0, w.solution), false, w, false, false);
        card.outputText.text = Utils.KMG(speed);
        Transform icon2 = card.obj.transform.Find("icon");
        ((Image)icon2.GetComponent(typeof(Image))).sprite = icon;
        UIButton b = (UIButton)icon2.GetComponent(typeof(UIButton));
        b.tips.itemId = 0;
        b.tips.tipTitle = title;
        b.tips.tipText = text;
        b.tips.width = 220;
        w.uiSideItemNodes.Add(card);
    }

    /// <summary>
    /// Where each item with by-products comes from: every recipe producing it plus
    /// the supply from outside, in rows of three side cards.
    /// </summary>
    public static void AddSourcesSection(DSPCalculator.UI.UICalcWindow w)
    {
        // Cards fill a grid three columns wide. Only items with by-product recipes and at least
        // two sources, counting ore, are listed. A main recipe plus one by-product qualifies; a
        // single by-product with no ore does not.
        if (w.solution == null || w.solution.itemNodes == null || w.uiSideItemNodes == null) return;
        bool started = false;
        foreach (ItemNode n in w.solution.itemNodes.Values)
        {
            if (n.byProductRecipes.Count == 0) continue;
            List<RecipeInfo> sources = new List<RecipeInfo>();
            // The main recipe counts only when its machine count exceeds 1e-3.
            if (n.mainRecipe != null && n.mainRecipe.count > 1e-3) sources.Add(n.mainRecipe);
            // A by-product entry equal to the main recipe is skipped so that it is not listed
            // twice.
            foreach (RecipeInfo r in n.byProductRecipes) if (r != n.mainRecipe) sources.Add(r);
            bool ore = n.speedFromOre > 1e-3;
            if (sources.Count + (ore ? 1 : 0) < 2) continue;

            // Done once: the current row is padded, then a row holds the header and two blanks.
            if (!started)
            {
                while (w.uiSideItemNodes.Count % 3 != 0) w.uiSideItemNodes.Add(new DSPCalculator.UI.UIItemNodeSimple("", w));
                w.uiSideItemNodes.Add(new DSPCalculator.UI.UIItemNodeSimple("Item sources", w));
                w.uiSideItemNodes.Add(new DSPCalculator.UI.UIItemNodeSimple("", w));
                w.uiSideItemNodes.Add(new DSPCalculator.UI.UIItemNodeSimple("", w));
                started = true;
            }

            // the item's own card, then one card per producing recipe
            DSPCalculator.UI.UIItemNodeSimple head = new DSPCalculator.UI.UIItemNodeSimple(n, false, w, false, false);
            head.outputText.text = Utils.KMG(n.satisfiedSpeed);
            w.uiSideItemNodes.Add(head);

            string itemName = Utils.GetItemName(n.itemId);
            foreach (RecipeInfo r in sources)
            {
                // Each item's own card stays in the first column. Starting a new row puts a blank
                // there, so source cards always fill the second and third columns.
                if (w.uiSideItemNodes.Count % 3 == 0) w.uiSideItemNodes.Add(new DSPCalculator.UI.UIItemNodeSimple("", w));
                NormalizedRecipe rn = r.recipeNorm;
                // The card icon uses the recipe's first product, or the item if there are none,
                // and the speed is this recipe's output of the item.
                AddSourceCard(w, rn.products.Length > 0 ? rn.products[0] : n.itemId, rn.oriProto.iconSprite,
                    r.GetOutputSpeedByItemId(n.itemId),
                    ((Proto)rn.oriProto).name,
                    itemName + " from this recipe" + (r == n.mainRecipe ? " (main product)" : " (by-product)"));
            }
            if (ore)
            {
                if (w.uiSideItemNodes.Count % 3 == 0) w.uiSideItemNodes.Add(new DSPCalculator.UI.UIItemNodeSimple("", w));
                AddSourceCard(w, n.itemId, DSPCalculator.UI.UIItemNodeSimple.oreSprite, n.speedFromOre,
                    "Raw", itemName + " supplied from outside (Raw Resources Demands)");
            }
            while (w.uiSideItemNodes.Count % 3 != 0) w.uiSideItemNodes.Add(new DSPCalculator.UI.UIItemNodeSimple("", w));
        }
    }

    // ================= prefer the recipe whose main output is the item =================

    public static void GBPreferMainOutputRecipes()
    {
        // Only when the GB flag is set. For each item with two or more recipes whose first recipe
        // does not list the item as its first product, the earliest later recipe that does and is
        // not an alternative moves to the front. The other recipes keep their order.
        if (!DSPCalculator.Compatibility.CompatManager.GB) return;
        foreach (KeyValuePair<int, ItemData> p in CalcDB.itemDict)
        {
            List<NormalizedRecipe> c = p.Value.recipes;
            if (c.Count < 2) continue;
            if (c[0].products.Length > 0 && c[0].products[0] == p.Key) continue;
            for (int i = 1; i < c.Count; i++)
            {
                if (c[i].products.Length > 0 && c[i].products[0] == p.Key && !CalculatorPatch.Patches.IsAlternative(c[i]))
                {
                    NormalizedRecipe g = c[i];
                    c.RemoveAt(i);
                    c.Insert(0, g);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Fixed table of which recipe types each machine type may also run; unlisted machine types
    /// accept none.
    /// </summary>
    private static bool GBFilterAccepts(int machineType, int recipeType)
    {
        switch (machineType)
        {
            case 12: return recipeType == 2 || recipeType == 3 || recipeType == 4 || recipeType == 5 || recipeType == 9 || recipeType == 10 || recipeType == 15 || recipeType == 16;
            case 17: return recipeType == 2 || recipeType == 3 || recipeType == 16;
            case 18: return recipeType == 4 || recipeType == 9;
            case 19: return recipeType == 1 || recipeType == 11 || recipeType == 13;
            default: return false;
        }
    }

    /// <summary>
    /// Adds each known assembler to every recipe-type bucket its machine type accepts. The Contains
    /// check means repeated calls add no duplicates.
    /// </summary>
    public static void AddGBFilterMachines()
    {
        if (!DSPCalculator.Compatibility.CompatManager.GB) return;
        foreach (ItemProto item in LDB.items.dataArray)
        {
            if (item == null) continue;
            ModelProto model = LDB.models.Select(item.ModelIndex);
            PrefabDesc prefab = model == null ? null : model.prefabDesc;
            AssemblerData assembler;
            if (prefab == null || !prefab.isAssembler || !CalcDB.assemblerDict.TryGetValue(((Proto)item).ID, out assembler)) continue;
            int machineType = (int)prefab.assemblerRecipeType;
            foreach (KeyValuePair<int, List<AssemblerData>> bucket in CalcDB.assemblerListByType)
            {
                if (!GBFilterAccepts(machineType, bucket.Key) || bucket.Value.Contains(assembler)) continue;
                bucket.Value.Add(assembler);
            }
        }
    }

    // ================= how fast machines actually work =================

    /// <summary>The speed multiplier of one recipe: the base multiplier plus the bonus factor.</summary>
    private static double Multiplier(RecipeInfo r, double baseMultiplier)
    {
        // Base 1.25 with bonusFactor 2 gives 1.25 + 2 - 1 = 2.25.
        return baseMultiplier + r.bonusFactor - 1.0;
    }

    // ================= base multipliers =================

    private static double BaseMultiplier(RecipeInfo r, int itemId)
    {
        // The increase-level bonus is added only for isInc recipes whose level indexes inside
        // Cargo.incTableMilli.
        double multi = 1.0 + r.CalcOutputDiracInc(itemId) + r.bonusInc; // output bonus and bonus increment
        int l = r.incLevel;
        if (r.isInc && l >= 0 && l < Cargo.incTableMilli.Length) multi += Utils.GetIncMilli(l, r.userPreference); // this recipe's increment level
        return multi;
    }

    /// <summary>Opt-in (UserPreference.inferior): item 1501 made as the first product without useIA
    /// yields one extra unit per craft.</summary>
    private static bool Inferior(RecipeInfo r, int itemId, int firstProduct)
    {
        return r.userPreference.inferior && itemId == 1501 && firstProduct == 1501 && !r.useIA;
    }

    /// <summary>Machine count needed for the given output speed of an item.</summary>
    public static double CalcCountByOutputSpeed(RecipeInfo r, int itemId, double speed)
    {
        // Returns 0 for an item the recipe does not produce. Speed 3 with productCounts 2, time 4
        // and multiplier 1.5 needs 3 / 2 * 4 / 1.5 = 4 machines. In the Inferior case with
        // productCounts[0] of 1, the speed is halved first.
        int index;
        if (!r.productIndices.TryGetValue(itemId, out index)) return 0.0;
        NormalizedRecipe n = r.recipeNorm;
        if (Inferior(r, itemId, n.products[0])) speed *= n.productCounts[0] / (double)(n.productCounts[0] + 1); // the extra unit covers part of the speed
        return speed / n.productCounts[index] * n.time / Multiplier(r, BaseMultiplier(r, itemId)); // 1 machine's output = productCounts / time * multiplier
    }

    /// <summary>Output speed of an item at the given machine count.</summary>
    public static double GetOutputSpeedByChangedCount(RecipeInfo r, int itemId, double changedCount)
    {
        // This is the inverse of CalcCountByOutputSpeed: 4 machines with the same numbers give 4 *
        // 2 / 4 * 1.5 = 3. A non-product logs a warning and returns 0.
        int index;
        if (!r.productIndices.TryGetValue(itemId, out index)) { Utils.logger.LogWarning("Output requested for item " + itemId.ToString() + " that recipe " + r.ID.ToString() + " does not produce."); return 0.0; }
        NormalizedRecipe n = r.recipeNorm;
        return (Inferior(r, itemId, n.products[0]) ? (n.productCounts[0] + 1) / (double)n.productCounts[0] : 1.0) * changedCount * n.productCounts[index] / n.time * Multiplier(r, BaseMultiplier(r, itemId));
    }

    /// <summary>Output speed of the original recipe's result at the given index and machine count.</summary>
    public static double GetOutputSpeedOriProto(RecipeInfo r, int index, double changedCount)
    {
        // Counts come from the prototype's Results and ResultCounts rather than the normalized
        // products, while the time still comes from the normalized recipe.
        RecipeProto p = r.recipeNorm.oriProto;
        int itemId = p.Results[index];
        return (Inferior(r, itemId, p.Results[0]) ? (p.ResultCounts[0] + 1) / (double)p.ResultCounts[0] : 1.0) * changedCount * p.ResultCounts[index] / r.recipeNorm.time * Multiplier(r, BaseMultiplier(r, itemId));
    }
}
