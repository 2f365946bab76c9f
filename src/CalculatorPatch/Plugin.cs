/*
 * Loads the fixes into the calculator through Harmony and ties their window data to game saves.
 * Awake patches once, records whether the two optional plugins are present, and sets Active only
 * if PatchAll succeeds; otherwise it unpatches and leaves the calculator unchanged. The three save
 * hooks act only while Active, and OnDestroy unpatches and clears auto-raw state.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using crecheng.DSPModSave;
using HarmonyLib;

namespace CalculatorPatch {
    [BepInPlugin(Guid, "BUG_CalculatorPatch", "1.0.4")]
    [BepInDependency(Calculator, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("crecheng.DSPModSave", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(OreEnrichment, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(Reclamation, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin, IModCanSave {
        public const string Guid = "bug.dsp.calculatorpatch";
        public const string Calculator = "com.GniMaerd.DSPCalculator";
        public const string OreEnrichment = "bug.dsp.oreenrichment";
        public const string Reclamation = "bug.dsp.trashstation";
        internal static ManualLogSource Log;
        internal static bool Active;
        Harmony harmony;
        void Awake() {
            Log = Logger;
            // A RecipeUpdates type inside the calculator's assembly means the fixes are already
            // built in, so nothing is patched and Active stays false.
            if (typeof(DSPCalculator.Logic.CalcDB).Assembly.GetType("RecipeUpdates") != null) {
                Log.LogInfo("DSPCalculator already contains these fixes, nothing patched");
                return;
            }
            string version = Chainloader.PluginInfos.TryGetValue(Calculator, out var info) ? info.Metadata.Version.ToString() : "?";
            var h = new Harmony(Guid);
            try {
                // Set before PatchAll so the patches can read them.
                Patches.EnrichmentOverride = Chainloader.PluginInfos.ContainsKey(OreEnrichment);
                Patches.ReclamationOverride = Chainloader.PluginInfos.ContainsKey(Reclamation);
                h.PatchAll(typeof(Patches));
                harmony = h; Active = true;
                Log.LogInfo("DSPCalculator " + version + " patched");
            } catch (Exception e) {
                // Undoes any patches applied before the failure; a failing rollback is only
                // logged.
                try { h.UnpatchSelf(); } catch (Exception r) { Log.LogWarning("Rollback unpatch failed: " + r.Message); }
                Log.LogError("DSPCalculator " + version + " is not the version these fixes were written for (1.0.0); it is left as it is. " + e);
            }
        }
        void OnDestroy() {
            Active = false;
            if (harmony != null) { try { harmony.UnpatchSelf(); } catch (Exception) {} harmony = null; }
            CalcFixes.ClearAutoRawAll();
        }
        /// <summary>
        /// When inactive, a single zero int is written in place of window data.
        /// </summary>
        public void Export(BinaryWriter w) { if (Active) CalcFixes.SaveWindows(w); else w.Write(0); }
        public void Import(BinaryReader r) { if (Active) CalcFixes.LoadWindows(r); }
        public void IntoOtherSave() { if (Active) CalcFixes.ClearPendingWindows(true); }
    }
}
