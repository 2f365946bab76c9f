// Stand-in for the calculator mod's windows: each window is a tree of plain objects with their
// names, positions, sizes, texts, sprites and handlers, filled from its solution. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using DSPCalculator.Compatibility;
using DSPCalculator.Logic;
using UnityEngine;
using UnityEngine.UI;

namespace DSPCalculator.UI {
    public static class WindowsManager {
        public static List<UICalcWindow> windows;
        public static List<UICalcWindow> closedWindows;
        public static float UIResolutionX = 1920, UIResolutionY = 1080;
        static int nextIndex;

        public static void InitAll() {
            windows = new List<UICalcWindow>();
            closedWindows = new List<UICalcWindow>();
        }
        // Reopens the last closed window unless a new one is asked for.
        public static UICalcWindow OpenOne(bool forceNew = false) {
            UICalcWindow ui;
            if (!forceNew && closedWindows.Count > 0) {
                ui = closedWindows[closedWindows.Count - 1];
                closedWindows.RemoveAt(closedWindows.Count - 1);
                ui.windowObj.SetActive(true);
            }
            else ui = new UICalcWindow(nextIndex++);
            windows.Add(ui);
            return ui;
        }
        // Called every frame; drops windows whose objects are gone.
        public static void OnUpdate() {
            if (windows == null) return;
            windows.RemoveAll(w => w.windowObj == null);
            closedWindows.RemoveAll(w => w.windowObj == null);
        }
    }

    public class UICalcWindow {
        public static Color TextWhiteColor = new Color(0.588f, 0.588f, 0.588f, 1);
        public int windowIndex;
        public GameObject windowObj, speedInputObj, assemblyButtonObj, contentObj;
        public ScrollRect contentScrollRect;
        public Text txtBluebuff, txtEnergyBurst, txtDirac, txtInferior, txtIncMilli, txtAccMilli, txtRoundUp, txtSolveProlifer, txtMixbelt;
        public SolutionTree solution = new SolutionTree();
        public bool isLargeWindow;
        public List<UIItemNode> uiItemNodes = new List<UIItemNode>();
        public List<UIItemNodeSimple> uiSideItemNodes = new List<UIItemNodeSimple>();

        internal static RectTransform Child(Transform parent, string name, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 pos, Vector2 size, params Type[] components) {
            var types = new List<Type> { typeof(RectTransform) };
            types.AddRange(components);
            var rt = (RectTransform)new GameObject(name, types.ToArray()).transform;
            rt.SetParent(parent, false);
            rt.anchorMin = anchorMin; rt.anchorMax = anchorMax; rt.pivot = pivot;
            rt.anchoredPosition = pos; rt.sizeDelta = size;
            return rt;
        }
        internal static RectTransform Child(Transform parent, string name, Vector2 pos, Vector2 size, params Type[] components) {
            return Child(parent, name, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), pos, size, components);
        }

