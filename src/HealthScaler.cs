/*
 * Scales the maximum health of eligible enemies by a configured multiplier, with bosses using
 * their own, and keeps an unscaled base in an HpMarker component on each actor. InitializeActor
 * records the base, and ApplyToActor writes base × multiplier through SetMaximumInternally. That
 * method raises a depth counter so ObserveExternalMaximumChange ignores the class's own writes.
 * When other code changes the maximum, the observe and reconcile paths divide the new value by the
 * applied multiplier to infer a fresh base, then rescale. Black phantom changes are bracketed by
 * BeginBlackPhantomTransition and EndBlackPhantomTransition, which drop to the base, let the
 * change happen unobserved, then recapture and rescale.
 */
using HarmonyLib;
using UnityEngine;
using LoopTheGungeon.Core;

namespace LoopTheGungeon
{
    // Scales the maximum health of enemies and bosses by the configured multipliers and keeps it in sync with outside changes
    internal static class HealthScaler
    {
        /// <summary>
        /// Count of SetMaximumInternally calls in progress; while above zero, maximum changes are
        /// treated as self-caused and not observed.
        /// </summary>
        private static int _internalMutationDepth;
        /// <summary>
        /// Above zero from a successful BeginBlackPhantomTransition until its
        /// EndBlackPhantomTransition. Because it is shared, observation stays suppressed for every
        /// actor while any one transition is open.
        /// </summary>
        private static int _blackPhantomTransitionDepth;

        /// <summary>
        /// Per-actor scaling state, added to the actor's GameObject on first initialization.
        /// </summary>
        public sealed class HpMarker : MonoBehaviour
        {
            /// <summary>
            /// Unscaled maximum that the multiplier is applied to.
            /// </summary>
            public float BaseMaxHp;
            public bool HasInitializedHpScaling;
            /// <summary>
            /// Maximum as last read after a write or check; a different current value means other
            /// code changed it.
            /// </summary>
            public float LastObservedMaxHp;
            /// <summary>
            /// Multiplier currently applied to the maximum. Observed maximums are divided by it to
            /// recover the base.
            /// </summary>
            public float AppliedHpMultiplier = 1f;
            /// <summary>
            /// Phantom state when the base was last captured; ReconcileActor does nothing while the
            /// actor's current state differs.
            /// </summary>
            public bool WasBlackPhantom;
        }

        /// <summary>
        /// Reads the private maximumHealth field directly through a Harmony field reference.
        /// </summary>
        private static readonly AccessTools.FieldRef<HealthHaver, float> MaximumHealthRef =
            AccessTools.FieldRefAccess<HealthHaver, float>("maximumHealth");

        /// <summary>
        /// Targets or inferred bases above this are rejected, and the maximum is left as it is.
        /// </summary>
        private const float MaxSafeHp = 100000000f;
        /// <summary>
        /// Tolerance for float equality when comparing maximums and multipliers.
        /// </summary>
        private const float Epsilon = 0.0001f;

        private static bool IsInternalMutation => _internalMutationDepth > 0;
        private static bool IsBlackPhantomTransition => _blackPhantomTransitionDepth > 0;

        private static bool IsFinitePositive(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value) && value > 0f;
        }

        /// <summary>
        /// NaN, infinity or values ≤ 0 become 1; anything else is clamped to [1, 100000]. So 0.5
        /// becomes 1, which means health is never reduced, and 250000 becomes 100000.
        /// </summary>
        private static float SanitizeMultiplier(float multiplier)
        {
            if (!IsFinitePositive(multiplier))
            {
                return 1f;
            }

            return Mathf.Clamp(multiplier, 1f, 100000f);
        }

        private static float ReadMaximum(HealthHaver health)
        {
            if (health == null)
            {
                return 0f;
            }

            return MaximumHealthRef(health);
        }

        /// <summary>
        /// Companions, and actors whose health counts hits rather than points, are never scaled.
        /// </summary>
        private static bool IsValidActor(AIActor actor)
        {
            if (actor == null || actor.healthHaver == null)
            {
                return false;
            }

            if (actor.CompanionOwner != null)
            {
                return false;
            }

            if (actor.healthHaver.healthIsNumberOfHits)
            {
                return false;
            }

            return true;
        }

        private static float GetTargetMultiplier(AIActor actor)
        {
            if (actor == null || actor.healthHaver == null)
            {
                return 1f;
            }

            if (!actor.healthHaver.IsBoss)
            {
                return SanitizeMultiplier(Scaling.HpMultiplier);
            }

            return SanitizeMultiplier(Scaling.BossHpMultiplier);
        }

        private static HpMarker GetOrCreateMarker(AIActor actor)
        {
            HpMarker marker = actor.GetComponent<HpMarker>();
            if (marker == null)
            {
                marker = actor.gameObject.AddComponent<HpMarker>();
            }

            return marker;
        }

