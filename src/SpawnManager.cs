/*
 * Tracks per-level spawn state for the player rig and uses it to drive the game's respawn
 * checkpoint and teleports. Level-load hooks reset the session state and start a coroutine. That
 * coroutine waits for the rig, records the map's own spawn, and can move the player to a saved
 * custom spawn. Death events feed RecordDeath, which stores a grounded position and a flat facing
 * and counts rapid deaths. PrepareRespawnCheckpoint and HandleRespawn then choose, in priority
 * order, the death spot, the custom spawn or the map spawn. Menu commands save, clear or teleport
 * to these points, and every move goes through ExecuteTeleport, which CoEnforceRespawnPosition can
 * repeat over several frames.
 */
using BoneLib;
using Notifications = BoneLib.Notifications;
using MelonLoader;
using Il2CppSLZ.Marrow;
using UnityEngine;
using MelonLoader.Utils;
using System;
using System.Collections;
using UnityEngine.SceneManagement;

namespace SpawnMaster
{
    /// <summary>
    /// Core workhorse handling level spawn overrides, death location tracking, and respawn interceptions.
    /// Saves custom spawns, manages quick-death loop prevention, and enforces accurate teleporting.
    /// </summary>
    public static class SpawnManager
    {
        // Safety thresholds
        private const float VoidKillHeightThreshold = -120.0f;
        /// <summary>
        /// A death less than 2.5 seconds after the previous recorded one counts as quick, and
        /// HandleRespawn treats four such deaths in a row as a loop.
        /// </summary>
        private const float QuickDeathThresholdSeconds = 2.5f;
        /// <summary>
        /// -999 means no death yet. The "&gt; 0" checks in RecordDeath ignore it, so the first
        /// death of a level always starts the quick-death count at 1.
        /// </summary>
        private static float _lastDeathTime = -999f;
        /// <summary>
        /// Uses the same -999 sentinel for the 0.4 second de-duplication window in HandleRespawn.
        /// It is set only when the mod itself moves the player on a respawn.
        /// </summary>
        private static float _lastRespawnHandledTime = -999f;
        /// <summary>
        /// RecordDeath sets this to 1 or increments it. Level load, disabling, the clear commands
        /// and the loop fallback reset it to 0.
        /// </summary>
        private static int _quickDeathCount = 0;

        // Current level: the key custom spawns are saved under, and its title
        public static string CurrentLevelKey { get; private set; } = string.Empty;
        /// <summary>
        /// Used in log and notification text. Both the key and the title fall back to the active
        /// scene name when BoneLib supplies empty values.
        /// </summary>
        public static string CurrentLevelTitle { get; private set; } = string.Empty;

        // Tracking raw map spawn information and player death positions
        public static Vector3? OriginalMapSpawnPosition { get; private set; } = null;
        /// <summary>
        /// Stays null until CoCaptureOriginalMapSpawnAndApply finishes. Until then every fallback
        /// to the map spawn is skipped and the rig's checkpoint is left as it was.
        /// </summary>
        public static Vector3? OriginalMapSpawnForward { get; private set; } = null;
        
        /// <summary>
        /// Holds the death position at feet level without the safety elevation. The offset is added
        /// each time the position is used for a respawn or teleport.
        /// </summary>
        public static Vector3? LastDeathPosition { get; private set; } = null;
        public static Vector3? LastDeathForward { get; private set; } = null;

        /// <summary>
        /// The respawn logic and the death teleport check this. Level load, disabling and the clear
        /// commands set the position back to null.
        /// </summary>
        public static bool HasDeathPosition => LastDeathPosition != null;

        /// <summary>
        /// Resets the internal quick-death loop counter back to zero.
        /// </summary>
        public static void ResetQuickDeathCount()
        {
            _quickDeathCount = 0;
        }

        // -------------------------------------------------------------
        // Scene Lifecycle Hooks
        // -------------------------------------------------------------

        /// <summary>
        /// Called when BoneLib triggers a level load event.
        /// </summary>
        public static void OnLevelLoaded(LevelInfo levelInfo)
        {
            // Custom spawns are stored and looked up by this key, so changing how the key is
            // chosen would leave spawns saved under the old key unreachable.
            CurrentLevelKey = !string.IsNullOrEmpty(levelInfo.barcode) ? levelInfo.barcode : SceneManager.GetActiveScene().name;
            CurrentLevelTitle = !string.IsNullOrEmpty(levelInfo.title) ? levelInfo.title : SceneManager.GetActiveScene().name;
            
            // Reset map spawns on new level
            OriginalMapSpawnPosition = null;
            // Values from the previous level must go, or they would be written as checkpoints in
            // the new level before the capture coroutine runs.
            OriginalMapSpawnForward = null;
            LastDeathPosition = null;
            LastDeathForward = null;
            _quickDeathCount = 0;
            // Returning the timers to the sentinel keeps a death shortly after loading from being
            // dropped as a duplicate or counted as quick against a death in the previous level.
            _lastDeathTime = -999f;
            _lastRespawnHandledTime = -999f;

            MelonLogger.Msg($"[SpawnMaster] Level loaded: '{CurrentLevelTitle}' ({CurrentLevelKey})");
            
            // Start a coroutine to capture original spawn points once the player rig has initialized
            MelonCoroutines.Start(CoCaptureOriginalMapSpawnAndApply());
        }

