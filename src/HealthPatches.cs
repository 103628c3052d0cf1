/*
 * Harmony patches on the player's health routines that send death and respawn handling to
 * SpawnManager. The Death prefix can turn off level reload and records the rig where the player
 * died. The Respawn prefix and postfix, the one-second teleport postfix and the
 * checkpoint-teleport prefix each pass the rig to SpawnManager once the same config check passes.
 * Every patch logs and swallows its own exceptions, so the game's method still runs. Only the
 * checkpoint prefix can stop the game's own method.
 */
using BoneLib;
using BoneLib.BoneMenu;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using MelonLoader;
using MelonLoader.Utils;
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.Json;
using UnityEngine;
using UnityEngine.SceneManagement;
using Il2CppInterop.Runtime;

namespace SpawnMaster;

[HarmonyPatch(typeof(Player_Health), nameof(Player_Health.Death))]
internal static class Patch_PlayerHealth_Death
{
    [HarmonyPrefix]
    public static void Prefix(Player_Health __instance)
    {
        try
        {
            if (!ModConfig.Enabled.Value) return;
            // Reload is turned off only when both prevent-reload and spawn-at-death are on, so
            // with only a custom spawn set, the level still reloads on death.
            if (ModConfig.PreventLevelReloadOnDeath.Value && ModConfig.SpawnAtDeathLocation.Value)
            {
                __instance.reloadLevelOnDeath = false;
            }
            MelonLogger.Msg("[SpawnMaster] Player_Health.Death prefix fired.");
            // Falls back to BoneLib's cached rig when this health component holds no rig
            // reference, so RecordDeath gets null only if both are null.
            SpawnManager.RecordDeath(__instance._rigManager != null ? __instance._rigManager : Player.RigManager);
        }
        catch (Exception ex)
        {
            MelonLogger.Error($"[SpawnMaster] Error in Player_Health.Death prefix: {ex}");
        }
    }
}

[HarmonyPatch(typeof(Health), nameof(Health.Respawn))]
internal static class Patch_Health_Respawn
{
    [HarmonyPrefix]
    public static void Prefix(Health __instance)
    {
        try
        {
            if (!ModConfig.Enabled.Value) return;
            // Goes on when spawn-at-death is on, or when custom spawn, custom-spawn-on-death and a
            // saved point for the current level key are all present. Otherwise it returns and the
            // game respawns as usual; the later patches repeat this check.
            if (!ModConfig.SpawnAtDeathLocation.Value && (!ModConfig.UseCustomSpawn.Value || !ModConfig.SpawnAtCustomPointOnDeath.Value || !ModConfig.HasCustomSpawn(SpawnManager.CurrentLevelKey))) return;

            if (IsPlayerHealth(__instance, out var rm))
            {
                MelonLogger.Msg("[SpawnMaster] Health.Respawn prefix fired for Player!");
                // The prefix runs before the game's respawn and prepares the checkpoint, and the
                // postfix below then applies it with HandleRespawn, so the order matters.
                SpawnManager.PrepareRespawnCheckpoint(rm);
            }
        }
        catch (Exception ex) { MelonLogger.Error($"[SpawnMaster] Error in Health.Respawn prefix: {ex}"); }
    }

    [HarmonyPostfix]
    public static void Postfix(Health __instance)
    {
        try
        {
            if (!ModConfig.Enabled.Value) return;
            if (!ModConfig.SpawnAtDeathLocation.Value && (!ModConfig.UseCustomSpawn.Value || !ModConfig.SpawnAtCustomPointOnDeath.Value || !ModConfig.HasCustomSpawn(SpawnManager.CurrentLevelKey))) return;

            if (IsPlayerHealth(__instance, out var rm))
            {
                MelonLogger.Msg("[SpawnMaster] Health.Respawn postfix fired for Player!");
                SpawnManager.HandleRespawn(rm);
            }
        }
        catch (Exception ex) { MelonLogger.Error($"[SpawnMaster] Error in Health.Respawn postfix: {ex}"); }
    }

    /// <summary>
    /// Compares the underlying native pointers, so two wrapper objects over the same game object
    /// still match where reference equality would not.
    /// </summary>
    private static bool IsPlayerHealth(Health health, out RigManager rm)
    {
        // Method A: Compare with cached BoneLib Player RigManager
        rm = Player.RigManager;
        if (rm != null && rm.health != null && rm.health.Pointer == health.Pointer)
        {
            return true;
        }

        // Method B: Cast to Player_Health and read _rigManager
        if (health is Player_Health playerHealth && playerHealth._rigManager != null)
        {
            // When the pointer check fails, a Player_Health with a rig still counts as the player,
            // and rm becomes that rig instead of the cached one.
            rm = playerHealth._rigManager;
            return true;
        }

        // On false, rm may still hold the cached Player.RigManager rather than null, so callers
        // use it only on true.
        return false;
    }
}

[HarmonyPatch(typeof(Player_Health), nameof(Player_Health.TELEPORTONESECOND))]
internal static class Patch_PlayerHealth_TELEPORTONESECOND
{
    [HarmonyPostfix]
    public static void Postfix(Player_Health __instance)
    {
        try
        {
            if (!ModConfig.Enabled.Value) return;
            if (!ModConfig.SpawnAtDeathLocation.Value && (!ModConfig.UseCustomSpawn.Value || !ModConfig.SpawnAtCustomPointOnDeath.Value || !ModConfig.HasCustomSpawn(SpawnManager.CurrentLevelKey))) return;
            
            // Uses the same fallback to the cached rig as the Death prefix.
            RigManager rm = __instance._rigManager != null ? __instance._rigManager : Player.RigManager;
            if (rm != null)
            {
                MelonLogger.Msg("[SpawnMaster] Player_Health.TELEPORTONESECOND postfix fired!");
                SpawnManager.HandleRespawn(rm);
            }
        }
        catch (Exception ex) { MelonLogger.Error($"[SpawnMaster] Error in TELEPORTONESECOND postfix: {ex}"); }
    }
}

[HarmonyPatch(typeof(Health), nameof(Health.TeleportToCheckpoint))]
internal static class Patch_Health_TeleportToCheckpoint
{
    [HarmonyPrefix]
    public static bool Prefix(Health __instance)
    {
        try
        {
            if (!ModConfig.Enabled.Value) return true;
            if (!ModConfig.SpawnAtDeathLocation.Value && (!ModConfig.UseCustomSpawn.Value || !ModConfig.SpawnAtCustomPointOnDeath.Value || !ModConfig.HasCustomSpawn(SpawnManager.CurrentLevelKey))) return true;
            
            RigManager rm = Player.RigManager;
            // Acts only on the player's own Health, found by pointer, so every other Health keeps
            // the game's behaviour.
            if (rm != null && rm.health != null && rm.health.Pointer == __instance.Pointer)
            {
                MelonLogger.Msg("[SpawnMaster] Health.TeleportToCheckpoint prefix fired!");
                if (SpawnManager.HandleRespawn(rm))
                {
                    // A Harmony prefix that returns false skips the original TeleportToCheckpoint,
                    // and this happens only when HandleRespawn reports true.
                    return false; // Cancel the game's death teleport since we handled it
                }
            }
        }
        catch (Exception ex) { MelonLogger.Error($"[SpawnMaster] Error in TeleportToCheckpoint prefix: {ex}"); }
        // Reached when the config check fails, the health is not the player's, HandleRespawn
        // returns false, or an exception was caught.
        return true; // Let the game handle it normally
    }
}
