/*
 * Hooks room entry and reinforcement waves to scale enemy counts once loops have started. Entering
 * a room asks the scaler to scale its initial enemies. For reinforcements, the prefix records the
 * room and wave index before TriggerReinforcementLayer runs. The PlaceObjectsFromLayer postfix
 * reads that index to scale the objects just placed. The TriggerReinforcementLayer postfix then
 * calls EndReinforcement.
 */
using System.Collections.Generic;
using Dungeonator;
using HarmonyLib;
using LoopTheGungeon.Core;
using LoopTheGungeon.Util;
using UnityEngine;

namespace LoopTheGungeon.Patches
{
    public static class SpawnScalingPatchGuards
    {
        /// <summary>
        /// Scaling needs a room and at least one loop.
        /// </summary>
        public static bool ShouldRun(RoomHandler room)
        {
            if (room == null) return false;
            if (Scaling.Loops <= 0) return false;
            return true;
        }
    }

    [HarmonyPatch(typeof(RoomHandler), "OnEntered")]
    public static class RoomHandlerOnEnteredPatch
    {
        public static void Postfix(RoomHandler __instance)
        {
            if (!SpawnScalingPatchGuards.ShouldRun(__instance)) return;
            SpawnCountScaler.TryScaleInitialEnemiesOnce(__instance);
        }
    }

    [HarmonyPatch(typeof(RoomHandler), "TriggerReinforcementLayer")]
    public static class RoomHandlerTriggerReinforcementLayerPatch
    {
        public static void Prefix(RoomHandler __instance, int index)
        {
            if (!SpawnScalingPatchGuards.ShouldRun(__instance)) return;
            SpawnCountScaler.BeginReinforcement(__instance, index);
        }

        /// <summary>
        /// Ends the reinforcement without the loop guard, so it is called whether or not the prefix
        /// began one.
        /// </summary>
        public static void Postfix(RoomHandler __instance, int index)
        {
            if (__instance == null) return;
            SpawnCountScaler.EndReinforcement(__instance, index);
        }
    }

    [HarmonyPatch(typeof(RoomHandler), "PlaceObjectsFromLayer")]
    public static class RoomHandlerPlaceObjectsFromLayerPatch
    {
        public static void Postfix(RoomHandler __instance, List<GameObject> __result)
        {
            if (!SpawnScalingPatchGuards.ShouldRun(__instance)) return;
            int idx;
            if (!SpawnCountScaler.TryGetReinforcementIndex(__instance, out idx)) return;
            SpawnCountScaler.TryScaleReinforcementFromPlacedObjects(__instance, idx, __result);
        }
    }
}