        /// <summary>
        /// Fired directly via SceneManager hook. Resets checkpoints to original map spawn.
        /// </summary>
        public static void OnSceneLoadedDirect(string sceneName)
        {
            // BoneLib OnLevelLoaded typically takes precedence, but direct scene loading handles special editor scenes or preload prefabs.
            if (string.IsNullOrEmpty(CurrentLevelKey) || CurrentLevelKey == sceneName)
            {
                // This runs only when no key is known yet or the scene name equals the key, so a
                // barcode key already set by OnLevelLoaded is not replaced by a scene name. Unlike
                // OnLevelLoaded, it leaves the quick-death counter and the timers unchanged.
                CurrentLevelKey = sceneName;
                CurrentLevelTitle = sceneName;
                OriginalMapSpawnPosition = null;
                OriginalMapSpawnForward = null;
                LastDeathPosition = null;
                LastDeathForward = null;
                
                // When both hooks fire for the same load, two capture coroutines run, and each one
                // overwrites the captured map spawn when it finishes.
                MelonCoroutines.Start(CoCaptureOriginalMapSpawnAndApply());
            }
        }

        /// <summary>
        /// Triggered when the user turns the "Mod Enabled" menu toggle off at runtime.
        /// Disables overrides and restores map checkpoints.
        /// </summary>
        public static void OnModDisabled()
        {
            // Clearing the death spot means a later respawn cannot pick it, even after the mod is
            // turned back on, until a new death is recorded.
            LastDeathPosition = null;
            LastDeathForward = null;
            _quickDeathCount = 0;

            var rm = Player.RigManager;
            if (rm != null)
            {
                // If the map spawn has not been captured yet, the checkpoint keeps whatever was
                // last written, which may be a death spot or a custom spawn.
                if (OriginalMapSpawnPosition.HasValue)
                {
                    rm.checkpointPosition = OriginalMapSpawnPosition.Value;
                    // World forward stands in when a position was captured but no facing was.
                    rm.checkpointFwd = OriginalMapSpawnForward ?? Vector3.forward;
                }
            }

            MelonLogger.Msg("[SpawnMaster] Mod disabled. Restored original map checkpoint.");
            NotificationHelper.Show("Spawn Master", "Mod Disabled. Original map spawn restored.", Notifications.NotificationType.Information, 2.5f);
        }

        /// <summary>
        /// Triggered when the "Spawn at Death Location" toggle is disabled.
        /// Ensures spawn reverts correctly to custom point if set, else the map default.
        /// </summary>
        public static void OnSpawnAtDeathDisabled()
        {
            // Unlike OnModDisabled, the fallback here prefers the saved custom spawn over the map
            // spawn.
            LastDeathPosition = null;
            LastDeathForward = null;
            _quickDeathCount = 0;

            var rm = Player.RigManager;
            if (rm != null)
            {
                // The custom spawn gets the safety elevation added, while the map spawn below is
                // written unchanged.
                if (ModConfig.UseCustomSpawn.Value && ModConfig.HasCustomSpawn(CurrentLevelKey))
                {
                    var spawn = ModConfig.GetCustomSpawn(CurrentLevelKey);
                    // If GetCustomSpawn returns null even though HasCustomSpawn was true, the
                    // checkpoint is left untouched and the map spawn branch is not tried.
                    if (spawn != null)
                    {
                        rm.checkpointPosition = spawn.GetPosition() + Vector3.up * ModConfig.SafetyElevationOffset.Value;
                        rm.checkpointFwd = spawn.GetForward();
                    }
                }
                else if (OriginalMapSpawnPosition.HasValue)
                {
                    rm.checkpointPosition = OriginalMapSpawnPosition.Value;
                    rm.checkpointFwd = OriginalMapSpawnForward ?? Vector3.forward;
                }
            }

            MelonLogger.Msg("[SpawnMaster] Spawn at death disabled. Reset checkpoint to spawn point.");
        }

        // -------------------------------------------------------------
        // Death Location Handling & Prevention
        // -------------------------------------------------------------

