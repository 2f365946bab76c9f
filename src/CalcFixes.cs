/*
 * Holds static helpers and their shared state for saving and restoring calculator windows,
 * automatic raw marks that break forced production loops, rate and recipe-list math, and UI
 * fitting. SaveWindows writes a version, the closed-window count, then each window's copied data,
 * position and size flag. LoadWindows keeps these in the pending lists, and ApplyPendingWindows
 * rebuilds the windows from them once a game is running. BreakForcedLoops records each ItemConfig
 * it marks raw in autoRaw, so ClearAutoRaw, ClearAutoRawAll and SaveWindows can undo or hide those
 * marks. Loop checks are built on IsRaw, MustNeed, RecipeNeeds and Walk over the CalcDB tables.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using DSPCalculator;
using DSPCalculator.Compatibility;
using DSPCalculator.Logic;
using DSPCalculator.UI;

// Supplements to the base calculator: per-window save, raw ore forcing,
// and UI layout fixes.
public static class CalcFixes {
    // Raw ores added by BreakForcedLoops. The flag is never saved.
    static HashSet<ItemConfig> autoRaw;
    /// <summary>
    /// Window data read by LoadWindows and waiting for ApplyPendingWindows; null means nothing to
    /// apply, while an empty list makes ApplyPendingWindows close every window and open none.
    /// </summary>
    static List<string> pendingData;
    /// <summary>
    /// pendingX, pendingY and pendingLarge run parallel to pendingData by index, holding each
    /// window's saved local position and large-window flag.
    /// </summary>
    static List<float> pendingX;
    static List<float> pendingY;
    static List<bool> pendingLarge;
    /// <summary>
    /// The first pendingClosed entries were closed windows when saved, so ApplyPendingWindows
    /// closes them again after restoring them.
    /// </summary>
    static int pendingClosed;
    // Sanity cap of one MustNeed search.
    const int MustNeedBudget = 8192;

    /// <summary>
    /// Takes the checkbox group two levels above the round-up label and the body two levels above
    /// that group, then converts the body's right edge into group space, with 250 as the fallback
    /// when there is no body. Column labels get fixed right limits of 106 or 212 in group space,
    /// while full-width rows stretch to 6 units short of the body edge.
    /// </summary>
    public static void FitCheckBoxLabels(UICalcWindow w) {
        // Checkbox labels may exceed the width of the window and overlap each other.
        if (w == null || w.txtRoundUp == null) return;
        Transform group = w.txtRoundUp.transform.parent.parent;
        RectTransform body = group.parent != null ? group.parent.parent as RectTransform : null;
        float right = body != null ? group.InverseTransformPoint(
            body.TransformPoint(new Vector3(body.rect.xMax, 0, 0))).x : 250;
        FitLabel(w.txtBluebuff, group, 106);
        FitLabel(w.txtEnergyBurst, group, 106);
        FitLabel(w.txtDirac, group, 106);
        FitLabel(w.txtInferior, group, 106);
        FitLabel(w.txtIncMilli, group, 212);
        FitLabel(w.txtAccMilli, group, 212);
        FitLabel(w.txtRoundUp, group, right - 6);
        FitLabel(w.txtSolveProlifer, group, right - 6);
        FitLabel(w.txtMixbelt, group, right - 6);
    }

    /// <summary>
    /// lx is the label's left edge in group space, used to measure the width up to right; left is
    /// the same edge measured from the cell's left side, used to re-anchor the label without moving
    /// it. Example: lx 40 and right 106 give a width of 66. Widths under 20 leave the label
    /// untouched.
    /// </summary>
    static void FitLabel(Text text, Transform group, float right) {
        if (text == null) return;
        // Keeps the label's left edge and fits it into the space up to right.
        RectTransform rect = text.rectTransform;
        RectTransform cell = rect.parent as RectTransform;
        if (cell == null) return;
        float lx = group.InverseTransformPoint(
            rect.TransformPoint(new Vector3(rect.rect.xMin, 0, 0))).x;
        float left = cell.InverseTransformPoint(
            rect.TransformPoint(new Vector3(rect.rect.xMin, 0, 0))).x - cell.rect.xMin;
        float width = right - lx;
        if (width < 20) return;
        // Best fit is set up only once, shrinking from the current font size down to 9 or the font
        // size if that is smaller, so later calls keep the first maximum size.
        if (!text.resizeTextForBestFit) {
            text.resizeTextMaxSize = text.fontSize;
            text.resizeTextMinSize = Mathf.Min(9, text.fontSize);
            text.resizeTextForBestFit = true;
        }
        text.horizontalOverflow = HorizontalWrapMode.Wrap;
        text.verticalOverflow = VerticalWrapMode.Truncate;
        // Anchors the label to the cell's left edge at its old offset with the new width and a
        // fixed height of 20.
        rect.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, left, width);
        rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 20);
    }

    /// <summary>
    /// Works in world space: limit is the viewport's right edge, or the scrollbar's left edge when
    /// the scrollbar is shown and lies further left. The switch's right extent is the larger of the
    /// track's right edge and where the knob's right edge would sit at anchored x 10.
    /// </summary>
    public static void FitIncSwitch(UIItemNode ui) {
        // Moves the switch left so that it does not run under the scrollbar.
        if (ui == null || ui.incToggleObj == null || ui.parentCalcWindow == null
            || ui.parentCalcWindow.contentScrollRect == null) return;
        Transform sw = ui.incToggleObj.transform;
        RectTransform track = sw.Find("inc-switch") as RectTransform;
        RectTransform knob = sw.Find("inc-switch/switch-thumb") as RectTransform;
        ScrollRect scroll = ui.parentCalcWindow.contentScrollRect;
        RectTransform view = scroll.viewport != null
            ? scroll.viewport : scroll.transform as RectTransform;
        if (track == null || knob == null || view == null || sw.parent == null
            || sw.parent.lossyScale.x <= 0) return;
        Vector3[] corners = new Vector3[4];
        view.GetWorldCorners(corners);
        float limit = corners[2].x;
        if (scroll.verticalScrollbar != null && scroll.verticalScrollbar.gameObject.activeInHierarchy) {
            ((RectTransform)scroll.verticalScrollbar.transform).GetWorldCorners(corners);
            limit = Mathf.Min(limit, corners[0].x);
        }
        track.GetWorldCorners(corners);
        float trackRight = corners[2].x;
        knob.GetWorldCorners(corners);
        float right = Mathf.Max(trackRight,
            corners[2].x + (10 - knob.anchoredPosition.x) * knob.parent.lossyScale.x);
        // OverflowLocal turns the world overlap into the parent's local units and adds an 8-unit
        // gap. Example: right 510, limit 500 and scale 2 give a 13-unit shift left; a non-positive
        // result means the switch already fits, so it does not move.
        float shift = OverflowLocal(right, limit, sw.parent.lossyScale.x);
        if (shift > 0) sw.localPosition -= new Vector3(shift, 0, 0);
    }

    // How far the point can move into -x so that no point is past limitWorld if
    // it moved the same distance in world coordinates
    public static float OverflowLocal(float rightWorld, float limitWorld, float scale) {
        // Small gap between the switch and the scrollbar.
        return scale > 0 ? (rightWorld - limitWorld) / scale + 8 : 0;
    }

    /// <summary>
    /// Closed windows are gathered first so their count marks how many leading entries are restored
    /// as closed; windows whose object is gone are left out of both lists.
    /// </summary>
    public static void SaveWindows(BinaryWriter w) {
        List<UICalcWindow> all = new List<UICalcWindow>();
        if(WindowsManager.closedWindows != null) foreach (UICalcWindow ui in WindowsManager.closedWindows) if(ui.windowObj != null) all.Add(ui);
        int closed = all.Count;
        if(WindowsManager.windows != null) foreach (UICalcWindow ui in WindowsManager.windows) if(ui.windowObj != null) all.Add(ui);
        // Raw marks added by BreakForcedLoops are turned off during the write, so the copied
        // window data holds only the player's own marks; the finally block turns them back on even
        // if a write throws.
        List<ItemConfig> unforce = new List<ItemConfig>();
        if(autoRaw != null && autoRaw.Count > 0){
            foreach (UICalcWindow ui in all) {
                var ics = ui.solution?.userPreference?.itemConfigs;
                if(ics == null) continue;
                foreach (ItemConfig ic in ics.Values){
                    if(ic.consideredAsOre && autoRaw.Contains(ic)){ ic.consideredAsOre = false; unforce.Add(ic); }
                }
            }
        }
        try {
            // Version 1 is the only one LoadWindows accepts. Each window entry is the string from
            // Copy, then x and y as floats, then the large flag.
            w.Write(1);
            w.Write(closed);
            w.Write(all.Count);
            foreach (UICalcWindow ui in all) {
                Vector3 local = ui.windowObj.transform.localPosition;
                w.Write(ui.Copy());
                w.Write(local.x);
                w.Write(local.y);
                w.Write(ui.isLargeWindow);
            }
        }
        finally {
            foreach (ItemConfig ic in unforce) ic.consideredAsOre = true;
        }
    }

    /// <summary>
    /// Clears pendingData first so a version mismatch leaves nothing to apply. The reads mirror
    /// SaveWindows field by field, and a stream that ends early throws with pendingData still null.
    /// </summary>
    public static void LoadWindows(BinaryReader r) {
        pendingData = null;
        if(r.ReadInt32() != 1) return;
        int closed = r.ReadInt32();
        int count = r.ReadInt32();
        List<string> data = new List<string>();
        pendingX = new List<float>(); pendingY = new List<float>();
        pendingLarge = new List<bool>();
        for (int i = 0; i < count; i++) {
            data.Add(r.ReadString());
            pendingX.Add(r.ReadSingle());
            pendingY.Add(r.ReadSingle());
            pendingLarge.Add(r.ReadBoolean());
        }
        pendingClosed = closed;
        // pendingData is set last, so ApplyPendingWindows sees only a complete set.
        pendingData = data;
    }

    // Loading a save drops the ores the old save had forced.
    public static void ClearPendingWindows(bool closeExisting = false) {
        // With closeExisting an empty pending set is queued, so the next ApplyPendingWindows
        // closes the current windows; otherwise any queued restore is dropped.
        if(closeExisting){
            pendingData = new List<string>();
            pendingX = new List<float>();
            pendingY = new List<float>();
            pendingLarge = new List<bool>();
            pendingClosed = 0;
        }
        else pendingData = null;
        ClearAutoRawAll();
    }

    // Every force that BreakForcedLoops added is this session's suggestion, not a
    // choice made by the player, so it is not carried over to another game.
    public static void ClearAutoRawAll() {
        autoRaw?.Clear();
    }

    // Keeps a saved position inside the UI resolution so that a window cannot be
    // lost off screen. Resolutions not above 200 are left unclamped.
    public static Vector2 ClampWindowPos(float x, float y, float resX, float resY) {
        // NaN or infinite positions fall back to 0. Example at 1920 by 1080: x is kept between
        // -960 and 800, and y between -460 and 540.
        if (float.IsNaN(x) || float.IsInfinity(x)) x = 0;
        if (float.IsNaN(y) || float.IsInfinity(y)) y = 0;
        if (resX > 200 && resY > 200) {
            float hx = resX * 0.5f, hy = resY * 0.5f;
            x = Mathf.Clamp(x, -hx, hx - 160);
            y = Mathf.Clamp(y, -hy + 80, hy);
        }
        return new Vector2(x, y);
    }

    // Restores the loaded windows once a game is running (not the menu demo).
    public static void ApplyPendingWindows() {
        if (pendingData == null) return;
        // While a game is not running, in the menu demo or before the calculator database is
        // ready, this returns with pendingData still set, so a later call can apply it.
        if (!GameMain.isRunning || DSPGame.IsMenuDemo || !CalcDB.inited || WindowsManager.windows == null) return;
        List<string> data = pendingData;
        pendingData = null; // applied only once
        // Raw marks from the previous game are dropped before the saved windows replace every open
        // and closed window.
        ClearAutoRawAll();
        // Runs from the end so the loop stays valid if CloseWindow removes the window from the
        // list.
        for (int i = WindowsManager.windows.Count - 1; i >= 0; i--) WindowsManager.windows[i].CloseWindow();
        foreach (UICalcWindow ui in WindowsManager.closedWindows) UnityEngine.Object.Destroy(ui.windowObj);
        WindowsManager.closedWindows.Clear();
        for (int i = 0; i < data.Count; i++) {
            UICalcWindow ui = WindowsManager.OpenOne(true);
            // A failed paste only logs a warning; the window stays, so its index still matches the
            // pending position and size lists.
            if (!ui.TryPaste(data[i])) Utils.logger.LogWarning("Saved calculator window " + i + " could not be restored.");
            Vector3 lp = ui.windowObj.transform.localPosition;
            Vector2 p = ClampWindowPos(pendingX[i], pendingY[i], WindowsManager.UIResolutionX, WindowsManager.UIResolutionY);
            ui.windowObj.transform.localPosition = new Vector3(p.x, p.y, lp.z);
            ui.isLargeWindow = pendingLarge[i];
            if (i < pendingClosed) ui.CloseWindow();
        }
    }

    /// <summary>
    /// An item missing from the database counts as raw. Otherwise it is raw when it defaults to
    /// ore, has no recipe or is marked as ore, but forceNotOre overrides all of these when a recipe
    /// exists. Example: an item with recipes, marked as ore and forceNotOre, is not raw.
    /// </summary>
    static bool IsRaw(UserPreference pref, int itemId) {
        if (!CalcDB.itemDict.TryGetValue(itemId, out ItemData data)) return true;
        bool raw = data.defaultAsOre || data.recipes.Count == 0;
        if (pref.itemConfigs.TryGetValue(itemId, out ItemConfig cfg)) {
            raw |= cfg.consideredAsOre;
            if (cfg.forceNotOre && data.recipes.Count > 0) raw = false;
        }
        return raw;
    }


    /// <summary>
    /// Returns true when every way of making itemId consumes target further down: a pinned recipe
    /// is followed alone, otherwise each recipe must need target. path holds the items on the
    /// current branch and no caches items proven not to need target. hitCycle reports a false cut
    /// short by a revisit or by the spent budget; such a result is not cached, since another branch
    /// may answer differently.
    /// </summary>
    static bool MustNeed(UserPreference pref, int itemId, int target,
        HashSet<int> path, HashSet<int> no, ref int budget, out bool hitCycle) {
        hitCycle = false;
        if (itemId == target) return true;
        if (no.Contains(itemId) || IsRaw(pref, itemId)) return false;
        // budget is shared by ref across the whole search, so one top-level call visits at most
        // MustNeedBudget items before giving up.
        if (budget <= 0) { hitCycle = true; return false; }
        budget--;
        if (!path.Add(itemId)) { hitCycle = true; return false; }
        bool result;
        bool sub = false;
        if (pref.itemConfigs.TryGetValue(itemId, out ItemConfig cfg) && cfg.recipeID > 0
            && CalcDB.recipeDict.TryGetValue(cfg.recipeID, out NormalizedRecipe r)) {
            result = RecipeNeeds(pref, r, target, path, no, ref budget, out sub);
        }
        else {
            // Each recipe is tried in turn, and the first one that can avoid target makes the
            // answer false. An empty recipe list never gets here, because IsRaw treats such an
            // item as raw.
            result = true;
            foreach (NormalizedRecipe recipe in CalcDB.itemDict[itemId].recipes)
                if (!RecipeNeeds(pref, recipe, target, path, no, ref budget, out bool cycle)) { result = false; sub |= cycle; break; }
        }
        path.Remove(itemId);
        hitCycle = sub;
        if (!result && !sub) no.Add(itemId);
        return result;
    }

    /// <summary>
    /// A recipe needs target when any input with a positive count must need it; hitCycle gathers
    /// the cycle flags of the inputs checked, so MustNeed does not cache a false that came from a
    /// cut-short branch.
    /// </summary>
    static bool RecipeNeeds(UserPreference pref, NormalizedRecipe r, int target,
        HashSet<int> path, HashSet<int> no, ref int budget, out bool hitCycle) {
        hitCycle = false;
        for (int i = 0; i < r.resources.Length; i++) {
            if (r.resourceCounts[i] <= 0) continue;
            if (MustNeed(pref, r.resources[i], target, path, no, ref budget, out bool cycle)) return true;
            hitCycle |= cycle;
        }
        return false;
    }

    // Re-reads the time of every recipe from its game proto.
    public static void SyncRecipeTimes() {
        // Recipes with negative IDs and fractionator-type recipes keep their time, as do recipes
        // whose tick count is not positive. Example: 120 ticks give 2 seconds.
        if (CalcDB.recipeDict == null) return;
        foreach (NormalizedRecipe r in CalcDB.recipeDict.Values) {
            if (r == null || r.oriProto == null || r.ID < 0 || r.type == NormalizedRecipe.factionateType) continue;
            int ticks = r.oriProto.TimeSpend; // TimeSpend equals time * 60
            if (ticks > 0) r.time = ticks / 60.0;
        }
    }

    // Undoes the automatic raw choices in this preference.
    public static void ClearAutoRaw(UserPreference userPreference) {
        // Only configs that BreakForcedLoops put in autoRaw are reset and removed from it, so
        // marks the player set stay as they are.
        if (autoRaw == null || userPreference == null) return;
        foreach (ItemConfig ic in userPreference.itemConfigs.Values) {
            if (autoRaw.Remove(ic)) ic.consideredAsOre = false;
        }
    }

    /// <summary>
    /// For each item with a pinned recipe that is not raw, and whose chosen-recipe loop scores at
    /// least 0.95 by Loops.Gain, finds the inputs of that recipe that must always consume the item
    /// again. Those inputs are marked raw. When one of them is forceNotOre, the item itself is
    /// marked raw instead, unless it is forceNotOre or a target. Each mark goes into autoRaw so it
    /// can be undone.
    /// </summary>
    public static void BreakForcedLoops(SolutionTree tree) {
        UserPreference pref = tree.userPreference;
        if (autoRaw == null) autoRaw = new HashSet<ItemConfig>();
        // Earlier automatic marks in this preference are undone first, so each run starts from the
        // player's own choices; the loop runs over a copy because marking an input can add a
        // config to the dictionary.
        ClearAutoRaw(pref);
        // Each pass uses the raw choices from the passes before it.
        foreach (ItemConfig cfg in new List<ItemConfig>(pref.itemConfigs.Values)) {
            if (cfg.recipeID <= 0 || IsRaw(pref, cfg.ID)
                || !CalcDB.recipeDict.TryGetValue(cfg.recipeID, out NormalizedRecipe chosen)) continue;
            if (Loops.Gain(pref, LoopThrough(tree, cfg.ID)) < 0.95) continue;
            List<int> marked = new List<int>();
            bool noInput = false;
            for (int i = 0; i < chosen.resources.Length; i++) {
                int input = chosen.resources[i];
                // Each input gets a fresh budget and fresh path and cache sets, so an earlier
                // search cannot cut this one short.
                int budget = MustNeedBudget;
                if (chosen.resourceCounts[i] <= 0 || IsRaw(pref, input)
                    || !MustNeed(pref, input, cfg.ID,
                        new HashSet<int>(), new HashSet<int>(), ref budget, out _)) continue;
                marked.Add(input);
                if (pref.itemConfigs.TryGetValue(input, out ItemConfig ic) && ic.forceNotOre) noInput = true;
            }
            if (marked.Count == 0) continue;
            if (noInput) {
                // A marked input is forced to be made, so making the product raw is the only exit left.
                if (!cfg.forceNotOre && !IsTarget(tree, cfg.ID)) {
                    cfg.consideredAsOre = true;
                    autoRaw.Add(cfg);
                }
            }
            else foreach (int input in marked) {
                // A marked input without a config gets a new one to carry the raw mark.
                if (!pref.itemConfigs.TryGetValue(input, out ItemConfig ic))
                    ic = pref.itemConfigs[input] = new ItemConfig(input);
                ic.consideredAsOre = true;
                autoRaw.Add(ic);
            }
        }
    }

    static bool IsTarget(SolutionTree tree, int itemId) {
        foreach (ItemTarget t in tree.targets) if (t.itemId == itemId) return true;
        return false;
    }

    // Reads a locale independent number whatever decimal separator the user typed.
    public static double ParseSpeed(string text) {
        // Blank, unparsable, NaN or infinite text gives 0. Example: "1,5" becomes "1.5" and reads
        // as 1.5, while "1,000.5" becomes "1.000.5", fails and gives 0.
        if (string.IsNullOrWhiteSpace(text)) return 0;
        if (!double.TryParse(text.Trim().Replace(',', '.'),
            NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) return 0;
        return double.IsNaN(v) || double.IsInfinity(v) ? 0 : v;
    }

    // Removes a raw ore forcing and returns the item to recipe production.
    public static void RemoveFromRaw(UIItemNodeSimple ui) {
        // Re-solves at the speed currently typed in the window's speed field.
        double speed = ParseSpeed(ui.parentCalcWindow.speedInputObj.GetComponent<InputField>().text);
        List<int> loop;
        bool made = MakeInstead(ui.parentCalcWindow.solution, ui.itemNode.itemId, speed, out loop);
        ui.parentCalcWindow.RefreshAll();
        // An empty loop means none was found, so no popup appears; otherwise the path starts and
        // ends with the item, as in A -> B -> A.
        if (!made && loop.Count > 1) {
            var names = new List<string>();
            foreach (int id in loop) names.Add(Utils.GetItemName(id));
            UIRealtimeTip.Popup(Utils.GetItemName(loop[0]) + " is not made: it closes a production loop\n"
                + string.Join(" -> ", names.ToArray()) + "\nThe calculator cannot make every item of a loop. Keep one of them as a raw resource.", false, 0);
        }
    }

    // Right-clicking the icon of a producible item toggles it as raw ore.
    public static void RightClickToRaw(UIItemNode ui) {
        // Only items in the database with at least one recipe get a right-click handler on their
        // icon button.
        if (ui.itemNode == null || ui.obj == null || !CalcDB.itemDict.TryGetValue(ui.itemNode.itemId, out ItemData itemData) || itemData.recipes.Count == 0) return;
        Transform iconT = ui.obj.transform.Find("icon");
        UIButton btn = iconT == null ? null : (UIButton)iconT.GetComponent(typeof(UIButton));
        if (btn != null) btn.onRightClick += (int index) => ui.OnConsiderAsRawOreButtonClick();
    }
    // Walks the chosen recipes from itemId until it comes back to it; the path is
    // the loop, or empty when there is none.
    public static List<int> LoopThrough(SolutionTree solution, int itemId) {
        // Example: if A's recipe takes B and B's takes A, the result is A, B, A.
        var path = new List<int>();
        return Walk(solution.userPreference, itemId, itemId, path, new HashSet<int>())
            ? path : new List<int>();
    }

    /// <summary>
    /// Depth-first search that follows one recipe per item, the pinned one when it resolves, else
    /// the item's first. Reaching target again on a non-empty path closes the loop and appends
    /// target. Raw items end a branch, and items fully explored without reaching target go into
    /// dead so they are not searched twice.
    /// </summary>
    static bool Walk(UserPreference pref, int item, int target, List<int> path, HashSet<int> dead) {
        if (path.Count > 0 && item == target) {
            path.Add(item);
            return true;
        }
        if (dead.Contains(item) || path.Contains(item) || IsRaw(pref, item)) return false;
        NormalizedRecipe r = null;
        if (pref.itemConfigs.TryGetValue(item, out ItemConfig cfg) && cfg.recipeID > 0)
            CalcDB.recipeDict.TryGetValue(cfg.recipeID, out r);
        // A non-raw item always has at least one recipe here, because IsRaw treats an item with
        // none as raw.
        if (r == null) r = CalcDB.itemDict[item].recipes[0];
        path.Add(item);
        for (int i = 0; i < r.resources.Length; i++) {
            if (r.resourceCounts[i] > 0 && Walk(pref, r.resources[i], target, path, dead)) return true;
        }
        path.RemoveAt(path.Count - 1);
        dead.Add(item);
        return false;
    }

    // Forces the item to be made; if that cannot be solved, restores its config
    // and returns the loop that blocks it.
    public static bool MakeInstead(SolutionTree solution, int itemId, double speed, out List<int> loop) {
        // Saves the item's flags, or the fact that it had no config, before forcing it to be made,
        // so a failed solve can put everything back. The loop is read while the forced config is
        // still in place; the old state is then restored and solved once more so the tree matches
        // it.
        loop = new List<int>();
        UserPreference pref = solution.userPreference;
        bool existed = pref.itemConfigs.TryGetValue(itemId, out ItemConfig cfg);
        bool wasForced = existed && cfg.forceNotOre;
        bool wasAsOre = existed && cfg.consideredAsOre;
        if (!existed) cfg = pref.itemConfigs[itemId] = new ItemConfig(itemId);
        cfg.forceNotOre = true;
        cfg.consideredAsOre = false;
        if (TrySolve(solution, speed)) return true;
        loop = LoopThrough(solution, itemId);
        if (existed) { cfg.forceNotOre = wasForced; cfg.consideredAsOre = wasAsOre; }
        else pref.itemConfigs.Remove(itemId);
        TrySolve(solution, speed);
        return false;
    }

    // ReSolve may throw on a config it cannot work with instead of returning false.
    static bool TrySolve(SolutionTree solution, double speed) {
        try { return solution.ReSolve(speed); }
        catch (NullReferenceException) { return false; }
    }

    // A node fully covered by by-products lists no need of its own.
    public static double ListedNeed(ItemNode n) {
        // Gives 0 only when by-products exist, at most 0.001 comes from ore, the satisfied speed
        // reaches the need within 0.001, and the item has no main recipe of its own in use: it is
        // ore, has no main recipe, has a main count of about zero, or its main recipe is one of
        // its by-product recipes.
        if (n.byProductRecipes.Count > 0 && n.speedFromOre <= 0.001 && n.satisfiedSpeed >= n.needSpeed - 0.001
            && (n.IsOre(n.solutionTree.userPreference)
                || n.mainRecipe == null || n.mainRecipe.count <= 0.001
                || n.byProductRecipes.Contains(n.mainRecipe))) return 0;
        return n.needSpeed;
    }

    // Marks the machine count of a row whose recipe is already counted by an earlier row.
    public static void MarkSharedRecipe(UIItemNode ui) {
        // The first row in the window's list with the same main recipe ID owns the machines. Later
        // rows get their count wrapped in parentheses, dimmed to 45% alpha, and a tooltip naming
        // the first row. The parentheses are checked first so repeated calls do not stack them.
        if (ui.assemblerCountText == null || ui.itemNode == null || ui.itemNode.mainRecipe == null
            || ui.parentCalcWindow == null) return;
        UIItemNode first = null;
        foreach (UIItemNode other in ui.parentCalcWindow.uiItemNodes)
            if (other.itemNode != null && other.itemNode.mainRecipe != null
                && other.itemNode.mainRecipe.ID == ui.itemNode.mainRecipe.ID) { first = other; break; }
        UIButton btn = (UIButton)ui.assemblerCountTextObj.GetComponent(typeof(UIButton));
        string text = ui.assemblerCountText.text;
        bool taken = text.StartsWith("(");
        if (first == null || first == ui) {
            // Example: "(12)" goes back to "12"; only a tooltip this method set is cleared.
            if (taken) ui.assemblerCountText.text = text.Substring(1, text.Length - 2);
            ui.assemblerCountText.color = UICalcWindow.TextWhiteColor;
            if (btn != null && btn.tips.tipTitle == "Shared machines") { btn.tips.tipTitle = ""; btn.tips.tipText = ""; }
            return;
        }
        if (!taken) ui.assemblerCountText.text = "(" + text + ")";
        Color c = UICalcWindow.TextWhiteColor;
        ui.assemblerCountText.color = new Color(c.r, c.g, c.b, 0.45f);
        if (btn != null) {
            btn.tips.tipTitle = "Shared machines";
            btn.tips.tipText = "Same " + ui.itemNode.mainRecipe.recipeNorm.oriProto.name
                + " machines as the " + Utils.GetItemName(first.itemNode.itemId)
                + " row. Build them once.";
        }
    }

    // Adds a card for one source of an item to the side grid.
    static void AddSourceCard(UICalcWindow w, int focusItem, Sprite icon, double speed,
        string title, string text, Sprite mark = null) {
        // Builds the card on a zero-speed node of focusItem, then replaces its shown speed, icon
        // and tooltip. A null icon falls back to the focus item's own icon, and a mark adds a 16
        // by 16 overlay at the icon's lower right that takes no clicks.
        var card = new UIItemNodeSimple(new ItemNode(focusItem, 0, w.solution), false, w, false, false);
        card.outputText.text = Utils.KMG(speed);
        Transform cardIcon = card.obj.transform.Find("icon");
        Image cardImage = (Image)cardIcon.GetComponent(typeof(Image));
        if (icon == null) {
            ItemProto proto = LDB.items.Select(focusItem);
            icon = proto != null ? proto.iconSprite : null;
        }
        cardImage.sprite = icon;
        if (mark != null) {
            var overlay = new GameObject("source-mark", typeof(RectTransform), typeof(Image));
            overlay.transform.SetParent(cardIcon, false);
            RectTransform r = (RectTransform)overlay.transform;
            r.pivot = new Vector2(1, 0);
            r.anchorMax = r.anchorMin = new Vector2(1, 0);
            r.anchoredPosition = new Vector2(4, -4);
            r.sizeDelta = new Vector2(16, 16);
            Image mi = overlay.GetComponent<Image>();
            mi.sprite = mark;
            mi.raycastTarget = false;
        }
        var button = (UIButton)cardIcon.GetComponent(typeof(UIButton));
        button.tips.itemId = 0;
        button.tips.tipTitle = title;
        button.tips.tipText = text;
        button.tips.width = 220;
        w.uiSideItemNodes.Add(card);
    }

    // Lists, for items with several sources, the speed from each source.
    public static void AddSourcesSection(UICalcWindow w) {
        // The side grid is three cells wide, so the header and each item start a fresh row by
        // padding with empty cells. Each listed item gets a summary card with its satisfied speed,
        // then one card per source in columns two and three.
        if (w.solution == null || w.solution.itemNodes == null || w.uiSideItemNodes == null) return;
        bool headed = false;
        foreach (ItemNode n in w.solution.itemNodes.Values) {
            if (n.byProductRecipes.Count == 0) continue;
            var recipes = new List<RecipeInfo>();
            if (n.mainRecipe != null && n.mainRecipe.count > 0.001) recipes.Add(n.mainRecipe);
            foreach (RecipeInfo ri in n.byProductRecipes)
                if (ri != null && ri != n.mainRecipe && ri.count > 0.001
                    && ri.GetOutputSpeedByItemId(n.itemId) > 0.001) recipes.Add(ri);
            bool raw = n.speedFromOre > 0.001;
            // An item is listed when it has at least two sources among the used main recipe,
            // by-product recipes that run and give it, and ore. Example: main recipe plus ore
            // gives two and is listed; one by-product recipe alone is skipped.
            if (recipes.Count + (raw ? 1 : 0) < 2) continue;
            if (!headed) {
                while (w.uiSideItemNodes.Count % 3 != 0) w.uiSideItemNodes.Add(new UIItemNodeSimple("", w));
                w.uiSideItemNodes.Add(new UIItemNodeSimple("Item sources", w));
                w.uiSideItemNodes.Add(new UIItemNodeSimple("", w));
                w.uiSideItemNodes.Add(new UIItemNodeSimple("", w));
                headed = true;
            }
            var summary = new UIItemNodeSimple(n, false, w, false, false);
            summary.outputText.text = Utils.KMG(n.satisfiedSpeed);
            w.uiSideItemNodes.Add(summary);
            string wanted = Utils.GetItemName(n.itemId);
            foreach (RecipeInfo ri in recipes) {
                if (w.uiSideItemNodes.Count % 3 == 0) w.uiSideItemNodes.Add(new UIItemNodeSimple("", w));
                NormalizedRecipe nr = ri.recipeNorm;
                // A recipe card shows the recipe's icon and the speed at which that recipe gives
                // the listed item, with the tooltip telling main product from by-product.
                AddSourceCard(w, nr.products.Length > 0 ? nr.products[0] : n.itemId, nr.oriProto.iconSprite,
                    ri.GetOutputSpeedByItemId(n.itemId), nr.oriProto.name,
                    wanted + " from this recipe" + (ri == n.mainRecipe ? " (main product)" : " (by-product)"));
            }
            if (raw) {
                if (w.uiSideItemNodes.Count % 3 == 0) w.uiSideItemNodes.Add(new UIItemNodeSimple("", w));
                AddSourceCard(w, n.itemId, null, n.speedFromOre, "Raw",
                    wanted + " supplied from outside (Raw Resources Demands)",
                    UIItemNodeSimple.oreSprite);
            }
            while (w.uiSideItemNodes.Count % 3 != 0) w.uiSideItemNodes.Add(new UIItemNodeSimple("", w));
        }
    }

    // Moves a recipe whose first product is the item itself, and which is not an
    // alternative, to the front of the item's recipe list.
    public static void GBPreferMainOutputRecipes() {
        if (!CompatManager.GB) return;
        foreach (KeyValuePair<int, ItemData> kvp in CalcDB.itemDict) {
            List<NormalizedRecipe> recipes = kvp.Value.recipes;
            if (recipes.Count < 2) continue;
            // Items whose first recipe already has the item as first product and is not an
            // alternative are left alone; otherwise the first such recipe moves to the front and
            // the rest keep their order. Walk uses recipes[0] when no recipe is pinned, so this
            // order decides its path.
            if (recipes[0].products.Length > 0 && recipes[0].products[0] == kvp.Key
                && !CalculatorPatch.Patches.IsAlternative(recipes[0])) continue;
            for (int i = 1; i < recipes.Count; i++) {
                if (recipes[i].products.Length > 0 && recipes[i].products[0] == kvp.Key
                    && !CalculatorPatch.Patches.IsAlternative(recipes[i])) {
                    NormalizedRecipe main = recipes[i];
                    recipes.RemoveAt(i);
                    recipes.Insert(0, main);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Gives the recipe types each machine type is added to; any machine type not listed gets none.
    /// </summary>
    static bool GBFilterAccepts(int machineType, int recipeType) {
        switch (machineType) {
            case 12: return recipeType == 2 || recipeType == 3 || recipeType == 4
                || recipeType == 5 || recipeType == 9 || recipeType == 10
                || recipeType == 15 || recipeType == 16;
            case 17: return recipeType == 2 || recipeType == 3 || recipeType == 16;
            case 18: return recipeType == 4 || recipeType == 9;
            case 19: return recipeType == 1 || recipeType == 11 || recipeType == 13;
            default: return false;
        }
    }

    // Adds each assembler to every recipe type list that its machine type accepts.
    public static void AddGBFilterMachines() {
        if (!CompatManager.GB) return;
        foreach (ItemProto item in LDB.items.dataArray) {
            if (item == null) continue;
            PrefabDesc p = LDB.models.Select(item.ModelIndex)?.prefabDesc;
            // Only items whose model is an assembler and that have an AssemblerData entry are
            // added, and the Contains check keeps a list from holding the same entry twice.
            if (p == null || !p.isAssembler || !CalcDB.assemblerDict.TryGetValue(item.ID, out AssemblerData data)) continue;
            int type = (int)p.assemblerRecipeType;
            foreach (var kvp in CalcDB.assemblerListByType)
                if (GBFilterAccepts(type, kvp.Key) && !kvp.Value.Contains(data)) kvp.Value.Add(data);
        }
    }
    /// <summary>
    /// bonusFactor is added, not multiplied: base 1.25 with bonusFactor 1.1 gives 1.35.
    /// </summary>
    static double Multiplier(RecipeInfo r, double baseMultiplier) {
        return baseMultiplier + r.bonusFactor - 1.0;
    }
    /// <summary>
    /// Starts at 1 and adds the Dirac output bonus and bonusInc; the GetIncMilli bonus is added
    /// only when isInc is set and incLevel indexes into Cargo.incTableMilli.
    /// </summary>
    static double BaseMultiplier(RecipeInfo r, int itemId) {
        double baseMultiplier = 1 + r.CalcOutputDiracInc(itemId) + r.bonusInc;
        int incLevel = r.incLevel;
        if (r.isInc && incLevel >= 0 && incLevel < Cargo.incTableMilli.Length)
            baseMultiplier += Utils.GetIncMilli(incLevel, r.userPreference);
        return baseMultiplier;
    }
    // With the inferior option, item 1501 as the first product yields one extra
    // product per round, unless useIA is set.
    static bool Inferior(RecipeInfo r, int itemId, int firstProduct) {
        return r.userPreference.inferior && itemId == 1501 && firstProduct == 1501 && !r.useIA;
    }
    /// <summary>
    /// Inverse of GetOutputSpeedByChangedCount: speed over product count, times time, over the
    /// multiplier. Example: speed 2, product count 1, time 2 and multiplier 1 give 4; under the
    /// inferior rule the speed first becomes 2*1/2 = 1, giving 2. Items the recipe does not make
    /// give 0.
    /// </summary>
    public static double CalcCountByOutputSpeed(RecipeInfo r, int itemId, double speed) {
        if (!r.productIndices.TryGetValue(itemId, out int index)) return 0;
        NormalizedRecipe recipe = r.recipeNorm;
        if (Inferior(r, itemId, recipe.products[0]))
            speed = speed * recipe.productCounts[0] / (recipe.productCounts[0] + 1);
        return speed / recipe.productCounts[index] * recipe.time
            / Multiplier(r, BaseMultiplier(r, itemId));
    }
    /// <summary>
    /// Rate is count times product count over time, times the multiplier, scaled by (n+1)/n under
    /// the inferior rule, n being the first product's count. Example: count 4, product count 1,
    /// time 2 and multiplier 1 give 2, or 4 under the inferior rule.
    /// </summary>
    public static double GetOutputSpeedByChangedCount(RecipeInfo r, int itemId, double changedCount) {
        if (!r.productIndices.TryGetValue(itemId, out int index)) {
            Utils.logger.LogWarning("Output requested for item " + itemId + " that recipe " + r.ID
                + " does not produce.");
            return 0;
        }
        NormalizedRecipe recipe = r.recipeNorm;
        return (Inferior(r, itemId, recipe.products[0])
                ? (double)(recipe.productCounts[0] + 1) / recipe.productCounts[0] : 1)
            * changedCount * recipe.productCounts[index] / recipe.time
            * Multiplier(r, BaseMultiplier(r, itemId));
    }
    // Output speed of one result of the game's recipe proto.
    public static double GetOutputSpeedOriProto(RecipeInfo r, int index, double changedCount) {
        // Same formula as GetOutputSpeedByChangedCount, but results and counts come from the game
        // proto by index while time comes from the normalized recipe.
        RecipeProto proto = r.recipeNorm.oriProto;
        int itemId = proto.Results[index];
        return (Inferior(r, itemId, proto.Results[0])
                ? (double)(proto.ResultCounts[0] + 1) / proto.ResultCounts[0] : 1)
            * changedCount * proto.ResultCounts[index] / r.recipeNorm.time
            * Multiplier(r, BaseMultiplier(r, itemId));
    }

    // Rebuilds outputRates with the full rate of every output of the recipe.
    public static void FixLpOutputRates(RecipeInfo probe, NormalizedRecipe recipe,
        Dictionary<int, double> outputRates) {
        // Rates are for a count of 1 with probe's bonuses, with time floored at 0.001 so a zero
        // time cannot divide by zero. A product listed twice has its rates summed, and products
        // with a count of zero or less are left out.
        if (probe == null || recipe == null || outputRates == null) return;
        double recipeTime = recipe.time < 0.001 ? 0.001 : recipe.time;
        outputRates.Clear();
        for (int i = 0; i < recipe.products.Length; i++) {
            if (recipe.productCounts[i] <= 0) continue;
            int itemId = recipe.products[i];
            double rate = (Inferior(probe, itemId, recipe.products[0])
                    ? (double)(recipe.productCounts[0] + 1) / recipe.productCounts[0] : 1)
                * recipe.productCounts[i] / recipeTime
                * Multiplier(probe, BaseMultiplier(probe, itemId));
            outputRates[itemId] = outputRates.TryGetValue(itemId, out double prev) ? prev + rate : rate;
        }
    }

    // Recipes the LP solver may use for an item.
    public static List<NormalizedRecipe> LpRecipes(ItemData item, UserPreference pref) {
        // Reads the enrichment and reclamation switches from CalculatorPatch.Patches.
        return LpRecipes(item, pref, CalculatorPatch.Patches.Enrichment,
            CalculatorPatch.Patches.ReclamationLoaded);
    }

    public static List<NormalizedRecipe> LpRecipes(ItemData item, UserPreference pref,
        bool enrichment, bool reclamation) {
        // A null item gives null; a null recipe list gives null and an empty one is returned as it
        // is.
        if (item == null || item.recipes == null || item.recipes.Count == 0)
            return item == null ? null : item.recipes;
        int pinned = -1;
        if (pref != null && pref.itemConfigs != null && pref.itemConfigs.TryGetValue(item.ID, out ItemConfig cfg)
            && cfg.recipeID > 0) pinned = cfg.recipeID;
        // Context-dependent recipes are always left out. Enrichment and reclamation
        // recipes are left out only while an ordinary recipe competes with them and
        // no recipe is pinned for the item.
        bool haveOrdinary = false;
        bool haveNamedFamily = false;
        bool haveAlternativeFamily = false;
        // Each recipe falls into one family, and a context-dependent recipe counts only there even
        // if it is also an enrichment or reclamation recipe.
        foreach (NormalizedRecipe r in item.recipes) {
            if (r.oriProto != null && RecipeUpdates.ContextDependent(r.oriProto))
                haveNamedFamily = true;
            else if (enrichment && CalculatorPatch.Patches.IsEnrichmentRecipe(r.ID)
                     || reclamation && r.type == CalculatorPatch.Patches.ReclamationType)
                haveAlternativeFamily = true;
            else haveOrdinary = true;
        }
        bool familyFree = pinned <= 0 && haveOrdinary && haveAlternativeFamily;
        // With nothing to filter the item's own list is returned, not a copy. Example: one
        // ordinary and one type 97 recipe with reclamation on and no pin leave only the ordinary
        // one; with a pin both stay.
        if (!haveNamedFamily && !familyFree) return item.recipes;
        var outputs = new List<NormalizedRecipe>(item.recipes.Count);
        foreach (NormalizedRecipe r in item.recipes) {
            if (r.oriProto != null && RecipeUpdates.ContextDependent(r.oriProto)) continue;
            if (familyFree && (enrichment && CalculatorPatch.Patches.IsEnrichmentRecipe(r.ID)
                               || reclamation && r.type == CalculatorPatch.Patches.ReclamationType)) continue;
            outputs.Add(r);
        }
        return outputs;
    }
}
