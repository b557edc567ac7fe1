/*
 * Scales the global enemy bullet speed multiplier on Projectile by 1 + Scaling.ProjAdd during a
 * looped run and returns it to its base otherwise. Static fields track the loop multiplier in
 * effect, the value last written and the GameManager it was written under. A read that still
 * matches the last write has the loop multiplier divided out. Any other value is kept as a new
 * base, so changes from other code are layered on rather than overwritten.
 */
using UnityEngine;

namespace LoopTheGungeon.Util
{
    public static class ProjectileSpeedScaler
    {
        private const float EPS = 0.0001f;
        private const float MIN = 0.0001f;

        private static float _appliedLoopMult = 1f;
        private static float _lastWritten = float.NaN;
        private static int _lastGameManagerId = -1;

        private static float Sanitize(float v, float fallback)
        {
            if (float.IsNaN(v) || float.IsInfinity(v) || v <= MIN) return fallback;
            return v;
        }

        private static bool NearlyEqual(float a, float b, float eps = EPS)
        {
            return Mathf.Abs(a - b) < eps;
        }

        public static void ApplyFromCurrentScaling()
        {
            var gm = GameManager.Instance;
            if (gm == null) return;

            float current;
            try
            {
                current = Projectile.BaseEnemyBulletSpeedMultiplier;
            }
            catch
            {
                return;
            }

            current = Sanitize(current, 1f);
            SyncGameManager(gm, ref current);

            // In the foyer, with no dungeon, or before the first loop, the base value is put back.
            bool inLoopedRun = !gm.IsFoyer && gm.Dungeon != null && LoopTheGungeon.Core.Scaling.Loops > 0;
            if (!inLoopedRun)
            {
                RestoreBaselineNow();
                return;
            }

            float loopMult = Sanitize(1f + LoopTheGungeon.Core.Scaling.ProjAdd, 1f);
            // Example: ProjAdd 0.25 gives 1.25. With a base of 1.0, the first call writes 1.25; a
            // repeat call reads 1.25, divides it back to 1.0 and asks for 1.25 again, which
            // ApplyRaw skips.
            if (NearlyEqual(loopMult, 1f))
            {
                RestoreBaselineNow();
                return;
            }

            ApplyRaw(Sanitize(GetExternalBase(current) * loopMult, current));
            _appliedLoopMult = loopMult;
        }

        private static void SyncGameManager(GameManager gm, ref float current)
        {
            int id = gm.GetInstanceID();
            // Its body runs once per GameManager instance. Afterwards the state is reset, so the
            // caller treats current as an unscaled base.
            if (_lastGameManagerId == id) return;

            // A new GameManager: take our previous multiplier back out of the shared value.
            if (!float.IsNaN(_lastWritten) && NearlyEqual(current, _lastWritten))
            {
                current = Sanitize(current / Sanitize(_appliedLoopMult, 1f), current);
                ApplyRaw(current);
            }

            _lastGameManagerId = id;
            _appliedLoopMult = 1f;
            _lastWritten = float.NaN;
        }

        private static float GetExternalBase(float current)
        {
            if (float.IsNaN(_lastWritten) || !NearlyEqual(current, _lastWritten))
            {
                return current;
            }

            float prev = Sanitize(_appliedLoopMult, 1f);
            return Sanitize(current / prev, current);
        }

        public static void RestoreBaselineNow()
        {
            float current;
            try
            {
                current = Projectile.BaseEnemyBulletSpeedMultiplier;
            }
            catch
            {
                return;
            }

            current = Sanitize(current, 1f);
            // Leaves _lastWritten at the base it wrote; because _appliedLoopMult is 1, a later
            // GetExternalBase divides by 1 and returns that base unchanged.
            ApplyRaw(GetExternalBase(current));
            _appliedLoopMult = 1f;
        }

        private static void ApplyRaw(float value)
        {
            value = Sanitize(value, 1f);
            // Skips writing a value equal to the last write while the shared value still holds it.
            // _lastWritten changes only when the setter does not throw.
            if (!float.IsNaN(_lastWritten) && NearlyEqual(_lastWritten, value) && NearlyEqual(Projectile.BaseEnemyBulletSpeedMultiplier, value)) return;

            try
            {
                Projectile.BaseEnemyBulletSpeedMultiplier = value;
                _lastWritten = value;
            }
            catch { }
        }

        public static float GetEnemySpeedScaleFactor()
        {
            // Reports 1 whenever no loop multiplier is in effect.
            return Sanitize(_appliedLoopMult, 1f);
        }
    }
}