        /// <summary>
        /// Records player's death coordinates accurately utilizing pelvis/feet positions.
        /// Guards against double-registration of kill events.
        /// </summary>
        public static void RecordDeath(RigManager rm = null)
        {
            // Hooks can pass the rig they received. Otherwise the global player rig is used, and
            // nothing is recorded if neither exists.
            if (rm == null)
            {
                rm = Player.RigManager;
            }

            if (rm == null) return;

            // Real time is used so that the 0.4 second and 2.5 second windows do not stretch or
            // shrink with Unity's time scale.
            float currentTime = Time.realtimeSinceStartup;

            // De-duplicate rapid double firing of kill events
            if (currentTime - _lastDeathTime < 0.4f && _lastDeathTime > 0f)
            {
                // A second kill event within 0.4 seconds is ignored entirely: it changes neither
                // the count, the time nor the position. For example, events at 10.0 and 10.3
                // seconds record only one death.
                return;
            }

            // Track quick consecutive deaths
            if (currentTime - _lastDeathTime < QuickDeathThresholdSeconds && _lastDeathTime > 0f)
            {
                // The window is measured from the previous recorded death. For example, deaths at
                // 10, 12, 14 and 16 seconds give counts 1, 2, 3 and 4, and a death at 20 seconds
                // resets the count to 1.
                _quickDeathCount++;
            }
            else
            {
                _quickDeathCount = 1;
            }

            _lastDeathTime = currentTime;

            // Extract accurate, non-pivot position.
            Vector3 deathPosition;
            // Use feet so spawn is always grounded at feet level
            if (rm.physicsRig != null && rm.physicsRig.feet != null)
            {
                // The feet transform sits at ground contact, so the same feet-level point can be
                // reused as a checkpoint with only the safety elevation added.
                deathPosition = rm.physicsRig.feet.transform.position;
            }
            // Fallback to pelvis minus 0.9m offset
            else if (rm.physicsRig != null && rm.physicsRig.m_pelvis != null)
            {
                // 0.9 metres below the pelvis approximates floor level. For example, a pelvis at y
                // = 5.0 records y = 4.1.
                deathPosition = rm.physicsRig.m_pelvis.position - Vector3.up * 0.9f;
            }
            else
            {
                // The rig root is the last resort when no physics rig parts are available.
                deathPosition = rm.transform.position;
            }

            // Record facing forward direction projected on ground
            Vector3 deathForward = Vector3.forward;
            if (rm.physicsRig != null && rm.physicsRig.m_head != null)
            {
                // Projecting onto the horizontal plane removes pitch so the respawn faces along
                // the ground. The 0.01 squared-length threshold (length 0.1) keeps world forward
                // when the head points almost straight up or down.
                Vector3 headForward = Vector3.ProjectOnPlane(rm.physicsRig.m_head.forward, Vector3.up);
                if (headForward.sqrMagnitude > 0.01f)
                {
                    deathForward = headForward.normalized;
                }
            }
            else if (rm.physicsRig != null && rm.physicsRig.m_pelvis != null)
            {
                // The pelvis facing is used only when there is no head. If the projection is too
                // short, world forward remains.
                Vector3 pelvisFwd = Vector3.ProjectOnPlane(rm.physicsRig.m_pelvis.forward, Vector3.up);
                if (pelvisFwd.sqrMagnitude > 0.01f)
                {
                    deathForward = pelvisFwd.normalized;
                }
            }

            // The position is stored even when the mod or spawn-at-death is off, so the
            // teleport-to-death command still has a target.
            LastDeathPosition = deathPosition;
            LastDeathForward = deathForward;

            // Immediately update the game's default respawn checkpoint to target this spot
            if (ModConfig.Enabled.Value && ModConfig.SpawnAtDeathLocation.Value)
            {
                // This raw feet position is only an early checkpoint. PrepareRespawnCheckpoint
                // later rewrites it with the safety elevation added.
                rm.checkpointPosition = deathPosition;
                rm.checkpointFwd = deathForward;
            }

            MelonLogger.Msg($"[SpawnMaster] Death recorded at ({deathPosition.x:F2}, {deathPosition.y:F2}, {deathPosition.z:F2}). QuickDeathCount: {_quickDeathCount}");
        }

        /// <summary>
        /// Intercepts game's ProcessDefaultRespawnOrder before ragdoll death.
        /// Enforces the configured checkpoint coordinates.
        /// </summary>
        public static void PrepareRespawnCheckpoint(RigManager rm)
        {
            // Only the checkpoint is written here and no teleport happens. The priority order
            // matches HandleRespawn, but the void and quick-death checks are made only there.
            if (rm == null) return;
            if (!ModConfig.Enabled.Value) return;

            if (ModConfig.SpawnAtDeathLocation.Value && HasDeathPosition)
            {
                // The offset lifts the target above the recorded feet. For example, a death at y =
                // 4.1 with an offset of 0.5 gives a checkpoint at y = 4.6.
                Vector3 target = LastDeathPosition!.Value + Vector3.up * ModConfig.SafetyElevationOffset.Value;
                Vector3 fwd = LastDeathForward ?? Vector3.forward;

                rm.checkpointPosition = target;
                rm.checkpointFwd = fwd;
            }
            else if (ModConfig.UseCustomSpawn.Value && ModConfig.SpawnAtCustomPointOnDeath.Value && ModConfig.HasCustomSpawn(CurrentLevelKey))
            {
                var spawn = ModConfig.GetCustomSpawn(CurrentLevelKey);
                if (spawn != null)
                {
                    Vector3 target = spawn.GetPosition() + Vector3.up * ModConfig.SafetyElevationOffset.Value;
                    Vector3 fwd = spawn.GetForward();

                    rm.checkpointPosition = target;
                    rm.checkpointFwd = fwd;
                }
            }
            else if (OriginalMapSpawnPosition.HasValue)
            {
                // The map spawn is written without the safety elevation, as in every other
                // map-spawn fallback in this class.
                rm.checkpointPosition = OriginalMapSpawnPosition.Value;
                rm.checkpointFwd = OriginalMapSpawnForward ?? Vector3.forward;
            }
        }

