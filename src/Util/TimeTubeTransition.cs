/*
 * Plays a time tube cinematic from the primary player's position, then blacks out the screen and
 * calls LoopManager.TriggerLoop. Run is a coroutine on a host supplied by the caller. It hides the
 * UI, blocks pausing, locks and hides every player, and steps the cinematic's enumerator itself
 * for up to nine seconds while it manages the occlusion layer. Restoring comes in two halves.
 * RestoreBeforeLoad undoes the rendering and input locks at once, while RestoreAfterLoad, which
 * shows players and UI again, is left due with PendingPostLoadRestore marking it.
 */
using System.Collections;
using UnityEngine;

namespace LoopTheGungeon.Util
{
    /// <summary>
    /// Runs the loop time tube cinematic, then hides the screen, clears the distortion
    /// and triggers the next loop.
    /// </summary>
    internal static class TimeTubeTransition
    {
        /// <summary>
        /// The cap is counted by summing BraveTime.DeltaTime each frame; the loop ends earlier if
        /// the tube enumerator finishes.
        /// </summary>
        private const float TRANSITION_SECONDS = 9f;

        internal static bool TubeActive;
        internal static float TubeHideCharacterUntil;

        /// <summary>
        /// Held so that a new Run stops the previous wait before starting another; the routine
        /// clears it when it ends.
        /// </summary>
        private static UnityEngine.Coroutine _fadeRoutine;

        /// <summary>
        /// Set once the tube finishes to mark RestoreAfterLoad as still due; cleared here only on
        /// the failure path.
        /// </summary>
        internal static bool PendingPostLoadRestore;

        internal static void CallRestoreAfterLoad()
        {
            // Runs RestoreAfterLoad only and does not touch PendingPostLoadRestore.
            RestoreAfterLoad();
        }

        public static void StartLoopTimeTubeThenLoop(MonoBehaviour host, float delayBeforeLoop = 0f)
        {
            if (!host) return;
            // Both this coroutine and the later fade routine run on host, so they stop if host is
            // disabled or destroyed.
            host.StartCoroutine(Run(host, delayBeforeLoop));
        }

        private static IEnumerator Run(MonoBehaviour host, float delayBeforeLoop)
        {
            bool completed = false;

            // Suppress known Unity debug-console spam while the cinematic runs.
            LoopTheGungeon.Patches.UnityLogSpamSuppressor.SuppressTimeTubeSpam = true;
            try
            {
                PlayerController primary = GameManager.Instance != null ? GameManager.Instance.PrimaryPlayer : null;
                Vector2 tubeWorldPos = primary ? primary.CenterPosition : Vector2.zero;

                SafeUIHide();
                SafeSetPreventPausing(true);

                // Reproduce the vanilla loop cinematic's input and visibility locks.
                SafeInputOverrideAllPlayers("loop time tube", true);
                TubeActive = true;
                TubeHideCharacterUntil = Time.realtimeSinceStartup + 0.5f;

                var controller = new TimeTubeCreditsController();
                int playerIdx = -1;
                // Passes -1 when there is no primary player or reading its index throws.
                try { if (primary) playerIdx = primary.PlayerIDX; } catch { playerIdx = -1; }
                var tube = controller.HandleTimeTubeCredits(tubeWorldPos, true, null, playerIdx, false);

                bool oldOcc = true;
                try { oldOcc = Pixelator.Instance.DoOcclusionLayer; } catch { }
                try { Pixelator.Instance.DoOcclusionLayer = true; } catch { }
                bool released = false;
                float t = 0f;
                // Steps the tube's enumerator by hand and yields each value it produces, so Unity
                // still honors its waits while this loop adds the time cap and the occlusion
                // handling.
                while (t < TRANSITION_SECONDS && tube != null && tube.MoveNext())
                {
                    if (!released)
                    {
                        // Keep the pre-stack occlusion pass on for the first 1.25s so the white
                        // screen-wide spiral prism can form across the whole viewport, then release.
                        if (t < 1.25f)
                        {
                            try { Pixelator.Instance.DoOcclusionLayer = true; } catch { }
                        }
                        else
                        {
                            released = true;
                            try { Pixelator.Instance.DoOcclusionLayer = false; } catch { }
                        }
                    }
                    t += BraveTime.DeltaTime;
                    yield return tube.Current;
                }
                try { Pixelator.Instance.DoOcclusionLayer = oldOcc; } catch { }

                try
                {
                    // Cleanup runs only if CleanupLich throws.
                    controller.CleanupLich();
                }
                catch
                {
                    try { controller.Cleanup(); } catch { }
                }
                completed = true;
            }
            finally
            {
                TubeActive = false;
                TubeHideCharacterUntil = 0f;

                // If the try block threw, execution ends after this finally and nothing below
                // runs. This branch is therefore the only restore on that path: players are
                // unlocked and shown, the tube shader value and extra render passes are cleared,
                // and no post-load restore is left pending.
                if (!completed)
                {
                    RestoreAfterLoad();
                    SafeSetTubiness(0f);
                    SafeClearExtraCamerasAndPasses();
                    PendingPostLoadRestore = false;
                }
            }

            // IMPORTANT:
            // Do not restore the player before the new floor exists.
            Pixelator.Instance.FadeToBlack(0f, false, 0f);
            RestoreBeforeLoad();
            PendingPostLoadRestore = true;
            if (_fadeRoutine != null) host.StopCoroutine(_fadeRoutine);
            _fadeRoutine = host.StartCoroutine(FadeTubeWhenDungeonReady());

            LoopTheGungeon.Core.LoopManager.TriggerLoop(0f);
        }

