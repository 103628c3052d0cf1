/*
 * Holds the mod's settings and its per-level custom spawn points. Initialize registers the
 * preference entries with MelonPreferences, then loads saved points from a JSON file in the
 * loader's user data folder into an in-memory dictionary. All reads and writes of that dictionary
 * go through one lock, and every change rewrites the whole file, so disk and memory match after
 * each successful call. Level keys are compared without regard to case, and every lookup and
 * change rejects null or empty keys.
 */
using MelonLoader;
using MelonLoader.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using UnityEngine;

namespace SpawnMaster
{
    /// <summary>
    /// Preferences configuration managing spawn positions and MelonPreferences entries.
    /// </summary>
    public static class ModConfig
    {
        /// <summary>
        /// Load and save both create this folder on demand, so a first run needs no setup.
        /// </summary>
        private static readonly string FolderPath = Path.Combine(MelonEnvironment.UserDataDirectory, "SpawnMaster");
        private static readonly string SpawnsFilePath = Path.Combine(FolderPath, "saved_spawns.json");

        /// <summary>
        /// These stay unset until Initialize runs; reading .Value before then throws.
        /// </summary>
        public static MelonPreferences_Category PrefCategory { get; private set; } = null!;
        public static MelonPreferences_Entry<bool> Enabled { get; private set; } = null!;
        public static MelonPreferences_Entry<bool> SpawnAtDeathLocation { get; private set; } = null!;
        public static MelonPreferences_Entry<bool> UseCustomSpawn { get; private set; } = null!;
        public static MelonPreferences_Entry<bool> SpawnAtCustomPointOnDeath { get; private set; } = null!;
        public static MelonPreferences_Entry<bool> SpawnAtCustomPointOnLoad { get; private set; } = null!;
        public static MelonPreferences_Entry<bool> PreventLevelReloadOnDeath { get; private set; } = null!;
        public static MelonPreferences_Entry<bool> PreventVoidDeathLoop { get; private set; } = null!;
        public static MelonPreferences_Entry<float> SafetyElevationOffset { get; private set; } = null!;
        public static MelonPreferences_Entry<bool> ShowNotifications { get; private set; } = null!;

        /// <summary>
        /// Keyed by level key, ignoring case: "Level_A" and "level_a" name the same slot.
        /// </summary>
        private static readonly Dictionary<string, SpawnPointData> _savedSpawns = new Dictionary<string, SpawnPointData>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards _savedSpawns. The change methods call SaveToFile while already holding it, which
        /// works because C# locks are reentrant on the same thread.
        /// </summary>
        private static readonly object _lock = new object();

        public static void Initialize()
        {
            PrefCategory = MelonPreferences.CreateCategory("SpawnMaster", "Spawn Master");

            Enabled = PrefCategory.CreateEntry("Enabled", true, "Mod Enabled", "Master toggle for SpawnMaster mod");
            SpawnAtDeathLocation = PrefCategory.CreateEntry("SpawnAtDeathLocation", true, "Spawn At Death Location", "When enabled, player respawns directly at the place where they died");
            UseCustomSpawn = PrefCategory.CreateEntry("UseCustomSpawn", true, "Use Custom Spawn", "Enable or disable using saved custom spawn points");
            // Defaults to false; when death-location respawn is also off, MainMod then never calls
            // HandleRespawn on a revive.
            SpawnAtCustomPointOnDeath = PrefCategory.CreateEntry("SpawnAtCustomPointOnDeath", false, "Spawn At Custom On Death", "If Spawn At Death is off, whether to respawn at custom spawn point or map default");
            SpawnAtCustomPointOnLoad = PrefCategory.CreateEntry("SpawnAtCustomPointOnLoad", true, "Spawn On Level Load", "Automatically spawn at custom spawn point when loading into the level");
            PreventLevelReloadOnDeath = PrefCategory.CreateEntry("PreventLevelReloadOnDeath", true, "Prevent Level Reload On Death", "Prevent reloading the entire level on death, respawning seamlessly in place");
            PreventVoidDeathLoop = PrefCategory.CreateEntry("PreventVoidDeathLoop", true, "Prevent Void Death Loop", "If dying repeatedly below void thresholds, safely fall back to spawn point");
            SafetyElevationOffset = PrefCategory.CreateEntry("SafetyElevationOffset", 0.15f, "Safety Elevation Offset", "Height offset above ground to prevent feet clipping into floor collisions");
            ShowNotifications = PrefCategory.CreateEntry("ShowNotifications", true, "Show Notifications", "Display VR notifications when setting spawn points or respawning");

            // Runs after the entries exist, so a failed load still leaves the settings usable.
            LoadSavedSpawns();
        }

