/*
 * Runs after ShootGunBehavior.Upkeep and speeds up enemy gun attacks when loops are active. It
 * takes the actor's attack-speed multiplier and turns it into extra elapsed time, equal to the
 * frame delta times (multiplier − 1). That time is subtracted from the reload, prefire-laser,
 * next-shot and cooldown timers. Beam weapons also get extra root-bullet frames, and animator
 * playback rates are scaled to match. With no boost, the animators are put back to each clip's own
 * fps.
 */
using HarmonyLib;
using UnityEngine;
using LoopTheGungeon.Core;
using LoopTheGungeon.Util;

namespace LoopTheGungeon.Patches
{
    [HarmonyPatch(typeof(ShootGunBehavior), "Upkeep")]
    public static class ShotgunReloadSpeedPatch
    {
        /// <summary>
        /// Private fields are read through cached FieldRef delegates, which return refs so the
        /// timers below can be changed in place.
        /// </summary>
        private static readonly AccessTools.FieldRef<BasicAttackBehavior, AIActor> _aiActorRef =
            AccessTools.FieldRefAccess<BasicAttackBehavior, AIActor>("m_aiActor");

        private static readonly AccessTools.FieldRef<ShootGunBehavior, float> _reloadTimerRef =
            AccessTools.FieldRefAccess<ShootGunBehavior, float>("m_reloadTimer");

        private static readonly AccessTools.FieldRef<ShootGunBehavior, float> _prefireLaserTimerRef =
            AccessTools.FieldRefAccess<ShootGunBehavior, float>("m_prefireLaserTimer");

        private static readonly AccessTools.FieldRef<ShootGunBehavior, float> _nextShotTimerRef =
            AccessTools.FieldRefAccess<ShootGunBehavior, float>("m_nextShotTimer");

        private static readonly AccessTools.FieldRef<BasicAttackBehavior, float> _cooldownTimerRef =
            AccessTools.FieldRefAccess<BasicAttackBehavior, float>("m_cooldownTimer");

        private static readonly AccessTools.FieldRef<BasicAttackBehavior, float> _deltaTimeRef =
            AccessTools.FieldRefAccess<BasicAttackBehavior, float>("m_deltaTime");

        [HarmonyPostfix]
        public static void Postfix(ShootGunBehavior __instance)
        {
            if (__instance == null) return;
            if (Scaling.Loops <= 0) return;

            BasicAttackBehavior basic = __instance as BasicAttackBehavior;
            if (basic == null) return;

            AIActor aiActor = null;
            try { aiActor = _aiActorRef(basic); }
            catch { aiActor = null; }
            if (aiActor == null) return;

            float mult = AttackSpeedScaler.GetAppliedMultiplier(aiActor);
            // Resetting here means fps raised on earlier frames does not stay raised once the
            // multiplier falls back to 1 or becomes invalid.
            if (float.IsNaN(mult) || float.IsInfinity(mult) || mult <= 1.0001f)
            {
                ResetAnimatorSpeed(aiActor);
                return;
            }

            float dt = 0f;
            try { dt = _deltaTimeRef(basic); }
            catch { dt = BraveTime.DeltaTime; }
            if (dt <= 0f || float.IsNaN(dt) || float.IsInfinity(dt)) return;

            // Capped at 0.15 s so one long hitch cannot drain a large share of every timer at
            // once.
            if (dt > 0.15f) dt = 0.15f;

            // Example: dt 0.02 and multiplier 1.5 give an extra 0.01 s taken off each running
            // timer this frame.
            float extraDt = dt * (mult - 1f);
            if (extraDt <= 0f || float.IsNaN(extraDt) || float.IsInfinity(extraDt)) return;

            // Step extra root bullet frames directly.
            if (__instance.WeaponType == WeaponType.BeamWeapon &&
                aiActor.aiShooter != null)
            {
                try
                {
                    // The source field is looked up by reflection on every call and may come back
                    // null.
                    var rootField = HarmonyLib.AccessTools.Field(typeof(AIShooter), "m_cachedBraveBulletSource");
                    BulletScriptSource bss = rootField != null
                        ? rootField.GetValue(aiActor.aiShooter) as BulletScriptSource
                        : null;
                    if (bss != null && bss.RootBullet != null && !bss.RootBullet.IsEnded)
                    {
                        // Only whole extra frames are stepped: a multiplier of 2.7 gives 1, and
                        // anything below 2 gives none.
                        int frames = Mathf.FloorToInt(mult - 1f);
                        for (int i = 0; i < frames; i++)
                        {
                            // Checked again on each pass because a FrameUpdate can end the root
                            // bullet.
                            if (bss.RootBullet == null || bss.RootBullet.IsEnded) break;
                            bss.RootBullet.FrameUpdate();
                        }
                    }
                }
                catch { }
            }

            // Advance shoot timer pipeline.
            try
            {
                // The reload timer is only shortened when the behavior respects reload.
                if (__instance.RespectReload)
                {
                    ref float reloadTimer = ref _reloadTimerRef(__instance);
                    // Only running timers are reduced, and Max keeps them from going below zero.
                    if (reloadTimer > 0f)
                        reloadTimer = Mathf.Max(0f, reloadTimer - extraDt);
                }

                ref float prefire = ref _prefireLaserTimerRef(__instance);
                if (prefire > 0f)
                    prefire = Mathf.Max(0f, prefire - extraDt);

                ref float nextShot = ref _nextShotTimerRef(__instance);
                if (nextShot > 0f)
                    nextShot = Mathf.Max(0f, nextShot - extraDt);

                ref float cooldown = ref _cooldownTimerRef(basic);
                if (cooldown > 0f)
                    cooldown = Mathf.Max(0f, cooldown - extraDt);
            }
            catch { }

            // Animator speed: enemy clip visuals + attack clip visuals on the gun.
            try
            {
                if (aiActor.spriteAnimator != null && aiActor.spriteAnimator.CurrentClip != null)
                {
                    // Fps is worked out from the clip's base rate each frame rather than from the
                    // current ClipFps, so repeated calls do not compound.
                    aiActor.spriteAnimator.ClipFps = aiActor.spriteAnimator.CurrentClip.fps * mult;
                }
                if (aiActor.aiShooter != null && aiActor.aiShooter.CurrentGun != null &&
                    aiActor.aiShooter.CurrentGun.spriteAnimator != null)
                {
                    var gunAnim = aiActor.aiShooter.CurrentGun.spriteAnimator;
                    if (gunAnim.CurrentClip != null)
                    {
                        gunAnim.ClipFps = gunAnim.CurrentClip.fps * mult;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Puts the enemy's and its gun's animators back to their clip's base fps; null parts are
        /// skipped.
        /// </summary>
        private static void ResetAnimatorSpeed(AIActor actor)
        {
            try
            {
                if (actor != null && actor.spriteAnimator != null && actor.spriteAnimator.CurrentClip != null)
                    actor.spriteAnimator.ClipFps = actor.spriteAnimator.CurrentClip.fps;
                if (actor != null && actor.aiShooter != null && actor.aiShooter.CurrentGun != null &&
                    actor.aiShooter.CurrentGun.spriteAnimator != null)
                {
                    var ga = actor.aiShooter.CurrentGun.spriteAnimator;
                    if (ga.CurrentClip != null) ga.ClipFps = ga.CurrentClip.fps;
                }
            }
            catch { }
        }
    }
}
