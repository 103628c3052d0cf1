using System;
using System.Runtime.CompilerServices;
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;

namespace SpawnMaster
{
    internal static class BoneMenuIntegration
    {
        private static Page? _mainPage;
        private static Page? _infoPage;

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetupMenu()
        {
            // Create Root Page
            _mainPage = Page.Root.CreatePage("Spawn Master", new Color(0.2f, 0.8f, 1.0f), 0, true);

            // 1. Main Enable Toggle
            _mainPage.CreateBool("Mod Enabled", Color.white, ModConfig.Enabled.Value, (val) =>
            {
                ModConfig.Enabled.Value = val;
                ModConfig.PrefCategory.SaveToFile(true);
            });

            // 2. Spawn at last death position toggle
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
                }
                
                RefreshInfoPage();
            });

            // 3. Set current location as spawn
            _mainPage.CreateFunction("Set Spawn Point Here", Color.green, () =>
            {
                SpawnManager.SetSpawnAtCurrentPlayerLocation();
                RefreshInfoPage();
            });

            // 4. Teleport to spawn
            _mainPage.CreateFunction("Teleport to Spawn Point", Color.cyan, () =>
            {
                SpawnManager.TeleportToCurrentSpawnPoint();
            });

            // 5. Clear spawn
            _mainPage.CreateFunction("Clear Custom Spawn", Color.red, () =>
            {
                SpawnManager.ClearCustomSpawnForCurrentLevel();
                RefreshInfoPage();
            });

            // 6. Teleport to last death
            _mainPage.CreateFunction("Teleport to Last Death", new Color(1f, 0.4f, 0.8f), () =>
            {
                SpawnManager.TeleportToLastDeathLocation();
            });

            // 7. Settings & Info Sub-page
            _infoPage = _mainPage.CreatePage("Settings & Info", Color.white, 0, true);
            BuildInfoPage();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RefreshInfoPage()
        {
            if (_infoPage == null) return;

            // Wipe and rebuild info page
            _infoPage.RemoveAll();
            BuildInfoPage();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void BuildInfoPage()
        {
            if (_infoPage == null) return;

            _infoPage.CreateFunction("Refresh Info", Color.green, () => RefreshInfoPage());

            _infoPage.CreateBool("Spawn On Level Load", Color.white, ModConfig.SpawnAtCustomPointOnLoad.Value, (val) =>
            {
                ModConfig.SpawnAtCustomPointOnLoad.Value = val;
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

            // Map & Spawn Details
            string levelTitle = !string.IsNullOrEmpty(SpawnManager.CurrentLevelTitle) ? SpawnManager.CurrentLevelTitle : "(None)";
            _infoPage.CreateFunction($"Map: {levelTitle}", Color.gray, () => { });

            var customSpawn = ModConfig.GetCustomSpawn(SpawnManager.CurrentLevelKey);
            if (customSpawn != null)
            {
                string spawnStr = $"({customSpawn.X:F1}, {customSpawn.Y:F1}, {customSpawn.Z:F1})";
                _infoPage.CreateFunction($"Custom Spawn: {spawnStr}", Color.cyan, () => { });
            }
            else
            {
                _infoPage.CreateFunction("Custom Spawn: (Default Map Spawn)", Color.gray, () => { });
            }

            // Last Death Position Details
            if (SpawnManager.HasDeathPosition)
            {
                var deathPos = SpawnManager.LastDeathPosition!.Value;
                string deathStr = $"({deathPos.x:F1}, {deathPos.y:F1}, {deathPos.z:F1})";
                _infoPage.CreateFunction($"Last Death: {deathStr}", new Color(1f, 0.4f, 0.8f), () => { });
            }
            else
            {
                _infoPage.CreateFunction("Last Death: (None)", Color.gray, () => { });
            }
        }
    }
}