        public static void LoadSavedSpawns()
        {
            lock (_lock)
            {
                // Cleared before reading, so a missing or unreadable file leaves no points rather
                // than stale ones.
                _savedSpawns.Clear();
                try
                {
                    if (!Directory.Exists(FolderPath))
                    {
                        Directory.CreateDirectory(FolderPath);
                    }

                    if (File.Exists(SpawnsFilePath))
                    {
                        string json = File.ReadAllText(SpawnsFilePath);
                        // The file holds a JSON array of SpawnPointData; a literal null
                        // deserialises to null and is ignored.
                        var data = JsonSerializer.Deserialize<List<SpawnPointData>>(json);
                        if (data != null)
                        {
                            foreach (var d in data)
                            {
                                // Entries without a level key are dropped; when two keys differ
                                // only in case, the later entry wins.
                                if (!string.IsNullOrEmpty(d.LevelKey))
                                {
                                    _savedSpawns[d.LevelKey] = d;
                                }
                            }
                        }
                        // Logged only when the file exists, so a first run with no file logs
                        // nothing.
                        MelonLogger.Msg($"Loaded {_savedSpawns.Count} custom spawn point(s) from disk.");
                    }
                }
                catch (Exception ex)
                {
                    // Read or parse errors are logged rather than thrown, and the dictionary is
                    // left empty.
                    MelonLogger.Warning("Failed to load saved spawns: " + ex.Message);
                }
            }
        }

        public static void SaveToFile()
        {
            lock (_lock)
            {
                try
                {
                    if (!Directory.Exists(FolderPath))
                    {
                        Directory.CreateDirectory(FolderPath);
                    }

                    // The values are copied into a list so the whole set is written as one
                    // indented JSON array.
                    var list = new List<SpawnPointData>(_savedSpawns.Values);
                    var opts = new JsonSerializerOptions { WriteIndented = true };
                    string json = JsonSerializer.Serialize(list, opts);
                    // Replaces the file's contents; on failure the error is logged and the
                    // in-memory points are kept.
                    File.WriteAllText(SpawnsFilePath, json);
                }
                catch (Exception ex)
                {
                    MelonLogger.Warning("Failed to save spawn points to file: " + ex.Message);
                }
            }
        }

        public static bool HasCustomSpawn(string levelKey)
        {
            // Null or empty keys, as before any level is known, always report no point.
            if (string.IsNullOrEmpty(levelKey)) return false;
            lock (_lock)
            {
                return _savedSpawns.ContainsKey(levelKey);
            }
        }

        public static SpawnPointData? GetCustomSpawn(string levelKey)
        {
            if (string.IsNullOrEmpty(levelKey)) return null;
            lock (_lock)
            {
                return _savedSpawns.TryGetValue(levelKey, out var data) ? data : null;
            }
        }

        public static void SetCustomSpawn(string levelKey, Vector3 position, Vector3 forward, string title)
        {
            // Empty keys are ignored without any message.
            if (string.IsNullOrEmpty(levelKey)) return;
            lock (_lock)
            {
                // Replaces any earlier point for this level with a fresh SavedAt stamp, then
                // rewrites the file.
                _savedSpawns[levelKey] = new SpawnPointData(position, forward, levelKey, title);
                SaveToFile();
            }
        }

        public static bool RemoveCustomSpawn(string levelKey)
        {
            if (string.IsNullOrEmpty(levelKey)) return false;
            lock (_lock)
            {
                // Only an actual removal triggers a write; returns false when the level had no
                // point.
                if (_savedSpawns.Remove(levelKey))
                {
                    SaveToFile();
                    return true;
                }
                return false;
            }
        }

        public static void ClearAllSpawns()
        {
            lock (_lock)
            {
                // Writes an empty array, so the cleared state survives a restart.
                _savedSpawns.Clear();
                SaveToFile();
            }
        }
    }
}