        /// <summary>
        /// Implements custom spawning behavior upon respawn completion.
        /// Returns true if Spawn Master intercepted and handled the respawn, false to run game defaults.
        /// </summary>
        public static bool HandleRespawn(RigManager rm)
        {
            // Returning false tells the caller to let the game's default respawn run.
            if (!ModConfig.Enabled.Value)
            {
                return false;
            }

            if (rm == null) return false;

            // De-duplicate overlapping respawn triggers (same frame or back-to-back within 0.4s)
            float currentTime = Time.realtimeSinceStartup;
            // A repeat call within 0.4 seconds of a handled respawn returns true. This keeps the
            // game default from running while the enforcement coroutine already started is still
            // moving the player. For example, calls at 30.0 and 30.2 seconds start only one
            // coroutine.
            if (currentTime - _lastRespawnHandledTime < 0.4f && _lastRespawnHandledTime > 0f)
            {
                return true;
            }

            // 1. Try spawning at death location
            if (ModConfig.SpawnAtDeathLocation.Value && HasDeathPosition)
            {
                Vector3 deathPos = LastDeathPosition!.Value;

                // Any death below y = -120 counts as a void death, however many deaths came before
                // it.
                bool isVoidLoop = deathPos.y < VoidKillHeightThreshold;
                // Four means at least four deaths in a row, each one less than 2.5 seconds after
                // the previous one.
                bool isRapidFallLoop = _quickDeathCount >= 4;

                // With PreventVoidDeathLoop off, the player is sent back to the recorded spot even
                // when it lies in the void.
                if (ModConfig.PreventVoidDeathLoop.Value && (isVoidLoop || isRapidFallLoop))
                {
                    MelonLogger.Warning($"[SpawnMaster] Void death loop prevented (Y: {deathPos.y:F1}, QuickDeaths: {_quickDeathCount}). Falling back to safe spawn.");
                    NotificationHelper.ShowWarning("Void Loop Prevented", "Teleporting to safe spawn point instead of the void.", 3.0f);
                    
                    // The count is reset, but the death position is kept, so a void death spot is
                    // still detected on the next respawn through the height check.
                    _quickDeathCount = 0;
                    _lastRespawnHandledTime = currentTime;
                    return TeleportToCustomOrDefaultSpawn(rm);
                }

                Vector3 target = deathPos + Vector3.up * ModConfig.SafetyElevationOffset.Value;
                Vector3 fwd = LastDeathForward ?? Vector3.forward;

                _lastRespawnHandledTime = currentTime;
                MelonLogger.Msg($"[SpawnMaster] Applying respawn at death location: ({target.x:F2}, {target.y:F2}, {target.z:F2})");
                
                // The coroutine repeats the teleport over the next frame and physics step. It then
                // checks again after 0.12 seconds and corrects the position if the rig has ended
                // up elsewhere.
                MelonCoroutines.Start(CoEnforceRespawnPosition(rm, target, fwd));
                NotificationHelper.ShowSuccess("Respawned", "Respawned at death location!", 2.5f);
                return true;
            }

            // 2. Try spawning at Custom Spawn on Death
            if (ModConfig.UseCustomSpawn.Value && ModConfig.SpawnAtCustomPointOnDeath.Value && ModConfig.HasCustomSpawn(CurrentLevelKey))
            {
                var spawn = ModConfig.GetCustomSpawn(CurrentLevelKey);
                if (spawn != null)
                {
                    Vector3 target = spawn.GetPosition() + Vector3.up * ModConfig.SafetyElevationOffset.Value;
                    Vector3 fwd = spawn.GetForward();

                    _lastRespawnHandledTime = currentTime;
                    MelonLogger.Msg($"[SpawnMaster] Applying respawn at custom spawn: ({target.x:F2}, {target.y:F2}, {target.z:F2})");
                    MelonCoroutines.Start(CoEnforceRespawnPosition(rm, target, fwd));
                    NotificationHelper.ShowSuccess("Respawned", "Respawned at custom spawn!", 2.5f);
                    return true;
                }
            }

            // 3. Fallback to normal map default spawn
            if (OriginalMapSpawnPosition.HasValue)
            {
                // Only this fallback returns false, so the game's own respawn runs using the
                // checkpoint just written.
                rm.checkpointPosition = OriginalMapSpawnPosition.Value;
                rm.checkpointFwd = OriginalMapSpawnForward ?? Vector3.forward;
            }

            MelonLogger.Msg("[SpawnMaster] Normal map respawn (mod not overriding).");
            return false;
        }

