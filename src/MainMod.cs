/*
 * Entry point that ties the mod into the loader's lifecycle: preferences are created first,
 * BoneLib hooks and the menu are set up after all mods have initialised, and every scene load is
 * passed to SpawnManager. Deaths and revives reach SpawnManager in two ways: through BoneLib's
 * death and resurrection events, and through a per-frame poll of the rig's health flag. Both paths
 * use the same rule to decide whether a revive is redirected. The poll also times continuous life
 * and resets SpawnManager's quick-death count.
 */
using MelonLoader;
using BoneLib;
using BoneLib.Notifications;
using System;
using System.Linq;
using UnityEngine;
using Il2CppSLZ.Marrow;

[assembly: MelonInfo(typeof(SpawnMaster.MainMod), "Spawn Master", "1.0.0", "MiraRel & Gemini", null)]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]

namespace SpawnMaster
{
    public class MainMod : MelonMod
    {
        /// <summary>
        /// Last health state the poll saw; it is compared each frame so that only transitions
        /// trigger work.
        /// </summary>
        private bool _wasPlayerDead = false;
        /// <summary>
        /// Seconds alive since the last death or revive the poll detected.
        /// </summary>
        private float _aliveTimer = 0f;

        public override void OnInitializeMelon()
        {
            // Must run first: every other callback reads the preference entries it creates, and
            // .Value on an unset entry throws.
            ModConfig.Initialize();
            MelonLogger.Msg("SpawnMaster initialized successfully!");
        }

        public override void OnLateInitializeMelon()
        {
            // Runs at late initialise, after every mod's own initialise step has finished.
            TryInitBoneLib();
        }

        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            // This loader callback runs whether or not the BoneLib hooks were installed, and it
            // passes only the scene name.
            SpawnManager.OnSceneLoadedDirect(sceneName);
            BoneMenuIntegration.RefreshInfoPage();
        }

        public override void OnUpdate()
        {
            if (!ModConfig.Enabled.Value) return;

            RigManager? rm = BoneLib.Player.RigManager;
            // With no rig or health component this frame there is nothing to track, and the dead
            // flag is left as it was.
            if (rm == null || rm.health == null) return;

            bool isAlive = rm.health.alive;

            // Fires once per death: the flag stays set until health reports alive again.
            if (!_wasPlayerDead && !isAlive)
            {
                // Detected transition: Alive -> Dead (Definitive Death via Health component!)
                _wasPlayerDead = true;
                _aliveTimer = 0f;
                SpawnManager.RecordDeath(rm);
            }
            else if (_wasPlayerDead && isAlive)
            {
                // Detected transition: Dead -> Alive (Revive via Health component!)
                _wasPlayerDead = false;
                _aliveTimer = 0f;

                // Failsafe double registration check if event hooking is delayed
                if (ModConfig.Enabled.Value)
                {
                    // Redirect when respawning at the death spot is on, or when custom spawns are
                    // on, chosen for deaths and saved for this level. Example: death-location off,
                    // both custom toggles on, but no saved point for the current level gives
                    // false, so HandleRespawn is not called.
                    bool shouldHandle = ModConfig.SpawnAtDeathLocation.Value ||
                                       (ModConfig.UseCustomSpawn.Value && ModConfig.SpawnAtCustomPointOnDeath.Value && ModConfig.HasCustomSpawn(SpawnManager.CurrentLevelKey));

                    if (shouldHandle)
                    {
                        MelonLogger.Msg("[SpawnMaster] Player revived detected via Health.alive transition in OnUpdate!");
                        SpawnManager.HandleRespawn(rm);
                    }
                }
                BoneMenuIntegration.RefreshInfoPage();
            }
            else if (isAlive)
            {
                // Accumulate stable alive time
                _aliveTimer += Time.deltaTime;
                // After more than four seconds of continuous life the quick-death count is reset,
                // and reset again every frame until the next death; at 90 frames per second the
                // threshold is crossed after about 361 frames.
                if (_aliveTimer > 4.0f)
                {
                    SpawnManager.ResetQuickDeathCount();
                }
            }
        }

        private void TryInitBoneLib()
        {
            try
            {
                // Matches the simple assembly name exactly; without BoneLib the mod keeps running
                // with no menu and no BoneLib events.
                bool boneLibLoaded = AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "BoneLib");
                if (boneLibLoaded)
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
                // Any exception from hooking or menu setup is logged and swallowed, so the rest of
                // the mod keeps working.
                MelonLogger.Warning("BoneLib integration failed to load: " + ex.Message);
            }
        }

        private void HookBoneLibEvents()
        {
            // Each handler catches its own exceptions, so a failure is logged here and does not
            // escape into the code that raises the event.
            Hooking.OnLevelLoaded += (levelInfo) =>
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

            Hooking.OnPlayerDeath += (rm) =>
            {
                try
                {
                    // While the mod is disabled nothing is recorded, so no death position is
                    // stored.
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

            Hooking.OnPlayerResurrected += (rm) =>
            {
                try
                {
                    if (ModConfig.Enabled.Value)
                    {
                        // Same rule as the poll in OnUpdate; change both together.
                        bool shouldHandle = ModConfig.SpawnAtDeathLocation.Value ||
                                           (ModConfig.UseCustomSpawn.Value && ModConfig.SpawnAtCustomPointOnDeath.Value && ModConfig.HasCustomSpawn(SpawnManager.CurrentLevelKey));

                        if (shouldHandle)
                        {
                            MelonLogger.Msg("[SpawnMaster] Hooking.OnPlayerResurrected fired!");
                            SpawnManager.HandleRespawn(rm);
                        }
                    }
                    // Refreshed even while the mod is disabled, so the info page reflects the
                    // revive.
                    BoneMenuIntegration.RefreshInfoPage();
                }
                catch (Exception ex)
                {
                    MelonLogger.Warning("Error on Hooking.OnPlayerResurrected: " + ex.Message);
                }
            };
        }
    }
}