        /// <summary>
        /// An actor that is already initialized keeps its stored base and only has the current
        /// multiplier reapplied. Otherwise the current maximum becomes the base, with multiplier 1.
        /// If that maximum is not finite and positive, the marker stays uninitialized, so a later
        /// call tries again.
        /// </summary>
        internal static void InitializeActor(AIActor actor)
        {
            if (!IsValidActor(actor))
            {
                return;
            }

            HpMarker marker = GetOrCreateMarker(actor);

            if (marker.HasInitializedHpScaling)
            {
                ApplyToActor(actor, marker, GetTargetMultiplier(actor));
                return;
            }

            float currentMax = ReadMaximum(actor.healthHaver);
            if (!IsFinitePositive(currentMax))
            {
                return;
            }

            marker.BaseMaxHp = currentMax;
            marker.AppliedHpMultiplier = 1f;
            marker.LastObservedMaxHp = currentMax;
            marker.WasBlackPhantom = actor.IsBlackPhantom;
            marker.HasInitializedHpScaling = true;

            ApplyToActor(actor, marker, GetTargetMultiplier(actor));
        }

        /// <summary>
        /// Reports success when the maximum read back is finite and positive; it does not check
        /// that it equals targetMax.
        /// </summary>
        private static bool SetMaximumInternally(HealthHaver health, float targetMax)
        {
            if (health == null || !IsFinitePositive(targetMax))
            {
                return false;
            }

            _internalMutationDepth++;
            try
            {
                health.SetHealthMaximum(targetMax, null, true);
            }
            finally
            {
                _internalMutationDepth--;
            }

            return IsFinitePositive(ReadMaximum(health));
        }

        /// <summary>
        /// Example: base 100 and multiplier 2.5 give a target of 250. If the maximum is already 250
        /// and 2.5 is recorded as applied, only LastObservedMaxHp is refreshed. A matching maximum
        /// with a different recorded multiplier still triggers a write, so the marker is corrected.
        /// </summary>
        private static void ApplyToActor(AIActor actor, HpMarker marker, float targetMultiplier)
        {
            if (!IsValidActor(actor) || marker == null || !marker.HasInitializedHpScaling)
            {
                return;
            }

            HealthHaver health = actor.healthHaver;
            targetMultiplier = SanitizeMultiplier(targetMultiplier);

            float baseMax = marker.BaseMaxHp;
            if (!IsFinitePositive(baseMax))
            {
                return;
            }

            float targetMax = baseMax * targetMultiplier;
            // Guards against overflow or an oversized product before anything is written.
            if (!IsFinitePositive(targetMax) || targetMax > MaxSafeHp)
            {
                return;
            }

            float currentMax = ReadMaximum(health);
            if (!IsFinitePositive(currentMax))
            {
                return;
            }

            if (Mathf.Abs(currentMax - targetMax) <= Epsilon && Mathf.Abs(marker.AppliedHpMultiplier - targetMultiplier) <= Epsilon)
            {
                marker.LastObservedMaxHp = currentMax;
                return;
            }

            if (!SetMaximumInternally(health, targetMax))
            {
                return;
            }

            float actualMax = ReadMaximum(health);
            if (!IsFinitePositive(actualMax))
            {
                return;
            }

            marker.AppliedHpMultiplier = targetMultiplier;
            marker.LastObservedMaxHp = actualMax;
        }

        /// <summary>
        /// Token passed from Begin to End; Active ensures the transition depth is decremented only
        /// once.
        /// </summary>
        internal sealed class BlackPhantomTransitionState
        {
            internal HpMarker Marker;
            internal bool Active;
        }

        /// <summary>
        /// Returns null when there is nothing to do: the actor is invalid or uninitialized, already
        /// in the requested state, or the write failed. EndBlackPhantomTransition ignores null. On
        /// success the maximum is reset to the unscaled base, so the game's phantom change acts on
        /// the unscaled value, and the transition depth stays raised until End.
        /// </summary>
        internal static BlackPhantomTransitionState BeginBlackPhantomTransition(AIActor actor, bool becomingBlackPhantom)
        {
            if (!IsValidActor(actor))
            {
                return null;
            }

            HpMarker marker = actor.GetComponent<HpMarker>();
            if (marker == null || !marker.HasInitializedHpScaling)
            {
                return null;
            }

            if (actor.IsBlackPhantom == becomingBlackPhantom)
            {
                return null;
            }

            if (!IsFinitePositive(marker.BaseMaxHp))
            {
                return null;
            }

            var state = new BlackPhantomTransitionState
            {
                Marker = marker,
                Active = true
            };

            // Raised before the write so the base reset itself is not observed as an external
            // change.
            _blackPhantomTransitionDepth++;
            if (!SetMaximumInternally(actor.healthHaver, marker.BaseMaxHp))
            {
                _blackPhantomTransitionDepth--;
                state.Active = false;
                return null;
            }

            marker.AppliedHpMultiplier = 1f;
            marker.LastObservedMaxHp = ReadMaximum(actor.healthHaver);

            return state;
        }