        // -------------------------------------------------------------
        // Config / Menu Commands
        // -------------------------------------------------------------

        /// <summary>
        /// Saves current level custom spawn point to the config.
        /// </summary>
        public static bool SetSpawnAtCurrentPlayerLocation()
        {
            // The position sampling below follows RecordDeath, so saved spawns and death spots are
            // both at feet level.
            var rm = Player.RigManager;
            if (rm == null)
            {
                NotificationHelper.ShowWarning("Spawn Master", "Player rig not found!", 3.0f);
                return false;
            }

            // Extract accurate non-pivot reference coordinates from physicsRig feet or pelvis
            Vector3 spawnPosition;
            // Prefer feet over pelvis for spawn position — feet are always grounded
            if (rm.physicsRig != null && rm.physicsRig.feet != null)
            {
                // The feet position is saved without the safety elevation. Teleports and
                // checkpoints built from the saved spawn add it later.
                spawnPosition = rm.physicsRig.feet.transform.position;
            }
            // Fallback: pelvis minus offset to estimate ground level
            else if (rm.physicsRig != null && rm.physicsRig.m_pelvis != null)
            {
                spawnPosition = rm.physicsRig.m_pelvis.position - Vector3.up * 0.9f;
            }
            else
            {
                spawnPosition = rm.transform.position;
            }
            Vector3 spawnForward = Vector3.forward;
            // Unlike RecordDeath, there is no pelvis fallback for the facing, so world forward is
            // used when the head is missing or nearly vertical.
            if (rm.physicsRig != null && rm.physicsRig.m_head != null)
            {
                Vector3 headForward = Vector3.ProjectOnPlane(rm.physicsRig.m_head.forward, Vector3.up);
                if (headForward.sqrMagnitude > 0.01f)
                {
                    spawnForward = headForward.normalized;
                }
            }

            // Resolve active key and title
            string levelKey = !string.IsNullOrEmpty(CurrentLevelKey) ? CurrentLevelKey : SceneManager.GetActiveScene().name;
            string levelTitle = !string.IsNullOrEmpty(CurrentLevelTitle) ? CurrentLevelTitle : levelKey;

            // The spawn is saved under the level key, which falls back to the scene name when no
            // key has been set. The title falls back to that key.
            ModConfig.SetCustomSpawn(levelKey, spawnPosition, spawnForward, levelTitle);
            ModConfig.UseCustomSpawn.Value = true; // Auto-enable custom spawn overrides upon setting a spawn
            // Saving to file at once keeps the new spawn even if the game closes before the
            // preferences are saved again.
            ModConfig.PrefCategory.SaveToFile(true);

            // Instantly enforce checkpoint shifts
            rm.checkpointPosition = spawnPosition;
            rm.checkpointFwd = spawnForward;

            MelonLogger.Msg($"[SpawnMaster] Custom spawn point saved for '{levelTitle}': ({spawnPosition.x:F2}, {spawnPosition.y:F2}, {spawnPosition.z:F2})");
            NotificationHelper.ShowSuccess("Spawn Point Set!", $"New spawn set at ({spawnPosition.x:F1}, {spawnPosition.y:F1}, {spawnPosition.z:F1})", 2.5f);
            
            return true;
        }

        /// <summary>
        /// Removes configured custom spawn point for current map.
        /// </summary>
        public static bool ClearCustomSpawnForCurrentLevel()
        {
            // The key falls back to the scene name the same way as when saving, so the spawn
            // removed is the one SetSpawnAtCurrentPlayerLocation would have saved.
            string levelKey = string.IsNullOrEmpty(CurrentLevelKey) ? SceneManager.GetActiveScene().name : CurrentLevelKey;
            // wasDeleted is false when no spawn existed for the key. The checkpoint and
            // death-state reset below still runs either way.
            bool wasDeleted = ModConfig.RemoveCustomSpawn(levelKey);

            // Reset checkpoint back to original map starting spawn
            var rm = Player.RigManager;
            // The checkpoint is reset to the map spawn even when nothing was deleted, as long as
            // the map spawn has been captured.
            if (rm != null && OriginalMapSpawnPosition.HasValue)
            {
                rm.checkpointPosition = OriginalMapSpawnPosition.Value;
                rm.checkpointFwd = OriginalMapSpawnForward ?? Vector3.forward;
            }

            // Clear session state entirely
            LastDeathPosition = null;
            LastDeathForward = null;

            if (wasDeleted)
            {
                NotificationHelper.ShowWarning("Spawn Master", "Custom spawn deleted! Map default restored.", 3.0f);
                MelonLogger.Msg($"[SpawnMaster] Custom spawn cleared for '{levelKey}'. Reverted checkpoint to {OriginalMapSpawnPosition}");
            }
            else
            {
                NotificationHelper.Show("Spawn Master", "No custom spawn was set. Map default active.", Notifications.NotificationType.Information, 2.5f);
            }

            return wasDeleted;
        }

