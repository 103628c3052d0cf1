/*
 * The rules that the jobs rest on, grouped by the rule each case guards.
 */
using BoneLib;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Xunit;

namespace SpawnMaster.Tests;

/// <summary>
/// Deaths are reported straight to the hook with Hooking.OnPlayerDeath, so these cases check the
/// recording alone, without Game.Die.
/// </summary>
public class DeathRecordingTests : ModTest
{
    /// <summary>
    /// Waits first, so each report arrives the given number of seconds after the one before.
    /// </summary>
    private static void ReportDeath(float secondsLater)
    {
        Game.Wait(secondsLater);
        Hooking.OnPlayerDeath!.Invoke(Game.Rig);
    }

    [Fact]
    public void ReportsWithinFourTenthsOfASecondCountOnce()
    {
        // The report 0.3 s after the first falls inside the 0.4 s window and is ignored. The next
        // comes 0.2 s after that, which is 0.5 s after the recorded one, and it records again. So
        // the window counts from the last recorded death.
        ReportDeath(0f);
        ReportDeath(0.3f);
        Assert.Equal(1, Count(Output, "Death recorded at"));
        ReportDeath(0.2f);
        Assert.Equal(2, Count(Output, "Death recorded at"));
    }

    [Fact]
    public void PositionComesFromTheFeetElseThePelvisElseTheRigRoot()
    {
        // With the feet removed, the pelvis is used. The recorded spot is 0.9 below the pelvis:
        // (6, 2, 6) becomes (6, 1.1, 6).
        Game.Move(new Vector3(4f, 0f, 4f));
        Game.Rig.physicsRig.m_pelvis.position = new Vector3(6f, 2f, 6f);
        Game.Rig.physicsRig.feet = null!;
        ReportDeath(0f);
        AssertNear(new Vector3(6f, 1.1f, 6f), SpawnManager.LastDeathPosition);

        // With the pelvis removed as well, the rig root at (4, 0, 4) is used. The 0.5 s wait keeps
        // this report outside the window.
        Game.Rig.physicsRig.m_pelvis = null!;
        ReportDeath(0.5f);
        AssertNear(new Vector3(4f, 0f, 4f), SpawnManager.LastDeathPosition);
    }

    [Fact]
    public void FacingIsLaidFlatAndANearVerticalHeadKeepsWorldForward()
    {
        // A head pointing almost straight up flattens to a tiny vector, so world forward is kept
        // instead of (1, 0, 0).
        Game.Look(new Vector3(0.05f, 1f, 0f));
        ReportDeath(0f);
        AssertNear(Vector3.forward, SpawnManager.LastDeathForward);

        // Without a head, the pelvis forward is used and flattened: (-1, -1, 0) becomes (-1, 0,
        // 0).
        Game.Rig.physicsRig.m_head = null!;
        Game.Rig.physicsRig.m_pelvis.forward = new Vector3(-1f, -1f, 0f);
        ReportDeath(0.5f);
        AssertNear(new Vector3(-1f, 0f, 0f), SpawnManager.LastDeathForward);
    }
}

public class RespawnOrderTests : ModTest
{
    private static readonly Vector3 Saved = new Vector3(5f, 0f, 5f);
    private static readonly Vector3 DeathSpot = new Vector3(9f, 0f, 9f);

    [Fact]
    public void DeathSpotComesBeforeTheCustomSpawnOnDeath()
    {
        // Death location, on by default, and Custom Spawn On Death are both on. The death spot
        // still wins.
        Game.Press("Custom Spawn On Death");
        SaveSpawnAt(Saved);
        DieAt(DeathSpot);
        AssertNear(Raised(DeathSpot), Feet);
    }

    [Fact]
    public void EveryTriggerOfOneRespawnIsHandledOnce()
    {
        // One death through Game.Die applies the death-location respawn once. Firing the
        // resurrected hook by hand 0.5 s later applies it again.
        DieAt(DeathSpot);
        Assert.Equal(1, Count(Output, "Applying respawn at death location"));

        Game.Wait(0.5f);
        Hooking.OnPlayerResurrected!.Invoke(Game.Rig);
        Assert.Equal(2, Count(Output, "Applying respawn at death location"));
    }

    [Fact]
    public void FourQuickDeathsEndAtTheSafeSpawn()
    {
        SaveSpawnAt(Saved);
        // Four deaths with no wait between them count as a loop. The player ends at the saved
        // point, raised, not at the death spot.
        for (int i = 0; i < 4; i++) DieAt(DeathSpot);
        Game.Wait(0.3f);
        Assert.Contains("Void Loop Prevented", Output);
        AssertNear(Raised(Saved), Feet);
    }

    [Fact]
    public void DeathsFurtherApartAreNoLoop()
    {
        for (int i = 0; i < 4; i++)
        {
            DieAt(DeathSpot);
            // Two seconds between deaths keeps them from counting as a loop.
            Game.Wait(2f);
        }
        Assert.DoesNotContain("Void Loop Prevented", Output);
        AssertNear(Raised(DeathSpot), Feet);
    }

