using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using MelonLoader;
using MelonLoader.Utils;

namespace SpawnMaster
{
    public static class ModConfig
    {
        private static readonly string FolderPath = Path.Combine(MelonEnvironment.UserDataDirectory, "SpawnMaster");
        private static readonly string SpawnsFilePath = Path.Combine(FolderPath, "saved_spawns.json");

        public static MelonPreferences_Category PrefCategory { get; private set; } = null!;
        public static MelonPreferences_Entry<bool> Enabled { get; private set; } = null!;
        public static MelonPreferences_Entry<bool> SpawnAtDeathLocation { get; private set; } = null!;
        public static MelonPreferences_Entry<bool> SpawnAtCustomPointOnLoad { get; private set; } = null!;
        public static MelonPreferences_Entry<bool> PreventLevelReloadOnDeath { get; private set; } = null!;
        public static MelonPreferences_Entry<bool> PreventVoidDeathLoop { get; private set; } = null!;
        public static MelonPreferences_Entry<float> SafetyElevationOffset { get; private set; } = null!;
        public static MelonPreferences_Entry<bool> ShowNotifications { get; private set; } = null!;

        private static readonly Dictionary<string, SpawnPointData> _savedSpawns = new Dictionary<string, SpawnPointData>(StringComparer.OrdinalIgnoreCase);
        private static readonly object _lock = new object();

        public static void Initialize()
        {
            PrefCategory = MelonPreferences.CreateCategory("SpawnMaster", "Spawn Master");
            Enabled = PrefCategory.CreateEntry("Enabled", true, "Mod Enabled", "Master toggle for SpawnMaster mod");
            SpawnAtDeathLocation = PrefCategory.CreateEntry("SpawnAtDeathLocation", true, "Spawn At Death Location", "When enabled, player respawns directly at the place where they died");
            SpawnAtCustomPointOnLoad = PrefCategory.CreateEntry("SpawnAtCustomPointOnLoad", true, "Spawn On Level Load", "Automatically spawn at custom spawn point when loading into the level");
            PreventLevelReloadOnDeath = PrefCategory.CreateEntry("PreventLevelReloadOnDeath", true, "Prevent Level Reload On Death", "Prevent reloading the entire level on death, respawning seamlessly in place");
            PreventVoidDeathLoop = PrefCategory.CreateEntry("PreventVoidDeathLoop", true, "Prevent Void Death Loop", "If dying repeatedly below void thresholds, safely fall back to spawn point");
            SafetyElevationOffset = PrefCategory.CreateEntry("SafetyElevationOffset", 0.15f, "Safety Elevation Offset", "Height offset above ground to prevent feet clipping into floor collisions");
            ShowNotifications = PrefCategory.CreateEntry("ShowNotifications", true, "Show Notifications", "Display VR notifications when setting spawn points or respawning");

            LoadSavedSpawns();
        }

        public static void LoadSavedSpawns()
        {
            lock (_lock)
            {
                _savedSpawns.Clear();
                try
                {
                    if (!Directory.Exists(FolderPath)) Directory.CreateDirectory(FolderPath);
                    if (File.Exists(SpawnsFilePath))
                    {
                        string json = File.ReadAllText(SpawnsFilePath);
                        var list = JsonSerializer.Deserialize<List<SpawnPointData>>(json);
                        if (list != null)
                        {
                            foreach (var data in list)
                            {
                                if (!string.IsNullOrEmpty(data.LevelKey)) _savedSpawns[data.LevelKey] = data;
                            }
                        }
                        MelonLogger.Msg($"Loaded {_savedSpawns.Count} custom spawn point(s) from disk.");
                    }
                }
                catch (Exception ex) { MelonLogger.Warning("Failed to load saved spawns: " + ex.Message); }
            }
        }

        public static void SaveToFile()
        {
            lock (_lock)
            {
                try
                {
                    if (!Directory.Exists(FolderPath)) Directory.CreateDirectory(FolderPath);
                    var list = new List<SpawnPointData>(_savedSpawns.Values);
                    var options = new JsonSerializerOptions { WriteIndented = true };
                    string json = JsonSerializer.Serialize(list, options);
                    File.WriteAllText(SpawnsFilePath, json);
                }
                catch (Exception ex) { MelonLogger.Warning("Failed to save spawn points to file: " + ex.Message); }
            }
        }

        public static bool HasCustomSpawn(string levelKey)
        {
            if (string.IsNullOrEmpty(levelKey)) return false;
            lock (_lock) { return _savedSpawns.ContainsKey(levelKey); }
        }

        public static SpawnPointData? GetCustomSpawn(string levelKey)
        {
            if (string.IsNullOrEmpty(levelKey)) return null;
            lock (_lock) { return _savedSpawns.TryGetValue(levelKey, out var data) ? data : null; }
        }

        public static void SetCustomSpawn(string levelKey, UnityEngine.Vector3 position, UnityEngine.Vector3 forward, string title)
        {
            if (string.IsNullOrEmpty(levelKey)) return;
            lock (_lock)
            {
                _savedSpawns[levelKey] = new SpawnPointData(position, forward, levelKey, title);
                SaveToFile();
            }
        }

        public static bool RemoveCustomSpawn(string levelKey)
        {
            if (string.IsNullOrEmpty(levelKey)) return false;
            lock (_lock)
            {
                bool removed = _savedSpawns.Remove(levelKey);
                if (removed) SaveToFile();
                return removed;
            }
        }
    }
}
