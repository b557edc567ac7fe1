using System;
using HarmonyLib;
using UnityEngine;

namespace LoopTheGungeon.Patches
{
    // BULLET (303) + LIES (148):
    // - When the bullet passive is picked up while already held:
    //   1) Acquire item 148 ONLY if the player does NOT already have it
    //   2) Delete the bullet pickup (so it never remains on the ground)
    [HarmonyLib.HarmonyPatch(typeof(PassiveItem), nameof(PassiveItem.Pickup))]
    public static class BlacksmithBulletPatch
    {
        private const int BULLET_ID = 303;
        private const int LIES_ID = 148;

        /// <summary>
        /// Only a pickup of BULLET_ID while already holding it is intercepted. The first pickup
        /// proceeds normally.
        /// </summary>
        public static bool Prefix(PassiveItem __instance, PlayerController player)
        {
            if (__instance == null || player == null) return true;
            if (__instance.PickupObjectId != BULLET_ID) return true;

            try
            {
                if (!player.HasPassiveItem(BULLET_ID))
                    return true;

                LootEngine.DoDefaultItemPoof(
                    (__instance.sprite != null) ? __instance.sprite.WorldCenter : (Vector2)__instance.transform.position,
                    false,
                    false);

                // LIES_ID is granted at most once per player.
                if (!player.HasPassiveItem(LIES_ID))
                {
                    PassiveItem lies = PickupObjectDatabase.GetById(LIES_ID) as PassiveItem;
                    if (lies != null)
                        player.AcquirePassiveItemPrefabDirectly(lies);
                }
            }
            catch { }

            // The pickup is destroyed even if the block above threw.
            try
            {
                UnityEngine.Object.Destroy(__instance.gameObject);
            }
            catch { }

            // Skipping the original means the duplicate is never added.
            return false;
        }
    }
}
