/*
 * Scales an enemy's attack timing by multiplying its behavior cooldown scale, aim time scale and
 * bullet bank time scale on top of whatever base other code has set. A hidden marker component on
 * the actor's GameObject keeps the multiplier in effect and the last value written to each of the
 * three properties. On Apply or Restore, a property that still holds its last written value has
 * the old multiplier divided out; a property changed since then is taken as a new base. Apply with
 * a multiplier of about 1 hands over to Restore.
 */
using Dungeonator;
using UnityEngine;

namespace LoopTheGungeon.Util
{
    public static class AttackSpeedScaler
    {
        /// <summary>
        /// Per-actor state kept between calls: one instance per GameObject, created by Apply and
        /// read back by Restore and GetAppliedMultiplier. AppliedMult is shared by all three
        /// properties.
        /// </summary>
        private sealed class AttackSpeedMarker : MonoBehaviour
        {
            public float AppliedMult = 1f;

            /// <summary>
            /// NaN means no write is on record for that property, so its current value counts as an
            /// external base with nothing to divide out.
            /// </summary>
            public float LastCooldownWritten = float.NaN;
            public float LastAimWritten = float.NaN;
            public float LastBulletWritten = float.NaN;
        }

        private const float EPS = 0.0005f;
        private const float MIN = 0.0001f;

        /// <summary>
        /// Turns NaN, infinities, zero, negatives and anything up to MIN into fallback, so later
        /// divisions never get a zero or negative divisor.
        /// </summary>
        private static float Sanitize(float v, float fallback)
        {
            if (float.IsNaN(v) || float.IsInfinity(v) || v <= MIN) return fallback;
            return v;
        }

        private static bool NearlyEqual(float a, float b)
        {
            return Mathf.Abs(a - b) < EPS;
        }

        /// <summary>
        /// Recovers the value other code set before our multiplier. Example: a base of 1.0 scaled
        /// by 2 was written as 2.0; reading 2.0 again returns 2.0 / 2 = 1.0. If the property now
        /// reads 1.5, something else wrote it, and 1.5 is returned as the new base.
        /// </summary>
        private static float GetExternalBase(float current, float lastWritten, float prevMult)
        {
            if (float.IsNaN(lastWritten) || !NearlyEqual(current, lastWritten))
            {
                return current;
            }

            float prev = Sanitize(prevMult, 1f);
            return Sanitize(current / prev, current);
        }

        /// <summary>
        /// Returns cur unchanged when the computed value already equals the current value, so
        /// callers skip a redundant set.
        /// </summary>
        private static float ApplyToValue(float current, float speedMult, float prevMult, ref float lastWritten)
        {
            float cur = Sanitize(current, 1f);
            float extBase = Sanitize(GetExternalBase(cur, lastWritten, prevMult), cur);
            float next = Sanitize(extBase * speedMult, cur);

            // A NaN record is always replaced here, even when no set follows, so the next call
            // knows this value is ours to divide back.
            if (float.IsNaN(lastWritten) || !NearlyEqual(cur, next))
            {
                lastWritten = next;
                return next;
            }

            return cur;
        }

        private static float RestoreValue(float current, float prevMult, ref float lastWritten)
        {
            float cur = Sanitize(current, 1f);
            float prev = Sanitize(prevMult, 1f);
            // Only a value still holding our last write is divided back; for example, 3.0 written
            // with multiplier 3 restores to 1.0, while a value changed by other code is returned
            // as it is.
            float extBase = GetExternalBase(cur, lastWritten, prev);

            // Clearing the record means the next Apply treats whatever the property holds as an
            // unscaled base.
            lastWritten = float.NaN;
            return extBase;
        }

