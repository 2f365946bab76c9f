/*
 * Round-trips calculator windows through the plug-in's save block. Export writes the open and
 * closed windows, and Import reads them back. WindowsManager.OnUpdate is expected to bring them on
 * screen only while GameMain.isRunning is true. The helpers wrap a MemoryStream in BinaryWriter
 * and BinaryReader, so blocks can be inspected, cut or forged as byte arrays.
 */
using System;
using System.IO;
using CalculatorPatch;
using DSPCalculator.Logic;
using DSPCalculator.UI;
using UnityEngine;
using Xunit;

public class SaveTests {
    static UICalcWindow Open(int item, double speed, float x, float y, Action<UserPreference> setup = null) {
        UICalcWindow w = Start.Window(item, speed, setup);
        // The window is placed after Start.Window returns, so the exported position is exactly x
        // and y.
        w.windowObj.transform.localPosition = new Vector3(x, y, 0);
        return w;
    }
    static byte[] Export() {
        var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms)) Start.Plugin().Export(w);
        return ms.ToArray();
    }
    static void Import(byte[] block) {
        using var r = new BinaryReader(new MemoryStream(block));
        Start.Plugin().Import(r);
    }

    [Fact]
    public void WindowsComeBackOnceTheGameRuns() {
        Start.Init();
        Open(1301, 2, 100, 50);
        // The loop breaker takes Carbon nanotube as raw; the save holds only the player's marks.
        UICalcWindow closed = Open(1123, 1, -200, 0, p => p.itemConfigs[1123] = Start.Pin(1123, 34));
        Assert.True(closed.solution.userPreference.itemConfigs[1124].consideredAsOre);
        closed.CloseWindow();
        byte[] save = Export();
        Assert.True(closed.solution.userPreference.itemConfigs[1124].consideredAsOre);
        using (var r = new BinaryReader(new MemoryStream(save))) {
            // Skips three ints to reach the string of item marks. 1124 appears there with zeros,
            // while the closed window above still has it raw after the export.
            r.ReadInt32(); r.ReadInt32(); r.ReadInt32();
            Assert.Contains("item 1124 0 0 0", r.ReadString());
        }

        // With the game not running, the imported windows wait, and an update opens nothing.
        GameMain.isRunning = false;
        WindowsManager.InitAll();
        Import(save);
        WindowsManager.OnUpdate();
        Assert.Empty(WindowsManager.windows);
        // Once the game runs, two updates later one window is open and the other closed, each with
        // its target, pin and position.
        GameMain.isRunning = true;
        WindowsManager.OnUpdate();
        WindowsManager.OnUpdate();
        UICalcWindow open = Assert.Single(WindowsManager.windows);
        Assert.Equal(1301, open.solution.targets[0].itemId);
        Assert.Equal(2, open.solution.targets[0].speed);
        Assert.Equal(100, open.windowObj.transform.localPosition.x);
        Assert.NotEmpty(open.solution.recipeInfos);
        UICalcWindow back = Assert.Single(WindowsManager.closedWindows);
        Assert.False(back.windowObj.activeSelf);
        Assert.Equal(34, back.solution.userPreference.itemConfigs[1123].recipeID);
        Assert.Equal(-200, back.windowObj.transform.localPosition.x);
    }

    [Fact]
    public void BadBlocksAreRefusedAndPositionsKeptOnScreen() {
        Start.Init();
        UICalcWindow kept = Open(1301, 2, 0, 0);
        var wrong = new MemoryStream();
        // A forged block of 2, 0, 0 is expected to be ignored. A save cut short by three bytes
        // throws EndOfStreamException, and neither one replaces the open window.
        using (var w = new BinaryWriter(wrong)) { w.Write(2); w.Write(0); w.Write(0); }
        Import(wrong.ToArray());
        byte[] save = Export();
        Assert.Throws<EndOfStreamException>(() => Import(save[..^3]));
        WindowsManager.OnUpdate();
        Assert.Same(kept, Assert.Single(WindowsManager.windows));

        // Moving into another save clears both the open and the closed windows on the next update.
        Start.Plugin().IntoOtherSave();
        WindowsManager.OnUpdate();
        Assert.Empty(WindowsManager.windows);
        Assert.Empty(WindowsManager.closedWindows);

        // A window placed at (5000, -5000) is expected back at (800, -460) after import.
        Open(1301, 2, 5000, -5000);
        save = Export();
        WindowsManager.InitAll();
        Import(save);
        WindowsManager.OnUpdate();
        Vector3 p = Assert.Single(WindowsManager.windows).windowObj.transform.localPosition;
        Assert.Equal((800f, -460f), (p.x, p.y));

        // With the plug-in inactive, Export is expected to write four zero bytes; the finally
        // turns it back on for later tests.
        Plugin.Active = false;
        try { Assert.Equal(new byte[4], Export()); } finally { Plugin.Active = true; }
    }
}
