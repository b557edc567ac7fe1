/*
 * Keeps HP and speed scaling of live enemies in line with the current loop scaling values.
 * EnsureDriver attaches a MonoBehaviour to the GameManager that reapplies projectile speed scaling
 * every 0.1 s of real time and walks all enemies. A stored snapshot of multipliers decides whether
 * each enemy's HP is fully refreshed or only reconciled. RefreshAll forces the full path at once,
 * and the per-actor methods apply, reapply or restore speed scaling for one actor. Every per-actor
 * path skips companions.
 */
using UnityEngine;
using Loop = LoopTheGungeon.Core.Scaling;

namespace LoopTheGungeon.Util
{
    public static class ScalingRefresh
    {
        public static void EnsureDriver()
        {
            var gameManager = GameManager.Instance;
            if (gameManager == null) return;

            var instanceId = gameManager.GetInstanceID();
            // A different instance ID means a new GameManager. Dropping the snapshot makes the
            // next check count as changed and run a full HP refresh.
            if (_driverGameManagerId != instanceId)
            {
                _driverGameManagerId = instanceId;
                _hasSnapshot = false;
            }

            // The component is added only when absent, so repeated calls do not stack drivers.
            if (gameManager.GetComponent<ScalingRefreshDriver>() == null)
            {
                gameManager.gameObject.AddComponent<ScalingRefreshDriver>();
            }
        }

        /// <summary>
        /// Starts at -1, so the first EnsureDriver call always records the ID.
        /// </summary>
        private static int _driverGameManagerId = -1;
        private static ScalingSnapshot _lastSnapshot;
        private static bool _hasSnapshot;
        private const float CheckInterval = 0.1f;
        private const float Epsilon = 0.0001f;

        private sealed class ScalingRefreshDriver : MonoBehaviour
        {
            private float _nextCheck;

            private void Update()
            {
                var now = Time.realtimeSinceStartup;
                if (now < _nextCheck) return;
                // The next check is timed from now. Because _nextCheck starts at 0, the first
                // Update runs at once.
                _nextCheck = now + CheckInterval;

                ProjectileSpeedScaler.ApplyFromCurrentScaling();
                RefreshEnemyScaling(scalingChanged: CheckForChanges(), reconcileHp: true);
            }
        }

        private static bool CheckForChanges()
        {
            var current = ScalingSnapshot.Capture();
            // The first capture after a reset always counts as changed.
            var changed = !_hasSnapshot || !current.ApproximatelyEquals(_lastSnapshot);
            _lastSnapshot = current;
            _hasSnapshot = true;
            return changed;
        }

        public static void RefreshAll()
        {
            // The snapshot is stored first, so the next driver tick sees no change and only
            // reconciles HP.
            _lastSnapshot = ScalingSnapshot.Capture();
            _hasSnapshot = true;
            try { ProjectileSpeedScaler.ApplyFromCurrentScaling(); } catch { }
            RefreshEnemyScaling(scalingChanged: true, reconcileHp: true);
        }

        public static void ApplyActorNow(AIActor actor)
        {
            if (!IsEligibleActor(actor)) return;

            // HP initialization runs before speed scaling for an actor that has just been added.
            HealthScaler.InitializeActor(actor);
            ApplyActorSpeedScaling(actor);
        }

		// Removes the movement and attack speed baseline effects from an actor.
		public static void RestoreActorSpeedScaling(AIActor actor)
		{
			// Restore checks only for null and companions, not healthHaver or IsWorthShootingAt.
			if (actor == null || IsCompanion(actor)) return;
			try { MovementSpeedScaler.Restore(actor); } catch { }
			try { AttackSpeedScaler.Restore(actor); } catch { }
		}

		// Reapplies only the speed/attack baseline multiplier; HP is not touched here.
		public static void ReapplyActorSpeedScaling(AIActor actor)
		{
			if (!IsEligibleActor(actor)) return;
			ApplyActorSpeedScaling(actor);
		}

		private static void ApplyActorSpeedScaling(AIActor actor)
		{
			var isBoss = actor.healthHaver.IsBoss;
			// Bosses use the boss multipliers and all other actors use the regular ones.
			var moveMult = isBoss ? Loop.BossMoveSpeedMult : Loop.MoveSpeedMult;
			var attackSpeedMult = isBoss ? Loop.BossAttackSpeedMult : Loop.AttackSpeedMult;
			// Each scaler has its own try, so a movement failure does not block attack scaling.
			try { MovementSpeedScaler.ApplyMovementSpeedMultiplier(actor, moveMult); } catch { }
			try { AttackSpeedScaler.Apply(actor, attackSpeedMult); } catch { }
		}

        private static bool IsEligibleActor(AIActor actor)
        {
            return actor != null && actor.healthHaver != null && actor.IsWorthShootingAt && !IsCompanion(actor);
        }

        private static void RefreshEnemyScaling(bool scalingChanged, bool reconcileHp)
        {
            var enemies = StaticReferenceManager.AllEnemies;
            if (enemies == null) return;

            for (int i = enemies.Count - 1; i >= 0; i--)
            {
                var actor = enemies[i];
                if (!IsEligibleActor(actor)) continue;

                // Both callers pass reconcileHp true, so an unchanged scaling means reconcile,
                // never skip.
                if (scalingChanged) HealthScaler.RefreshActor(actor);
                else if (reconcileHp) HealthScaler.ReconcileExternalChange(actor);

                ApplyActorSpeedScaling(actor);
            }
        }

        private static bool IsCompanion(AIActor actor)
        {
            try
            {
                if (actor.CompanionOwner != null) return true;
                if (actor.GetComponent<CompanionController>() != null) return true;
                // Passing true also searches inactive children.
                if (actor.GetComponentInChildren<CompanionController>(true) != null) return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Loops is stored as a float so every field can go through Near.
        /// </summary>
        private struct ScalingSnapshot
        {
            public float Loops;
            public float Hp;
            public float BossHp;
            public float Move;
            public float BossMove;
            public float Attack;
            public float BossAttack;

            public static ScalingSnapshot Capture()
            {
                return new ScalingSnapshot
                {
                    Loops = Loop.Loops,
                    Hp = Loop.HpMultiplier,
                    BossHp = Loop.BossHpMultiplier,
                    Move = Loop.MoveSpeedMult,
                    BossMove = Loop.BossMoveSpeedMult,
                    Attack = Loop.AttackSpeedMult,
                    BossAttack = Loop.BossAttackSpeedMult,
                };
            }

            public bool ApproximatelyEquals(ScalingSnapshot other)
            {
                return Near(Loops, other.Loops)
                    && Near(Hp, other.Hp)
                    && Near(BossHp, other.BossHp)
                    && Near(Move, other.Move)
                    && Near(BossMove, other.BossMove)
                    && Near(Attack, other.Attack)
                    && Near(BossAttack, other.BossAttack);
            }

            private static bool Near(float a, float b)
            {
                // NaN or Infinity never counts as near. A snapshot holding one counts as changed
                // on every tick, so HP is fully refreshed each time.
                if (float.IsNaN(a) || float.IsInfinity(a) || float.IsNaN(b) || float.IsInfinity(b)) return false;
                // An absolute tolerance of 0.0001 applies to every field, loops included.
                return Mathf.Abs(a - b) <= Epsilon;
            }
        }
    }
}
