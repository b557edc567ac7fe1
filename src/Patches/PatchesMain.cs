/*
 * Harmony patches for loop scaling and run resets. New enemies and bosses get scaling and the boss
 * DPS cap setting applied at Start. Leaving through the breach doors, the tutorial door, or a
 * quick restart calls ResetAllRunLatchedState, which prints the run summary and clears run state;
 * shortcut elevators only arm a flag. Dying with the clone item sets CloneInProgress, which makes
 * the reset patches skip. It also starts a coroutine that clears the latch once a live player has
 * stayed in a loaded dungeon for half a second. While the latch is set and the death happened past
 * loop 0, the next level is forced to index 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Dungeonator;
using HarmonyLib;
using UnityEngine;
using LoopTheGungeon.Core;
using Alexandria.ItemAPI;
using LoopTheGungeon.Content;

namespace LoopTheGungeon.Patches
{
    [HarmonyPatch(typeof(AIActor), "Start")]
    public static class AIActorStartPatch
    {
        [HarmonyPostfix]
        public static void Postfix(AIActor __instance)
        {
            if (__instance == null) return;

            var gm = GameManager.Instance;
            if (gm == null || gm.Dungeon == null) return;

            // Skipped when there is no game manager or dungeon, so actors created outside a loaded
            // dungeon are left unscaled.
            Util.ScalingRefresh.ApplyActorNow(__instance);
        }
    }

    // Removes or restores the boss DPS cap according to the Break DPS cap setting.
    [HarmonyPatch(typeof(HealthHaver), "Start")]
    public static class BossDpsCapPatch
    {
        /// <summary>
        /// A negative value in this private field means the boss has no DPS cap; -1 is written to
        /// remove it.
        /// </summary>
        private static readonly AccessTools.FieldRef<HealthHaver, float> _bossDpsCapRef =
            AccessTools.FieldRefAccess<HealthHaver, float>("m_bossDpsCap");

        // Applies the setting to bosses that are already spawned.
        public static void ApplyBossDpsCapSettingToExistingBosses(bool disableCap)
        {
            HealthHaver[] all;
            // If objects cannot be searched, nothing is changed.
            try
            {
                all = UnityEngine.Object.FindObjectsOfType<HealthHaver>();
            }
            catch
            {
                return;
            }

            for (int i = 0; i < all.Length; i++)
            {
                HealthHaver hh = all[i];
                if (hh == null || !hh.IsBoss) continue;
                // Marker creation is allowed only when disabling, so restoring never touches
                // bosses this code did not uncap.
                ApplyToBoss(hh, disableCap, disableCap);
            }
        }

        [HarmonyPostfix]
        public static void Postfix(HealthHaver __instance)
        {
            if (__instance == null || !__instance.IsBoss) return;

            bool disableCap;
            try
            {
                // Only the exact option value "Yeah" disables the cap; a missing config or any
                // error keeps it.
                disableCap = GunfigManager.gunfig != null && GunfigManager.gunfig.Value("Break DPS cap") == "Yeah";
            }
            catch
            {
                disableCap = false;
            }

            ApplyToBoss(__instance, disableCap, disableCap);
        }

        /// <summary>
        /// With disableCap, records the original cap once in a marker and sets -1. Otherwise it
        /// restores the recorded cap only if the marker shows this code removed it. Example: cap 40
        /// is stored as BaseCap 40 and set to -1; later turning the setting off writes 40 back.
        /// </summary>
        private static void ApplyToBoss(HealthHaver hh, bool disableCap, bool allowMarkerCreate)
        {
            if (hh == null) return;
            GameObject go = hh.gameObject;
            if (go == null) return;

            float current;
            try
            {
                current = _bossDpsCapRef(hh);
            }
            catch
            {
                return;
            }

            if (disableCap)
            {
                // A boss whose cap is already negative is left alone and gets no marker, so it is
                // never "restored" to a cap it never had.
                if (current < 0f) return;

                LoopBossCapMarker m = go.GetComponent<LoopBossCapMarker>();
                if (m == null)
                {
                    if (!allowMarkerCreate) return;
                    m = go.AddComponent<LoopBossCapMarker>();
                }

                // The snapshot is taken once, so repeated disabling keeps the first original value
                // instead of saving -1.
                if (!m.Snapshotted)
                {
                    m.Snapshotted = true;
                    m.BaseCap = current;
                    m.WeUncapped = false;
                }

                try
                {
                    _bossDpsCapRef(hh) = -1f;
                }
                catch
                {
                    return;
                }
                m.WeUncapped = true;
                if (Core.Scaling.DebugSpam) ETGModConsole.Log("<color=#FFA500>[LOOP]</color> <color=#FFFFFF>Boss DPS cap removed for " + hh.name + ".</color>");
                return;
            }

            // Restore path: bosses without a marker, or with WeUncapped false, are left as they
            // are.
            LoopBossCapMarker marker = go.GetComponent<LoopBossCapMarker>();
            if (marker == null) return;
            if (!marker.WeUncapped) return;

            if (!marker.Snapshotted)
            {
                marker.WeUncapped = false;
                return;
            }

            // A stored negative base means there is nothing to restore; the flag is just cleared.
            if (marker.BaseCap < 0f)
            {
                marker.WeUncapped = false;
                return;
            }

            // A cap that is non-negative again has already been set elsewhere, so it is not
            // overwritten.
            if (current >= 0f)
            {
                marker.WeUncapped = false;
                return;
            }

            try
            {
                _bossDpsCapRef(hh) = marker.BaseCap;
            }
            catch
            {
                return;
            }
            marker.WeUncapped = false;
            if (Core.Scaling.DebugSpam) ETGModConsole.Log("<color=#FFA500>[LOOP]</color> <color=#FFFFFF>Boss DPS cap restored for " + hh.name + " (cap " + marker.BaseCap.ToString("F0") + ").</color>");
        }

        /// <summary>
        /// Per-boss state kept on the boss object, so it lives and dies with that boss.
        /// </summary>
        private sealed class LoopBossCapMarker : MonoBehaviour
        {
            public bool Snapshotted;
            public float BaseCap;
            public bool WeUncapped;
        }
    }

    /// <summary>
    /// Quick restart ends the run, so loop state is reset before the restart begins.
    /// </summary>
    [HarmonyPatch(typeof(GameManager), nameof(GameManager.DelayedQuickRestart))]
    public static class ResetLoopOnQuickRestart
    {
        [HarmonyPrefix]
        public static void Prefix()
        {
            // A restart caused by the clone flow keeps loop state.
            if (LoopManager.CloneInProgress) return;

            int oldLoop = Plugin.GlobalLoopOffset;
            LoopResetHelpers.ResetAllRunLatchedState(oldLoop);

            // The reset is always logged when a loop was active; otherwise only in debug mode.
            if (oldLoop > 0)
                ETGModConsole.Log(
                    $"<color=#48ff00>[LOOP]</color> <color=#FFFFFF>Loop reset: Quick Restart (was Loop {oldLoop}).</color>");
            else if (Core.Scaling.DebugSpam)
                ETGModConsole.Log(
                    "<color=#48ff00>[LOOP]</color> <color=#FFFFFF>Run state refresh: Quick Restart.</color>");
        }
    }

    // Also covers the tutorial entrance at the foyer.
    [HarmonyPatch(typeof(FoyerGungeonDoor), "HandleLoading")]
    public static class ResetLoopOnBreachDoors
    {
        [HarmonyPrefix]
        public static void Prefix(FoyerGungeonDoor __instance)
        {
            if (__instance == null) return;
            if (LoopManager.CloneInProgress) return;

            var gm = GameManager.Instance;
            if (gm == null || !gm.IsFoyer) return;

            // A door that neither returns from the tutorial nor loads character select or a custom
            // level leads from the foyer into a new run.
            bool returnToBreach =
                !__instance.ReturnToFoyerFromTutorial &&
                !__instance.LoadsCharacterSelect &&
                !__instance.LoadsCustomLevel;
            // A custom level whose name contains "tutorial" (any case) counts as the tutorial
            // entrance.
            bool tutorialEntrance =
                __instance.LoadsCustomLevel &&
                !string.IsNullOrEmpty(__instance.LevelNameToLoad) &&
                __instance.LevelNameToLoad.IndexOf("tutorial", StringComparison.OrdinalIgnoreCase) >= 0;

            // Other foyer doors keep loop state.
            if (!returnToBreach && !tutorialEntrance) return;

            int oldLoop = Plugin.GlobalLoopOffset;
            LoopResetHelpers.ResetAllRunLatchedState(oldLoop);

            if (oldLoop > 0)
            {
                if (tutorialEntrance)
                    ETGModConsole.Log(
                        $"<color=#f55656>[LOOP]</color> <color=#FFFFFF>Tutorial Entrance Override: lingering loop reset (was Loop {oldLoop}).</color>");
                else
                    ETGModConsole.Log(
                        $"<color=#f55656>[LOOP]</color> <color=#FFFFFF>Breach Exit Override: lingering loop reset (was Loop {oldLoop}).</color>");
            }
        }
    }

    /// <summary>
    /// Taking a shortcut only arms a flag and drops the resume announcement; the reset itself is
    /// left to code that reads ShortcutResetArmed.
    /// </summary>
    [HarmonyPatch(typeof(ShortcutElevatorController), "TriggerShortcut")]
    public static class ResetLoopOnBreachShortcuts
    {
        [HarmonyPrefix]
        public static void Prefix()
        {
            if (LoopManager.CloneInProgress) return;
            LoopManager.ShortcutResetArmed = true;
            try { Plugin.Instance?.ClearResumeAnnouncement(); } catch { }
        }
    }

    internal static class LoopResetHelpers
    {
        /// <summary>
        /// The summary is printed before the runtime data is cleared, and only for a run that
        /// reached a loop and had activity. Most steps are wrapped so one failing subsystem does
        /// not stop the remaining resets.
        /// </summary>
        internal static void ResetAllRunLatchedState(int oldLoops)
        {
            if (oldLoops > 0 && RunSummary.HasAnyRunActivity())
                RunSummary.PrintEndOfRunSummary(oldLoops);

            try
            {
                RunSummary.ClearRuntime();
                RunSummary.ClearPendingEndOfRunSummary();
            }
            catch { }
            try { LoopManager.ResumeDisk.TryClear(); } catch { }
            try { LoopManager.ClearResumeRuntime(); } catch { }
            try { Plugin.Instance?.ClearResumeAnnouncement(); } catch { }

            // The loop offset is zeroed before scaling is refreshed, so RefreshAll sees loop 0.
            try { Plugin.GlobalLoopOffset = 0; } catch { }
            LoopManager.EndCloneRun();
            LoopManager.BeginNewRunIdentity();
            LoopManager.ResetMasteryShrineMarkers();
            Util.SpawnCountScaler.ClearAllState();
            DragunLootPatch.ResetRuntime();
            NpcState.ClearAll();
            try { Util.ScalingRefresh.RefreshAll(); } catch { }
            try { Util.PastTransitionState.Reset(); } catch { }
            try { HellRage.ResetRageStacksForAllPlayers(); } catch { }
            try { Visuals.ButtonSpritesOverride.ClearRuntimeCaches(destroyUnityObjects: false); } catch { }
            try
            {
                Visuals.ShrineSpritesOverride.TryResetMasteryShrineVisuals();
                Visuals.ShrineSpritesOverride.ClearRuntimeCaches(destroyUnityObjects: false);
            }
            catch { }
            // Marks that a reset notice has been produced.
            LoopManager.ResetNoticeEmitted = true;
        }
    }

    /// <summary>
    /// When a player carrying the clone item dies, sets a latch that stops the reset patches from
    /// treating the clone respawn as a new run.
    /// </summary>
    [HarmonyPatch(typeof(HealthHaver), "Die")]
    public static class CloneResetSuppressPatch
    {
        private const int ClonePickupId = 311;

        private static int _clearToken;
        private static bool _clearRunning;
        private static bool _forceCloneToFloor1;
        private static bool _pendingPostCloneLog;

        private static readonly WaitForSecondsRealtime Wait025 = new WaitForSecondsRealtime(0.25f);

        [HarmonyPrefix]
        private static void Prefix(HealthHaver __instance)
        {
            if (__instance == null) return;
            // Only players matter here; actors with an AI are enemies.
            if (__instance.aiActor != null) return;
            PlayerController p = __instance.GetComponent<PlayerController>();
            if (p == null) return;

            if (LoopManager.CloneInProgress) return;
            if (!HasClone(p)) return;

            // Prefers the mod loader behaviour as coroutine host, then the plugin; with neither,
            // the latch is never set.
            MonoBehaviour host = null;
            try { host = ETGModMainBehaviour.Instance; }
            catch { host = null; }
            if (host == null)
            {
                try { host = Plugin.Instance; }
                catch { host = null; }
            }
            if (host == null) return;

            LoopManager.CloneInProgress = true;
            _pendingPostCloneLog = true;
            // Floor 1 is forced only if the death happened during a loop.
            _forceCloneToFloor1 = Plugin.GlobalLoopOffset > 0;

            // Each death bumps the token; a running coroutine stops once its captured token no
            // longer matches.
            _clearToken++;
            if (_clearRunning) return;

            _clearRunning = true;
            int token = _clearToken;
            host.StartCoroutine(ClearWhenStableCR(token));
        }

        private static IEnumerator ClearWhenStableCR(int token)
        {
            // Two frames pass before polling so the death is processed first.
            yield return null;
            yield return null;

            // Upper bound of ten minutes of real time on waiting.
            const float maxWaitSeconds = 600f;
            float start = Time.realtimeSinceStartup;
            float stableSince = -1f;

            try
            {
                while (true)
                {
                    if (token != _clearToken) yield break;

                    float now = Time.realtimeSinceStartup;
                    if (now - start >= maxWaitSeconds)
                    {
                        // Safety timeout: release the latch so scaling/auto-advance doesn't get
                        // stuck forever if we somehow fail to detect the post-death loaded frames.
                        LoopManager.CloneInProgress = false;
                        _pendingPostCloneLog = false;
                        _forceCloneToFloor1 = false;
                        try { LoopManager.ClearResumeRuntime(); } catch { }
                        yield break;
                    }

                    if (!LoopManager.CloneInProgress) yield break;

                    var gm = GameManager.Instance;
                    bool hasLivePlayer = false;
                    // A live player counts only in a loaded dungeon, not in the foyer or while a
                    // level loads.
                    if (gm != null && !gm.IsFoyer && !gm.IsLoadingLevel && gm.Dungeon != null)
                    {
                        PlayerController[] arr = gm.AllPlayers;
                        if (arr != null)
                        {
                            for (int i = 0; i < arr.Length; i++)
                            {
                                PlayerController pp = arr[i];
                                if (pp == null) continue;
                                var hh = pp.healthHaver;
                                if (hh == null) continue;
                                if (!hh.IsAlive) continue;
                                hasLivePlayer = true;
                                break;
                            }
                        }
                    }

                    // The live player must stay present for 0.5 s of real time. Polls come every
                    // 0.25 s, so with first sight at t=0 the latch clears at the t=0.5 poll; a
                    // poll with no live player in between restarts the count.
                    if (hasLivePlayer)
                    {
                        if (stableSince < 0f) stableSince = now;
                        if (now - stableSince >= 0.5f)
                        {
                            LoopManager.CloneInProgress = false;
                            _forceCloneToFloor1 = false;
                            LoopManager.BeginCloneRunNewWindow();
                            // The Dragun loot runtime is reset only when back at loop 0.
                            if (Plugin.GlobalLoopOffset <= 0)
                                DragunLootPatch.ResetRuntime();

                            if (_pendingPostCloneLog)
                            {
                                _pendingPostCloneLog = false;
                                int loopAfter = Plugin.GlobalLoopOffset;
                                if (loopAfter > 0)
                                {
                                    ETGModConsole.Log(
                                        $"<color=#00ffb3>[LOOP] Clone triggered! Restarting loop {loopAfter}!</color>");
                                    Console.ConsoleCommands.PrintLoopScalingSummary("LOOP STATUS");
                                }
                            }

                            yield break;
                        }
                    }
                    else stableSince = -1f;

                    yield return Wait025;
                }
            }
            finally
            {
                _clearRunning = false;
                if (!LoopManager.CloneInProgress) _forceCloneToFloor1 = false;
            }
        }

        /// <summary>
        /// While the clone latch is set and floor 1 is forced, the next level load goes to index 1.
        /// </summary>
        [HarmonyPatch(typeof(GameManager), nameof(GameManager.DelayedLoadNextLevel))]
        private static class ForceCloneFloor1DelayedLoadPatch
        {
            [HarmonyPrefix]
            private static void Prefix(GameManager __instance, float delay)
            {
                try
                {
                    if (!LoopManager.CloneInProgress) return;
                    if (!_forceCloneToFloor1) return;
                    __instance.SetNextLevelIndex(1);
                }
                catch { }
            }
        }

        /// <summary>
        /// Looks only at passive items for the pickup id held in ClonePickupId.
        /// </summary>
        private static bool HasClone(PlayerController p)
        {
            var list = p != null ? p.passiveItems : null;
            if (list == null) return false;

            for (int i = 0; i < list.Count; i++)
            {
                var pi = list[i];
                if (pi == null) continue;
                if (pi.PickupObjectId == ClonePickupId) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Makes sure the scaling driver exists whenever the game manager wakes; errors are ignored.
    /// </summary>
    [HarmonyPatch(typeof(GameManager), "Awake")]
    public static class GlobalScalerPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            try { Util.ScalingRefresh.EnsureDriver(); } catch { }
        }
    }
}
