// Stand-in for the calculator mod (com.GniMaerd.DSPCalculator 1.0.0): its plugin class, helpers and
// the GenesisBook flag. The FIXES_BUILT_IN build adds a RecipeUpdates type, as a calculator that
// already holds the fixes would have.
using System;
using BepInEx;
using BepInEx.Logging;
using DSPCalculator.Logic;
using DSPCalculator.UI;

namespace DSPCalculator {
    [BepInPlugin("com.GniMaerd.DSPCalculator", "DSPCalculator", "1.0.0")]
    public class DSPCalculatorPlugin : BaseUnityPlugin {
        void Awake() {
            Utils.logger = Logger;
            WindowsManager.InitAll();
        }
    }

    public static class Utils {
        public static ManualLogSource logger = new ManualLogSource("DSPCalculator");
        public static string GetItemName(int itemId) { return LDB.items.Select(itemId)?.name ?? itemId.ToString(); }
        // Short form of a speed: 1234 gives "1.23K".
        public static string KMG(double v) {
            string[] units = { "", "K", "M", "G" };
            int u = 0;
            while (Math.Abs(v) >= 1000 && u < units.Length - 1) { v /= 1000; u++; }
            return v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + units[u];
        }
        public static double GetIncMilli(int level, UserPreference pref) { return Cargo.incTableMilli[level] / 1000.0; }
        public static double GetAccMilli(int level, UserPreference pref) { return Cargo.accTableMilli[level] / 1000.0; }
        public static double GetPowerRatio(int level, UserPreference pref) { return Cargo.powerTableRatio[level]; }
    }
}

namespace DSPCalculator.Compatibility {
    public static class CompatManager {
        // Whether GenesisBook is loaded; the host sets it.
        public static bool GB;
    }
}

#if FIXES_BUILT_IN
public static class RecipeUpdates { }
#endif
