/*
 * Before the sell cell processes a sold item, increments the cell's private mastery-rounds-sold
 * counter when the item is the Hell master round, so it counts like the other mastery rounds.
 */
using HarmonyLib;
using Alexandria.Misc;
using LoopTheGungeon.Core;

namespace LoopTheGungeon.Content
{
    [HarmonyPatch(typeof(SellCellController), "HandleSoldItem")]
    public static class Patch_MasterRoundHell_Sold
    {
        private static readonly AccessTools.FieldRef<SellCellController, int> _masteryRoundsSoldRef =
            AccessTools.FieldRefAccess<SellCellController, int>("m_masteryRoundsSold");

        [HarmonyPrefix]
        private static void Prefix(SellCellController __instance, PickupObject targetItem)
        {
            // A null controller or item leaves the counter untouched.
            if (__instance == null || targetItem == null) return;
            if (targetItem.PickupObjectId == MasterRoundHell.MasterRoundHellID)
            {
                _masteryRoundsSoldRef(__instance)++;
            }
        }
    }
}
