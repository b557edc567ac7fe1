/*
 * Carries a saved run's loop state across a Continue and announces it once the player is back in a
 * dungeon. OnSceneLoadedForResume runs on every scene load outside the Breach. It cancels the
 * resume when LoopManager reports no run boundary crossed. Otherwise it pulls a pending disk
 * marker into memory through TryRestorePendingResumeFromDisk and starts PrintResumeStatusOnce.
 * That coroutine waits for a live player in a dungeon, applies the deferred restores, prints the
 * loop banner and then hands off to ClearResumeGuardsWhenStable, which deletes the disk marker.
 * _resumeAnnouncementPending is shared by these steps and is cleared once the banner is printed,
 * so it is not shown again.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LoopTheGungeon.Core
{
    public class SaveHandler
    {

        /// <summary>
        /// True only while a resumed run with a loop offset above zero still owes its banner; every
        /// exit of the resume flow resets it to false.
        /// </summary>
        internal bool _resumeAnnouncementPending = false;

        /// <summary>
        /// Handle to the running PrintResumeStatusOnce, kept so a new scene load or StopCoroutines
        /// can stop it before another starts.
        /// </summary>
        private Coroutine _resumeStatusCoroutine;
        /// <summary>
        /// Handle to the running ClearResumeGuardsWhenStable, replaced the same way as the status
        /// watcher.
        /// </summary>
        private Coroutine _resumeClearCoroutine;

        /// <summary>
        /// Both watchers give up after 900 seconds of real time, so a resume that never lands
        /// cannot poll for ever.
        /// </summary>
        private const float WatcherTimeoutSeconds = 900f;
        /// <summary>
        /// After 60 seconds without reaching a dungeon, the marker cleaner starts checking whether
        /// a midgame save still backs the marker.
        /// </summary>
        private const float StaleGraceSeconds = 60f;

        /// <summary>
        /// Static and reused by every yield to avoid an allocation per wait; realtime waits keep
        /// counting while Time.timeScale is 0, such as during a pause.
        /// </summary>
        private static readonly WaitForSecondsRealtime Wait025 = new WaitForSecondsRealtime(0.25f);
        private static readonly WaitForSecondsRealtime Wait1 = new WaitForSecondsRealtime(1f);

        /// <summary>
        /// Loop 0 has no scaling to announce, so the flag is armed only for a positive offset.
        /// </summary>
        internal void ArmResumeAnnouncementIfNeeded()
        {
            _resumeAnnouncementPending =
                Plugin.GlobalLoopOffset > 0;
        }

        internal void ClearResumeAnnouncement()
        {
            _resumeAnnouncementPending = false;
        }

        /// <summary>
        /// Breach loads are skipped here because SceneHandler handles them with its own reset
        /// logic.
        /// </summary>
        internal void OnSceneLoadedForResume(string sceneName, bool isBreachScene)
        {
            if (isBreachScene)
                return;

            if (!LoopManager.IsResumeFlow())
                return;

            // A resume flow that did not cross a run boundary is an ordinary level change, so the
            // runtime resume state is dropped and nothing is announced.
            if (!LoopManager.ResumeCrossedRunBoundary)
            {
                if (Core.Scaling.DebugSpam)
                {
                    ETGModConsole.Log(
                        "<color=#AAAAAA>[LOOP]</color> <color=#FFFFFF>Resume canceled: no run boundary crossed (normal run transition).</color>");
                }

                LoopManager.ClearResumeRuntime();
                _resumeAnnouncementPending = false;
                return;
            }

            // Errors while reading the disk marker are swallowed so the transition marking and the
            // watcher below still run.
            try
            {
                if (LoopManager.ResumeDisk.IsPending())
                {
                    if (Core.Scaling.DebugSpam)
                    {
                        ETGModConsole.Log(
                            "<color=#AAAAAA>[LOOP]</color> <color=#FFFFFF>Resume scene detected pending disk marker; hydrating saved run state.</color>");
                    }

                    TryRestorePendingResumeFromDisk();
                }
            }
            catch { }

            LoopManager.MarkResumeTransitioning();

            // Recomputed after the restore above, which may have replaced GlobalLoopOffset with
            // the saved value.
            _resumeAnnouncementPending =
                Plugin.GlobalLoopOffset > 0;

            // Stopping first guarantees a single status watcher even when scenes load back to
            // back.
            Plugin.StopAndNull(ref _resumeStatusCoroutine);
            _resumeStatusCoroutine = Plugin.StartGlobalCoroutine(PrintResumeStatusOnce());
        }

        /// <summary>
        /// Leaves all state untouched when TryReadPending fails. On success it copies the saved
        /// offset, run id, masteries and summary into memory and arms the resume.
        /// </summary>
        internal void TryRestorePendingResumeFromDisk()
        {
            try
            {
                int savedLoopOffset;
                string savedRunGuid;
                string savedMasteriesPayload;
                string savedRunSummaryData;

                if (!LoopManager.ResumeDisk.TryReadPending(
                        out savedLoopOffset,
                        out savedRunGuid,
                        out savedMasteriesPayload,
                        out savedRunSummaryData))
                {
                    return;
                }

                // A negative saved offset is clamped, so -3 restores as loop 0.
                Plugin.GlobalLoopOffset = Mathf.Max(0, savedLoopOffset);
                LoopManager.SetRunGuidFromDisk(savedRunGuid);

                // Each restore has its own guard, so a bad masteries payload still lets the run
                // summary load and the resume get armed.
                try { LoopManager.RestoreOfferedMasteriesFromPayload(savedMasteriesPayload); } catch { }
                try { RunSummary.RestoreSnapshot(savedRunGuid, savedRunSummaryData); } catch { }

                LoopManager.ResetMidgameProbeCache();
                LoopManager.ArmResume();

                // Set so that the boundary check in OnSceneLoadedForResume passes for this
                // restored resume.
                LoopManager.ResumeCrossedRunBoundary = true;

                _resumeAnnouncementPending = Plugin.GlobalLoopOffset > 0;

                if (Plugin.GlobalLoopOffset > 0 && Core.Scaling.DebugSpam)
                {
                    DebugResumeFlags("TryRestorePendingResumeFromDisk: armed(disk)");
                }
            }
            catch
            {
            }
        }

        private IEnumerator PrintResumeStatusOnce()
        {
            // Both flags are set before the first yield, so they hold from the frame the watcher
            // starts.
            LoopManager.SaveAndQuitReturn = true;

            LoopManager.SuppressMasterRoundPickup = true;

            // Skips two frames so the first readiness check runs after the newly loaded scene has
            // had time to initialise.
            yield return null;
            yield return null;

            float started = Time.realtimeSinceStartup;

            while (true)
            {
                // Ends quietly if the resume flow was finished or cleared elsewhere while waiting.
                if (!LoopManager.IsResumeFlow())
                    yield break;

                if (Time.realtimeSinceStartup - started >= WatcherTimeoutSeconds)
                {
                    if (Core.Scaling.DebugSpam)
                    {
                        ETGModConsole.Log(
                            "<color=#AAAAAA>[LOOP]</color> <color=#FFFFFF>Resume watcher timed out. Clearing resume runtime.</color>");
                    }

                    LoopManager.ClearResumeRuntime();
                    _resumeAnnouncementPending = false;
                    yield break;
                }

                GameManager gm = GameManager.Instance;
                // Ready means a non-Breach dungeon with a living primary player. Until then it
                // rechecks every 0.25 s.
                if (gm != null
                    && !gm.IsFoyer
                    && gm.Dungeon != null
                    && gm.PrimaryPlayer != null
                    && gm.PrimaryPlayer.healthHaver != null
                    && gm.PrimaryPlayer.healthHaver.IsAlive)
                {
                    break;
                }

                yield return Wait025;
            }

            // After a one-second settle the same conditions are checked again. If the player died
            // or left in that second, the watcher exits without marking the resume landed.
            yield return Wait1;

            GameManager gm2 = GameManager.Instance;
            if (gm2 == null
                || gm2.IsFoyer
                || gm2.Dungeon == null
                || gm2.PrimaryPlayer == null
                || gm2.PrimaryPlayer.healthHaver == null
                || !gm2.PrimaryPlayer.healthHaver.IsAlive)
            {
                yield break;
            }

            LoopManager.MarkResumeLanded();

            // Each deferred restore is guarded on its own, so one failure does not skip the banner
            // or the cleanup below.
            try { RunSummary.CaptureSessionTimeNow(); } catch { }
            try { LoopManager.ApplyPendingRageRestoreIfAny(); } catch { }
            try { LoopManager.ApplyPendingCreditRestoreIfAny(); } catch { }

            int loop = Plugin.GlobalLoopOffset;
            // The flag check keeps the banner from printing twice if the announcement was already
            // consumed or cleared.
            if (loop > 0
                && _resumeAnnouncementPending)
            {
                _resumeAnnouncementPending = false;
                ETGModConsole.Log(
                    $"<color=#00ffb3>[LOOP] Resumed Run: Loop {loop} active!</color>");
                Console.ConsoleCommands.PrintLoopScalingSummary("LOOP");
            }
            else
            {
                _resumeAnnouncementPending = false;
            }

            // The in-memory resume state ends here; only the disk marker is left for the next
            // coroutine to remove.
            LoopManager.ClearResumeRuntime();

            Plugin.StopAndNull(ref _resumeClearCoroutine);
            _resumeClearCoroutine = Plugin.StartGlobalCoroutine(ClearResumeGuardsWhenStable());
        }

        /// <summary>
        /// Removes the disk marker once a dungeon with a player exists, or after 60 s when no valid
        /// midgame save remains. It stops early if the marker is already gone or 900 s pass.
        /// </summary>
        private IEnumerator ClearResumeGuardsWhenStable()
        {
            float started = Time.realtimeSinceStartup;

            while (true)
            {
                if (Time.realtimeSinceStartup - started >= WatcherTimeoutSeconds)
                    yield break;

                if (!LoopManager.ResumeDisk.IsPending())
                    yield break;

                GameManager gm = GameManager.Instance;
                // Unlike the status watcher, this check does not require the player to be alive.
                if (gm != null && !gm.IsFoyer && gm.Dungeon != null && gm.PrimaryPlayer != null && gm.PrimaryPlayer.healthHaver != null)
                {
                    yield return Wait1;
                    LoopManager.ResumeDisk.TryClear();
                    yield break;
                }
                // When a midgame save still exists past the grace period, the marker is kept and
                // polling continues until the 900 s timeout.
                if (Time.realtimeSinceStartup - started >= StaleGraceSeconds)
                {
                    bool hasMid = false;
                    try { hasMid = LoopManager.HasValidMidgameSave_Stable(); } catch { hasMid = false; }

                    if (!hasMid)
                    {
                        if (Core.Scaling.DebugSpam)
                        {
                            ETGModConsole.Log(
                                "<color=#AAAAAA>[LOOP]</color> <color=#FFFFFF>Clearing stale disk resume marker (no valid midgame save after grace).</color>");
                        }

                        LoopManager.ResumeDisk.TryClear();
                        LoopManager.MarkResumeStaleCleared();
                        yield break;
                    }
                }

                yield return Wait025;
            }
        }

        /// <summary>
        /// LoadingDungeon is tested first, so it never suppresses arming, even while GoingToPast is
        /// set. Scene names starting with fs_ (any case) suppress it, as does a pending Past
        /// transition. A null scene name is treated as empty and does not suppress.
        /// </summary>
        public static bool ShouldSuppressResumeArming()
        {
            string sceneName = SceneManager.GetActiveScene().name ?? "";

            if (sceneName == "LoadingDungeon")
                return false;

            if (sceneName.StartsWith("fs_", StringComparison.OrdinalIgnoreCase))
                return true;

            if (Util.PastTransitionState.GoingToPast)
                return true;

            return false;
        }

        /// <summary>
        /// Logs only in debug mode; a failing IsPending call is reported as N instead of throwing.
        /// </summary>
        private void DebugResumeFlags(string where)
        {
            if (!Core.Scaling.DebugSpam)
                return;

            bool diskPending = false;
            try { diskPending = LoopManager.ResumeDisk.IsPending(); } catch { }

            ETGModConsole.Log(
                "<color=#AAAAAA>[LOOP]</color> <color=#FFFFFF>" + where
                + " | DiskResume=" + (diskPending ? "Y" : "N")
                + " " + $"ResumeState={LoopManager.ResumeMode}</color>");
        }

        /// <summary>
        /// Stops both watchers; neither the announcement flag nor the disk marker is changed.
        /// </summary>
        internal void StopCoroutines()
        {
            Plugin.StopAndNull(ref _resumeStatusCoroutine);
            Plugin.StopAndNull(ref _resumeClearCoroutine);
        }
    }
}