        public static void Apply(AIActor actor, float speedMult)
        {
            if (actor == null) return;
            // Invalid multipliers are ignored outright, not treated as 1, so the current scaling
            // stays in place.
            if (float.IsNaN(speedMult) || float.IsInfinity(speedMult) || speedMult <= MIN) return;

            var go = actor.gameObject;
            if (go == null) return;

            speedMult = Sanitize(speedMult, 1f);

            // The marker is created before the multiplier-of-1 check, so Restore always finds one;
            // a fresh marker has NaN records and restores nothing.
            var marker = go.GetComponent<AttackSpeedMarker>();
            if (marker == null)
            {
                marker = go.AddComponent<AttackSpeedMarker>();
            }

            if (Mathf.Abs(speedMult - 1f) < EPS)
            {
                Restore(actor);
                return;
            }

            // prev is read once, before any property changes, so all three properties divide out
            // the same old multiplier; AppliedMult is updated only after all three.
            float prev = Sanitize(marker.AppliedMult, 1f);

            if (actor.behaviorSpeculator != null)
            {
                try
                {
                    float cur = actor.behaviorSpeculator.CooldownScale;
                    float next = ApplyToValue(cur, speedMult, prev, ref marker.LastCooldownWritten);
                    // The setter runs only when the value moves by EPS or more; an exception is
                    // swallowed and the remaining properties are still processed.
                    if (!NearlyEqual(Sanitize(cur, 1f), next))
                    {
                        actor.behaviorSpeculator.CooldownScale = next;
                    }
                }
                catch { }
            }
            else
            {
                // With no behavior speculator there is nothing to track, so one that appears later
                // is scaled from its own value.
                marker.LastCooldownWritten = float.NaN;
            }

            if (actor.aiShooter != null)
            {
                try
                {
                    float cur = actor.aiShooter.AimTimeScale;
                    float next = ApplyToValue(cur, speedMult, prev, ref marker.LastAimWritten);
                    if (!NearlyEqual(Sanitize(cur, 1f), next))
                    {
                        actor.aiShooter.AimTimeScale = next;
                    }
                }
                catch { }
            }
            else
            {
                marker.LastAimWritten = float.NaN;
            }

            if (actor.bulletBank != null)
            {
                try
                {
                    float cur = actor.bulletBank.TimeScale;
                    float next = ApplyToValue(cur, speedMult, prev, ref marker.LastBulletWritten);
                    if (!NearlyEqual(Sanitize(cur, 1f), next))
                    {
                        actor.bulletBank.TimeScale = next;
                    }
                }
                catch { }
            }
            else
            {
                marker.LastBulletWritten = float.NaN;
            }

            marker.AppliedMult = speedMult;
        }

        public static void Restore(AIActor actor)
        {
            if (actor == null || actor.gameObject == null) return;

            var marker = actor.gameObject.GetComponent<AttackSpeedMarker>();
            if (marker == null) return;

            // Each property's record ends up NaN whether its undo succeeds or throws.
            float prev = Sanitize(marker.AppliedMult, 1f);

            if (actor.behaviorSpeculator != null)
            {
                try
                {
                    float cur = actor.behaviorSpeculator.CooldownScale;
                    float target = RestoreValue(cur, prev, ref marker.LastCooldownWritten);
                    if (!NearlyEqual(Sanitize(cur, 1f), target))
                    {
                        actor.behaviorSpeculator.CooldownScale = target;
                    }
                }
                catch
                {
                    marker.LastCooldownWritten = float.NaN;
                }
            }
            else
            {
                marker.LastCooldownWritten = float.NaN;
            }

            if (actor.aiShooter != null)
            {
                try
                {
                    float cur = actor.aiShooter.AimTimeScale;
                    float target = RestoreValue(cur, prev, ref marker.LastAimWritten);
                    if (!NearlyEqual(Sanitize(cur, 1f), target))
                    {
                        actor.aiShooter.AimTimeScale = target;
                    }
                }
                catch
                {
                    marker.LastAimWritten = float.NaN;
                }
            }
            else
            {
                marker.LastAimWritten = float.NaN;
            }

            if (actor.bulletBank != null)
            {
                try
                {
                    float cur = actor.bulletBank.TimeScale;
                    float target = RestoreValue(cur, prev, ref marker.LastBulletWritten);
                    if (!NearlyEqual(Sanitize(cur, 1f), target))
                    {
                        actor.bulletBank.TimeScale = target;
                    }
                }
                catch
                {
                    marker.LastBulletWritten = float.NaN;
                }
            }
            else
            {
                marker.LastBulletWritten = float.NaN;
            }

            marker.AppliedMult = 1f;
        }

        public static float GetAppliedMultiplier(AIActor actor)
        {
            if (actor == null) return 1f;
            // Returns 1 when the actor has no marker, that is, when Apply never ran on it.
            var marker = actor.GetComponent<AttackSpeedMarker>();
            if (marker == null) return 1f;
            return Sanitize(marker.AppliedMult, 1f);
        }
    }
}
