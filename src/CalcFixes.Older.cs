/*
 * Adjusts the production calculator in four ways: it resizes labels and shifts switches to fit its
 * windows, saves and restores windows with the game save, marks items as raw to break production
 * loops that the solver cannot close, and supplies its own output-rate and recipe-list math.
 * Saving writes every window straight away. Loading only fills the pending lists, and
 * ApplyPendingWindows rebuilds the windows later, once the game and CalcDB are ready.
 * BreakForcedLoops sets consideredAsOre on configs and records them in autoRaw, and ClearAutoRaw
 * and SaveWindows undo only those flags. The rate helpers share BaseMultiplier, Multiplier and
 * Inferior, so machine counts and output speeds are exact inverses of each other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DSPCalculator.Compatibility;
using DSPCalculator.Logic;
using DSPCalculator.UI;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static class CalcFixes
{
    /// <summary>
    /// Configs whose consideredAsOre flag was set here rather than by the user. It stays null until
    /// the first BreakForcedLoops call, and only flags in this set are ever reset, so raw choices
    /// made by the user are left alone.
    /// </summary>
    static HashSet<ItemConfig> autoRaw;
    /// <summary>
    /// Saved window strings waiting for ApplyPendingWindows, where null means nothing is pending.
    /// LoadWindows assigns it last, so it is never non-null while the lists below are half filled.
    /// </summary>
    static List<string> pendingData;
    /// <summary>
    /// Parallel to pendingData by index: saved local x, local y and large-window flag of each
    /// window.
    /// </summary>
    static List<float> pendingX, pendingY;
    static List<bool> pendingLarge;
    /// <summary>
    /// Number of leading pendingData entries that were closed windows when saved.
    /// </summary>
    static int pendingClosed;

    // Make the check-box labels wrap inside the visible width of the side panel.
    public static void FitCheckBoxLabels(UICalcWindow w)
    {
        if (w == null || w.txtRoundUp == null) return;
        // All label edges are compared in the local space of this group, the grandparent of the
        // round-up label.
        Transform group = w.txtRoundUp.transform.parent.parent;
        // The right limit is the viewport's right edge converted into group space, with 250 used
        // when there is no viewport. For example, a viewport edge at group x 300 lets the last
        // three labels run to 294.
        RectTransform scrollViewport = group.parent != null ? group.parent.parent as RectTransform : null;
        float right = scrollViewport != null
            ? group.InverseTransformPoint(scrollViewport.TransformPoint(new Vector3(scrollViewport.rect.xMax, 0, 0))).x
            : 250f;
        // These labels get fixed right limits of 106 and 212 in group space, while the last three
        // run to the viewport edge less a 6-unit margin.
        FitLabel(w.txtBluebuff, group, 106f);
        FitLabel(w.txtEnergyBurst, group, 106f);
        FitLabel(w.txtDirac, group, 106f);
        FitLabel(w.txtInferior, group, 106f);
        FitLabel(w.txtIncMilli, group, 212f);
        FitLabel(w.txtAccMilli, group, 212f);
        FitLabel(w.txtRoundUp, group, right - 6f);
        FitLabel(w.txtSolveProlifer, group, right - 6f);
        FitLabel(w.txtMixbelt, group, right - 6f);
    }

    static void FitLabel(Text text, Transform group, float right)
    {
        if (text == null) return;
        RectTransform rect = text.rectTransform;
        RectTransform parent = rect.parent as RectTransform;
        if (parent == null) return;
        // left is in group space so it can be compared with right. localLeft is measured from the
        // parent's left edge because SetInsetAndSizeFromParentEdge takes its inset from that edge.
        // For example, left 40 with right 106 gives a width of 66.
        float left = group.InverseTransformPoint(rect.TransformPoint(new Vector3(rect.rect.xMin, 0, 0))).x;
        float localLeft = parent.InverseTransformPoint(rect.TransformPoint(new Vector3(rect.rect.xMin, 0, 0))).x - parent.rect.xMin;
        float width = right - left;
        // A label that starts within 20 units of its limit, or past it, is left unchanged.
        if (width < 20f) return;

        // On later calls best-fit is already on, so the sizes set on the first call are kept.
        if (!text.resizeTextForBestFit) {
            text.resizeTextMaxSize = text.fontSize;              // never larger: aligned rows keep one size
            // The minimum is the smaller of 9 and the font size, so it never exceeds the maximum.
            text.resizeTextMinSize = Mathf.Min(9, text.fontSize);
            text.resizeTextForBestFit = true;
        }
        text.horizontalOverflow = HorizontalWrapMode.Wrap;
        // Text that does not fit the 20-unit height is cut off rather than spilling over the rows
        // below.
        text.verticalOverflow = VerticalWrapMode.Truncate;
        rect.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, localLeft, width);
        rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 20f);   // room for wrapped second line
    }

    // Shift the inc switch row left so the switch, with its thumb in the enabled
    // position, stays inside the visible part of the scroll view.
    public static void FitIncSwitch(UIItemNode ui)
    {
        if (ui == null || ui.incToggleObj == null || ui.parentCalcWindow == null || ui.parentCalcWindow.contentScrollRect == null) return;
        Transform content = ui.incToggleObj.transform;
        RectTransform sw = content.Find("inc-switch") as RectTransform;
        RectTransform thumb = content.Find("inc-switch/switch-thumb") as RectTransform;
        ScrollRect scroll = ui.parentCalcWindow.contentScrollRect;
        RectTransform viewport = scroll.viewport != null ? scroll.viewport : scroll.transform as RectTransform;
        // A positive parent scale is required because OverflowLocal divides by it.
        if (sw == null || thumb == null || viewport == null || content.parent == null || content.parent.lossyScale.x <= 0) return;

        Vector3[] c = new Vector3[4];
        // Unity returns world corners in the order bottom-left, top-left, top-right, bottom-right,
        // so c[2].x is a right edge and c[0].x is a left edge.
        viewport.GetWorldCorners(c);
        float visibleRight = c[2].x;
        // When the vertical scrollbar is showing, its left edge becomes the visible limit.
        if (scroll.verticalScrollbar != null && scroll.verticalScrollbar.gameObject.activeInHierarchy) {
            RectTransform bar = scroll.verticalScrollbar.transform as RectTransform;
            bar.GetWorldCorners(c);
            visibleRight = Mathf.Min(visibleRight, c[0].x);
        }

        sw.GetWorldCorners(c);
        float swRight = c[2].x;
        thumb.GetWorldCorners(c);
        // Estimates where the thumb's right edge would be if its anchored x were 10, converting
        // the gap into world units with the parent's scale. For example, a thumb at x -10 with
        // scale 1 adds 20. The switch's own right edge is used if that is further right.
        float enabledRight = Mathf.Max(swRight, c[2].x + (10f - thumb.anchoredPosition.x) * thumb.parent.lossyScale.x);
        float overflow = OverflowLocal(enabledRight, visibleRight, content.parent.lossyScale.x);
        // The row only ever moves left. After one shift the overflow comes out at zero or below,
        // so calling this again does not move it further.
        if (overflow > 0f) content.localPosition -= new Vector3(overflow, 0, 0);
    }

    // Local shift that brings the right edge under the limit, plus a small margin.
    public static float OverflowLocal(float rightWorld, float limitWorld, float scale)
    {
        // The world overflow is converted to parent-local units and an 8-unit margin is added. For
        // example, right 510, limit 500 and scale 2 give 5 + 8 = 13. A zero or negative scale
        // gives 0.
        return scale <= 0f ? 0f : (rightWorld - limitWorld) / scale + 8f;
    }

    // --- save/load: remember which windows (and their edits) exist ---

    // Format: version 1, number of closed windows, window count, then per window
    // its copied data, position and size. Closed windows come first.
    public static void SaveWindows(BinaryWriter w)
    {
        // Closed windows are collected first, so their count marks how many leading entries to
        // close again on load. Windows without a windowObj are skipped entirely.
        var list = new List<UICalcWindow>();
        if (WindowsManager.closedWindows != null)
            foreach (UICalcWindow win in WindowsManager.closedWindows)
                if (win.windowObj != null) list.Add(win);
        int closed = list.Count;
        if (WindowsManager.windows != null)
            foreach (UICalcWindow win in WindowsManager.windows)
                if (win.windowObj != null) list.Add(win);

        // The flags set by this class are lifted while win.Copy() runs and restored in finally,
        // even if a write throws.
        var autos = autoRaw == null ? new List<ItemConfig>() : new List<ItemConfig>(autoRaw);
        foreach (ItemConfig c in autos) c.consideredAsOre = false;
        try {
            // The version number must match the check in LoadWindows, and the fields must stay in
            // the same order as they are read there.
            w.Write(1);
            w.Write(closed);
            w.Write(list.Count);
            foreach (UICalcWindow win in list) {
                Vector3 pos = win.windowObj.transform.localPosition;
                w.Write(win.Copy());
                w.Write(pos.x);
                w.Write(pos.y);
                w.Write(win.isLargeWindow);
            }
        } finally {
            foreach (ItemConfig c in autos) c.consideredAsOre = true;
        }
    }

    // Read the windows written by SaveWindows; ApplyPendingWindows opens them later.
    public static void LoadWindows(BinaryReader r)
    {
        // pendingData is cleared first, so a wrong version or a failed read leaves nothing
        // pending.
        pendingData = null;
        if (r.ReadInt32() != 1) return;
        int closed = r.ReadInt32();
        int count = r.ReadInt32();
        var data = new List<string>();
        pendingX = new List<float>();
        pendingY = new List<float>();
        pendingLarge = new List<bool>();
        // Each entry is read as string, float, float, bool, the same order SaveWindows writes it.
        for (int i = 0; i < count; i++) {
            data.Add(r.ReadString());
            pendingX.Add(r.ReadSingle());
            pendingY.Add(r.ReadSingle());
            pendingLarge.Add(r.ReadBoolean());
        }
        pendingClosed = closed;
        pendingData = data;
    }

    /// <summary>
    /// ApplyPendingWindows does nothing until LoadWindows fills pendingData again. The other
    /// pending lists are simply ignored.
    /// </summary>
    public static void ClearPendingWindows()
    {
        pendingData = null;
    }

    // Replace the current windows with the loaded ones once the game and the
    // calculator are ready.
    public static void ApplyPendingWindows()
    {
        // An early return keeps the pending data, so a later call can still apply it.
        if (pendingData == null || !GameMain.isRunning || DSPGame.IsMenuDemo || !CalcDB.inited || WindowsManager.windows == null) return;
        var data = pendingData;
        // Pending data is taken before rebuilding, so a failure partway through is not retried on
        // the next call.
        pendingData = null;
        // First replace the currently open windows.
        for (int i = WindowsManager.windows.Count - 1; i >= 0; i--)
            WindowsManager.windows[i].CloseWindow();
        // Destroy the windows that were already closed.
        foreach (UICalcWindow w in WindowsManager.closedWindows)
            Object.Destroy(w.windowObj);
        WindowsManager.closedWindows.Clear();
        for (int i = 0; i < data.Count; i++) {
            // A window whose data fails to paste is still kept at its saved position, and only a
            // warning is logged.
            UICalcWindow w = WindowsManager.OpenOne(true);
            if (!w.TryPaste(data[i])) DSPCalculator.Utils.logger.LogWarning("Saved calculator window " + i + " could not be restored.");
            Vector3 p = w.windowObj.transform.localPosition;
            w.windowObj.transform.localPosition = new Vector3(pendingX[i], pendingY[i], p.z);
            w.isLargeWindow = pendingLarge[i];
            // Reproduces the saved split between closed and open windows. For example, with closed
            // = 2 and count = 5, windows 0 and 1 are closed again and 2 to 4 stay open.
            if (i < pendingClosed) w.CloseWindow();
        }
    }

    // Whether the item is treated as a raw resource under these preferences.
    static bool IsRaw(UserPreference pref, int itemId)
    {
        ItemData item;
        // An item unknown to CalcDB counts as raw, which also ends the recursions in MustNeed and
        // Walk.
        if (!CalcDB.itemDict.TryGetValue(itemId, out item)) return true;
        // Because an item without recipes is always raw here, every non-raw item that reaches
        // MustNeed or Walk has at least one recipe.
        bool raw = item.defaultAsOre || item.recipes.Count == 0;
        ItemConfig c;
        if (pref.itemConfigs.TryGetValue(itemId, out c)) {
            raw |= c.consideredAsOre;
            if (c.forceNotOre && item.recipes.Count > 0) raw = false;   // override wins
        }
        return raw;
    }

    // Whether making `itemId` (with its chosen recipe, or with every one of its
    // recipes) necessarily consumes `target`. path = current recursion chain;
    // no = items known not to need it.
    static bool MustNeed(UserPreference pref, int itemId, int target,
                         HashSet<int> path, HashSet<int> no)
    {
        // Reaching the target ends the search successfully.
        if (itemId == target) return true;
        // If path.Add fails, the item is already in the current chain, so a cycle that does not
        // reach the target counts as not needing it.
        if (no.Contains(itemId) || IsRaw(pref, itemId) || !path.Add(itemId)) return false;

        bool need;
        ItemConfig cfg;
        NormalizedRecipe chosen;
        if (pref.itemConfigs.TryGetValue(itemId, out cfg) && cfg.recipeID > 0
            && CalcDB.recipeDict.TryGetValue(cfg.recipeID, out chosen))
            need = RecipeNeeds(pref, chosen, target, path, no);
        else {
            // With no usable chosen recipe, the item needs the target only if every one of its
            // recipes does. A chosen ID missing from recipeDict also falls through to this branch.
            need = true;                                      // any recipe may win
            foreach (NormalizedRecipe recipe in CalcDB.itemDict[itemId].recipes)
                if (!RecipeNeeds(pref, recipe, target, path, no)) { need = false; break; }
        }
        // The item is taken off the chain so other branches can visit it. Only negative results
        // are cached in no, and positives are recomputed.
        path.Remove(itemId);
        if (!need) no.Add(itemId);
        return need;
    }

    static bool RecipeNeeds(UserPreference pref, NormalizedRecipe r, int target,
                            HashSet<int> path, HashSet<int> no)
    {
        // An input with a zero or negative count is not consumed, so it cannot make the recipe
        // need the target.
        for (int i = 0; i < r.resources.Length; i++)
            if (r.resourceCounts[i] > 0 && MustNeed(pref, r.resources[i], target, path, no))
                return true;
        return false;
    }

    // Set each recipe's time from the game's TimeSpend (60 ticks per second).
    // Fractionate recipes keep their own time.
    public static void SyncRecipeTimes()
    {
        if (CalcDB.recipeDict == null) return;
        foreach (NormalizedRecipe recipe in CalcDB.recipeDict.Values) {
            // Recipes with a negative ID and fractionate recipes keep the time they already have.
            if (recipe == null || recipe.oriProto == null ||
                recipe.ID < 0 || recipe.type == NormalizedRecipe.factionateType) continue;
            int seconds = recipe.oriProto.TimeSpend;
            // TimeSpend is converted from ticks, so 120 becomes 2.0 seconds. A zero or negative
            // TimeSpend keeps the existing time.
            if (seconds > 0) recipe.time = seconds / 60.0;
        }
    }

    // Undo the raw flags set automatically here, so a solve sees the user's own settings.
    public static void ClearAutoRaw(UserPreference userPreference)
    {
        if (autoRaw == null || userPreference == null) return;
        // Only configs in this preference are reset and removed. Entries from other preferences
        // stay in autoRaw.
        foreach (ItemConfig cfg in userPreference.itemConfigs.Values)
            if (autoRaw.Remove(cfg)) cfg.consideredAsOre = false;
    }

    // For each item whose chosen recipe closes a loop with a gain of at least 0.95,
    // mark the loop's inputs as raw. If one of those inputs is forced to be made,
    // mark the item itself as raw instead, unless it is forced or a target.
    public static void BreakForcedLoops(SolutionTree tree)
    {
        UserPreference pref = tree.userPreference;
        if (autoRaw == null) autoRaw = new HashSet<ItemConfig>();
        // Flags from the previous solve are undone first, so loops are judged again from the
        // user's own settings.
        ClearAutoRaw(pref);
        // Iterates over a copy of the values because the loop below may add new configs to the
        // dictionary.
        foreach (ItemConfig cfg in new List<ItemConfig>(pref.itemConfigs.Values)) {
            NormalizedRecipe recipe;
            // Skips items with no chosen recipe, items that are already raw, and chosen recipes
            // missing from recipeDict.
            if (cfg.recipeID <= 0 || IsRaw(pref, cfg.ID)
                || !CalcDB.recipeDict.TryGetValue(cfg.recipeID, out recipe)) continue;
            // When there is no loop, LoopThrough returns an empty list that is still passed to
            // Loops.Gain. Anything below 0.95 is left alone.
            double gain = Loops.Gain(pref, LoopThrough(tree, cfg.ID));
            if (gain < 0.95) continue;
            List<int> loop = new List<int>();
            bool forced = false;
            // Collects the non-raw inputs that cannot be made without this item. For example, if
            // A's recipe uses B and every recipe of B needs A, then B is collected.
            for (int i = 0; i < recipe.resources.Length; i++) {
                int in_ = recipe.resources[i];
                if (recipe.resourceCounts[i] <= 0 || IsRaw(pref, in_)) continue;
                if (!MustNeed(pref, in_, cfg.ID, new HashSet<int>(), new HashSet<int>())) continue;
                loop.Add(in_);
                ItemConfig override_;
                if (pref.itemConfigs.TryGetValue(in_, out override_) && override_.forceNotOre) forced = true;
            }
            if (loop.Count == 0) continue;
            // When a collected input is forced to be made, the item itself becomes raw instead. If
            // the item is forced too, or is a target, nothing is changed.
            if (forced) {
                if (!cfg.forceNotOre && !IsTarget(tree, cfg.ID)) {
                    cfg.consideredAsOre = true;
                    autoRaw.Add(cfg);
                }
                continue;
            }
            foreach (int in_ in loop) {
                ItemConfig c;
                // An input without a config gets a new one, added to the preference, so the flag
                // can be stored.
                if (!pref.itemConfigs.TryGetValue(in_, out c)) c = pref.itemConfigs[in_] = new ItemConfig(in_);
                c.consideredAsOre = true;
                autoRaw.Add(c);
            }
        }
    }

    static bool IsTarget(SolutionTree tree, int itemId)
    {
        // Compares by item ID against every target of the tree.
        foreach (ItemTarget target in tree.targets)
            if (target.itemId == itemId) return true;
        return false;
    }

    // Make the item instead of taking it as raw. If that fails because the item
    // closes a production loop, tell the player which loop it is.
    public static void RemoveFromRaw(UIItemNodeSimple ui)
    {
        double speed;
        // If the speed text does not parse, speed stays 0.
        double.TryParse(ui.parentCalcWindow.speedInputObj.GetComponent<InputField>().text, out speed);
        List<int> loop;
        bool solved = MakeInstead(ui.parentCalcWindow.solution, ui.itemNode.itemId, speed, out loop);
        // The window is refreshed after both success and failure, since MakeInstead always ends
        // with a solve.
        ui.parentCalcWindow.RefreshAll();
        // A found loop starts and ends with the same item, for example [A, B, A], so it always has
        // at least two entries. On success the list is empty and no tip is shown.
        if (!solved && loop.Count > 1) {
            var names = new List<string>();
            foreach (int id in loop) names.Add(DSPCalculator.Utils.GetItemName(id));
            UIRealtimeTip.Popup(DSPCalculator.Utils.GetItemName(loop[0]) +
                " is not made: it closes a production loop\n" + string.Join(" -> ", names.ToArray()) +
                "\nThe calculator cannot make every item of a loop. Keep one of them as a raw resource.", false, 0);
        }
    }

    // Right-clicking the icon of an item that has recipes toggles it as a raw resource.
    public static void RightClickToRaw(UIItemNode ui)
    {
        ItemData item;
        // Only items that have recipes can be toggled, because an item without recipes is always
        // raw.
        if (ui.itemNode == null || ui.obj == null || !CalcDB.itemDict.TryGetValue(ui.itemNode.itemId, out item) || item.recipes.Count == 0) return;
        Transform icon = ui.obj.transform.Find("icon");
        UIButton button = icon == null ? null : (UIButton)icon.GetComponent(typeof(UIButton));
        if (button != null)
            button.onRightClick += (int button_) => ui.OnConsiderAsRawOreButtonClick();
    }

    // --- loops & the forced-raw button ---

    public static List<int> LoopThrough(SolutionTree solution, int itemId)
    {
        // On success the path starts and ends with the item, for example [A, B, C, A]. With no
        // loop an empty list is returned.
        var loop = new List<int>();
        var dead = new HashSet<int>();
        if (!Walk(solution.userPreference, itemId, itemId, loop, dead)) return new List<int>();
        return loop;
    }

    // Depth-first search along each item's chosen (or first) recipe until the
    // target is reached again. dead = items from which the target was not found.
    static bool Walk(UserPreference pref, int item, int target, List<int> path, HashSet<int> dead)
    {
        // path.Count > 0 stops the starting item from matching itself before any step is taken.
        if (path.Count > 0 && item == target) { path.Add(item); return true; }
        // dead caches items already searched without success. An item already on the path is a
        // cycle that bypasses the target, and raw items are not expanded.
        if (dead.Contains(item) || path.Contains(item) || IsRaw(pref, item)) return false;
        NormalizedRecipe recipe = null;
        ItemConfig cfg;
        if (pref.itemConfigs.TryGetValue(item, out cfg) && cfg.recipeID > 0)
            CalcDB.recipeDict.TryGetValue(cfg.recipeID, out recipe);
        // Falls back to the first recipe when none is chosen or the chosen ID is unknown. Items
        // reaching this point are in itemDict and have recipes, because IsRaw returned false.
        if (recipe == null) recipe = CalcDB.itemDict[item].recipes[0];
        path.Add(item);
        for (int i = 0; i < recipe.resources.Length; i++)
            if (recipe.resourceCounts[i] > 0 && Walk(pref, recipe.resources[i], target, path, dead))
                return true;
        // Backtracks on failure and marks the item as dead, so it is not searched again from this
        // start.
        path.RemoveAt(path.Count - 1);
        dead.Add(item);
        return false;
    }

    // Force the item to be made rather than taken as raw. If the solve fails,
    // restore its config, solve again and return the loop the item closes.
    public static bool MakeInstead(SolutionTree solution, int itemId, double speed, out List<int> loop)
    {
        loop = new List<int>();
        UserPreference pref = solution.userPreference;
        // The previous flags are kept so that a failed attempt can restore the config exactly as
        // it was.
        bool had = pref.itemConfigs.TryGetValue(itemId, out ItemConfig cfg);
        bool oldNotOre = had && cfg.forceNotOre;
        bool oldOre = had && cfg.consideredAsOre;
        // A config created here is removed again if the solve fails.
        if (!had) cfg = pref.itemConfigs[itemId] = new ItemConfig(itemId);
        cfg.forceNotOre = true;
        cfg.consideredAsOre = false;
        if (TrySolve(solution, speed)) return true;
        // The loop is traced while forceNotOre is still set, because a raw item would stop Walk at
        // its very first step.
        loop = LoopThrough(solution, itemId);
        if (had) {
            cfg.forceNotOre = oldNotOre;
            cfg.consideredAsOre = oldOre;
        } else pref.itemConfigs.Remove(itemId);
        // Solves again with the restored settings, so the window is left with the earlier
        // solution. The result is ignored.
        TrySolve(solution, speed);
        return false;
    }

    // A NullReferenceException from ReSolve counts as a failed solve.
    static bool TrySolve(SolutionTree solution, double speed)
    {
        // Returns ReSolve's own result, and any other exception type still propagates.
        try { return solution.ReSolve(speed); }
        catch (System.NullReferenceException) { return false; }
    }

    // An item fully covered by by-products and not drawn from raw shows no need
    // of its own, unless its own main recipe actually runs.
    public static double ListedNeed(ItemNode node)
    {
        // The item qualifies only if it has by-product recipes, takes at most 0.001 from raw, and
        // its satisfied speed is within 0.001 of its need.
        if (node.byProductRecipes.Count > 0 && node.speedFromOre <= 0.001 && node.satisfiedSpeed >= node.needSpeed - 0.001) {
            // Even then the need is hidden only if the item is ore, has no main recipe, its main
            // recipe runs at most 0.001, or the main recipe is itself one of the by-product
            // recipes. For example, need 60, satisfied 60, raw 0 and main count 0 gives 0.
            if (node.IsOre(node.solutionTree.userPreference) || node.mainRecipe == null || node.mainRecipe.count <= 0.001
                || node.byProductRecipes.Contains(node.mainRecipe))
                return 0d;
        }
        return node.needSpeed;
    }

    // Rows after the first one that uses the same recipe show their machine count
    // in brackets and dimmed, with a tip that the machines are shared.
    public static void MarkSharedRecipe(UIItemNode ui)
    {
        if (ui.assemblerCountText == null || ui.itemNode == null || ui.itemNode.mainRecipe == null || ui.parentCalcWindow == null) return;
        // first is the earliest row in uiItemNodes order with the same main recipe ID, which may
        // be this row itself.
        UIItemNode first = null;
        foreach (UIItemNode other in ui.parentCalcWindow.uiItemNodes) {
            if (other.itemNode != null && other.itemNode.mainRecipe != null && other.itemNode.mainRecipe.ID == ui.itemNode.mainRecipe.ID) {
                first = other;
                break;
            }
        }
        UIButton button = (UIButton)ui.assemblerCountTextObj.GetComponent(typeof(UIButton));
        string text = ui.assemblerCountText.text;
        // A leading bracket means the row is already marked, so repeated calls neither double nor
        // lose the brackets. Unmarking strips the first and last characters.
        bool marked = text.StartsWith("(");
        if (first == null || first == ui) {
            if (marked) ui.assemblerCountText.text = text.Substring(1, text.Length - 2);
            ui.assemblerCountText.color = UICalcWindow.TextWhiteColor;
            return;
        }
        if (!marked) ui.assemblerCountText.text = "(" + text + ")";
        Color white = UICalcWindow.TextWhiteColor;
        ui.assemblerCountText.color = new Color(white.r, white.g, white.b, 0.45f);
        if (button != null) {
            button.tips.tipTitle = "Shared machines";
            button.tips.tipText = "Same " + ui.itemNode.mainRecipe.recipeNorm.oriProto.name + " machines as the " +
                DSPCalculator.Utils.GetItemName(first.itemNode.itemId) + " row. Build them once.";
        }
    }

    static void AddSourceCard(UICalcWindow w, int focusItem, Sprite icon, double speed, string title, string text, Sprite mark = null)
    {
        // The card is built from a new ItemNode with zero speed, and its speed text and icon are
        // then overwritten.
        var card = new UIItemNodeSimple(new ItemNode(focusItem, 0d, w.solution), false, w, false, false);
        card.outputText.text = DSPCalculator.Utils.KMG(speed);
        Transform iconTransform = card.obj.transform.Find("icon");
        Image image = (Image)iconTransform.GetComponent(typeof(Image));
        // Without an icon, the item's own sprite is used, or null if the item is not found.
        if (icon == null) {
            ItemProto item = LDB.items.Select(focusItem);
            icon = item != null ? item.iconSprite : null;
        }
        image.sprite = icon;
        // The mark is pinned to the icon's bottom-right corner, offset 4 units right and 4 down,
        // at 16 by 16. It is not a raycast target, so clicks still reach the icon.
        if (mark != null) {
            GameObject markObj = new GameObject("source-mark", new Type[] { typeof(RectTransform), typeof(Image) });
            markObj.transform.SetParent(iconTransform, false);
            RectTransform rect = (RectTransform)markObj.transform;
            Vector2 corner = new Vector2(1f, 0f);
            rect.pivot = corner;
            rect.anchorMax = corner;
            rect.anchorMin = corner;
            rect.anchoredPosition = new Vector2(4f, -4f);
            rect.sizeDelta = new Vector2(16f, 16f);
            Image markImage = markObj.GetComponent<Image>();
            markImage.sprite = mark;
            markImage.raycastTarget = false;
        }
        UIButton button = (UIButton)iconTransform.GetComponent(typeof(UIButton));
        button.tips.itemId = 0;
        button.tips.tipTitle = title;
        button.tips.tipText = text;
        // The tip shows this card's own title and text at a width of 220.
        button.tips.width = 220;
        w.uiSideItemNodes.Add(card);
    }

    // Side panel section listing every item that comes from two or more sources
    // (its main recipe, by-product recipes, raw supply), one card per source.
    public static void AddSourcesSection(UICalcWindow w)
    {
        if (w.solution == null || w.solution.itemNodes == null || w.uiSideItemNodes == null) return;
        bool headerAdded = false;
        foreach (ItemNode node in w.solution.itemNodes.Values) {
            // Only items with by-product recipes can have more than one source.
            if (node.byProductRecipes.Count == 0) continue;
            var sources = new List<RecipeInfo>();
            // The main recipe counts as a source only if it runs above 0.001, and only once even
            // when it is also listed among the by-product recipes.
            if (node.mainRecipe != null && node.mainRecipe.count > 0.001) sources.Add(node.mainRecipe);
            foreach (RecipeInfo recipe in node.byProductRecipes) if (recipe != node.mainRecipe) sources.Add(recipe);
            bool fromRaw = node.speedFromOre > 0.001;
            // Raw supply counts as one extra source, and at least two sources are needed.
            if (sources.Count + (fromRaw ? 1 : 0) < 2) continue;
            if (!headerAdded) {
                while (w.uiSideItemNodes.Count % 3 != 0) w.uiSideItemNodes.Add(new UIItemNodeSimple("", w));
                w.uiSideItemNodes.Add(new UIItemNodeSimple("Item sources", w));
                w.uiSideItemNodes.Add(new UIItemNodeSimple("", w));
                w.uiSideItemNodes.Add(new UIItemNodeSimple("", w));
                headerAdded = true;
            }
            // Each listed item starts a group with a card showing its satisfied speed.
            var row = new UIItemNodeSimple(node, false, w, false, false);
            row.outputText.text = DSPCalculator.Utils.KMG(node.satisfiedSpeed);
            w.uiSideItemNodes.Add(row);
            string name = DSPCalculator.Utils.GetItemName(node.itemId);
            foreach (RecipeInfo recipe in sources) {
                // A source card never takes the first slot of a group, because a blank is inserted
                // there instead. For example, with the item at slot 0 and sources at 1 and 2, a
                // third source goes to slot 4 after a blank at slot 3.
                if (w.uiSideItemNodes.Count % 3 == 0) w.uiSideItemNodes.Add(new UIItemNodeSimple("", w));
                NormalizedRecipe norm = recipe.recipeNorm;
                // The card uses the recipe's first product as its item, or this item if the recipe
                // has no products. Its speed is how much of this item the recipe outputs.
                AddSourceCard(w, norm.products.Length != 0 ? norm.products[0] : node.itemId, norm.oriProto.iconSprite,
                    recipe.GetOutputSpeedByItemId(node.itemId), norm.oriProto.name,
                    name + " from this recipe" + (recipe == node.mainRecipe ? " (main product)" : " (by-product)"));
            }
            if (fromRaw) {
                if (w.uiSideItemNodes.Count % 3 == 0) w.uiSideItemNodes.Add(new UIItemNodeSimple("", w));
                AddSourceCard(w, node.itemId, null, node.speedFromOre, "Raw",
                    name + " supplied from outside (Raw Resources Demands)", UIItemNodeSimple.oreSprite);
            }
            while (w.uiSideItemNodes.Count % 3 != 0) w.uiSideItemNodes.Add(new UIItemNodeSimple("", w));
        }
    }

    // Put a recipe whose first product is the item itself ahead of the others,
    // unless it is an alternative recipe.
    public static void GBPreferMainOutputRecipes()
    {
        // Runs only when CompatManager.GB is set.
        if (!CompatManager.GB) return;
        foreach (KeyValuePair<int, ItemData> pair in CalcDB.itemDict) {
            List<NormalizedRecipe> recipes = pair.Value.recipes;
            if (recipes.Count < 2) continue;
            // Items whose first recipe already has the item as its first product are left
            // unchanged.
            if (recipes[0].products.Length != 0 && recipes[0].products[0] == pair.Key) continue;
            // The first matching recipe moves to the front and the others keep their order. For
            // example, [X, Y, Z] with Z matching becomes [Z, X, Y].
            for (int i = 1; i < recipes.Count; i++) {
                if (recipes[i].products.Length != 0 && recipes[i].products[0] == pair.Key && !CalculatorPatch.Patches.IsAlternative(recipes[i])) {
                    NormalizedRecipe main = recipes[i];
                    recipes.RemoveAt(i);
                    recipes.Insert(0, main);
                    break;
                }
            }
        }
    }

    static bool GBFilterAccepts(int machineType, int recipeType)
    {
        // Lists which recipe types each machine's recipe type accepts. Machine types not listed
        // accept none.
        switch (machineType) {
            case 12:
                return recipeType == 2 || recipeType == 3 || recipeType == 4 || recipeType == 5 || recipeType == 9
                    || recipeType == 10 || recipeType == 15 || recipeType == 16;
            case 17:
                return recipeType == 2 || recipeType == 3 || recipeType == 16;
            case 18:
                return recipeType == 4 || recipeType == 9;
            case 19:
                return recipeType == 1 || recipeType == 11 || recipeType == 13;
            default:
                return false;
        }
    }

    public static void AddGBFilterMachines()
    {
        if (!CompatManager.GB) return;
        foreach (ItemProto item in LDB.items.dataArray) {
            if (item == null) continue;
            // Items without a model or prefab are skipped through the null-conditional.
            PrefabDesc prefab = LDB.models.Select(item.ModelIndex)?.prefabDesc;
            AssemblerData data;
            // Only assemblers that already have an entry in assemblerDict are added.
            if (prefab == null || !prefab.isAssembler || !CalcDB.assemblerDict.TryGetValue(item.ID, out data)) continue;
            int type = (int)prefab.assemblerRecipeType;
            foreach (KeyValuePair<int, List<AssemblerData>> row in CalcDB.assemblerListByType)
                if (GBFilterAccepts(type, row.Key) && !row.Value.Contains(data)) row.Value.Add(data);
        }
    }

    static double Multiplier(RecipeInfo r, double baseMultiplier)
    {
        // A bonusFactor of 1 leaves the base unchanged. For example, base 1.25 with a bonusFactor
        // of 1.5 gives 1.75.
        return baseMultiplier + r.bonusFactor - 1d;
    }

    static double BaseMultiplier(RecipeInfo r, int itemId)
    {
        // Starts at 1 plus the Dirac output increase and bonusInc. The proliferator increase is
        // added only when isInc is set and the level is inside Cargo.incTableMilli.
        double multiplier = 1d + r.CalcOutputDiracInc(itemId) + r.bonusInc;
        int level = r.incLevel;
        if (r.isInc && level >= 0 && level < Cargo.incTableMilli.Length)
            multiplier += DSPCalculator.Utils.GetIncMilli(level, r.userPreference);
        return multiplier;
    }

    static bool Inferior(RecipeInfo r, int itemId, int firstProduct)
    {
        // Applies only when the preference's inferior option is on, the item and the recipe's
        // first product are both 1501, and useIA is false.
        return r.userPreference.inferior && itemId == 1501 && firstProduct == 1501 && !r.useIA;
    }

    public static double CalcCountByOutputSpeed(RecipeInfo r, int itemId, double speed)
    {
        int index;
        // Returns 0 when the recipe does not produce the item.
        if (!r.productIndices.TryGetValue(itemId, out index)) return 0d;
        NormalizedRecipe recipe = r.recipeNorm;
        if (Inferior(r, itemId, recipe.products[0]))
            speed = speed * recipe.productCounts[0] / (recipe.productCounts[0] + 1);
        // Machine count = speed / product count × recipe time / multiplier. For example, 2 per
        // second, product count 1, time 1 and multiplier 1 give 2 machines, and
        // GetOutputSpeedByChangedCount turns 2 back into 2 per second.
        return speed / recipe.productCounts[index] * recipe.time / Multiplier(r, BaseMultiplier(r, itemId));
    }

    public static double GetOutputSpeedByChangedCount(RecipeInfo r, int itemId, double changedCount)
    {
        int index;
        // A recipe that does not produce the item logs a warning and yields 0 instead of throwing.
        if (!r.productIndices.TryGetValue(itemId, out index)) {
            DSPCalculator.Utils.logger.LogWarning("Output requested for item " + itemId + " that recipe " + r.ID + " does not produce.");
            return 0d;
        }
        NormalizedRecipe recipe = r.recipeNorm;
        // Output is raised by (n+1)/n, where n is the first product count. For example, n = 2
        // gives 1.5.
        double inferior = Inferior(r, itemId, recipe.products[0])
            ? (double)(recipe.productCounts[0] + 1) / recipe.productCounts[0] : 1d;
        return inferior * changedCount * recipe.productCounts[index] / recipe.time * Multiplier(r, BaseMultiplier(r, itemId));
    }

    public static double GetOutputSpeedOriProto(RecipeInfo r, int index, double changedCount)
    {
        // Counts and item IDs are read from the game's own result arrays by index, while the time
        // comes from the normalized recipe that SyncRecipeTimes sets.
        RecipeProto proto = r.recipeNorm.oriProto;
        int itemId = proto.Results[index];
        double inferior = Inferior(r, itemId, proto.Results[0])
            ? (double)(proto.ResultCounts[0] + 1) / proto.ResultCounts[0] : 1d;
        return inferior * changedCount * proto.ResultCounts[index] / r.recipeNorm.time * Multiplier(r, BaseMultiplier(r, itemId));
    }

    public static void FixLpOutputRates(RecipeInfo probe, NormalizedRecipe recipe, Dictionary<int, double> outputRates)
    {
        if (probe == null || recipe == null || outputRates == null) return;
        // The time is floored at 0.001, so a zero time cannot divide by zero.
        double time = recipe.time < 0.001 ? 0.001 : recipe.time;
        // The dictionary is rebuilt from scratch. Products with non-positive counts are skipped.
        outputRates.Clear();
        for (int i = 0; i < recipe.products.Length; i++) {
            if (recipe.productCounts[i] <= 0) continue;
            int itemId = recipe.products[i];
            double inferior = Inferior(probe, itemId, recipe.products[0])
                ? (double)(recipe.productCounts[0] + 1) / recipe.productCounts[0] : 1d;
            double rate = inferior * recipe.productCounts[i] / time * Multiplier(probe, BaseMultiplier(probe, itemId));
            double existing;
            // An item listed twice among the products gets the sum of both rates.
            outputRates[itemId] = outputRates.TryGetValue(itemId, out existing) ? existing + rate : rate;
        }
    }

    public static List<NormalizedRecipe> LpRecipes(ItemData item, UserPreference pref)
    {
        // Takes the enrichment and reclamation flags from CalculatorPatch.Patches.
        return LpRecipes(item, pref, CalculatorPatch.Patches.Enrichment, CalculatorPatch.Patches.ReclamationLoaded);
    }

    // Recipes offered to the solver: context-dependent recipes are left out, and
    // enrichment/reclamation recipes too when no recipe is chosen and an ordinary one exists.
    public static List<NormalizedRecipe> LpRecipes(ItemData item, UserPreference pref, bool enrichment, bool reclamation)
    {
        // A null item gives null. A null or empty recipe list is returned as it is.
        if (item == null || item.recipes == null || item.recipes.Count == 0)
            return item == null ? null : item.recipes;
        ItemConfig cfg;
        // chosen is the config's recipe ID if it is positive, and -1 otherwise.
        int chosen = pref != null && pref.itemConfigs != null && pref.itemConfigs.TryGetValue(item.ID, out cfg) && cfg.recipeID > 0 ? cfg.recipeID : -1;
        bool hasOrdinary = false;
        bool hasContext = false;
        bool hasExtra = false;
        // A context-dependent recipe is counted only as context, even if it is also an enrichment
        // or reclamation recipe. Since && binds tighter than ||, the extra test reads as
        // enrichment-and-enrichment-recipe or reclamation-and-type-97.
        foreach (NormalizedRecipe recipe in item.recipes) {
            if (recipe.oriProto != null && RecipeUpdates.ContextDependent(recipe.oriProto)) hasContext = true;
            else if (enrichment && CalculatorPatch.Patches.IsEnrichmentRecipe(recipe.ID) || reclamation && recipe.type == 97) hasExtra = true;
            else hasOrdinary = true;
        }
        // Extra recipes are dropped only when no recipe is chosen and an ordinary recipe remains
        // to replace them.
        bool dropExtra = chosen <= 0 && hasOrdinary && hasExtra;
        // When nothing needs removing, the item's own list is returned. Otherwise a new, filtered
        // list is built.
        if (!hasContext && !dropExtra) return item.recipes;
        var list = new List<NormalizedRecipe>(item.recipes.Count);
        foreach (NormalizedRecipe recipe in item.recipes) {
            if (recipe.oriProto != null && RecipeUpdates.ContextDependent(recipe.oriProto)) continue;
            if (dropExtra && (enrichment && CalculatorPatch.Patches.IsEnrichmentRecipe(recipe.ID) || reclamation && recipe.type == 97)) continue;
            list.Add(recipe);
        }
        return list;
    }
}