    [Fact]
    public void WithPreventVoidLoopOffAVoidDeathRespawnsAtTheDeathSpot()
    {
        // With this toggle off, even a death at y = -130 respawns at the death spot.
        Game.Press("Prevent Void Loop");
        DieAt(new Vector3(4f, -130f, 4f));
        AssertNear(Raised(new Vector3(4f, -130f, 4f)), Feet);
    }
}

public class PatchTests : ModTest
{
    [Fact]
    public void AnotherHealthIsLeftToTheGame()
    {
        // A second rig and Health that are not the player's. Its respawn moves only that rig to
        // its own checkpoint, and the player's feet stay where they are.
        var otherRig = new RigManager { checkpointPosition = new Vector3(8f, 0f, 8f) };
        var other = new Health { _rigManager = otherRig, alive = false };
        Game.Move(new Vector3(4f, 0f, 4f));

        other.Respawn();

        AssertNear(new Vector3(8f, 0f, 8f), otherRig.transform.position);
        AssertNear(new Vector3(4f, 0f, 4f), Feet);
        Assert.DoesNotContain("fired", Output);
    }

    [Fact]
    public void CheckpointTeleportRunsWhenTheModLeavesTheRespawnToTheGame()
    {
        Game.Move(new Vector3(4f, 0f, 4f));
        // The checkpoint is set to (7, 0, 7), yet after the 'Normal map respawn' log the player
        // lands on MapSpawn.
        Game.Rig.checkpointPosition = new Vector3(7f, 0f, 7f);

        Game.Rig.health.TeleportToCheckpoint();

        Assert.Contains("Normal map respawn", Output);
        AssertNear(MapSpawn, Feet);
    }
}

public class ModConfigTests : ModTest
{
    [Fact]
    public void LevelKeysIgnoreCase()
    {
        SaveSpawnAt(new Vector3(5f, 0f, 5f));
        // The upper-case key finds the point saved under the lower-case key.
        Game.Level(LevelKey.ToUpperInvariant(), MapSpawn, false, "Test Level");
        AssertNear(Raised(new Vector3(5f, 0f, 5f)), Feet);
    }

    [Fact]
    public void LoadingDropsEntriesWithoutAKeyAndAnUnreadableFileLeavesNone()
    {
        // The entry with an empty key is dropped, leaving one.
        File.WriteAllText(SpawnsFile, "[{\"LevelKey\":\"\",\"X\":1},{\"LevelKey\":\"kept\",\"X\":2}]");
        ModConfig.LoadSavedSpawns();
        Assert.Contains("Loaded 1 custom spawn point(s) from disk.", Output);
        Assert.True(ModConfig.HasCustomSpawn("kept"));

        // An unreadable file logs a warning and empties the stored points, so 'kept' from the
        // previous load is gone.
        File.WriteAllText(SpawnsFile, "not json");
        ModConfig.LoadSavedSpawns();
        Assert.Contains("[Warning] Failed to load saved spawns", Output);
        Assert.False(ModConfig.HasCustomSpawn("kept"));
    }

    [Fact]
    public void RemovingAMissingKeyWritesNothing()
    {
        // The constructor deleted the folder, so a file here afterwards would mean that something
        // was written.
        Assert.False(ModConfig.RemoveCustomSpawn("missing"));
        Assert.False(File.Exists(SpawnsFile));
    }

    [Fact]
    public void ClearAllSpawnsLeavesAnEmptyArrayOnDisk()
    {
        SaveSpawnAt(new Vector3(5f, 0f, 5f));
        ModConfig.ClearAllSpawns();
        Assert.Equal("[]", File.ReadAllText(SpawnsFile));
    }
}

public class MapSpawnCaptureTests : ModTest
{
    [Fact]
    public void MapSpawnFallsBackToTheCheckpointThenTheFeet()
    {
        // A zero map spawn is not taken as found. After the 0.2 s wait, the checkpoint set here is
        // captured instead. On the second load only the feet are moved, and their position is
        // captured.
        Game.Level(LevelKey, Vector3.zero, false, "Test Level");
        Game.Rig.checkpointPosition = new Vector3(4f, 0f, 4f);
        Game.Wait(0.2f);
        AssertNear(new Vector3(4f, 0f, 4f), SpawnManager.OriginalMapSpawnPosition);

        Game.Level(LevelKey, Vector3.zero, false, "Test Level");
        Game.Move(new Vector3(3f, 0f, 3f));
        Game.Wait(0.2f);
        AssertNear(new Vector3(3f, 0f, 3f), SpawnManager.OriginalMapSpawnPosition);
    }
}

/// <summary>
/// Checks the record type alone, so it needs no host and does not derive from ModTest.
/// </summary>
public class SpawnPointDataTests
{
    [Fact]
    public void ForwardFallsBackToWorldForwardWhenZeroOrNaNAndIsOtherwiseNormalised()
    {
        // An all-zero forward and a NaN part both give world forward. (0, 0, 2) is normalised to
        // (0, 0, 1).
        Assert.Equal(Vector3.forward, new SpawnPointData().GetForward());
        Assert.Equal(Vector3.forward, new SpawnPointData { FwdX = float.NaN }.GetForward());
        Assert.Equal(new Vector3(0f, 0f, 1f), new SpawnPointData { FwdZ = 2f }.GetForward());
    }
}
