/*
 * Hooks Harmony patches into the game's beds, spawn search, sleep, dreams, networking and
 * ObjectDB, and routes them to the plugin's services. Every hook first checks Plugin.Instance and
 * leaves vanilla behaviour alone when it is null. Spawn resolution runs in stages. The
 * FindSpawnPoint prefix sets FindingSpawn, the FindBedNearby postfix swaps in a linked bed and
 * records it as RespawnBed, the FindSpawnPoint postfix moves the point to that bed, and the
 * finalizer clears both. UpdateSleeping is handled on the server only. The prefix captures reward
 * recipients before vanilla runs, and the postfix reacts to the sleeping flag changing.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using WhySleepAlone.Network;
using WhySleepAlone.Text;

namespace WhySleepAlone.Patches
{
    [HarmonyPatch(typeof(Bed), "Awake")]
    internal static class BedLifecyclePatch
    {
        [HarmonyPostfix]
        static void Postfix(Bed __instance) { Plugin.Instance?.ObserveBed(__instance); }
    }

    [HarmonyPatch(typeof(Bed), "Interact")]
    internal static class InteractionPatch
    {
        /// <summary>
        /// Returning false skips vanilla Interact. A rejection also forces __result to false, so
        /// the caller sees a failed interaction instead of a stale default.
        /// </summary>
        static bool Prefix(Bed __instance, Humanoid human, bool repeat, bool alt, ref bool __result)
        {
            var plugin = Plugin.Instance;
            if (plugin == null) return true;
            try
            {
                bool accepted = plugin.Beds.Interact(__instance, human, repeat, alt, false);
                if (!accepted) __result = false;
                return accepted;
            }
            catch (Exception exception)
            {
                // An exception blocks the interaction outright rather than letting the unpatched
                // vanilla path run.
                plugin.Warn("Shared interaction rejected: " + exception.Message);
                __result = false;
                return false;
            }
        }
    }

    [HarmonyPatch(typeof(Bed), "GetHoverText")]
    internal static class HoverPatch
    {
        static void Postfix(Bed __instance, ref string __result)
        {
            var plugin = Plugin.Instance;
            if (plugin != null) __result = plugin.Beds.Hover(__instance, __result);
        }
    }

    [HarmonyPatch(typeof(Bed), "IsCurrent")]
    internal static class CurrentPatch
    {
        static void Postfix(Bed __instance, ref bool __result)
        {
            var plugin = Plugin.Instance;
            if (plugin != null) __result = plugin.Beds.IsCurrent(__instance, __result);
        }
    }

    [HarmonyPatch(typeof(PlayerProfile), "SetCustomSpawnPoint")]
    internal static class SpawnSetPatch
    {
        static void Postfix(PlayerProfile __instance) { Plugin.Instance?.Beds.SpawnChanged(__instance); }
    }

    [HarmonyPatch(typeof(Game), "FindSpawnPoint")]
    internal static class SpawnResolvePatch
    {
        static bool Prefix(ref Vector3 point, ref bool usedLogoutPoint, ref bool __result)
        {
            var plugin = Plugin.Instance;
            if (plugin == null) return true;
            // Both fields are cleared before every resolution so a bed left over from an earlier
            // call cannot redirect this one.
            plugin.Beds.RespawnBed = null;
            plugin.Beds.FindingSpawn = false;
            // While a snapshot is awaited, the vanilla search is skipped and the call reports no
            // spawn point, with a zero position.
            if (plugin.Beds.WaitForSnapshot())
            {
                point = Vector3.zero;
                usedLogoutPoint = false;
                __result = false;
                return false;
            }
            plugin.Beds.RestoreSpawnAssociation();
            // The flag marks a resolution in progress for FindBedPatch, and the finalizer turns it
            // off again.
            plugin.Beds.FindingSpawn = true;
            return true;
        }

        static void Postfix(ref Vector3 point, bool usedLogoutPoint, bool __result)
        {
            var plugin = Plugin.Instance;
            // The point is adjusted only when vanilla succeeded without using the logout point and
            // a bed was recorded. The Unity bool conversion also rejects a destroyed bed.
            if (plugin != null && __result && !usedLogoutPoint && plugin.Beds.RespawnBed)
            {
                point = plugin.Beds.RespawnPoint(plugin.Beds.RespawnBed, point);
            }
        }

        /// <summary>
        /// Runs whether or not the original throws, so the flags never outlive the call. Returning
        /// __exception rethrows it unchanged, or passes null on success.
        /// </summary>
        static Exception Finalizer(Exception __exception)
        {
            var plugin = Plugin.Instance;
            if (plugin != null)
            {
                plugin.Beds.FindingSpawn = false;
                plugin.Beds.RespawnBed = null;
            }
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Game), "FindBedNearby")]
    internal static class FindBedPatch
    {
        static void Postfix(ref Bed __result)
        {
            var plugin = Plugin.Instance;
            if (plugin != null && plugin.Beds.FindingSpawn)
            {
                // The linked bed replaces the vanilla result and is kept for the FindSpawnPoint
                // postfix.
                __result = plugin.Beds.ResolveLinkedBed(__result);
                plugin.Beds.RespawnBed = __result;
            }
        }
    }

    [HarmonyPatch(typeof(Player), "AttachStop")]
    internal static class DetachPatch
    {
        static void Postfix(Player __instance) { Plugin.Instance?.Beds.Detached(__instance); }
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class DeathPatch
    {
        static void Prefix(Player __instance)
        {
            // Only the local player's death releases the shared bed state.
            if (__instance == Player.m_localPlayer) Plugin.Instance?.Beds.Release();
        }
    }

    [HarmonyPatch(typeof(Player), "SetSleeping")]
    internal static class SleepStatePatch
    {
        /// <summary>
        /// The sleeping state before the call lets the postfix report only real transitions. A
        /// repeated SetSleeping with the same value is ignored.
        /// </summary>
        static void Prefix(Player __instance, out bool __state) { __state = __instance.IsSleeping(); }
        static void Postfix(Player __instance, bool sleep, bool __state)
        {
            if (sleep != __state) Plugin.Instance?.Beds.SleepStateChanged(__instance, sleep);
        }
    }

    [HarmonyPatch(typeof(DreamTexts), "GetRandomDreamText")]
    internal static class DreamTextPatch
    {
        /// <summary>
        /// Last priority makes this postfix see the result left by any other postfixes.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        [HarmonyPostfix]
        static void Postfix(DreamTexts __instance, ref DreamTexts.DreamText __result)
        {
            var plugin = Plugin.Instance;
            if (plugin == null) return;
            // A rejected result cancels the shared dream only when this instance is the one
            // currently being presented. Otherwise the vanilla text stays.
            if (!VanillaDreamGuard.Allows(__instance, __result))
            {
                if (VanillaDreamGuard.Source == __instance) plugin.Beds.CancelDream();
                return;
            }
            if (!plugin.Beds.TryConsumeDream(out string shared)) return;
            // A chance of 1 makes the shared text always show.
            __result = new DreamTexts.DreamText { m_text = shared, m_chanceToDream = 1 };
        }
    }

    [HarmonyPatch(typeof(Game), "UpdateSleeping")]
    internal static class NightPatch
    {
        internal struct NightState
        {
            internal bool Sleeping;
            internal List<long> Players;
        }

        /// <summary>
        /// ___m_sleeping is the game's private flag injected by Harmony. Completing is true only on
        /// the server while sleeping, not time skipping and with no cinematic playing. Rewards are
        /// captured before vanilla can change the flag.
        /// </summary>
        static void Prefix(bool ___m_sleeping, out NightState __state)
        {
            __state = new NightState { Sleeping = ___m_sleeping };
            var plugin = Plugin.Instance;
            if (plugin == null || !ZNet.instance || !ZNet.instance.IsServer()) return;
            plugin.Network.Completing = ___m_sleeping && !EnvMan.instance.IsTimeSkipping() &&
                !CinematicsManager.IsPlaying();
            if (plugin.Network.Completing)
            {
                plugin.Network.Sweep();
                __state.Players = plugin.Network.CaptureNightRewards();
            }
        }

        static void Postfix(bool ___m_sleeping, NightState __state)
        {
            var plugin = Plugin.Instance;
            if (plugin == null || !ZNet.instance || !ZNet.instance.IsServer()) return;
            // A false-to-true change begins a night. A true-to-false change completes it with the
            // captured players, or with an empty list when the prefix captured none.
            if (!__state.Sleeping && ___m_sleeping) plugin.Network.BeginNight();
            if (__state.Sleeping && !___m_sleeping)
            {
                plugin.Network.CompleteNight(__state.Players ?? new List<long>());
            }
        }

        static Exception Finalizer(Exception __exception)
        {
            // Completing is reset after every call, including ones that throw.
            if (Plugin.Instance != null) Plugin.Instance.Network.Completing = false;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    internal static class ConnectPatch
    {
        static void Postfix(ZNetPeer peer) { Plugin.Instance?.Network.Register(peer); }
    }

    [HarmonyPatch(typeof(ZNet), "Disconnect")]
    internal static class DisconnectPatch
    {
        static void Prefix(ZNetPeer peer)
        {
            var plugin = Plugin.Instance;
            plugin?.Network.Disconnected(peer);
            // On a client, losing the server peer cancels any shared dream.
            if (plugin != null && ZNet.instance && !ZNet.instance.IsServer() &&
                peer == ZNet.instance.GetServerPeer())
            {
                plugin.Beds.CancelDream();
            }
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Shutdown")]
    internal static class ShutdownPatch
    {
        static void Prefix() { Plugin.Instance?.Network.StopWorld(); }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDBPatch
    {
        /// <summary>
        /// Registering again after CopyOtherDB is harmless, because Register returns early when the
        /// effect hash already exists.
        /// </summary>
        static void Postfix(ObjectDB __instance) { Plugin.Instance?.Rewards.Register(__instance); }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class ObjectDBCopyPatch
    {
        static void Postfix(ObjectDB __instance) { Plugin.Instance?.Rewards.Register(__instance); }
    }
}
