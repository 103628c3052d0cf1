/*
 * Builds the in-game BoneMenu for the mod: a main page of toggles and actions, and a "Settings &
 * Info" subpage that is torn down and rebuilt to show current values. Every toggle writes its
 * preference entry and saves the preference category straight away, then calls into SpawnManager
 * where the change needs follow-up work. Actions on the main page hand off to SpawnManager and
 * then rebuild the info page, because its rows hold values read at build time and never update
 * themselves. SetupMenu must run before RefreshInfoPage does anything; until then the info page
 * field is null and a refresh does nothing.
 */
using BoneLib.BoneMenu;
using SpawnMaster;
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SpawnMaster
{
    /// <summary>
    /// Handles building the native BoneMenu interface inside BONELAB.
    /// </summary>
    internal static class BoneMenuIntegration
    {
        /// <summary>
        /// Kept so the info subpage can be created under it; null until SetupMenu runs.
        /// </summary>
        private static BoneLib.BoneMenu.Page? _mainPage;
        /// <summary>
        /// Rebuilt in place by RefreshInfoPage; it stays null until SetupMenu creates it, so
        /// refresh calls made before setup return without effect.
        /// </summary>
        private static BoneLib.BoneMenu.Page? _infoPage;

        /// <summary>
        /// With NoInlining, the JIT compiles this body only when this method itself is called,
        /// never as part of a caller's body.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetupMenu()
        {
            // Create our main category page
            _mainPage = BoneLib.BoneMenu.Page.Root.CreatePage(
                "Spawn Master",
                new Color(0.2f, 0.8f, 1f),
                0,
                true
            );

            // Main Mod Toggle
            _mainPage.CreateBool("Mod Enabled", Color.white, ModConfig.Enabled.Value, (val) =>
            {
                // The entry is set before the category is saved, so the saved file holds the new
                // value.
                ModConfig.Enabled.Value = val;
                ModConfig.PrefCategory.SaveToFile(true);
                // Only switching off needs follow-up; switching on takes effect at the next check
                // of Enabled in MainMod.OnUpdate and the hooks.
                if (!val)
                {
                    SpawnManager.OnModDisabled();
                }
                RefreshInfoPage();
            });

            // Static death override toggle
            _mainPage.CreateBool("Spawn at Death Location", Color.yellow, ModConfig.SpawnAtDeathLocation.Value, (val) =>
            {
                ModConfig.SpawnAtDeathLocation.Value = val;
                ModConfig.PrefCategory.SaveToFile(true);
                if (val)
                {
                    NotificationHelper.ShowSuccess("Spawn Master", "Spawn at death location: ENABLED", 2.5f);
                }
                else
                {
                    NotificationHelper.Show("Spawn Master", "Spawn at death location: DISABLED", BoneLib.Notifications.NotificationType.Information, 2.5f);
                    // Turning this off also hands control to SpawnManager after the notice is
                    // shown.
                    SpawnManager.OnSpawnAtDeathDisabled();
                }
                RefreshInfoPage();
            });

            // Set Spawn Point Here
            _mainPage.CreateFunction("Set Spawn Point Here", Color.green, () =>
            {
                // SpawnManager reads the level and position and stores the point; the refresh then
                // shows the new coordinates in the "Custom:" row.
                SpawnManager.SetSpawnAtCurrentPlayerLocation();
                RefreshInfoPage();
            });

            // Use Custom Spawn Toggle
            _mainPage.CreateBool("Use Custom Spawn", Color.cyan, ModConfig.UseCustomSpawn.Value, (val) =>
            {
                ModConfig.UseCustomSpawn.Value = val;
                ModConfig.PrefCategory.SaveToFile(true);
                if (val)
                {
                    NotificationHelper.ShowSuccess("Spawn Master", "Custom spawn: ENABLED", 2.5f);
                }
                else
                {
                    NotificationHelper.Show("Spawn Master", "Custom spawn: DISABLED (Using Map Default)", BoneLib.Notifications.NotificationType.Information, 2.5f);
                }
                RefreshInfoPage();
            });

            // Teleport actions change no stored state, so they skip the info refresh.
            _mainPage.CreateFunction("Teleport to Spawn Point", Color.cyan, () =>
            {
                SpawnManager.TeleportToCurrentSpawnPoint();
            });

            _mainPage.CreateFunction("Clear Custom Spawn", Color.red, () =>
            {
                SpawnManager.ClearCustomSpawnForCurrentLevel();
                RefreshInfoPage();
            });

            _mainPage.CreateFunction("Reset to Map Default", new Color(1f, 0.5f, 0.2f), () =>
            {
                SpawnManager.ResetToMapDefaultSpawn();
                RefreshInfoPage();
            });

            _mainPage.CreateFunction("Teleport to Last Death", new Color(1f, 0.4f, 0.8f), () =>
            {
                SpawnManager.TeleportToLastDeathLocation();
            });

            // Settings & Info Subcategory Page
            _infoPage = _mainPage.CreatePage("Settings & Info", Color.white, 0, true);
            // Fills the new subpage once; later changes go through RefreshInfoPage.
            BuildInfoPage();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RefreshInfoPage()
        {
            // Still null if SetupMenu never ran, for example when scene-load callbacks fire but
            // BoneLib setup did not succeed.
            if (_infoPage == null) return;

            // Clear the info page
            _infoPage.RemoveAll();
            // RemoveAll must come first, because each build appends every element again and would
            // otherwise duplicate the rows.
            BuildInfoPage();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void BuildInfoPage()
        {
            if (_infoPage == null) return;

            // Manual refresh for values that change without a menu action, such as a map spawn
            // detected after the page was built.
            _infoPage.CreateFunction("Refresh Info", Color.green, () => RefreshInfoPage());

            // Info-page toggles only write and save their entry; none of them calls into
            // SpawnManager.
            _infoPage.CreateBool("Spawn On Level Load", Color.white, ModConfig.SpawnAtCustomPointOnLoad.Value, (val) =>
            {
                ModConfig.SpawnAtCustomPointOnLoad.Value = val;
                ModConfig.PrefCategory.SaveToFile(true);
            });

            _infoPage.CreateBool("Custom Spawn On Death", Color.white, ModConfig.SpawnAtCustomPointOnDeath.Value, (val) =>
            {
                ModConfig.SpawnAtCustomPointOnDeath.Value = val;
                ModConfig.PrefCategory.SaveToFile(true);
            });

            _infoPage.CreateBool("No Level Reload on Death", Color.white, ModConfig.PreventLevelReloadOnDeath.Value, (val) =>
            {
                ModConfig.PreventLevelReloadOnDeath.Value = val;
                ModConfig.PrefCategory.SaveToFile(true);
            });

            _infoPage.CreateBool("Prevent Void Loop", Color.white, ModConfig.PreventVoidDeathLoop.Value, (val) =>
            {
                ModConfig.PreventVoidDeathLoop.Value = val;
                ModConfig.PrefCategory.SaveToFile(true);
            });

            _infoPage.CreateBool("Show Notifications", Color.white, ModConfig.ShowNotifications.Value, (val) =>
            {
                ModConfig.ShowNotifications.Value = val;
                ModConfig.PrefCategory.SaveToFile(true);
            });

            _infoPage.CreateFunction("Clear Last Death Position", Color.red, () =>
            {
                SpawnManager.ClearLastDeathPosition();
                RefreshInfoPage();
            });

            // Map details
            string mapName = !string.IsNullOrEmpty(SpawnManager.CurrentLevelTitle) ? SpawnManager.CurrentLevelTitle! : "(None)";
            // Labels are functions with empty callbacks, used as read-only text rows.
            _infoPage.CreateFunction("Map: " + mapName, Color.gray, () => { });

            // An empty level key makes GetCustomSpawn return null, so this row also shows "(None)"
            // before any level is known.
            var cp = ModConfig.GetCustomSpawn(SpawnManager.CurrentLevelKey);
            if (cp != null)
            {
                string active = ModConfig.UseCustomSpawn.Value ? "[ACTIVE]" : "[DISABLED]";
                // F1 rounds each axis to one decimal: (12.345, 0.06, -3) shows as "(12.3, 0.1,
                // -3.0)".
                string coords = $"({cp.X:F1}, {cp.Y:F1}, {cp.Z:F1})";
                // The row stays visible while custom spawns are off, greyed and tagged [DISABLED].
                _infoPage.CreateFunction("Custom: " + active + " " + coords, ModConfig.UseCustomSpawn.Value ? Color.cyan : Color.gray, () => { });
            }
            else
            {
                _infoPage.CreateFunction("Custom: (None)", Color.gray, () => { });
            }

            if (SpawnManager.OriginalMapSpawnPosition.HasValue)
            {
                var pos = SpawnManager.OriginalMapSpawnPosition.Value;
                string coords = $"({pos.x:F1}, {pos.y:F1}, {pos.z:F1})";
                _infoPage.CreateFunction("Map Spawn: " + coords, Color.white, () => { });
            }
            else
            {
                // Shown until SpawnManager has a recorded map spawn position.
                _infoPage.CreateFunction("Map Spawn: (Detecting...)", Color.gray, () => { });
            }

            if (SpawnManager.HasDeathPosition)
            {
                // HasDeathPosition is checked first, and the null-forgiving Value read here
                // depends on that check.
                var pos = SpawnManager.LastDeathPosition!.Value;
                string coords = $"({pos.x:F1}, {pos.y:F1}, {pos.z:F1})";
                _infoPage.CreateFunction("Last Death: " + coords, new Color(1f, 0.4f, 0.8f), () => { });
            }
            else
            {
                _infoPage.CreateFunction("Last Death: (None)", Color.gray, () => { });
            }
        }
    }
}
