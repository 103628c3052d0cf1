/*
 * One short test for each job of the mod, run through the host as a player runs it.
 */
using System.Text.Json;
using UnityEngine;
using Xunit;

namespace SpawnMaster.Tests;

/// <summary>
/// Drives each menu button and game event through the shared Game host, then checks the mod's
/// effect through the captured console, the rig's feet and checkpoint, SpawnManager state and the
/// files under UserData. Every case starts from the state ModTest's constructor builds: the toggles
/// at their Defaults, no spawn folder, and the test level loaded with map spawn (1, 0, 1). Most
/// cases move the player, press a button or die, then compare positions with AssertNear, using
/// Raised for spots the mod lifts by 0.15. The two restart cases instead launch a separate host
/// process in a temporary folder and read what it printed.
/// </summary>
public class JobTests : ModTest
{
    /// <summary>
    /// Set well apart from MapSpawn and Elsewhere, so AssertNear's 0.01 tolerance can never confuse
    /// the three spots.
    /// </summary>
    private static readonly Vector3 Saved = new Vector3(5f, 0f, 5f);
    private static readonly Vector3 Elsewhere = new Vector3(9f, 0f, 9f);

    [Fact]
    public void StartLoadsSavedPointsAndBuildsTheMenu()
    {
        // A fresh temporary folder becomes the child host's working directory, so the child reads
        // and writes its own UserData and not the shared host's files.
        string folder = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(folder, "UserData", "SpawnMaster"));
        // Two entries with non-empty keys and no coordinates. Both are kept, so the load message
        // reads 2.
        File.WriteAllText(Path.Combine(folder, "UserData", "SpawnMaster", "saved_spawns.json"), "[{\"LevelKey\":\"a\"},{\"LevelKey\":\"b\"}]");

        // Commands go to the host's standard input, one per line. The level fields line up with
        // Game.Level: key a, spawn (1, 0, 1), reload-on-death false, title A.
        string output = RunHost(folder, "level a 1 0 1 false A\nmenu\n");

