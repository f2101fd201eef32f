/*
 * Tests a fix that keeps MSE2's market-value code from failing on null references, both in this
 * process and by starting the game as a separate mono process. The static constructor loads the
 * mods once, so every in-process test shares one def database. MSE2Comp reads the first comp of
 * the first ThingDef from that database. Logged captures what an action prints to the console,
 * while Start pipes three pawn lines into a fresh game and returns everything it printed.
 */
using System;
using System.Diagnostics;
using System.IO;
using RimWorld;
using Verse;
using Xunit;

public class NullFixTests
{
    /// <summary>
    /// Four folders up from the test binary; the stubs and the child game's working directory are
    /// resolved from here.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));

    // The game's startup, once in this process, with MSE2's stand-in and the fix loaded.
    static NullFixTests() => Startup.LoadMods(Root + "/stubs/MSE2", Root);

    static CompProperties MSE2Comp => DefDatabase<ThingDef>.AllDefsListForReading[0].comps[0];

    static string Logged(Action action)
    {
        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { action(); }
        finally { Console.SetOut(console); }
        return log.ToString();
    }

    static string Start(string folders)
    {
        var start = new ProcessStartInfo("mono", typeof(Pawn).Assembly.Location + " " + folders)
        {
            WorkingDirectory = Root, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
        };
        using (var game = Process.Start(start))
        {
            game.StandardInput.Write("Colonist torso arm hand\nWisp\nStump torso\n");
            // Closing input signals end of stream to the game before its whole output is read.
            game.StandardInput.Close();
            return game.StandardOutput.ReadToEnd();
        }
    }

    [Fact]
    public void StartupWithMSE2PatchesBothTargets()
    {
        // Folders are separated by spaces, so this run loads MSE2 and the next run leaves it out.
        var output = Start("stubs/MSE2 .");
        Assert.Contains("[MSE2 NullFix] Found MSE2 assembly, applying fixes...", output);
        Assert.Contains("Wisp: arm 100\n", output);
        Assert.EndsWith("Stump: \n", output);
    }

    [Fact]
    public void StartupWithoutMSE2WarnsAndPatchesNothing()
    {
        var output = Start(".");
        Assert.StartsWith("Warning: [MSE2 NullFix] MSE2 not found. Is MSE2 loaded?\n", output);
        Assert.DoesNotContain("patched", output);
    }

    [Fact]
    public void PawnWithoutBodyPricesAtZeroWithoutRunningMSE2()
    {
        var values = "";
        Assert.Empty(Logged(() => values = $"{MSE2Comp.AverageMarketValueForPawn(Startup.ReadPawn("Wisp"))} {MSE2Comp.AverageMarketValueForPawn(new Pawn())}"));
        Assert.Equal("0 0", values);
        Assert.Equal(300f, MSE2Comp.AverageMarketValueForPawn(Startup.ReadPawn("Colonist torso arm hand")));
    }

    [Fact]
    public void NullReferenceInMSE2IsSuppressedOtherExceptionsAreNot()
    {
        var value = 1f;
        Assert.Contains("Prevented NullReferenceException in AverageMarketValueForPawn", Logged(() => value = MSE2Comp.AverageMarketValueForPawn(Startup.ReadPawn("Stump torso arm"))));
        Assert.Equal(0f, value);
        // Only NullReferenceException is suppressed, so this fresh instance's
        // InvalidOperationException must still reach the caller.
        var empty = (CompProperties)Activator.CreateInstance(MSE2Comp.GetType());
        Assert.Throws<InvalidOperationException>(() => empty.AverageMarketValueForPawn(Startup.ReadPawn("Stump torso")));
    }

    [Fact]
    public void NullReferenceInLambdaUsesOneHundred()
    {
        var given = "";
        Assert.Contains("Prevented NullReferenceException in PawnTechHediffsGenerator lambda", Logged(() => given = PawnTechHediffsGenerator.GenerateTechHediffsFor(Startup.ReadPawn("Wisp"))));
        Assert.Equal("arm 100", given);
    }
}
