/*
 * Runs before the chamber gun's master-round check and changes only the hell tileset. There it
 * reports no valid master round while RunSummary says mastery title 25 isn't reached and the
 * player holds this mod's hell master round. Every other case runs the original check.
 */
using HarmonyLib;
using LoopTheGungeon.Content;
using LoopTheGungeon.Core;
using UnityEngine;

namespace LoopTheGungeon.Patches
{
    [HarmonyPatch(typeof(global::Alexandria.Misc.AdvancedChamberGunController), "PlayerHasValidMasterRoundForTileset")]
    public static class Patch_HellMasterRoundChamberGun
    {
        [HarmonyPrefix]
        static bool Prefix(PlayerController player, int t, ref bool __result)
        {
            if (t != (int)GlobalDungeonData.ValidTilesets.HELLGEON)
            {
                return true;
            }

            if (!RunSummary.HasMasteryTitleReached(25))
            {
                if (player != null && MasterRoundHell.MasterRoundHellID > 0 && player.HasPickupID(MasterRoundHell.MasterRoundHellID))
                {
                    __result = false;
                    return false;
                }
            }

            return true;
        }
    }
}
