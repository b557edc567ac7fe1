/*
 * Freezes run timing while LoopManager asks for it. A prefix drops TIME_PLAYED stat changes while
 * LoopManager.ShouldSuppressRunSummaryTime is true, and a postfix on PlayerController.Update
 * reports every player update to LoopManager.NotifyPlayerMoved. A prefix and postfix on
 * SpeedrunTimer.Update capture the displayed text once a freeze begins and write it back each
 * frame until the freeze ends.
 */
using HarmonyLib;
using LoopTheGungeon.Core;
using UnityEngine;

namespace LoopTheGungeon.Patches
{
    // ---------------------------------------------------------
    // Hard-stop SpeedrunTimer from writing TrackedStats.TIME_PLAYED
    // This is the canonical speedrun timer used by run summaries.
    // ---------------------------------------------------------
    [HarmonyPatch(typeof(GameStatsManager), nameof(GameStatsManager.RegisterStatChange))]
    internal static class GameStatsManager_RegisterStatChange_TimeFreezePatch
    {
        /// <summary>
        /// Returning false skips RegisterStatChange, so the TIME_PLAYED change is lost; all other
        /// stats pass through.
        /// </summary>
        private static bool Prefix(TrackedStats stat, float value)
        {
            if (stat == TrackedStats.TIME_PLAYED && LoopManager.ShouldSuppressRunSummaryTime())
                return false;

            return true;
        }
    }

    // ---------------------------------------------------------
    // Harmony Patches: time freeze + freeze the displayed speedrun timer
    // ---------------------------------------------------------
    [HarmonyPatch(typeof(PlayerController), "Update")]
    internal static class Patch_PlayerController_NotifyMoved
    {
        [HarmonyPostfix]
        private static void Postfix(PlayerController __instance)
        {
            if (__instance == null) return;
            LoopManager.NotifyPlayerMoved(__instance);
        }
    }

    [HarmonyPatch(typeof(SpeedrunTimer), "Update")]
    internal static class Patch_SpeedrunTimer_FreezeDisplay
    {
        /// <summary>
        /// Shared by all SpeedrunTimer instances, so capture happens once per freeze, not once per
        /// instance.
        /// </summary>
        private static bool _captured = false;
        private static string _frozenText = null;

        [HarmonyPrefix]
        private static void Prefix()
        {
            if (!LoopManager.IsRunTimerFrozen())
            {
                _captured = false;
                _frozenText = null;
            }
        }

        [HarmonyPostfix]
        private static void Postfix(SpeedrunTimer __instance)
        {
            if (__instance == null) return;

            if (!LoopManager.IsRunTimerFrozen())
            {
                _captured = false;
                _frozenText = null;
                return;
            }

            if (!_captured)
            {
                // Captured after the original Update has run, so the text is that frame's display;
                // the frozen time value is also handed to RunSummary once here.
                _captured = true;

                try
                {
                    float tp;
                    if (LoopManager.TryGetFrozenTimePlayed(out tp))
                        RunSummary.CaptureSessionTimeValue(tp);
                }
                catch { }

                try { _frozenText = ReadDisplay(__instance); }
                catch { _frozenText = null; }
            }

            // If no text could be read, the display keeps updating normally.
            if (string.IsNullOrEmpty(_frozenText))
                return;

            try { WriteDisplay(__instance, _frozenText); }
            catch { }
        }

        /// <summary>
        /// Prefers the tk2d text target and falls back to a dfLabel on the same object; returns
        /// null when neither exists.
        /// </summary>
        private static string ReadDisplay(SpeedrunTimer t)
        {
            try
            {
                if (t.tk2dTarget != null)
                    return t.tk2dTarget.text;
            }
            catch { }

            try
            {
                dfLabel lbl = t.GetComponent<dfLabel>();
                if (lbl != null)
                    return lbl.Text;
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Writes to both targets where present, overwriting whatever the original Update
        /// displayed.
        /// </summary>
        private static void WriteDisplay(SpeedrunTimer t, string s)
        {
            try
            {
                if (t.tk2dTarget != null)
                    t.tk2dTarget.text = s;
            }
            catch { }

            try
            {
                dfLabel lbl = t.GetComponent<dfLabel>();
                if (lbl != null)
                    lbl.Text = s;
            }
            catch { }
        }
    }
}
