/*
 * Coordinates the time-tube transition with game routines. It delays the timefall corpse coroutine
 * until the character-hide window ends, and it runs the transition's post-load restore once a
 * level load finishes. It also blocks player input while the landing lock is active. The shared
 * state lives in TimeTubeTransition flags and timestamps.
 */
using System.Collections;
using Dungeonator;
using HarmonyLib;
using LoopTheGungeon.Content;
using LoopTheGungeon.Util;
using UnityEngine;

namespace LoopTheGungeon.Patches
{
    [HarmonyPatch(typeof(TimeTubeCreditsController), "HandleTimefallCorpse")]
    internal static class Blacksmith_TimeTubeCreditsController_HandleTimefallCorpse
    {
        [HarmonyPostfix]
        static void Postfix(ref IEnumerator __result)
        {
            if (__result == null) return;
            if (!TimeTubeTransition.TubeActive) return;

            // Remaining hide time in real seconds. A hide-until of 105.0 at a current time of
            // 103.5 gives a 1.5 s delay.
            float remain = TimeTubeTransition.TubeHideCharacterUntil - Time.realtimeSinceStartup;
            if (remain <= 0f) return;

            __result = DelayThenRunSafe(__result, remain);
        }

        /// <summary>
        /// Waits in real time, then steps the original coroutine by hand. An exception from it ends
        /// the wrapper quietly, because C# does not allow yield return inside a try block that has
        /// a catch.
        /// </summary>
        private static IEnumerator DelayThenRunSafe(IEnumerator inner, float seconds)
        {
            yield return new WaitForSecondsRealtime(seconds);

            while (true)
            {
                bool hasNext = false;
                object current = null;
                try
                {
                    hasNext = inner != null && inner.MoveNext();
                    if (hasNext) current = inner.Current;
                }
                catch
                {
                    yield break;
                }

                if (!hasNext) yield break;
                yield return current;
            }
        }
    }

    [HarmonyPatch(typeof(GameManager), "DelayedLoadNextLevel")]
    internal static class TimeTubePatch
    {
        [HarmonyPostfix]
        static void Postfix(GameManager __instance, float delay)
        {
            if (!__instance) return;
            if (!TimeTubeTransition.PendingPostLoadRestore) return;
            __instance.StartCoroutine(WaitThenRestore(__instance));
        }

        private static IEnumerator WaitThenRestore(GameManager gm)
        {
            // Polls each frame until loading ends. If gm is destroyed, the loop exits and the
            // restore still runs.
            while (gm != null && gm.IsLoadingLevel)
                yield return null;

            if (TimeTubeTransition.PendingPostLoadRestore)
            {
                // The flag is cleared before the call, so another watcher that is still waiting
                // won't restore a second time.
                TimeTubeTransition.PendingPostLoadRestore = false;
                TimeTubeTransition.CallRestoreAfterLoad();
            }
        }
    }

    [HarmonyPatch(typeof(PlayerController), "HandlePlayerInput")]
    internal static class Patch_PlayerController_HandlePlayerInput_LandingLock
    {
        /// <summary>
        /// While the landing lock holds, input is limited to movement, velocity is zeroed and the
        /// original handler is skipped, even when those steps throw.
        /// </summary>
        static bool Prefix(PlayerController __instance)
        {
            if (__instance == null) return true;
            if (!TimeTubeTransition.LandingLock.IsActive) return true;

            try
            {
                __instance.CurrentInputState = PlayerInputState.OnlyMovement;
                if (__instance.specRigidbody != null)
                {
                    __instance.specRigidbody.Velocity = Vector2.zero;
                }
            }
            catch
            {
            }
            return false;
        }
    }
}
