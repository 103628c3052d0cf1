using System;
using System.Linq;
using MelonLoader;
using BoneLib;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace SpawnMaster
{
    /// <summary>
    /// Core SpawnMaster MelonLoader mod implementing death tracking and spawn logic.
    /// </summary>
    public class MainMod : MelonMod
    {
        private bool _wasPlayerDead = false;
        private float _aliveTimer = 0f;

        public override void OnInitializeMelon()
        {
            ModConfig.Initialize();
            MelonLogger.Msg("SpawnMaster initialized successfully!");
        }

        public override void OnLateInitializeMelon()
        {
            TryInitBoneLib();
        }

        /// <summary>
        /// Callback for Unity scene loads. Forwards the scene to the spawn manager and refreshes the menu.
        /// </summary>

        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            SpawnManager.OnSceneLoadedDirect(sceneName);
            BoneMenuIntegration.RefreshInfoPage();
        }

        /// <summary>
        /// Poll for player death status and respawn states during gameplay.
        /// </summary>
        public override void OnUpdate()
        {
            if (!ModConfig.Enabled.Value) return;

            RigManager? rm = BoneLib.Player.RigManager;
            if (rm == null || rm.health == null) return;

            bool isAlive = rm.health.alive;

            // DETECT DEATH TRANSITION: from Alive -> Dead
            if (!_wasPlayerDead && !isAlive)
            {
                _wasPlayerDead = true;
                _aliveTimer = 0f;
                SpawnManager.RecordDeath(rm);
            }
            // DETECT RESPAWN TRANSITION: from Dead -> Alive
            else if (_wasPlayerDead && isAlive)
            {
                _wasPlayerDead = false;
                _aliveTimer = 0f;
                MelonLogger.Msg("[SpawnMaster] Player revived detected via Health.alive transition in OnUpdate!");
                SpawnManager.HandleRespawn(rm);
                BoneMenuIntegration.RefreshInfoPage();
            }
            // Increment safe alive timer
            else if (isAlive)
            {
                _aliveTimer += Time.deltaTime;
                // If player survives for 4 seconds, reset the rapid death counter
                if (_aliveTimer > 4f)
                {
                    SpawnManager.ResetQuickDeathCount();
                }
            }
        }

        /// <summary>
        /// Checks if BoneLib is loaded and hooks its callbacks and BoneMenu.
        /// </summary>
        private void TryInitBoneLib()
        {
            try
            {
                var boneLibAssembly = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => a.GetName().Name == "BoneLib");

                if (boneLibAssembly != null)
                {
                    HookBoneLibEvents();
                    BoneMenuIntegration.SetupMenu();
                    MelonLogger.Msg("BoneLib integration & BoneMenu initialized successfully!");
                }
                else
                {
                    MelonLogger.Warning("BoneLib not detected. Running without BoneMenu.");
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("BoneLib integration failed to load: " + ex.Message);
            }
        }

        /// <summary>
        /// Hooks BoneLib level transitions and player death events directly.
        /// </summary>
        private void HookBoneLibEvents()
        {
            // 1. Level Loaded
            BoneLib.Hooking.OnLevelLoaded += delegate (LevelInfo levelInfo)
            {
                try
                {
                    SpawnManager.OnLevelLoaded(levelInfo);
                    BoneMenuIntegration.RefreshInfoPage();
                }
                catch (Exception ex)
                {
                    MelonLogger.Warning("Error on LevelLoaded hook: " + ex.Message);
                }
            };

            // 2. Player Death
            BoneLib.Hooking.OnPlayerDeath += delegate (RigManager rm)
            {
                try
                {
                    if (ModConfig.Enabled.Value)
                    {
                        SpawnManager.RecordDeath(rm);
                        BoneMenuIntegration.RefreshInfoPage();
                    }
                }
                catch (Exception ex)
                {
                    MelonLogger.Warning("Error on Hooking.OnPlayerDeath: " + ex.Message);
                }
            };

            // 3. Player Resurrected
            BoneLib.Hooking.OnPlayerResurrected += delegate (RigManager rm)
            {
                try
                {
                    if (ModConfig.Enabled.Value)
                    {
                        MelonLogger.Msg("[SpawnMaster] Hooking.OnPlayerResurrected fired!");
                        SpawnManager.HandleRespawn(rm);
                        BoneMenuIntegration.RefreshInfoPage();
                    }
                }
                catch (Exception ex)
                {
                    MelonLogger.Warning("Error on Hooking.OnPlayerResurrected: " + ex.Message);
                }
            };
        }
    }
}
