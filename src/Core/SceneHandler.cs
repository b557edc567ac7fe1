/*
 * Decides on each scene load whether the loop run state is kept, handed to resume handling, or
 * wiped. OnSceneLoaded checks three cases in turn. First, entering the Past pipeline arms the
 * end-of-run summary and resets the loop without starting a new run identity. Second, the load is
 * passed to SaveHandler's resume logic. Third, an armed shortcut reset fires once a live player is
 * in a dungeon. On a Breach load with no disk resume marker it starts FoyerResetIfNoMidGameSave.
 * That coroutine rechecks after a short delay and, when no resume or midgame save justifies
 * keeping state, prints the summary and hard-resets. TryHardResetRunState is the shared reset used
 * by all three reset paths.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LoopTheGungeon.Core
{
    public class SceneHandler
    {
        /// <summary>
        /// Calls go through a null-conditional, so a handler built with null simply skips resume
        /// handling.
        /// </summary>
        private readonly SaveHandler _save;
        private Coroutine _foyerCheckCoroutine;

        public SceneHandler(SaveHandler saveHandler)
        {
            _save = saveHandler;
        }

        public void StopCoroutines()
        {
            Plugin.StopAndNull(ref _foyerCheckCoroutine);
        }

        /// <summary>
        /// The Past and shortcut resets run before the Breach check and do not return early, so a
        /// Breach load can still go on to the foyer check after them.
        /// </summary>
        public void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            string sceneName = scene.name ?? string.Empty;
            bool isBreachSceneTransition = IsBreachScene(sceneName);

            // Both conditions must hold, so a pipeline scene loaded without a pending trip to the
            // Past does not reset anything.
            if (Util.PastTransitionState.GoingToPast && Util.PastTransitionState.IsPastPipelineSceneName(sceneName))
            {
                if (Core.Scaling.DebugSpam)
                {
                    ETGModConsole.Log(
                        "<color=#AAAAAA>[LOOP]</color> <color=#FFFFFF>Past pipeline confirmed on scene load: "
                        + sceneName + "</color>");
                }

                // Captured before the reset below sets the offset to 0, so the summary and message
                // report the loop that was reached.
                int loopAtEntry = Plugin.GlobalLoopOffset;
                if (loopAtEntry > 0)
                {
                    try { RunSummary.ArmPendingEndOfRunSummary(loopAtEntry); } catch { }
                    ETGModConsole.Log(
                        $"<color=#f55656>[LOOP]</color> <color=#FFFFFF>Entered The Past: loop forgotten (reached loop {loopAtEntry}).</color>");
                }

                // Clearing these means a later load of another pipeline scene does not repeat the
                // reset.
                Util.PastTransitionState.GoingToPast = false;
                Util.PastTransitionState.TargetScene = null;

                LoopManager.ResetNoticeEmitted = false;
                // Starts no new run identity here, unlike the shortcut and Breach paths.
                TryHardResetRunState(
                    clearResume: true,
                    resetLoopOffset: true,
                    beginNewIdentity: false);
                TryResetShrineVisualsCaches();
            }

            try { _save?.OnSceneLoadedForResume(sceneName, isBreachSceneTransition); } catch { }

            GameManager gmIngame = GameManager.Instance;
            // Fires only once a living player is in a non-Breach dungeon with the shortcut reset
            // armed.
            if (gmIngame != null
                && !gmIngame.IsFoyer
                && gmIngame.Dungeon != null
                && gmIngame.PrimaryPlayer != null
                && gmIngame.PrimaryPlayer.healthHaver != null
                && gmIngame.PrimaryPlayer.healthHaver.IsAlive
                && LoopManager.ShortcutResetArmed)
            {
                // Disarmed before doing any work, so the reset happens only once even if a later
                // step throws.
                LoopManager.ShortcutResetArmed = false;

                int loopAtResetMoment = Plugin.GlobalLoopOffset;
                if (loopAtResetMoment > 0)
                {
                    if (RunSummary.HasAnyRunActivity())
                    {
                        RunSummary.PrintEndOfRunSummary(loopAtResetMoment);
                    }

                    ETGModConsole.Log(
                        $"<color=#f55656>[LOOP]</color> <color=#FFFFFF>Shortcut Elevator Override: lingering loop reset (was Loop {loopAtResetMoment}).</color>");
                }

                try
                {
                    RunSummary.ClearRuntime();
                    RunSummary.ClearPendingEndOfRunSummary();
                }
                catch { }

                TryHardResetRunState(
                    clearResume: true,
                    resetLoopOffset: true,
                    beginNewIdentity: true);

                try
                {
                    Util.PastTransitionState.Reset();
                }
                catch { }

                TryResetShrineVisualsCaches();
            }

            // Everything below applies only to Breach scene loads.
            if (!isBreachSceneTransition)
                return;

            try
            {
                // A pending marker means the game is booting a Continue, so the foyer reset must
                // not wipe the state about to be restored.
                if (LoopManager.ResumeDisk.IsPending())
                    return;
            }
            catch { }

            LoopManager.ResetMidgameProbeCache();

            // Restarting replaces any earlier foyer check, so only the latest Breach load is
            // evaluated.
            Plugin.StopAndNull(ref _foyerCheckCoroutine);
            _foyerCheckCoroutine = Plugin.StartGlobalCoroutine(FoyerResetIfNoMidGameSave(sceneName));
        }

        private IEnumerator FoyerResetIfNoMidGameSave(string foyerSceneName)
        {
            // Two frames plus a quarter second of scaled game time, so the wait stretches while
            // the game is paused.
            yield return null;
            yield return null;

            yield return new WaitForSeconds(0.25f);

            try
            {
                Scene activeScene = SceneManager.GetActiveScene();

                if (!activeScene.IsValid())
                    yield break;

                bool activeSceneIsBreach =
                    IsBreachScene(activeScene.name);

                bool originalBreachSceneStillLoaded = false;

                try
                {
                    Scene originalBreachScene =
                        SceneManager.GetSceneByName(foyerSceneName);

                    originalBreachSceneStillLoaded =
                        originalBreachScene.IsValid()
                        && originalBreachScene.isLoaded;
                }
                catch
                {
                    originalBreachSceneStillLoaded = false;
                }

                // Abandons the reset if the player has already left the Breach, that is, when
                // neither the active scene is a Breach scene nor the original one is still loaded.
                if (!activeSceneIsBreach && !originalBreachSceneStillLoaded)
                    yield break;
            }
            catch
            {
                yield break;
            }

            GameManager gm = GameManager.Instance;
            if (gm == null) yield break;

            if (!gm.IsFoyer) yield break;

            bool pendingDiskResume = false;
            try { pendingDiskResume = LoopManager.ResumeDisk.IsPending(); }
            catch { pendingDiskResume = false; }

            // Rechecked here because a marker can appear during the delay.
            if (pendingDiskResume)
            {
                if (Core.Scaling.DebugSpam)
                {
                    ETGModConsole.Log(
                        "<color=#AAAAAA>[LOOP]</color> <color=#FFFFFF>Skipping Foyer reset: disk resume marker pending (Continue boot).</color>");
                }

                yield break;
            }

            if (LoopManager.CloneInProgress)
                yield break;

            bool hasMid = false;
            try { hasMid = LoopManager.HasValidMidgameSave_Stable(); } catch { hasMid = false; }

            // A running resume or a valid midgame save means the run can still be continued, so
            // its loop state is kept.
            if (LoopManager.IsResumeFlow() || hasMid)
            {
                if (Core.Scaling.DebugSpam)
                {
                    ETGModConsole.Log(
                        "<color=#AAAAAA>[LOOP]</color> <color=#FFFFFF>Skipping Foyer reset (ResumeMode=" + LoopManager.ResumeMode + ", HasMid=" + hasMid + ").</color>");
                }

                yield break;
            }

            // Read before the reset zeroes the offset.
            int loopOffsetAtFoyerReset = Plugin.GlobalLoopOffset;

            // Makes sure only one summary prints: the armed pending one if present, otherwise a
            // fresh one when the loop was above 0 and the run had activity.
            bool pendingPrintedAlready = false;
            try
            {
                if (RunSummary.HasPendingEndOfRunSummary())
                {
                    RunSummary.PrintPendingEndOfRunSummaryIfAny();
                    pendingPrintedAlready = true;
                }
            }
            catch { }

            try
            {
                if (!pendingPrintedAlready
                    && loopOffsetAtFoyerReset > 0
                    && RunSummary.HasAnyRunActivity())
                {
                    RunSummary.PrintEndOfRunSummary(loopOffsetAtFoyerReset);
                }
            }
            catch { }

            try
            {
                RunSummary.ClearRuntime();
                RunSummary.ClearPendingEndOfRunSummary();
            }
            catch { }

            TryHardResetRunState(
                clearResume: true,
                resetLoopOffset: true,
                beginNewIdentity: true);

            try
            {
                Util.PastTransitionState.Reset();
            }
            catch { }

            TryResetShrineVisualsCaches();

            // ResetNoticeEmitted is set only when a message was actually printed, that is, when
            // the loop was above 0.
            if (loopOffsetAtFoyerReset > 0)
            {
                ETGModConsole.Log(
                    $"<color=#48ff00>[LOOP]</color> <color=#FFFFFF>Loop reset: Returned to Breach (was Loop {loopOffsetAtFoyerReset}).</color>");
                LoopManager.ResetNoticeEmitted = true;
            }
            else if (Core.Scaling.DebugSpam)
            {
                ETGModConsole.Log(
                    $"<color=#48ff00>[LOOP]</color> <color=#FFFFFF>Run state refresh: Entered the Breach.</color>");
            }
        }
        /// <summary>
        /// All three reset paths share this routine. The loop offset is cleared before
        /// ScalingRefresh.RefreshAll, so the refresh runs with the new offset. Marker clearing,
        /// offset reset and new identity are each optional, selected by the flags.
        /// </summary>
        private static void TryHardResetRunState(bool clearResume, bool resetLoopOffset, bool beginNewIdentity)
        {
            try { LoopManager.ClearResumeRuntime(); } catch { }

            if (clearResume)
            {
                try { LoopManager.ResumeDisk.TryClear(); } catch { }
            }

            if (resetLoopOffset)
            {
                try { Plugin.GlobalLoopOffset = 0; } catch { }
            }

            try { LoopManager.EndCloneRun(); } catch { }

            if (beginNewIdentity)
            {
                try { LoopManager.BeginNewRunIdentity(); } catch { }
            }

            try { LoopTheGungeon.Util.ScalingRefresh.RefreshAll(); } catch { }
            try { HellRage.ResetRageStacksForAllPlayers(); } catch { }

            LoopManager.ResetMasteryShrineMarkers();

            LoopTheGungeon.Util.SpawnCountScaler.ClearAllState();
            LoopTheGungeon.Patches.DragunLootPatch.ResetRuntime();
            LoopTheGungeon.Patches.NpcState.ClearAll();

            try { LoopTheGungeon.Visuals.ButtonSpritesOverride.ClearRuntimeCaches(destroyUnityObjects: false); } catch { }
        }

        /// <summary>
        /// Restores the mastery shrine sprites and drops their caches without destroying Unity
        /// objects; any error is swallowed.
        /// </summary>
        private static void TryResetShrineVisualsCaches()
        {
            try
            {
                LoopTheGungeon.Visuals.ShrineSpritesOverride.TryResetMasteryShrineVisuals();
                LoopTheGungeon.Visuals.ShrineSpritesOverride.ClearRuntimeCaches(destroyUnityObjects: false);
            }
            catch { }
        }

        /// <summary>
        /// Matches only tt_foyer and Foyer, ignoring case; null or empty names are never a Breach
        /// scene.
        /// </summary>
        private static bool IsBreachScene(string sceneName)
        {
            if (string.IsNullOrEmpty(sceneName))
                return false;

            return sceneName.Equals("tt_foyer", StringComparison.OrdinalIgnoreCase)
                   || sceneName.Equals("Foyer", StringComparison.OrdinalIgnoreCase);
        }
    }
}
