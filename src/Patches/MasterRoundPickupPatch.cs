/*
 * Records a mastery in RunSummary after any passive pickup whose id appears in
 * LoopManager.MASTER_ROUND_IDS, but only when a GameManager exists, Plugin.GlobalLoopOffset is not
 * negative and LoopManager.SuppressMasterRoundPickup is off.
 */
using HarmonyLib;
using LoopTheGungeon.Core;
using UnityEngine;

namespace LoopTheGungeon.Patches
{
    [HarmonyPatch(typeof(PassiveItem), nameof(PassiveItem.Pickup))]
    public static class MasterRoundPickupPatch
    {
        private static bool IsMasterRoundId(int id)
        {
            if (id <= 0) return false;

            int[] a = LoopManager.MASTER_ROUND_IDS;
            if (a == null) return false;

            for (int i = 0; i < a.Length; i++)
                if (a[i] == id) return true;

            return false;
        }

        private static void Postfix(PassiveItem __instance, PlayerController player)
        {
            if (GameManager.Instance == null) return;
            if (__instance == null || player == null) return;

            if (Plugin.GlobalLoopOffset < 0) return;

            int id = __instance.PickupObjectId;
            if (!IsMasterRoundId(id)) return;

            if (LoopManager.SuppressMasterRoundPickup) return;


            // A failure while recording is swallowed, so the pickup itself still completes.
            try { RunSummary.RecordMasteryEarned(id); }
            catch { }
        }

    }
}
