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

                    // The handler is removed before it is added, so fights across loops or retries
                    // never stack it. The damage arguments are ignored; any damage event counts.
                    p.healthHaver.OnDamaged -= OnPlayerDamaged;
                    p.healthHaver.OnDamaged += OnPlayerDamaged;
                }
            }
            catch { }
        }

        private static void OnPlayerDamaged(float resultValue, float maxValue, CoreDamageTypes damageTypes, DamageCategory damageCategory, Vector2 damageDirection)
        {
            try
            {
                LoopManager.LastLichWasFlawless = false;
            }
            catch { }
        }
    }
}
