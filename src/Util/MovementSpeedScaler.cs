/*
 * Multiplies a non-companion enemy's MovementSpeed by a factor while keeping any speed set by
 * other code as the base. A marker component records whether scaling is active, the multiplier
 * applied and the speed last written. The next apply or restore divides the old multiplier out
 * only if the speed still matches that write. An apply with a factor of about 1 becomes a restore.
 */
using Dungeonator;
using UnityEngine;

namespace LoopTheGungeon.Util
{
    public static class MovementSpeedScaler
    {
        /// <summary>
        /// Initialized stays false until the first successful write and again after Restore; while
        /// it is false, the current speed is used as the base with nothing divided out.
        /// </summary>
        private sealed class LoopMoveScaledMarker : MonoBehaviour
        {
            public bool Initialized;
            public float AppliedMult = 1f;
            public float LastWrittenSpeed = float.NaN;
        }

        private const float EPS = 0.0005f;
        private const float MIN = 0.0001f;

        private static float Sanitize(float v, float fallback)
        {
            if (float.IsNaN(v) || float.IsInfinity(v) || v <= MIN) return fallback;
            return v;
        }

        private static bool NearlyEqual(float a, float b)
        {
            return Mathf.Abs(a - b) < EPS;
        }

        public static void ApplyMovementSpeedMultiplier(AIActor actor, float mult)
        {
            if (actor == null) return;
            // Actors with a companion owner are skipped by both apply and restore.
            if (actor.CompanionOwner != null) return;

            // An invalid multiplier becomes 1, so it restores the speed rather than being ignored.
            mult = Sanitize(mult, 1f);

            var go = actor.gameObject;
            if (go == null) return;

            var marker = go.GetComponent<LoopMoveScaledMarker>();

            // This check runs before the marker is created, so a factor of 1 on an unscaled actor
            // adds no component.
            if (Mathf.Abs(mult - 1f) < EPS)
            {
                Restore(actor);
                return;
            }

            if (marker == null)
            {
                marker = go.AddComponent<LoopMoveScaledMarker>();
            }

            try
            {
                float cur = Sanitize(actor.MovementSpeed, MIN);

                float externalBase;
                if (!marker.Initialized)
                {
                    externalBase = cur;
                }
                else
                {
                    bool stillHoldsLastWrite =
                        !float.IsNaN(marker.LastWrittenSpeed) &&
                        NearlyEqual(cur, marker.LastWrittenSpeed);

                    if (stillHoldsLastWrite)
                    {
                        float prevMult = Sanitize(marker.AppliedMult, 1f);
                        // Example: speed 6 scaled by 1.5 was written as 9; reading 9 again gives 9
                        // / 1.5 = 6, so a new factor of 2 yields 12 rather than 18.
                        externalBase = Sanitize(cur / prevMult, cur);
                    }
                    else
                    {
                        // External scaling changed the real speed since our last write.
                        // Do NOT divide it back out, or we can zero the actor.
                        externalBase = cur;
                    }
                }

                float next = Sanitize(externalBase * mult, cur);

                // The speed is written every time, even when it is unchanged. The marker is
                // updated only after the write succeeds, so a throwing setter leaves the previous
                // record in place.
                actor.MovementSpeed = next;

                marker.Initialized = true;
                marker.AppliedMult = mult;
                marker.LastWrittenSpeed = next;
            }
            catch
            {
                // best effort
            }
        }

        public static void Restore(AIActor actor)
        {
            if (actor == null) return;
            if (actor.CompanionOwner != null) return;

            var go = actor.gameObject;
            if (go == null) return;

            var marker = go.GetComponent<LoopMoveScaledMarker>();
            if (marker == null || !marker.Initialized) return;

            try
            {
                float currentSpeed = Sanitize(actor.MovementSpeed, MIN);

                float externalBase;
                bool stillHoldsLastWrite =
                    !float.IsNaN(marker.LastWrittenSpeed) &&
                    NearlyEqual(currentSpeed, marker.LastWrittenSpeed);

                if (stillHoldsLastWrite)
                {
                    float prevMult = Sanitize(marker.AppliedMult, 1f);
                    externalBase = Sanitize(currentSpeed / prevMult, currentSpeed);
                }
                else
                {
                    // External scaling changed the real speed since our last write.
                    // Preserve the current value instead of reconstructing a bad base.
                    externalBase = currentSpeed;
                }

                actor.MovementSpeed = externalBase;
            }
            catch
            {
                // best effort
            }

            // Reset even when reading or writing the speed threw, so the next apply starts from
            // the current speed.
            marker.Initialized = false;
            marker.AppliedMult = 1f;
            marker.LastWrittenSpeed = float.NaN;
        }
    }
}
