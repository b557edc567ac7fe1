using HarmonyLib;

using LoopTheGungeon.Core;
using LoopTheGungeon.Util;

namespace LoopTheGungeon.Patches
{
    /*
     * The game maintains a global scaled AI speed multiplier in GameManager.AIActorSpeedModifier.
     * Black Phantom changes movement through a local speed multiplier instead.
     * This can cause an enemy to move at a speed they should not at times in a floor.
     * These patches neutralize the base GameManager speed multiplier and re-apply it around
     * a Black Phantom state change.
     */
    internal sealed class BlackPhantomScalingTransitionState
    {
        /// <summary>
        /// Carries data from prefix to postfix through Harmony's __state; a fresh instance is made
        /// for every call.
        /// </summary>
        internal HealthScaler.BlackPhantomTransitionState HpState;
        internal bool RestoreSpeedScaling;
    }

    [HarmonyPatch(typeof(AIActor), nameof(AIActor.BecomeBlackPhantom))]
    internal static class AIActorBecomeBlackPhantomPatch
    {
        [HarmonyPrefix]
        private static void Prefix(AIActor __instance, out BlackPhantomScalingTransitionState __state)
        {
            // Only an actual transition into the phantom form is wrapped. A null actor, or one
            // already in phantom form, leaves both fields at their defaults.
            bool restoreSpeedScaling = __instance != null && !__instance.IsBlackPhantom;
            __state = new BlackPhantomScalingTransitionState();
            __state.RestoreSpeedScaling = restoreSpeedScaling;
            if (!restoreSpeedScaling) return;

            // Re-anchor health scaling across the transition, then remove the speed scaling
            // until the postfix re-applies it.
            __state.HpState = HealthScaler.BeginBlackPhantomTransition(__instance, true);
            ScalingRefresh.RestoreActorSpeedScaling(__instance);
        }

        [HarmonyPostfix]
        private static void Postfix(AIActor __instance, BlackPhantomScalingTransitionState __state)
        {
            if (__state == null) return;

            try
            {
                // Also called when no transition began, with HpState at its default.
                HealthScaler.EndBlackPhantomTransition(__instance, __state.HpState);
            }
            finally
            {
                // The speed reapply sits in finally, so a failure in the health step does not
                // leave the actor without speed scaling.
                if (__state.RestoreSpeedScaling)
                {
                    ScalingRefresh.ReapplyActorSpeedScaling(__instance);
                }
            }
        }
    }

    [HarmonyPatch(typeof(AIActor), nameof(AIActor.UnbecomeBlackPhantom))]
    internal static class AIActorUnbecomeBlackPhantomPatch
    {
        [HarmonyPrefix]
        private static void Prefix(AIActor __instance, out BlackPhantomScalingTransitionState __state)
        {
            // Mirror of the become patch: only an actor currently in phantom form is wrapped.
            bool restoreSpeedScaling = __instance != null && __instance.IsBlackPhantom;
            __state = new BlackPhantomScalingTransitionState();
            __state.RestoreSpeedScaling = restoreSpeedScaling;
            if (!restoreSpeedScaling) return;

            __state.HpState = HealthScaler.BeginBlackPhantomTransition(__instance, false);
            ScalingRefresh.RestoreActorSpeedScaling(__instance);
        }

        [HarmonyPostfix]
        private static void Postfix(AIActor __instance, BlackPhantomScalingTransitionState __state)
        {
            if (__state == null) return;

            try
            {
                HealthScaler.EndBlackPhantomTransition(__instance, __state.HpState);
            }
            finally
            {
                if (__state.RestoreSpeedScaling)
                {
                    ScalingRefresh.ReapplyActorSpeedScaling(__instance);
                }
            }
        }
    }
}