        /// <summary>
        /// Clears custom spawn and resets the respawn location back to the map default.
        /// </summary>
        public static void ResetToMapDefaultSpawn()
        {
            // Unlike ClearCustomSpawnForCurrentLevel, this ignores whether anything was removed,
            // also resets the quick-death count, and teleports the player.
            string levelKey = string.IsNullOrEmpty(CurrentLevelKey) ? SceneManager.GetActiveScene().name : CurrentLevelKey;
            ModConfig.RemoveCustomSpawn(levelKey);
            
            LastDeathPosition = null;
            LastDeathForward = null;
            _quickDeathCount = 0;

            var rm = Player.RigManager;
            // The teleport and checkpoint reset happen only once the map spawn has been captured.
            // The success notification is shown in every case.
            if (rm != null && OriginalMapSpawnPosition.HasValue)
            {
                rm.checkpointPosition = OriginalMapSpawnPosition.Value;
                rm.checkpointFwd = OriginalMapSpawnForward ?? Vector3.forward;

                // Instantly teleport the player to map default spawn
                ExecuteTeleport(rm, OriginalMapSpawnPosition.Value, OriginalMapSpawnForward ?? Vector3.forward);
            }

            NotificationHelper.ShowSuccess("Spawn Master", "Reset to map default spawn!", 2.5f);
            MelonLogger.Msg($"[SpawnMaster] Fully reset to map default spawn for '{levelKey}'");
        }

        /// <summary>
        /// Instantly teleports the player back to their saved spawn point (custom or original map).
        /// </summary>
        public static bool TeleportToCurrentSpawnPoint()
        {
            var rm = Player.RigManager;
            if (rm == null)
            {
                NotificationHelper.ShowWarning("Spawn Master", "Player rig not found!", 3.0f);
                return false;
            }

            // The key falls back to the scene name here, while some other commands use
            // CurrentLevelKey directly.
            string levelKey = string.IsNullOrEmpty(CurrentLevelKey) ? SceneManager.GetActiveScene().name : CurrentLevelKey;

            // Custom spawn = feet position, teleport directly
            if (ModConfig.UseCustomSpawn.Value && ModConfig.HasCustomSpawn(levelKey))
            {
                // The saved custom spawn is used only while UseCustomSpawn is on. Otherwise the
                // map spawn is used.
                var spawn = ModConfig.GetCustomSpawn(levelKey);
                if (spawn != null)
                {
                    Vector3 playerPos = spawn.GetPosition() + Vector3.up * ModConfig.SafetyElevationOffset.Value;
                    Vector3 playerFwd = spawn.GetForward();

                    ExecuteTeleport(rm, playerPos, playerFwd);
                    NotificationHelper.ShowSuccess("Teleported", "Teleported to custom spawn point!", 2.5f);
                    return true;
                }
            }

            // Original map spawn = feet position, teleport directly (no pelvis conversion)
            if (OriginalMapSpawnPosition.HasValue)
            {
                // The map spawn is used without the safety elevation, matching how it is written
                // to the checkpoint.
                ExecuteTeleport(rm, OriginalMapSpawnPosition.Value, OriginalMapSpawnForward ?? Vector3.forward);
                NotificationHelper.Show("Teleported", "Teleported to map spawn point.", Notifications.NotificationType.Information, 2.5f);
                return true;
            }

            // Fallback: use current checkpoint (feet position)
            ExecuteTeleport(rm, rm.checkpointPosition, rm.checkpointFwd);
            // This last fallback trusts whatever checkpoint the rig currently holds, which may be
            // a death spot written by RecordDeath.
            NotificationHelper.Show("Teleported", "Teleported to map checkpoint.", Notifications.NotificationType.Information, 2.5f);
            return true;
        }

        /// <summary>
        /// Instantly teleports player back to the last recorded death location.
        /// </summary>
        public static bool TeleportToLastDeathLocation()
        {
            var rm = Player.RigManager;
            if (rm == null)
            {
                NotificationHelper.ShowWarning("Spawn Master", "Player rig not found!", 3.0f);
                return false;
            }

            if (!HasDeathPosition)
            {
                NotificationHelper.Show("Spawn Master", "No death location recorded yet.", Notifications.NotificationType.Information, 2.5f);
                return false;
            }

            // The same elevation as respawns is added, so teleporting here and respawning here
            // land at the same height.
            Vector3 target = LastDeathPosition!.Value + Vector3.up * ModConfig.SafetyElevationOffset.Value;
            Vector3 fwd = LastDeathForward ?? Vector3.forward;

            ExecuteTeleport(rm, target, fwd);
            NotificationHelper.ShowSuccess("Teleported", $"Teleported to death location ({target.x:F1}, {target.y:F1}, {target.z:F1})", 2.5f);
            return true;
        }

