/*
 * Checks that Start.Init leaves the plug-in active with Harmony patches under its ID. It also runs
 * the Example program as a separate dotnet process against two calculator variants, and expects
 * both to stay unpatched with a message saying why.
 */
using System;
using System.Diagnostics;
using System.IO;
using CalculatorPatch;
using HarmonyLib;
using Xunit;

public class StartTests {
    [Fact]
    public void AwakePatchesTheCalculator() {
        Start.Init();
        Assert.True(Plugin.Active);
        Assert.True(Harmony.HasAnyPatches(Plugin.Guid));
    }

    static string RunExample(string variant) {
        string dir = AppContext.BaseDirectory;
        // Only standard output is redirected. It is read to the end before WaitForExit, so a full
        // pipe cannot block the child process.
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = dir };
        foreach (string a in new[] { Path.Combine(dir, "Example.dll"), "--data", "sample-data.json", "--item", "1301", "--speed", "2",
            "--save", Path.GetTempFileName(), "--calculator-variant", variant }) psi.ArgumentList.Add(a);
        using Process p = Process.Start(psi);
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        return output;
    }

    [Fact]
    public void OtherCalculatorsAreLeftAsTheyAre() {
        string builtIn = RunExample("builtin");
        Assert.Contains("already contains these fixes, nothing patched", builtIn);
        Assert.Contains("Patched: False", builtIn);
        // Rolled back: the calculator runs unpatched, duplicate machines and all.
        string newer = RunExample("newer");
        Assert.Contains("is not the version these fixes were written for", newer);
        Assert.Contains("Patched: False", newer);
        // The newer variant is expected to show a duplicated machine entry in its unpatched
        // output.
        Assert.Contains("Assembler Mk.I x0.75, Assembler Mk.I x0.75", newer);
    }
}
