/*
 * Drives the calculator window through the stub UI. It covers the picker grid with and without
 * GenesisBook, layout values, the rows and sources of a solved window, the shared-machine mark,
 * right-click and remove-from-raw actions, and speed parsing. Buttons are reached by child path,
 * and their tips or right-click handlers are checked, since nothing is drawn.
 */
using System.Linq;
using DSPCalculator.Compatibility;
using DSPCalculator.Logic;
using DSPCalculator.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class UiTests {
    /// <summary>
    /// Finds a child by slash path. A missing child makes Find return null, and the GetComponent
    /// call then throws NullReferenceException.
    /// </summary>
    static UIButton Button(GameObject o, string child) => (UIButton)o.transform.Find(child).GetComponent(typeof(UIButton));

    [Fact]
    public void PickerAndWindowLayout() {
        Start.Init(gb: true);
        // With GenesisBook the picker grid is 7 by 17 and slot [0, 14] holds recipe 17; without it
        // the grid is 8 by 14.
        RecipePickerPatcher.RecipePickerPrefix(1);
        Assert.Equal((7, 17), (RecipePickerPatcher.lastGrid.GetLength(0), RecipePickerPatcher.lastGrid.GetLength(1)));
        Assert.Equal(17, RecipePickerPatcher.lastGrid[0, 14].ID);
        UICalcWindow w = WindowsManager.OpenOne(true);
        // Expected layout for a fresh window: the button at x 415, the window 500 wide, and text
        // widths of 84, 84 and 442. The last text fits itself down to size 9.
        Assert.Equal(415, ((RectTransform)w.assemblyButtonObj.transform).anchoredPosition.x);
        Assert.Equal(500, ((RectTransform)w.windowObj.transform).sizeDelta.x);
        Assert.Equal(84, w.txtDirac.rectTransform.rect.width, 3);
        Assert.Equal(84, w.txtAccMilli.rectTransform.rect.width, 3);
        Assert.Equal(442, w.txtRoundUp.rectTransform.rect.width, 3);
        Assert.True(w.txtRoundUp.resizeTextForBestFit);
        Assert.Equal(9, w.txtRoundUp.resizeTextMinSize);

        CompatManager.GB = false;
        RecipePickerPatcher.RecipePickerPrefix(1);
        Assert.Equal((8, 14), (RecipePickerPatcher.lastGrid.GetLength(0), RecipePickerPatcher.lastGrid.GetLength(1)));
    }

    [Fact]
    public void SolvedWindowListsNeedsSourcesAndSwitch() {
        Start.Init();
        UICalcWindow w = Start.Window(1109, 1);
        // Hydrogen comes only as a by-product, so it has no row but a sources entry.
        Assert.Equal(new[] { 1109, 1114 }, w.uiItemNodes.Select(r => r.itemNode.itemId));
        Assert.Contains(w.uiSideItemNodes, c => c.outputText.text == "Item sources");
        Assert.Contains(w.uiSideItemNodes, c => Button(c.obj, "icon").tips.tipText == "Hydrogen from this recipe (by-product)");
        // The switch leaves the scrollbar and a gap of 8: 10 + 8 further left than placed.
        Assert.Equal(-20, ((RectTransform)w.uiItemNodes[0].incToggleObj.transform).anchoredPosition.x, 3);
        // Right-click takes a made item as raw.
        Button(w.uiItemNodes[1].obj, "icon").RightClick();
        Assert.True(w.solution.userPreference.itemConfigs[1114].consideredAsOre);
        Assert.Equal(1, w.solution.itemNodes[1114].speedFromOre, 6);
    }

    [Fact]
    public void SharedMarkOnAndOff() {
        Start.Init();
        UICalcWindow w = Start.Window(1801, 1);
        // Hydrogen and refined oil both come from plasma refining.
        var hydrogen = new UIItemNode(w.solution.itemNodes[1120], w);
        w.uiItemNodes.Add(hydrogen);
        var oil = new UIItemNode(w.solution.itemNodes[1114], w);
        // While the hydrogen row is listed, the oil row shows its count in brackets at 0.45 alpha
        // with a "Shared machines" tip. After that row is removed and the display refreshed, it
        // shows plain "10" and no title.
        Assert.Equal("(10)", oil.assemblerCountText.text);
        Assert.Equal(0.45f, oil.assemblerCountText.color.a);
        Assert.Equal("Shared machines", Button(oil.obj, "assembler-count").tips.tipTitle);
        w.uiItemNodes.Remove(hydrogen);
        oil.RefreshAssemblerDisplay();
        Assert.Equal("10", oil.assemblerCountText.text);
        Assert.Equal("", Button(oil.obj, "assembler-count").tips.tipTitle);
    }

    [Fact]
    public void RemoveFromRawReadsTheTypedSpeedAndRefusesLoops() {
        // A comma counts as a decimal point. A comma together with a point, words, NaN and blanks
        // all give 0.
        Assert.Equal(1.5, CalcFixes.ParseSpeed("1,5"));
        Assert.Equal(0, CalcFixes.ParseSpeed("1,000.5"));
        Assert.Equal(0, CalcFixes.ParseSpeed("fast"));
        Assert.Equal(0, CalcFixes.ParseSpeed("NaN"));
        Assert.Equal(0, CalcFixes.ParseSpeed(" "));

        Start.Init();
        UICalcWindow w = Start.Window(1801, 1, p => p.itemConfigs[1114] = new ItemConfig(1114) { consideredAsOre = true });
        // RemoveThisFromRawOre reads the speed typed in the box, here "2,5", into the target, and
        // 1114 then gets nothing from ore.
        w.speedInputObj.GetComponent<InputField>().text = "2,5";
        w.uiSideItemNodes.First(c => c.itemNode?.itemId == 1114).RemoveThisFromRawOre();
        Assert.Equal(2.5, w.solution.targets[0].speed);
        Assert.Equal(0, w.solution.itemNodes[1114].speedFromOre);

        // Making the nanotube again would close graphene -> nanotube -> graphene.
        w = Start.Window(1123, 1, p => {
            p.itemConfigs[1123] = Start.Pin(1123, 34);
            p.itemConfigs[1124] = new ItemConfig(1124) { consideredAsOre = true };
        });
        UIItemNodeSimple nanotube = w.uiSideItemNodes.First(c => c.itemNode?.itemId == 1124);
        // The refusal shows the loop path in a popup and leaves 1124 raw, with its 1 per second
        // still from ore.
        Assert.Contains("[popup] Carbon nanotube is not made: it closes a production loop\nCarbon nanotube -> Graphene -> Carbon nanotube",
            Start.Output(nanotube.RemoveThisFromRawOre));
        Assert.True(w.solution.userPreference.itemConfigs[1124].consideredAsOre);
        Assert.Equal(1, w.solution.itemNodes[1124].speedFromOre, 6);
    }
}