        public UICalcWindow(int idx) {
            windowIndex = idx;
            // The interstellar assembly button sits right of the speed field; the window ends
            // 85 units after it.
#if NEWER_CALCULATOR
            // A later calculator places the button the same way with and without GenesisBook.
            float buttonX = 415f;
#else
            float buttonX = CompatManager.GB ? 470f : 415f;
#endif
            windowObj = new GameObject("calc-window-" + idx, typeof(RectTransform));
            var window = (RectTransform)windowObj.transform;
            window.sizeDelta = new Vector2(buttonX + 85, 640);
            window.localPosition = new Vector3(-300 + 30 * idx, 200 - 30 * idx, 0);
            RectTransform body = Child(window, "body", new Vector2(0, 0), new Vector2(1, 1), new Vector2(0.5f, 0.5f), new Vector2(0, -20), new Vector2(-20, -60));
            speedInputObj = Child(body, "speed-input", new Vector2(300, -10), new Vector2(100, 24), typeof(InputField)).gameObject;
            speedInputObj.GetComponent<InputField>().text = "1";
            assemblyButtonObj = Child(body, "assembly-button", new Vector2(buttonX, -10), new Vector2(60, 24)).gameObject;
            RectTransform settings = Child(body, "settings", new Vector2(10, -40), new Vector2(300, 200));
            RectTransform group = Child(settings, "checkboxes", new Vector2(0, -30), new Vector2(300, 160));
            txtBluebuff = CheckBox(group, 0, 0, "Assemblers keep full output while power is low");
            txtEnergyBurst = CheckBox(group, 0, 1, "Energy burst on all smelters");
            txtDirac = CheckBox(group, 0, 2, "Dirac inversion on particle colliders");
            txtInferior = CheckBox(group, 0, 3, "Inferior processing of silicon ore");
            txtIncMilli = CheckBox(group, 1, 0, "Custom extra output per level");
            txtAccMilli = CheckBox(group, 1, 1, "Custom production speedup per level");
            txtRoundUp = CheckBox(group, 0, 4, "Round machine counts up to whole machines in every line");
            txtSolveProlifer = CheckBox(group, 0, 5, "Count the proliferators the production lines spray");
            txtMixbelt = CheckBox(group, 0, 6, "Mix the raw resources onto shared belts");
            RectTransform scroll = Child(body, "content-scroll", new Vector2(0, 0), new Vector2(1, 0), new Vector2(0.5f, 0), new Vector2(0, 10), new Vector2(-20, 360), typeof(ScrollRect));
            contentScrollRect = scroll.GetComponent<ScrollRect>();
            contentScrollRect.viewport = Child(scroll, "viewport", new Vector2(0, 0), new Vector2(1, 1), new Vector2(0.5f, 0.5f), new Vector2(0, 0), new Vector2(0, 0));
            contentObj = Child(contentScrollRect.viewport, "content", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0.5f, 1), new Vector2(0, 0), new Vector2(0, 360)).gameObject;
            contentScrollRect.verticalScrollbar = Child(scroll, "scrollbar", new Vector2(1, 0), new Vector2(1, 1), new Vector2(1, 0.5f), new Vector2(0, 0), new Vector2(12, 0), typeof(Scrollbar)).GetComponent<Scrollbar>();
            RefreshCheckBoxes();
        }

        static Text CheckBox(RectTransform group, int column, int row, string label) {
            RectTransform cell = Child(group, "checkbox-" + column + "-" + row, new Vector2(column * 106, -row * 22), new Vector2(100, 20));
            Child(cell, "check", new Vector2(0, -2), new Vector2(16, 16), typeof(Image));
            RectTransform rt = Child(cell, "label", new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(22, 0), new Vector2(160, 20), typeof(Text));
            Text t = rt.GetComponent<Text>();
            t.text = label;
            return t;
        }

        public void RefreshAll() {
            RefreshProductContent();
            RefreshResourceNeedAndByProductContent();
            RefreshCheckBoxes();
        }

        // One row per made item that still needs something, the targets first.
        public void RefreshProductContent() {
            foreach (UIItemNode ui in uiItemNodes) UnityEngine.Object.Destroy(ui.obj);
            uiItemNodes.Clear();
            UserPreference pref = solution.userPreference;
            foreach (ItemTarget t in solution.targets) {
                if (!solution.itemNodes.TryGetValue(t.itemId, out ItemNode node)) continue;
                bool listed = node.needSpeed > 0.0001;
                if (listed) uiItemNodes.Add(new UIItemNode(node, this));
            }
            foreach (ItemNode node in solution.itemNodes.Values) {
                if (node.IsOre(pref) || solution.targets.Exists(t => t.itemId == node.itemId)) continue;
                bool listed = node.needSpeed > 0.0001;
                if (listed) uiItemNodes.Add(new UIItemNode(node, this));
            }
        }

        // The side grid, three cells a row: raw resources, then surplus by-products.
        public void RefreshResourceNeedAndByProductContent() {
            foreach (UIItemNodeSimple ui in uiSideItemNodes) UnityEngine.Object.Destroy(ui.obj);
            uiSideItemNodes.Clear();
            UserPreference pref = solution.userPreference;
            foreach (ItemNode node in solution.itemNodes.Values)
                if (node.IsOre(pref) && node.speedFromOre > 0.001) {
                    bool removable = pref.itemConfigs.TryGetValue(node.itemId, out ItemConfig cfg) && cfg.consideredAsOre;
                    uiSideItemNodes.Add(new UIItemNodeSimple(node, true, this, false, removable));
                }
            while (uiSideItemNodes.Count % 3 != 0) uiSideItemNodes.Add(new UIItemNodeSimple("", this));
            foreach (ItemNode node in solution.itemNodes.Values)
                if (node.satisfiedSpeed - node.needSpeed > 0.001) uiSideItemNodes.Add(new UIItemNodeSimple(node, false, this, true, false));
        }

        // Dims the label of each setting that is off.
        public void RefreshCheckBoxes() {
            UserPreference p = solution.userPreference;
            Mark(txtBluebuff, p.bluebuff); Mark(txtEnergyBurst, p.energyBurst); Mark(txtDirac, p.dirac);
            Mark(txtInferior, p.inferior); Mark(txtIncMilli, p.customIncMilli); Mark(txtAccMilli, p.customAccMilli);
            Mark(txtRoundUp, p.roundUp); Mark(txtSolveProlifer, p.solveProliferators); Mark(txtMixbelt, p.mixbelt);
        }
        static void Mark(Text t, bool on) { Color c = TextWhiteColor; t.color = new Color(c.r, c.g, c.b, on ? 1 : 0.5f); }

        public void CloseWindow() {
            windowObj.SetActive(false);
            WindowsManager.windows.Remove(this);
            if (!WindowsManager.closedWindows.Contains(this)) WindowsManager.closedWindows.Add(this);
        }

        // The window's targets, settings and item choices as text, one entry a line.
        public string Copy() {
            var sb = new StringBuilder("calc 1\n");
            foreach (ItemTarget t in solution.targets) sb.Append("target " + t.itemId + " " + t.speed.ToString("R", CultureInfo.InvariantCulture) + "\n");
            UserPreference p = solution.userPreference;
            bool[] flags = { p.useLinearSolver, p.solveProliferators, p.isInc, p.inferior, p.dirac, p.roundUp, p.bluebuff, p.energyBurst, p.customIncMilli, p.customAccMilli, p.mixbelt };
            sb.Append("pref " + p.incAbility);
            foreach (bool f in flags) sb.Append(f ? " 1" : " 0");
            sb.Append("\n");
            foreach (ItemConfig c in p.itemConfigs.Values)
                sb.Append("item " + c.ID + " " + c.recipeID + " " + (c.consideredAsOre ? 1 : 0) + " " + (c.forceNotOre ? 1 : 0) + "\n");
            return sb.ToString();
        }

        // Takes what Copy wrote, solves it and shows it; false and no change when the text is not
        // such a copy.
        public bool TryPaste(string text) {
            var targets = new List<ItemTarget>();
            var pref = new UserPreference();
            try {
                string[] lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                if (lines.Length == 0 || lines[0] != "calc 1") return false;
                for (int i = 1; i < lines.Length; i++) {
                    string[] f = lines[i].Split(' ');
                    if (f[0] == "target") targets.Add(new ItemTarget(int.Parse(f[1]), double.Parse(f[2], CultureInfo.InvariantCulture)));
                    else if (f[0] == "pref") {
                        pref.incAbility = int.Parse(f[1]);
                        bool F(int k) => f[k] == "1";
                        pref.useLinearSolver = F(2); pref.solveProliferators = F(3); pref.isInc = F(4); pref.inferior = F(5); pref.dirac = F(6);
                        pref.roundUp = F(7); pref.bluebuff = F(8); pref.energyBurst = F(9); pref.customIncMilli = F(10); pref.customAccMilli = F(11); pref.mixbelt = F(12);
                    }
                    else if (f[0] == "item")
                        pref.itemConfigs[int.Parse(f[1])] = new ItemConfig(int.Parse(f[1])) { recipeID = int.Parse(f[2]), consideredAsOre = f[3] == "1", forceNotOre = f[4] == "1" };
                    else return false;
                }
            }
            catch (Exception) { return false; }
            solution.targets = targets;
            solution.userPreference = pref;
            if (targets.Count > 0) speedInputObj.GetComponent<InputField>().text = targets[0].speed.ToString(CultureInfo.InvariantCulture);
            solution.Solve();
            RefreshAll();
            return true;
        }
    }

    public class UIItemNode {
        public ItemNode itemNode;
        public UICalcWindow parentCalcWindow;
        public GameObject obj, incToggleObj, assemblerCountTextObj;
        public Text assemblerCountText;

        public UIItemNode(ItemNode node, UICalcWindow window) {
            itemNode = node; parentCalcWindow = window;
            Transform content = window.contentObj.transform;
            var row = (RectTransform)new GameObject("item-node-" + node.itemId, typeof(RectTransform)).transform;
            row.SetParent(content, false);
            row.anchorMin = new Vector2(0, 1); row.anchorMax = new Vector2(1, 1); row.pivot = new Vector2(0.5f, 1);
            row.sizeDelta = new Vector2(0, 60);
            row.anchoredPosition = new Vector2(0, -60 * window.uiItemNodes.Count);
            obj = row.gameObject;
            RectTransform icon = UICalcWindow.Child(row, "icon", new Vector2(10, -10), new Vector2(40, 40), typeof(Image), typeof(UIButton));
            icon.GetComponent<Image>().sprite = LDB.items.Select(node.itemId)?.iconSprite;
            icon.GetComponent<UIButton>().tips.itemId = node.itemId;
            assemblerCountTextObj = UICalcWindow.Child(row, "assembler-count", new Vector2(200, -20), new Vector2(60, 20), typeof(Text), typeof(UIButton)).gameObject;
            assemblerCountText = assemblerCountTextObj.GetComponent<Text>();
            // The proliferator switch at the row's right end.
            RectTransform sw = (RectTransform)new GameObject("inc-toggle", typeof(RectTransform)).transform;
            sw.SetParent(row, false);
            sw.anchorMin = sw.anchorMax = new Vector2(1, 0.5f); sw.pivot = new Vector2(1, 0.5f);
            sw.anchoredPosition = new Vector2(-2, 0); sw.sizeDelta = new Vector2(40, 20);
            incToggleObj = sw.gameObject;
            RectTransform track = UICalcWindow.Child(sw, "inc-switch", new Vector2(0, 0), new Vector2(40, 20), typeof(Image));
            bool on = node.mainRecipe != null && node.mainRecipe.incLevel > 0;
            UICalcWindow.Child(track, "switch-thumb", new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(on ? 22 : 2, 0), new Vector2(16, 16), typeof(Image));
            RefreshAssemblerDisplay();
        }

        // Machine count of the row's recipe, rounded up when the window asks for it.
        public void RefreshAssemblerDisplay() {
            RecipeInfo ri = itemNode.mainRecipe;
            double n = ri == null ? 0 : ri.assemblerCount;
            if (parentCalcWindow.solution.userPreference.roundUp) n = Math.Ceiling(n - 1e-6);
            assemblerCountText.text = ri == null ? "" : Utils.KMG(n);
        }

        // Marks the row's item as raw ore, or takes the mark away, and solves again.
        public void OnConsiderAsRawOreButtonClick() {
            UserPreference pref = parentCalcWindow.solution.userPreference;
            if (!pref.itemConfigs.TryGetValue(itemNode.itemId, out ItemConfig cfg)) cfg = pref.itemConfigs[itemNode.itemId] = new ItemConfig(itemNode.itemId);
            cfg.consideredAsOre = !cfg.consideredAsOre;
            if (cfg.consideredAsOre) cfg.forceNotOre = false;
            parentCalcWindow.solution.Solve();
            parentCalcWindow.RefreshAll();
        }
    }

    public class UIItemNodeSimple {
        public static Sprite oreSprite = new Sprite("raw-ore-mark");
        public ItemNode itemNode;
        public UICalcWindow parentCalcWindow;
        public GameObject obj;
        public Text outputText;

        // A cell of the side grid for one item: its raw supply, its surplus, or what it gets.
        public UIItemNodeSimple(ItemNode node, bool isResource, UICalcWindow window, bool isByProduct, bool removable) : this("", window) {
            itemNode = node;
            Transform icon = obj.transform.Find("icon");
            icon.GetComponent<Image>().sprite = LDB.items.Select(node.itemId)?.iconSprite;
            UIButton button = icon.GetComponent<UIButton>();
            button.tips.itemId = node.itemId;
            outputText.text = Utils.KMG(isResource ? node.speedFromOre : isByProduct ? node.satisfiedSpeed - node.needSpeed : node.satisfiedSpeed);
            if (removable) button.onRightClick += i => RemoveThisFromRawOre();
        }

        // A text-only cell.
        public UIItemNodeSimple(string text, UICalcWindow window) {
            parentCalcWindow = window;
            int cell = window.uiSideItemNodes.Count;
            obj = UICalcWindow.Child(window.contentObj.transform, "side-node", new Vector2(500 + 60 * (cell % 3), -60 * (cell / 3)), new Vector2(56, 56)).gameObject;
            UICalcWindow.Child(obj.transform, "icon", new Vector2(8, -4), new Vector2(40, 40), typeof(Image), typeof(UIButton));
            outputText = UICalcWindow.Child(obj.transform, "output", new Vector2(0, -44), new Vector2(56, 12), typeof(Text)).GetComponent<Text>();
            outputText.text = text;
        }

        // Makes the item again instead of taking it as raw ore, at the typed speed.
        public void RemoveThisFromRawOre() {
            UserPreference pref = parentCalcWindow.solution.userPreference;
            if (pref.itemConfigs.TryGetValue(itemNode.itemId, out ItemConfig cfg)) { cfg.consideredAsOre = false; cfg.forceNotOre = true; }
            parentCalcWindow.solution.ReSolve(Convert.ToDouble(parentCalcWindow.speedInputObj.GetComponent<InputField>().text));
            parentCalcWindow.RefreshAll();
        }
    }

    public static class RecipePickerPatcher {
        public static RecipeProto[,] lastGrid;
        // Lays a page of the recipe picker out by GridIndex (page, row, column); the picker's own
        // drawing is skipped.
        public static bool RecipePickerPrefix(int page) {
            RecipeProto[,] grid = new RecipeProto[8, 14];
            foreach (RecipeProto r in LDB.recipes.dataArray) {
                if (r == null || r.GridIndex / 1000 != page) continue;
                int row = r.GridIndex % 1000 / 100 - 1, col = r.GridIndex % 100 - 1;
                if (row >= 0 && row < grid.GetLength(0) && col >= 0 && col < 14) grid[row, col] = r;
            }
            lastGrid = grid;
            return false;
        }
    }
}
