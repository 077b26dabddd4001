/*
 * Hooks the game's Coilhead so that each AI interval, frame, heard noise and successful re-target
 * reaches that coil's CoilBrain after the game's own code has run. Noises take two routes: the
 * host hands them to Hear directly, while a client relays only the noises NetSync lets through.
 */
using HarmonyLib;
using UnityEngine;

namespace EnhancedCoilhead
{
    [HarmonyPatch(typeof(SpringManAI), nameof(SpringManAI.DoAIInterval))]
    internal static class Brain_Interval_Patch
    {
        [HarmonyPostfix]
        static void Postfix(SpringManAI __instance)
        {
            CoilBrain.Get(__instance).OnInterval(__instance);
        }
    }

    [HarmonyPatch(typeof(SpringManAI), nameof(SpringManAI.Update))]
    internal static class Brain_Frame_Patch
    {
        [HarmonyPostfix]
        static void Postfix(SpringManAI __instance)
        {
            CoilBrain.Get(__instance).OnFrame(__instance);
        }
    }

    [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.DetectNoise))]
    internal static class DetectNoise_Patch
    {
        [HarmonyPostfix]
        static void Postfix(EnemyAI __instance,
            Vector3 noisePosition, float noiseLoudness, int noiseID)
        {
            // DetectNoise is patched on EnemyAI, so every enemy type passes through here; anything
            // that isn't a coil leaves at once.
            if (__instance is not SpringManAI c)
                return;
            if (c.IsServer)
            {
                // The host's own noises: detection runs right here.
                CoilBrain.Get(c).Hear(c, noisePosition, noiseLoudness, noiseID, viaClient: false);
            }
            else if (NetSync.ShouldRelay(noiseID, noiseLoudness))
            {
                // A client hears this coil too, but only the host acts on it. Relay.
                NetSync.RelayNoise(c, noisePosition, noiseLoudness, noiseID);
            }
        }
    }

    [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.TargetClosestPlayer))]
    internal static class TargetClosest_Patch
    {
        [HarmonyPostfix]
        static void Postfix(EnemyAI __instance, bool __result)
        {
            // Acts only when the game found a target, and CoilBrain may then replace the player it
            // chose.
            if (!__result)
                return;
            if (__instance is not SpringManAI c)
                return;
            CoilBrain.Get(c).ReTarget(c);
        }
    }
}
