/*
 * Loads after the calculator and DSPModSave, applies the Harmony patches in Patches and saves
 * calculator windows through DSPModSave's IModCanSave hooks. Awake leaves everything unpatched
 * when the calculator assembly already contains a RecipeUpdates type. Any exception during
 * patching removes all of this plugin's patches and leaves Active false. The save hooks hand off
 * to CalcFixes only while Active is true.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using crecheng.DSPModSave;
using HarmonyLib;

namespace CalculatorPatch
{
    [BepInPlugin(Guid, "BUG_CalculatorPatch", "1.0.3")]
    [BepInDependency(Calculator)]
    [BepInDependency("crecheng.DSPModSave")]
    [BepInDependency(OreEnrichment, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(Reclamation, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin, IModCanSave
    {
        public const string Guid = "bug.dsp.calculatorpatch";
        public const string Calculator = "com.GniMaerd.DSPCalculator";
        public const string OreEnrichment = "bug.dsp.oreenrichment";
        public const string Reclamation = "bug.dsp.trashstation";
        internal static ManualLogSource Log;
        /// <summary>
        /// This is set only after PatchAll succeeds, and it gates every save hook.
        /// </summary>
        internal static bool Active;

        private void Awake()
        {
            Log = Logger;
            // A calculator that already contains these fixes is left unpatched.
            if (typeof(DSPCalculator.Logic.CalcDB).Assembly.GetType("RecipeUpdates") != null) {
                Log.LogInfo("DSPCalculator already contains these fixes, nothing patched");
                return;
            }
            // The version shows "?" when the calculator's plugin info is not found, and it is used
            // only in log messages.
            string version = Chainloader.PluginInfos.TryGetValue(Calculator, out BepInEx.PluginInfo info) ? info.Metadata.Version.ToString() : "?";
            var harmony = new Harmony(Guid);
            try {
                // Tell the patches whether the companion mods are loaded.
                Patches.EnrichmentOverride = Chainloader.PluginInfos.ContainsKey(OreEnrichment);
                Patches.ReclamationOverride = Chainloader.PluginInfos.ContainsKey(Reclamation);
                harmony.PatchAll(typeof(Patches));
                Active = true;
                Log.LogInfo("DSPCalculator " + version + " patched");
            } catch (Exception e) {
                // This removes any patches applied before the failure, so the calculator runs
                // unmodified.
                harmony.UnpatchSelf();
                Log.LogError("DSPCalculator " + version + " is not the version these fixes were written for (1.0.0); it is left as it is. " + e);
            }
        }

        public void Export(System.IO.BinaryWriter w)
        {
            if (Active) {
                CalcFixes.SaveWindows(w);
            } else {
                // When inactive, a single Int32 zero is written in place of the window data.
                w.Write(0);
            }
        }

        public void Import(System.IO.BinaryReader r)
        {
            if (Active) {
                // When inactive, the block is left unread.
                CalcFixes.LoadWindows(r);
            }
        }

        public void IntoOtherSave()
        {
            if (Active) {
                // Pending windows belong to the previous save.
                CalcFixes.ClearPendingWindows();
            }
        }
    }
}
