using HarmonyLib;
using UnityEngine;
using LoopTheGungeon.Core;

namespace Mod.Patches
{
    [HarmonyPatch(typeof(LichIntroDoer), "PlayerWalkedIn")]
    public static class Patch_Lich_Start_TrackFlawless
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            try
            {
                // The flag starts true when the Lich fight begins. Damage to any player during it
                // clears the flag.
                LoopManager.LastLichWasFlawless = true;

                var gm = GameManager.Instance;
                if (gm?.AllPlayers == null) return;

                for (int i = 0; i < gm.AllPlayers.Length; i++)
                {
                    var p = gm.AllPlayers[i];
                    if (!p || p.healthHaver == null) continue;

                    // The damage arguments are ignored; any damage event counts.
                    p.healthHaver.OnDamaged += (_, __, ___1, ___2, ___3) =>
                    {
                        try
                        {
                            LoopManager.LastLichWasFlawless = false;
                        }
                        catch { }
                    };
                }
            }
            catch { }
        }
    }
}
