/*
 * Shared start for the tests. One host starts the mod once, as the loader does (its patches can
 * be applied only once), and the tests run one after another on it. Before each test:
 * UserData/SpawnMaster is emptied, the settings are put back to their defaults through the mod's
 * own menu, and the test level is loaded afresh. The console is captured, so a test reads the
 * mod's log and the notices as a player would.
 */
using System.Diagnostics;
using Host;
using MelonLoader.Utils;
using SpawnMaster;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpawnMaster.Tests;

public abstract class ModTest
{
    protected const string LevelKey = "test.level";
    protected static readonly Game Game = new Game();
    protected static readonly Vector3 MapSpawn = new Vector3(1f, 0f, 1f);
    protected static readonly string SpawnFolder = Path.Combine(MelonEnvironment.UserDataDirectory, "SpawnMaster");
    protected static readonly string SpawnsFile = Path.Combine(SpawnFolder, "saved_spawns.json");
    protected static readonly string PreferencesFile = Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

    private static readonly (string Name, bool On)[] Defaults =
    {
        ("Mod Enabled", true), ("Spawn at Death Location", true), ("Use Custom Spawn", true),
        ("Spawn On Level Load", true), ("Custom Spawn On Death", false), ("No Level Reload on Death", true),
        ("Prevent Void Loop", true), ("Show Notifications", true),
    };

    private readonly StringWriter _output = new StringWriter();

    protected ModTest()
    {
        Console.SetOut(_output);
        if (Directory.Exists(SpawnFolder)) Directory.Delete(SpawnFolder, true);
        ModConfig.LoadSavedSpawns();
        foreach (var (name, on) in Defaults)
        {
            if (IsOn(name) != on) Game.Press(name);
        }
        LoadLevel();
        _output.GetStringBuilder().Clear();
    }

    protected string Output => _output.ToString();

    protected static Vector3 Feet => Game.Rig.physicsRig.feet.transform.position;

    protected static Vector3 Raised(Vector3 position) => position + Vector3.up * 0.15f;

    protected static bool IsOn(string toggle) => Game.Menu().Contains("[x] " + toggle);

    protected static void LoadLevel(bool reloadOnDeath = false) => Game.Level(LevelKey, MapSpawn, reloadOnDeath, "Test Level");

    protected static void SaveSpawnAt(Vector3 position)
    {
        Game.Move(position);
        Game.Press("Set Spawn Point Here");
    }

    protected static void DieAt(Vector3 position)
    {
        Game.Move(position);
        Game.Die();
    }

    protected static void AssertNear(Vector3 expected, Vector3? actual)
    {
        Assert.True(actual.HasValue && Vector3.Distance(expected, actual.Value) < 0.01f, $"expected {expected}, got {actual}");
    }

    protected static int Count(string text, string part) => text.Split(part).Length - 1;

    /// <summary>
    /// Starts the host as a player does, in its own process and folder, and returns what it
    /// printed for the typed commands.
    /// </summary>
    protected static string RunHost(string folder, string commands)
    {
        var start = new ProcessStartInfo("dotnet", $"\"{typeof(Game).Assembly.Location}\"")
        {
            WorkingDirectory = folder,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        using var process = Process.Start(start)!;
        process.StandardInput.Write(commands);
        process.StandardInput.Close();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }
}