        /// <summary>
        /// Clears recorded death location and resets the spawn checkpoint target back to the safe fallback spawn.
        /// </summary>
        public static void ClearLastDeathPosition()
        {
            // Clearing the death spot also drops the loop counter, so a fresh run of deaths is
            // counted from zero.
            LastDeathPosition = null;
            LastDeathForward = null;
            _quickDeathCount = 0;

            var rm = Player.RigManager;
            if (rm != null)
            {
                // Fallback back to custom spawn or map spawn
                if (ModConfig.UseCustomSpawn.Value && ModConfig.HasCustomSpawn(CurrentLevelKey))
                {
                    var spawn = ModConfig.GetCustomSpawn(CurrentLevelKey);
                    if (spawn != null)
                    {
                        rm.checkpointPosition = spawn.GetPosition() + Vector3.up * ModConfig.SafetyElevationOffset.Value;
                        rm.checkpointFwd = spawn.GetForward();
                    }
                }
                else if (OriginalMapSpawnPosition.HasValue)
                {
                    rm.checkpointPosition = OriginalMapSpawnPosition.Value;
                    rm.checkpointFwd = OriginalMapSpawnForward ?? Vector3.forward;
                }
            }

            NotificationHelper.Show("Spawn Master", "Cleared last death position.", Notifications.NotificationType.Information, 2.5f);
        }

        // -------------------------------------------------------------
        // Technical Utilities & Teleports
        // -------------------------------------------------------------

        private static bool TeleportToCustomOrDefaultSpawn(RigManager rm)
        {
            // This is called from the void-loop path in HandleRespawn. It always returns true, so
            // that path always reports the respawn as handled.
            if (ModConfig.UseCustomSpawn.Value && ModConfig.HasCustomSpawn(CurrentLevelKey))
            {
                var spawn = ModConfig.GetCustomSpawn(CurrentLevelKey);
                if (spawn != null)
                {
                    Vector3 target = spawn.GetPosition() + Vector3.up * ModConfig.SafetyElevationOffset.Value;
                    MelonCoroutines.Start(CoEnforceRespawnPosition(rm, target, spawn.GetForward()));
                    return true;
                }
            }

            if (OriginalMapSpawnPosition.HasValue)
            {
                // Start coroutine to enforce the original map spawn.
                MelonCoroutines.Start(CoEnforceRespawnPosition(rm, OriginalMapSpawnPosition.Value, OriginalMapSpawnForward ?? Vector3.forward));
                return true;
            }

            // Absolute fallback: teleport to the current checkpoint
            ExecuteTeleport(rm, rm.checkpointPosition, rm.checkpointFwd);
            // The teleport call is made without a coroutine here, so this fallback is not repeated
            // or checked again over later frames.
            return true;
        }

        // -------------------------------------------------------------
        // Teleporter Implementations
        // -------------------------------------------------------------

