/*
 * Wraps Bullet.FrameUpdate with a prefix and postfix that both use R2G2UnscalerUtil.IsR2G2Manager
 * to pick out bullets from one enemy's AIBulletBank. The prefix hands the bullet's original
 * TimeScale to the postfix through Harmony's __state, and a value of 0 there means nothing was
 * changed.
 */
using HarmonyLib;
using UnityEngine;
using LoopTheGungeon.Core;
using LoopTheGungeon.Util;

namespace LoopTheGungeon.Patches
{
    /// <summary>
    /// For bullets owned by R2G2's bullet bank, divides the bullet's TimeScale by the
    /// enemy projectile speed multiplier for the duration of its FrameUpdate and restores
    /// it afterwards, so R2G2's burst spacing stays as in the unscaled game.
    /// </summary>
    internal static class R2G2UnscalerUtil
    {
        internal const string R2G2_GUID = "1ccdace06ebd42dc984d46cb1f0db6cf";

        /// <summary>
        /// Returns false for a manager that is not an AIBulletBank, has no actor, or throws; the
        /// GUID comparison ignores case.
        /// </summary>
        internal static bool IsR2G2Manager(Brave.BulletScript.IBulletManager mgr)
        {
            try
            {
                var bank = mgr as AIBulletBank;
                if (bank == null) return false;
                var actor = bank.aiActor;
                if (actor == null) return false;
                string guid = actor.EnemyGuid;
                return !string.IsNullOrEmpty(guid) &&
                       string.Equals(guid, R2G2_GUID, System.StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }
    }

    [HarmonyPatch(typeof(Brave.BulletScript.Bullet), "FrameUpdate")]
    internal static class R2G2BurstUnscaler
    {
        [HarmonyPrefix]
        internal static void Prefix(Brave.BulletScript.Bullet __instance, ref float __state)
        {
            // Zero tells the postfix there is nothing to restore.
            __state = 0f;
            if (__instance == null) return;
            if (Scaling.Loops <= 0) return;
            if (!R2G2UnscalerUtil.IsR2G2Manager(__instance.BulletManager)) return;

            float mult = ProjectileSpeedScaler.GetEnemySpeedScaleFactor();
            // A multiplier at or barely above 1 leaves the bullet untouched.
            if (mult <= 1.0001f) return;

            try
            {
                float ts = __instance.TimeScale;
                // A broken or non-positive TimeScale is treated as 1 before scaling.
                if (float.IsNaN(ts) || float.IsInfinity(ts) || ts <= 0.0001f)
                    ts = 1f;
                __state = ts;
                // Example: TimeScale 1 and multiplier 1.5 give 0.667 during this update, and the
                // postfix puts back 1.
                float adjusted = ts / mult;
                if (float.IsNaN(adjusted) || float.IsInfinity(adjusted) || adjusted <= 0.0001f)
                    adjusted = 0.0001f;
                __instance.TimeScale = adjusted;
            }
            catch { __state = 0f; }
        }

        [HarmonyPostfix]
        internal static void Postfix(Brave.BulletScript.Bullet __instance, float __state)
        {
            if (__instance == null) return;
            // Skips bullets the prefix did not change, including those where it caught an
            // exception.
            if (__state <= 0.0001f) return;
            if (!R2G2UnscalerUtil.IsR2G2Manager(__instance.BulletManager)) return;
            try
            {
                float restore = __state;
                if (float.IsNaN(restore) || float.IsInfinity(restore) || restore <= 0.0001f)
                    restore = 1f;
                __instance.TimeScale = restore;
            }
            catch { }
        }
    }
}
