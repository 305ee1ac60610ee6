/*
 * Tests that one plug-in keeps the upgrade-cart build key from repairing a whole area. Each test
 * loads the three mods, sends Awake, builds a world with a chosen selected piece, runs
 * UpdatePlacement and reads back which pieces were repaired.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using Xunit;
using static ValheimPlus.GameClasses.AreaRepair;

/// <summary>
/// Each test starts the mods and the plug-in as the start does, and sends OnDestroy at its end. They
/// share Harmony's patches and the world, so they stay in this one class, which runs one at a time.
/// </summary>
public class GuardTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets freshly loaded plug-ins.
    /// </summary>
    private readonly List<BaseUnityPlugin> _plugins = Program.Load(new[] { "ValheimPlus", "CraftyCarts", "VPlusCraftyCartsFix" });

    public GuardTests() => Program.Send(_plugins, "Awake");

    public void Dispose() => Program.Send(_plugins, "OnDestroy");

    private static bool[] PressBuildKey(string selectedPiece)
    {
        Program.MakeWorld(selectedPiece).UpdatePlacement();
        // The flags follow the order of Piece.s_allPieces; the third piece stays unrepaired in
        // every case here.
        return Piece.s_allPieces.Select(piece => piece.m_repaired).ToArray();
    }

    [Fact]
    public void UpgradeCartRepairsOnlyTheHoveredPiece() =>
        Assert.Equal(new[] { true, false, false }, PressBuildKey("$piece_upgradecart"));

    [Fact]
    public void AnotherPieceRepairsTheWholeArea() =>
        Assert.Equal(new[] { true, true, false }, PressBuildKey("$piece_repair"));

    [Fact]
    public void WithAModMissingNothingIsPatched()
    {
        // CraftyCarts is left out of the arguments, so this case runs in a separate dotnet
        // process.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        foreach (string argument in new[] { Path.Combine(AppContext.BaseDirectory, "example.dll"), "$piece_upgradecart", "ValheimPlus", "VPlusCraftyCartsFix" })
            start.ArgumentList.Add(argument);
        using Process process = Process.Start(start);
        // The output is read to the end before WaitForExit, so a full pipe buffer cannot stall the
        // child.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();

        Assert.Contains("Compatibility targets not present; no patches applied.", output);
        Assert.Contains("piece at 5: repaired", output);
        Assert.Contains("piece at 50: damaged", output);
    }

    [Fact]
    public void OnDestroyRemovesOnlyTheGuardsPatches()
    {
        Program.Send(_plugins, "OnDestroy");
        // After OnDestroy the upgrade cart repairs two pieces, the same result as another piece.
        Assert.Equal(new[] { true, true, false }, PressBuildKey("$piece_upgradecart"));
    }

    [Fact]
    public void AThrowingAreaRepairLeavesNothingRestricted()
    {
        // A direct call with null arguments throws; the next build-key press must still repair
        // only one piece.
        Assert.Throws<NullReferenceException>(() => Player_UpdatePlacement_Transpiler.RepairNearby(null, null, null));
        Assert.Equal(new[] { true, false, false }, PressBuildKey("$piece_upgradecart"));

        var player = new Player { m_hoveringPiece = Piece.s_allPieces[1] };
        player.Repair(null, null);
        Assert.True(Piece.s_allPieces[1].m_repaired);
    }
}
