/*
 * Clears the per-variable state of all four NPC pricing paths in one call; each clear sits in its
 * own try, so a failure in one still lets the rest run.
 */
using LoopTheGungeon.Core;

namespace LoopTheGungeon.Patches
{
    internal static class NpcState
    {
        internal static void ClearAll()
        {
            try
            {
                WinchesterFeeState.ClearWinchesterFeeState();
            }
            catch
            {
            }

            try
            {
                SynergracePriceState.ClearSynergracePriceState();
            }
            catch
            {
            }

            try
            {
                GunslingWagerState.ClearGunslingWagerState();
            }
            catch
            {
            }
            try
            {
                VampireOfferState.ClearVampireOfferState();
            }
            catch
            {
            }
        }
    }
}
