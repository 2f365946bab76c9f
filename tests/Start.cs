// The plug-in loaded once as BepInEx loads it, then the sample data for each test.
using System;
using System.IO;
using CalculatorPatch;
using DSPCalculator;
using DSPCalculator.Compatibility;
using DSPCalculator.Logic;
using DSPCalculator.UI;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Holds the setup shared by all tests. Its statics and the calculator's are shared too, which is
/// why the assembly attribute runs the tests one at a time.
/// </summary>
static class Start {
    static Plugin plugin;

    /// <summary>
    /// Loads the calculator and then the patch plug-in on the same host object, once per run. Later
    /// calls return the cached plug-in.
    /// </summary>
    public static Plugin Plugin() {
        if (plugin != null) return plugin;
        var host = new GameObject("BepInEx_Manager");
        Program.Load(host, typeof(DSPCalculatorPlugin));
        plugin = (Plugin)Program.Load(host, typeof(Plugin));
        return plugin;
    }

    /// <summary>
    /// The order matters. Mod flags are set before the sample data loads, and beforeInit edits the
    /// loaded data. Only after that does CalcDB.TryInit build the catalog, and the windows are
    /// reset last, with the game marked as running.
    /// </summary>
    public static void Init(bool gb = false, bool enrichment = false, bool trash = false, Action beforeInit = null) {
        Plugin();
        CompatManager.GB = gb;
        Patches.EnrichmentOverride = enrichment;
        Patches.ReclamationOverride = trash;
        LDB.Load(Path.Combine(AppContext.BaseDirectory, "sample-data.json"));
        beforeInit?.Invoke();
        CalcDB.TryInit();
        GameMain.isRunning = true;
        WindowsManager.InitAll();
    }

    public static SolutionTree Tree(int item, double speed, Action<UserPreference> setup = null) {
        var t = new SolutionTree();
        t.targets.Add(new ItemTarget(item, speed));
        setup?.Invoke(t.userPreference);
        return t;
    }

    public static UICalcWindow Window(int item, double speed, Action<UserPreference> setup = null) {
        UICalcWindow w = WindowsManager.OpenOne(true);
        w.solution = Tree(item, speed, setup);
        // Writes the speed with the invariant culture, so 2.5 becomes "2.5" whatever the machine's
        // locale.
        w.speedInputObj.GetComponent<UnityEngine.UI.InputField>().text = speed.ToString(System.Globalization.CultureInfo.InvariantCulture);
        w.solution.Solve();
        w.RefreshAll();
        return w;
    }

    public static string Output(Action action) {
        // Console.Out is restored in the finally even when the action throws, so a failed
        // assertion inside does not leave the output captured.
        TextWriter old = Console.Out;
        var sw = new StringWriter();
        Console.SetOut(sw);
        try { action(); } finally { Console.SetOut(old); }
        return sw.ToString();
    }

    /// <summary>
    /// Builds a pin: the item is made with this recipe and is never taken as raw.
    /// </summary>
    public static ItemConfig Pin(int item, int recipe) => new ItemConfig(item) { recipeID = recipe, forceNotOre = true };
}