        Assert.Contains("Loaded 2 custom spawn point(s) from disk.", output);
        Assert.Contains("BoneLib integration & BoneMenu initialized successfully!", output);
        Assert.Contains("Level loaded: 'A' (a)", output);
        Assert.Contains("[x] Mod Enabled", output);
        Assert.Contains("[ ] Custom Spawn On Death", output);
        Directory.Delete(folder, true);
    }

    [Fact]
    public void LevelLoadTakesTheBarcodeOrSceneNameAndCapturesTheMapSpawn()
    {
        // An empty barcode makes the scene name the level key. The passed spawn is logged with two
        // decimals.
        Game.Level(string.Empty, new Vector3(3f, 0f, 4f), false, "Scene Name");
        Assert.Equal("Scene Name", SpawnManager.CurrentLevelKey);
        Assert.Contains("Original map spawn captured: (3.00, 0.00, 4.00)", Output);

        Game.Level("level.barcode", MapSpawn, false, "Level Title");
        Assert.Equal("level.barcode", SpawnManager.CurrentLevelKey);
        Assert.Equal("Level Title", SpawnManager.CurrentLevelTitle);
    }

    [Fact]
    public void LevelLoadMovesThePlayerToTheSavedPoint()
    {
        // The player faces +x while saving and turns to +z before reloading. The head can end on
        // +x only if the saved facing was applied.
        Game.Look(new Vector3(1f, 0f, 0f));
        SaveSpawnAt(Saved);
        Game.Look(new Vector3(0f, 0f, 1f));
        LoadLevel();
        // The load puts the feet 0.15 above the saved point.
        AssertNear(Raised(Saved), Feet);
        AssertNear(new Vector3(1f, 0f, 0f), Game.Rig.physicsRig.m_head.forward);
        Assert.Contains("Spawned at custom level spawn point!", Output);
    }

    [Fact]
    public void DeathIsRecordedOnceWithFeetAndFlatFacing()
    {
        // The player looks 45 degrees up. The recorded forward drops its y part and is normalised,
        // so (1, 1, 0) becomes (1, 0, 0).
        Game.Look(new Vector3(1f, 1f, 0f));
        DieAt(new Vector3(4f, 0f, 4f));
        // Count instead of Contains, so a second record of the same death fails the check.
        Assert.Equal(1, Count(Output, "Death recorded at"));
        AssertNear(new Vector3(4f, 0f, 4f), SpawnManager.LastDeathPosition);
        AssertNear(new Vector3(1f, 0f, 0f), SpawnManager.LastDeathForward);
        AssertNear(Raised(new Vector3(4f, 0f, 4f)), Game.Rig.checkpointPosition);
    }

    [Fact]
    public void LevelThatReloadsOnDeathRespawnsInPlaceUnlessReloadIsAllowed()
    {
        // No Level Reload on Death is on by default, so this death must not reload. The only
        // 'Level loaded' line is the one LoadLevel just wrote, because the constructor's output
        // was cleared.
        LoadLevel(reloadOnDeath: true);
        DieAt(new Vector3(4f, 0f, 4f));
        Assert.Equal(1, Count(Output, "Level loaded"));
        AssertNear(Raised(new Vector3(4f, 0f, 4f)), Feet);

        // This press turns the default-on toggle off. The next death reloads, giving three lines
        // in all: the first load, the second LoadLevel and the reload itself, which puts the feet
        // back on MapSpawn.
        Game.Press("No Level Reload on Death");
        LoadLevel(reloadOnDeath: true);
        DieAt(new Vector3(4f, 0f, 4f));
        Assert.Equal(3, Count(Output, "Level loaded"));
        AssertNear(MapSpawn, Feet);
    }

    [Fact]
    public void RespawnAtDeathLocationHoldsThePlayerThere()
    {
        // The player faces -z before dying, and the respawn must restore that facing on the head.
        Game.Look(new Vector3(0f, 0f, -1f));
        DieAt(new Vector3(4f, 0f, 4f));
        Assert.Contains("Respawned at death location!", Output);
        AssertNear(Raised(new Vector3(4f, 0f, 4f)), Feet);
        AssertNear(new Vector3(0f, 0f, -1f), Game.Rig.physicsRig.m_head.forward);

        // After a move far away and a 0.3 s wait, the feet are back at the death spot. So the mod
        // keeps holding the player there for a while after the respawn.
        Game.Move(new Vector3(30f, 0f, 30f));
        Game.Wait(0.3f);
        AssertNear(Raised(new Vector3(4f, 0f, 4f)), Feet);
    }

    [Fact]
    public void VoidDeathFallsBackToTheMapSpawn()
    {
        // A death at y = -130 is treated as a void death. The player lands on MapSpawn itself, not
        // raised, instead of at the death spot.
        DieAt(new Vector3(4f, -130f, 4f));
        Game.Wait(0.3f);
        Assert.Contains("Void Loop Prevented", Output);
        AssertNear(MapSpawn, Feet);
    }

    [Fact]
    public void CustomSpawnOnDeathRespawnsAtTheSavedPoint()
    {
        // Death location is switched off first, because RespawnOrderTests shows the death spot
        // wins over the custom spawn when both are on.
        Game.Press("Spawn at Death Location");
        Game.Press("Custom Spawn On Death");
        SaveSpawnAt(Saved);
        DieAt(Elsewhere);
        AssertNear(Raised(Saved), Feet);
        Assert.Contains("Respawned at custom spawn!", Output);
    }

    [Fact]
    public void WithoutOverridesTheGameRespawnsAtItsCheckpointOrReloads()
    {
        // With death location off and Custom Spawn On Death off by default, the game's own
        // checkpoint (MapSpawn) is used and no 'Respawned' message is printed.
        Game.Press("Spawn at Death Location");
        DieAt(Elsewhere);
        AssertNear(MapSpawn, Feet);
        Assert.DoesNotContain("Respawned", Output);

        // No Level Reload on Death is still on, yet this death reloads and gives the second 'Level
        // loaded'. With death location off, the reload is left to the game.
        LoadLevel(reloadOnDeath: true);
        DieAt(Elsewhere);
        Assert.Equal(2, Count(Output, "Level loaded"));
    }

    [Fact]
    public void ModEnabledOffRestoresTheMapSpawnAndStopsRecording()
    {
        // A death is recorded first, so that disabling the mod has a death position to clear.
        DieAt(new Vector3(4f, 0f, 4f));
        Game.Press("Mod Enabled");
        Assert.Contains("Mod Disabled. Original map spawn restored.", Output);
        Assert.False(SpawnManager.HasDeathPosition);
        AssertNear(MapSpawn, Game.Rig.checkpointPosition);
        // Each toggle press is written to the MelonLoader preferences file at once.
        Assert.Contains("Enabled = False", File.ReadAllText(PreferencesFile));

        // While the mod is disabled, a death adds no record and the player lands on MapSpawn.
        // Counting before and after shows that no new record line appeared.
        int recorded = Count(Output, "Death recorded at");
        DieAt(Elsewhere);
        Assert.Equal(recorded, Count(Output, "Death recorded at"));
        AssertNear(MapSpawn, Feet);

        // Re-enabling the mod brings death-location respawns back at once, with the usual 0.15
        // lift.
        Game.Press("Mod Enabled");
        DieAt(Elsewhere);
        AssertNear(Raised(Elsewhere), Feet);
    }

    [Fact]
    public void SpawnAtDeathLocationOffPointsTheCheckpointAtTheCustomSpawn()
    {
        // A point is saved first, so the checkpoint has a custom spawn to move to once death
        // location is switched off.
        SaveSpawnAt(Saved);
        Game.Press("Spawn at Death Location");
        Assert.Contains("Spawn at death location: DISABLED", Output);
        AssertNear(Raised(Saved), Game.Rig.checkpointPosition);
        // The second press switches death location back on and logs ENABLED.
        Game.Press("Spawn at Death Location");
        Assert.Contains("Spawn at death location: ENABLED", Output);
    }

    [Fact]
    public void SetSpawnPointHereSavesTheLevelsPointAndTurnsCustomSpawnOn()
    {
        // Use Custom Spawn starts on, so this press turns it off. Saving a point must turn it back
        // on.
        Game.Press("Use Custom Spawn");
        // The saved forward loses its y part and is normalised, so (0, 0.5, -1) is stored as (0,
        // 0, -1).
        Game.Look(new Vector3(0f, 0.5f, -1f));
        SaveSpawnAt(Saved);

        // Reads the file back as the mod's own record type, checking what was actually written to
        // disk.
        var saved = JsonSerializer.Deserialize<List<SpawnPointData>>(File.ReadAllText(SpawnsFile))!;
        Assert.Equal(LevelKey, Assert.Single(saved).LevelKey);
        AssertNear(Saved, saved[0].GetPosition());
        AssertNear(new Vector3(0f, 0f, -1f), saved[0].GetForward());
        Assert.True(ModConfig.UseCustomSpawn!.Value);
        // Right after saving, the checkpoint is the saved point itself, not raised.
        AssertNear(Saved, Game.Rig.checkpointPosition);
        Assert.Contains("Spawn Point Set!", Output);
    }

    [Fact]
    public void UseCustomSpawnOffLeavesTheSavedPointUnused()
    {
        SaveSpawnAt(Saved);
        // This press turns custom spawn off. The saved point stays on disk but is not used, so the
        // next load goes to MapSpawn.
        Game.Press("Use Custom Spawn");
        Assert.Contains("Custom spawn: DISABLED (Using Map Default)", Output);
        LoadLevel();
        AssertNear(MapSpawn, Feet);
    }

    [Fact]
    public void TeleportToSpawnPointPrefersTheCustomPointOverTheMapSpawn()
    {
        SaveSpawnAt(Saved);
        Game.Move(Elsewhere);
        Game.Press("Teleport to Spawn Point");
        AssertNear(Raised(Saved), Feet);

        // With custom spawn off, the same teleport falls back to MapSpawn.
        Game.Press("Use Custom Spawn");
        Game.Press("Teleport to Spawn Point");
        AssertNear(MapSpawn, Feet);
    }

    [Fact]
    public void ClearCustomSpawnDeletesTheLevelsPoint()
    {
        SaveSpawnAt(Saved);
        Game.Press("Clear Custom Spawn");
        // The file is rewritten as an empty JSON array, not deleted.
        Assert.Equal("[]", File.ReadAllText(SpawnsFile));
        AssertNear(MapSpawn, Game.Rig.checkpointPosition);
        Assert.Contains("Custom spawn deleted! Map default restored.", Output);

        // A second press finds no point and only logs a message.
        Game.Press("Clear Custom Spawn");
        Assert.Contains("No custom spawn was set. Map default active.", Output);
    }

    [Fact]
    public void ResetToMapDefaultClearsEverythingAndMovesThePlayer()
    {
        // A saved point and a death are set up first, so the reset has both a custom spawn and a
        // death position to clear.
        SaveSpawnAt(Saved);
        DieAt(Elsewhere);
        Game.Wait(0.5f);
        Game.Press("Reset to Map Default");
        AssertNear(MapSpawn, Feet);
        AssertNear(MapSpawn, Game.Rig.checkpointPosition);
        Assert.False(SpawnManager.HasDeathPosition);
        Assert.False(ModConfig.HasCustomSpawn(LevelKey));
    }

    [Fact]
    public void TeleportToLastDeathGoesToTheDeathSpot()
    {
        // Before any death, the teleport only logs that nothing is recorded.
        Game.Press("Teleport to Last Death");
        Assert.Contains("No death location recorded yet.", Output);

        DieAt(new Vector3(4f, 0f, 4f));
        Game.Wait(0.5f);
        Game.Move(Elsewhere);
        Game.Press("Teleport to Last Death");
        AssertNear(Raised(new Vector3(4f, 0f, 4f)), Feet);
    }

    [Fact]
    public void InfoPageShowsTheCurrentState()
    {
        // The map spawn reads 'Detecting...' until Refresh Info rebuilds the page. Coordinates are
        // then shown with one decimal.
        Assert.Contains("Map Spawn: (Detecting...)", Game.Menu());
        Game.Press("Refresh Info");
        Assert.Contains("Map Spawn: (1.0, 0.0, 1.0)", Game.Menu());
        Assert.Contains("Custom: (None)", Game.Menu());
        Assert.Contains("Last Death: (None)", Game.Menu());

        SaveSpawnAt(Saved);
        DieAt(new Vector3(4f, 0f, 4f));
        // Turning custom spawn off keeps the point on the page but tags it [DISABLED].
        Game.Press("Use Custom Spawn");
        string menu = Game.Menu();
        Assert.Contains("Map: Test Level", menu);
        Assert.Contains("Custom: [DISABLED] (5.0, 0.0, 5.0)", menu);
        Assert.Contains("Last Death: (4.0, 0.0, 4.0)", menu);
    }

    [Fact]
    public void InfoPageTogglesFlipAndAreSaved()
    {
        // Each toggle is pressed once, flipping it from its default. The values below are the
        // opposites of ModTest's Defaults.
        foreach (string toggle in new[] { "Spawn On Level Load", "Custom Spawn On Death", "No Level Reload on Death", "Prevent Void Loop", "Show Notifications" })
        {
            Game.Press(toggle);
        }
        string preferences = File.ReadAllText(PreferencesFile);
        Assert.Contains("SpawnAtCustomPointOnLoad = False", preferences);
        Assert.Contains("SpawnAtCustomPointOnDeath = True", preferences);
        Assert.Contains("PreventLevelReloadOnDeath = False", preferences);
        Assert.Contains("PreventVoidDeathLoop = False", preferences);
        Assert.Contains("ShowNotifications = False", preferences);

        // With Spawn On Level Load now off, a reload ignores the saved point.
        SaveSpawnAt(Saved);
        LoadLevel();
        AssertNear(MapSpawn, Feet);
    }

    [Fact]
    public void ClearLastDeathPositionPointsTheCheckpointAtTheCustomSpawn()
    {
        // A saved point plus a death. Clearing the death moves the checkpoint to the saved point,
        // raised.
        SaveSpawnAt(Saved);
        DieAt(Elsewhere);
        Game.Press("Clear Last Death Position");
        Assert.False(SpawnManager.HasDeathPosition);
        AssertNear(Raised(Saved), Game.Rig.checkpointPosition);
        Assert.Contains("Cleared last death position.", Output);
    }

    [Fact]
    public void NotificationsArePrintedUnlessTurnedOff()
    {
        SaveSpawnAt(Saved);
        // A notice is printed as the kind in brackets, then its title, then its text.
        Assert.Contains("[Notification Success] Spawn Point Set!: New spawn set at (5.0, 0.0, 5.0)", Output);

        // This press turns notices off. The count stays the same through a save and a death.
        Game.Press("Show Notifications");
        int shown = Count(Output, "[Notification");
        SaveSpawnAt(Saved);
        DieAt(Elsewhere);
        Assert.Equal(shown, Count(Output, "[Notification"));
    }

    [Fact]
    public void SavedPointsAndTogglesSurviveARestart()
    {
        // The first run in a fresh folder saves a point at (5, 0, 5) for level 'a' and turns
        // Prevent Void Loop off.
        string folder = Directory.CreateTempSubdirectory().FullName;
        RunHost(folder, "level a 1 0 1 false A\nmove 5 0 5\npress Set Spawn Point Here\npress Prevent Void Loop\n");

        // The second run uses the key 'A' in the same folder. The saved point still applies
        // because keys ignore case, and the toggle comes back off.
        string output = RunHost(folder, "level A 1 0 1 false A\nmenu\n");

        Assert.Contains("Loaded 1 custom spawn point(s) from disk.", output);
        Assert.Contains("Spawned at custom level spawn point!", output);
        Assert.Contains("[ ] Prevent Void Loop", output);
        Directory.Delete(folder, true);
    }
}