        private static void RestoreBeforeLoad()
        {
            // Turns occlusion back on and allows pausing, but removes only the tube's own input
            // override; player visibility and the UI stay as they are until RestoreAfterLoad.
            SafeSetTubiness(0f);
            SafeClearExtraCamerasAndPasses();
            SafeSetOcclusion(true);
            SafeSetPreventPausing(false);

            try
            {
                var players = GameManager.Instance?.AllPlayers;
                if (players != null)
                {
                    for (int i = 0; i < players.Length; i++)
                    {
                        if (!players[i]) continue;
                        try { players[i].ClearInputOverride("loop time tube"); } catch { }
                    }
                }
            }
            catch { }
        }

        private static void RestoreAfterLoad()
        {
            try { GameManager.Instance.PreventPausing = false; } catch { }

            try
            {
                var players = GameManager.Instance?.AllPlayers;
                if (players != null)
                {
                    for (int i = 0; i < players.Length; i++)
                    {
                        PlayerController player = players[i];
                        if (!player) continue;

                        // Clears every input override, not only the tube's, then forces full
                        // input, visibility, follower renderers and uncapped velocity. Each step
                        // is guarded separately, so one failure does not skip the rest.
                        try { player.ClearAllInputOverrides(); } catch { }
                        try { player.ClearInputOverride("loop time tube"); } catch { }
                        try { player.CurrentInputState = PlayerInputState.AllInput; } catch { }
                        try { player.IsVisible = true; } catch { }
                        try { player.ToggleFollowerRenderers(true); } catch { }
                        try { if (player.specRigidbody != null) player.specRigidbody.CapVelocity = false; } catch { }
                    }
                }
            }
            catch { }

            SafeShowUI();
        }

        private static void FadeOutTubeMusic(int fadeMs)
        {
            try
            {
                // Stops the named music event on the GameManager's object with a linear fade
                // lasting fadeMs milliseconds.
                AkSoundEngine.ExecuteActionOnEvent("Play_MUS_Anthem_Winner_Short_01", AkActionOnEventType.AkActionOnEventType_Stop, GameManager.Instance.gameObject, fadeMs, AkCurveInterpolation.AkCurveInterpolation_Linear);
            }
            catch { }
        }

        private static IEnumerator FadeTubeWhenDungeonReady()
        {
            // Wait until the destination level has started loading, then until it has finished generating.
            while (GameManager.HasInstance && !GameManager.Instance.IsLoadingLevel) yield return null;
            // Gives up if the GameManager disappears before loading begins; otherwise the music
            // fades over 6000 ms once the new dungeon has finished generating.
            if (!GameManager.HasInstance) { _fadeRoutine = null; yield break; }
            while (Dungeonator.Dungeon.IsGenerating) yield return null;

            if (GameManager.HasInstance) FadeOutTubeMusic(6000);
            _fadeRoutine = null;
        }

        private static void SafeSetTubiness(float v)
        {
            try { Shader.SetGlobalFloat("_Tubiness", v); } catch { }
        }
        private static void SafeSetOcclusion(bool v)
        {
            try { Pixelator.Instance.DoOcclusionLayer = v; } catch { }
        }
        private static void SafeClearExtraCamerasAndPasses()
        {
            try { Pixelator.Instance.AdditionalPreBGCamera = null; } catch { }
            try { Pixelator.Instance.AdditionalBGCamera = null; } catch { }
            try { Pixelator.Instance.AdditionalCoreStackRenderPass = null; } catch { }
        }
        private static void SafeSetPreventPausing(bool v)
        {
            try { GameManager.Instance.PreventPausing = v; } catch { }
        }
        private static void SafeUIHide()
        {
            try { GameUIRoot.Instance?.HideCoreUI(string.Empty); } catch { }
            try { GameUIRoot.Instance?.ToggleLowerPanels(false, false, string.Empty); } catch { }
        }
        private static void SafeShowUI()
        {
            try { GameUIRoot.Instance?.ShowCoreUI(string.Empty); } catch { }
            try { GameUIRoot.Instance?.ToggleLowerPanels(true, false, string.Empty); } catch { }
        }

        internal static class LandingLock
        {
            // Short lock marking the brief post-tube landing window.
            private const float LOCK_SECONDS = 0.5f;
            private static float _activeUntilRealtime;

            public static void Arm(float seconds = LOCK_SECONDS)
            {
                // Extends the lock but never shortens it. The deadline becomes the later of the
                // current one and now plus at least 0.05 s. Example: Arm(0.01) at a realtime of 10
                // gives 10.05, unless a later deadline is already set.
                _activeUntilRealtime = Mathf.Max(_activeUntilRealtime, Time.realtimeSinceStartup + Mathf.Max(0.05f, seconds));
            }

            /// <summary>
            /// Uses unscaled real time, so a change in Unity's time scale does not stretch the
            /// lock.
            /// </summary>
            public static bool IsActive => Time.realtimeSinceStartup < _activeUntilRealtime;
        }

        private static void SafeInputOverrideAllPlayers(string key, bool enable)
        {
            try
            {
                var players = GameManager.Instance?.AllPlayers;
                if (players == null) return;
                for (int i = 0; i < players.Length; i++)
                {
                    PlayerController p = players[i];
                    if (!p) continue;

                    // Enabling blocks input and hides both players and their followers; disabling
                    // reverses all three.
                    if (enable)
                    {
                        p.SetInputOverride(key);
                        try { p.IsVisible = false; } catch { }
                        try { p.ToggleFollowerRenderers(false); } catch { }
                    }
                    else
                    {
                        try { p.ClearInputOverride(key); } catch { }
                        try { p.IsVisible = true; } catch { }
                        try { p.ToggleFollowerRenderers(true); } catch { }
                    }
                }
            }
            catch { }
        }
    }
}