        /// <summary>
        /// Executes RigManager teleport and force velocity resets.
        /// </summary>
        public static void ExecuteTeleport(RigManager rm, Vector3 position, Vector3 forward)
        {
            try
            {
                // The whole body is inside the try block, so any exception from the rig calls is
                // logged and swallowed. Callers get no signal that the teleport failed.
                if (rm == null) return;

                // A forward vector shorter than 0.1 is replaced with world forward, so the rig is
                // never given a degenerate facing.
                if (forward.sqrMagnitude < 0.01f)
                {
                    forward = Vector3.forward;
                }

                // Native game teleport
                rm.Teleport(position, forward, true);

                // Execute velocity lockdown on rigidbodies to eliminate ragdoll pops
                if (rm.physicsRig != null)
                {
                    // Only the feet and knee rigidbodies have their linear and angular velocity
                    // set to zero after the teleport.
                    if (rm.physicsRig.rbFeet != null)
                    {
                        rm.physicsRig.rbFeet.velocity = Vector3.zero;
                        rm.physicsRig.rbFeet.angularVelocity = Vector3.zero;
                    }
                    if (rm.physicsRig.rbKnee != null)
                    {
                        rm.physicsRig.rbKnee.velocity = Vector3.zero;
                        rm.physicsRig.rbKnee.angularVelocity = Vector3.zero;
                    }
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Error($"[SpawnMaster] Error during teleport: {ex}");
            }
        }

        /// <summary>
        /// Coroutine ensuring position is maintained across multiple frames after reset.
        /// </summary>
        public static IEnumerator CoEnforceRespawnPosition(RigManager rm, Vector3 targetFeetPos, Vector3 targetFwd)
        {
            // The teleport is applied now, after the next frame, and after the next physics step.
            // After 0.12 seconds it is applied once more, but only if the rig is still far from
            // the target.
            if (rm == null) yield break;

            ExecuteTeleport(rm, targetFeetPos, targetFwd);

            yield return null;

            // Unity's overloaded null comparison treats a destroyed rig as null, so the check
            // after each wait skips a rig destroyed in the meantime.
            if (rm != null)
            {
                ExecuteTeleport(rm, targetFeetPos, targetFwd);
            }

            yield return new WaitForFixedUpdate();

            if (rm != null)
            {
                ExecuteTeleport(rm, targetFeetPos, targetFwd);
            }

            yield return new WaitForSeconds(0.12f);

            if (rm != null)
            {
                Vector3 currentPos = (rm.physicsRig != null && rm.physicsRig.feet != null)
                    ? rm.physicsRig.feet.transform.position
                    : rm.transform.position;

                // The measurement is taken at the feet where possible, matching the feet-level
                // target. For example, a target at y = 4.6 with the feet at y = 2.8 is 1.8 metres
                // away, so the player is teleported again, while a 1.0 metre gap is left alone.
                if (Vector3.Distance(currentPos, targetFeetPos) > 1.5f)
                {
                    MelonLogger.Msg("[SpawnMaster] Enforcing target position after late snapback!");
                    ExecuteTeleport(rm, targetFeetPos, targetFwd);
                }
            }
        }

        /// <summary>
        /// Captures map default spawn point from PlayerHealth SpawnPoints.
        /// </summary>
        private static IEnumerator CoCaptureOriginalMapSpawnAndApply()
        {
            // After a fixed 1.2 second delay, the code waits up to 30 × 0.1 seconds for the rig
            // and physics rig. If the rig never appears, the coroutine ends and the map spawn
            // stays null for this level.
            yield return new WaitForSeconds(1.2f);

            int attempts = 0;
            while ((Player.RigManager == null || Player.PhysicsRig == null) && attempts < 30)
            {
                yield return new WaitForSeconds(0.1f);
                attempts++;
            }

            var rm = Player.RigManager;
            if (rm == null) yield break;

            // This loop waits up to 25 × 0.1 seconds for the feet or the checkpoint to move away
            // from the world origin. After the last attempt it carries on anyway.
            attempts = 0;
            while (attempts < 25)
            {
                Vector3 feetPos = (rm.physicsRig != null && rm.physicsRig.feet != null)
                    ? rm.physicsRig.feet.transform.position
                    : rm.transform.position;

                if (feetPos.sqrMagnitude > 0.01f)
                {
                    break;
                }

                if (rm.checkpointPosition.sqrMagnitude > 0.01f)
                {
                    break;
                }

                yield return new WaitForSeconds(0.1f);
                attempts++;
            }

            Vector3? rawSpawnPos = null;
            Vector3? rawSpawnForward = null;

            // The "as" cast gives null when the health component is not a Player_Health, and in
            // that case the fallbacks below are used.
            var playerHealth = rm.health as Player_Health;
            if (playerHealth != null && playerHealth.spawn_points != null && playerHealth.spawn_points.Count > 0)
            {
                // Only the first entry of spawn_points is used as the map spawn.
                var firstSpawnPoint = playerHealth.spawn_points[0];
                if (firstSpawnPoint != null)
                {
                    rawSpawnPos = firstSpawnPoint.position;
                    rawSpawnForward = firstSpawnPoint.forward;
                }
            }

            // A spawn within 0.1 metres of the world origin is treated as not yet initialised. In
            // that case the game's checkpoint is used, or failing that, the player's current
            // position.
            if (rawSpawnPos == null || rawSpawnPos.Value.sqrMagnitude < 0.01f)
            {
                if (rm.checkpointPosition.sqrMagnitude > 0.01f)
                {
                    rawSpawnPos = rm.checkpointPosition;
                    rawSpawnForward = rm.checkpointFwd;
                }
                else
                {
                    rawSpawnPos = (rm.physicsRig != null && rm.physicsRig.feet != null)
                        ? rm.physicsRig.feet.transform.position
                        : rm.transform.position;

                    Vector3 fwd = Vector3.forward;
                    if (rm.physicsRig != null && rm.physicsRig.m_head != null)
                    {
                        fwd = Vector3.ProjectOnPlane(rm.physicsRig.m_head.forward, Vector3.up).normalized;
                    }
                    rawSpawnForward = fwd;
                }
            }

            // Every map-spawn fallback elsewhere in the class is enabled from this point on.
            OriginalMapSpawnPosition = rawSpawnPos;
            OriginalMapSpawnForward = rawSpawnForward ?? Vector3.forward;

            MelonLogger.Msg($"[SpawnMaster] Original map spawn captured: {OriginalMapSpawnPosition.Value}");

            // The custom spawn is applied on load only after the map spawn has been captured. Only
            // the player is moved here, and the rig's checkpoint is not changed.
            if (ModConfig.Enabled.Value && ModConfig.UseCustomSpawn.Value && ModConfig.SpawnAtCustomPointOnLoad.Value && ModConfig.HasCustomSpawn(CurrentLevelKey))
            {
                var spawn = ModConfig.GetCustomSpawn(CurrentLevelKey);
                if (spawn != null)
                {
                    Vector3 playerPos = spawn.GetPosition() + Vector3.up * ModConfig.SafetyElevationOffset.Value;
                    Vector3 playerFwd = spawn.GetForward();

                    ExecuteTeleport(rm, playerPos, playerFwd);
                    NotificationHelper.Show("Spawn Master", "Spawned at custom level spawn point!", Notifications.NotificationType.Information, 2.5f);
                    MelonLogger.Msg($"[SpawnMaster] Applied custom spawn on level load: {playerPos}");
                }
            }
        }
    }
}