        /// <summary>
        /// The maximum after the game's change is taken as the new base, because it was derived
        /// from the unscaled value, and then rescaled. The finally block always closes the
        /// transition. An early return inside try skips the final ApplyToActor.
        /// </summary>
        internal static void EndBlackPhantomTransition(AIActor actor, BlackPhantomTransitionState state)
        {
            if (state == null || !state.Active)
            {
                return;
            }

            HpMarker marker = state.Marker;
            try
            {
                if (!IsValidActor(actor) || marker == null || !marker.HasInitializedHpScaling)
                {
                    return;
                }

                float sourceMax = ReadMaximum(actor.healthHaver);
                if (!IsFinitePositive(sourceMax))
                {
                    return;
                }

                marker.BaseMaxHp = sourceMax;
                marker.WasBlackPhantom = actor.IsBlackPhantom;
                marker.AppliedHpMultiplier = 1f;
                marker.LastObservedMaxHp = sourceMax;
            }
            finally
            {
                _blackPhantomTransitionDepth--;
                state.Active = false;
            }

            ApplyToActor(actor, marker, GetTargetMultiplier(actor));
        }

        /// <summary>
        /// Example: multiplier 2 applied, last observed 200, and other code sets the maximum to
        /// 300. The inferred base is 150, and reapplying at 2 gives 300, so only the marker is
        /// updated. If the configured multiplier is now 3, 450 is written.
        /// </summary>
        internal static void ObserveExternalMaximumChange(HealthHaver health)
        {
            if (IsInternalMutation || IsBlackPhantomTransition)
            {
                return;
            }

            if (health == null)
            {
                return;
            }

            AIActor actor = health.GetComponent<AIActor>();
            if (!IsValidActor(actor))
            {
                return;
            }

            HpMarker marker = actor.GetComponent<HpMarker>();
            if (marker == null || !marker.HasInitializedHpScaling)
            {
                return;
            }

            float sourceMax = ReadMaximum(health);
            if (!IsFinitePositive(sourceMax) || sourceMax > MaxSafeHp)
            {
                return;
            }

            // An unchanged maximum needs no new base.
            if (Mathf.Abs(sourceMax - marker.LastObservedMaxHp) <= Epsilon)
            {
                return;
            }

            float currentMultiplier = SanitizeMultiplier(marker.AppliedHpMultiplier);
            float inferredBase = sourceMax / currentMultiplier;
            if (!IsFinitePositive(inferredBase) || inferredBase > MaxSafeHp)
            {
                return;
            }

            marker.BaseMaxHp = inferredBase;
            marker.LastObservedMaxHp = sourceMax;

            ApplyToActor(actor, marker, GetTargetMultiplier(actor));
        }

        /// <summary>
        /// Polled form of the same base inference, without the depth checks. It is skipped while
        /// the phantom state differs from WasBlackPhantom, which only InitializeActor and
        /// EndBlackPhantomTransition update.
        /// </summary>
        private static void ReconcileActor(AIActor actor, HpMarker marker)
        {
            if (!IsValidActor(actor) || marker == null || !marker.HasInitializedHpScaling)
            {
                return;
            }

            if (marker.WasBlackPhantom != actor.IsBlackPhantom)
            {
                return;
            }

            float currentMax = ReadMaximum(actor.healthHaver);
            if (!IsFinitePositive(currentMax) || currentMax > MaxSafeHp)
            {
                return;
            }

            if (Mathf.Abs(currentMax - marker.LastObservedMaxHp) <= Epsilon)
            {
                return;
            }

            float currentMultiplier = SanitizeMultiplier(marker.AppliedHpMultiplier);
            float inferredBase = currentMax / currentMultiplier;
            if (!IsFinitePositive(inferredBase) || inferredBase > MaxSafeHp)
            {
                return;
            }

            marker.BaseMaxHp = inferredBase;
            marker.LastObservedMaxHp = currentMax;

            ApplyToActor(actor, marker, GetTargetMultiplier(actor));
        }

        /// <summary>
        /// Actors without an initialized marker are initialized instead of reconciled.
        /// </summary>
        internal static void ReconcileExternalChange(AIActor actor)
        {
            if (!IsValidActor(actor))
            {
                return;
            }

            HpMarker marker = actor.GetComponent<HpMarker>();
            if (marker == null || !marker.HasInitializedHpScaling)
            {
                InitializeActor(actor);
                return;
            }

            ReconcileActor(actor, marker);
        }

        /// <summary>
        /// Like ReconcileExternalChange, but it also reapplies the current multiplier afterward, so
        /// a changed configured multiplier takes effect even when the maximum itself did not
        /// change.
        /// </summary>
        internal static void RefreshActor(AIActor actor)
        {
            if (!IsValidActor(actor))
            {
                return;
            }

            HpMarker marker = actor.GetComponent<HpMarker>();
            if (marker == null || !marker.HasInitializedHpScaling)
            {
                InitializeActor(actor);
                return;
            }

            ReconcileActor(actor, marker);
            ApplyToActor(actor, marker, GetTargetMultiplier(actor));
        }
    }
}
