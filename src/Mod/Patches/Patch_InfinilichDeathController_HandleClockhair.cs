/*
 * A Harmony prefix replaces InfinilichDeathController.HandleClockhair with CustomHandleClockhair.
 * The new coroutine freezes input, hides the UI and takes manual camera control around a point
 * fixed at the boss sprite's centre. It then slides in the clockhair and loops every frame: it
 * follows the mouse or aim stick, edge-pans the camera on a leash and builds charge while the
 * clockhair is over the boss or a living player. Releasing over a player after enough charge ends
 * the loop and plays the firing effects. It then sets loop reward and loading-screen flags and
 * starts the time tube transition. The static fields are shared across calls, reset at start and
 * cleared in finally.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using InControl;
using LoopTheGungeon.Core;
using LoopTheGungeon.Util;

namespace Mod.Patches
{
    [HarmonyPatch(typeof(InfinilichDeathController), "HandleClockhair")]
    public static class Patch_InfinilichDeathController_HandleClockhair
    {
        /// <summary>
        /// Ensures the loop transition fires at most once per clockhair run. It is reset when the
        /// coroutine starts.
        /// </summary>
        private static bool _loopShotTriggeredThisClockhair = false;
        /// <summary>
        /// Camera pan velocity kept between frames so panning eases in and out.
        /// </summary>
        private static Vector2 _camVel = Vector2.zero;

        // Maximum distance the camera can drift from the Lich
        private const float MAX_CAM_DRIFT_FROM_LICH = 25.0f;

        [HarmonyPrefix]
        private static bool Prefix(InfinilichDeathController __instance, PlayerController interactor, ref IEnumerator __result)
        {
            __result = CustomHandleClockhair(__instance, interactor);
            // Returning false skips the original method. The caller receives the replacement
            // coroutine through __result.
            return false;
        }

        /// <summary>
        /// EDGE_UV is the fraction of the viewport at each edge that triggers panning.
        /// PAN_SPEED_MAX is in world units per second and PAN_ACCEL in units per second squared.
        /// </summary>
        private static readonly float EDGE_UV = 0.10f;
        private static readonly float PAN_SPEED_MAX = 6.0f;
        private static readonly float PAN_ACCEL = 10.0f;

        private static void UpdateCameraDuringLichClockhair(CameraController cam, Vector2 lichAnchor)
        {
            if (cam == null || cam.Camera == null) return;

            Vector3 uv = cam.Camera.ScreenToViewportPoint(Input.mousePosition);
            float vx = 0f;
            // Pan strength is zero in the middle and grows toward the edge. At uv.x 0.05, vx =
            // (0.05 - 0.1) / 0.1 = -0.5, a target of -3 units/s. At 0.95 it is +0.5.
            if (uv.x < EDGE_UV) vx = (uv.x - EDGE_UV) / EDGE_UV;
            else if (uv.x > (1f - EDGE_UV)) vx = (uv.x - (1f - EDGE_UV)) / EDGE_UV;

            float vy = 0f;
            if (uv.y < EDGE_UV) vy = (uv.y - EDGE_UV) / EDGE_UV;
            else if (uv.y > (1f - EDGE_UV)) vy = (uv.y - (1f - EDGE_UV)) / EDGE_UV;

            Vector2 target = new Vector2(vx, vy) * PAN_SPEED_MAX;
            // Velocity moves toward the target by at most 10 units/s per second, so pans start and
            // stop smoothly.
            _camVel = Vector2.MoveTowards(_camVel, target, BraveTime.DeltaTime * PAN_ACCEL);

            Vector2 nextPos = (Vector2)cam.OverridePosition + (_camVel * BraveTime.DeltaTime);

            // Leash logic: clamp distance from Lich anchor
            float dist = Vector2.Distance(nextPos, lichAnchor);
            // If the next position is 30 units from the anchor, it is scaled by 25/30 back onto
            // the 25-unit circle.
            if (dist > MAX_CAM_DRIFT_FROM_LICH && dist > 0.001f)
            {
                nextPos = lichAnchor + ((nextPos - lichAnchor) * (MAX_CAM_DRIFT_FROM_LICH / dist));
            }

            cam.OverridePosition = nextPos;
        }

        private static bool CheckPlayerTarget(PlayerController target, Transform clockhairTransform)
        {
            // The offset here is the negative of the one added in GetTargetClockhairPosition, so
            // the test uses the pointer's own world point. A player counts when within 0.625 units
            // of their centre.
            return Vector2.Distance((Vector2)clockhairTransform.position + new Vector2(-0.375f, 0.25f), target.CenterPosition) < 0.625f;
        }

        private static bool CheckLichTarget(InfinilichDeathController self, Transform clockhairTransform)
        {
            try
            {
                // The boss target point sits 1.25 units below its centre, with a 0.875-unit
                // radius. Any exception counts as not targeted.
                return Vector2.Distance((Vector2)clockhairTransform.position + new Vector2(-0.375f, 0.25f), self.aiActor.CenterPosition + new Vector2(0f, -1.25f)) < 0.875f;
            }
            catch
            {
                return false;
            }
        }

        private static Vector2 GetTargetClockhairPosition(InfinilichDeathController self, Vector2 currentClockhairPosition)
        {
            // Only the primary player's input steers the clockhair.
            BraveInput instanceForPlayer = BraveInput.GetInstanceForPlayer(GameManager.Instance.PrimaryPlayer.PlayerIDX);
            if (!instanceForPlayer.IsKeyboardAndMouse(false))
            {
                // The aim stick moves the clockhair at up to 6 units/s from its current position.
                Vector2 next = currentClockhairPosition + instanceForPlayer.ActiveActions.Aim.Vector * 6f * BraveTime.DeltaTime;
                next = Vector2.Max(GameManager.Instance.MainCameraController.MinVisiblePoint, next);
                return Vector2.Min(GameManager.Instance.MainCameraController.MaxVisiblePoint, next);
            }
            // The mouse sets the position directly. Both paths are clamped to the camera's visible
            // rectangle.
            Vector2 result = GameManager.Instance.MainCameraController.Camera.ScreenToWorldPoint(Input.mousePosition).XY() + new Vector2(0.375f, -0.25f);
            result = Vector2.Max(GameManager.Instance.MainCameraController.MinVisiblePoint, result);
            return Vector2.Min(GameManager.Instance.MainCameraController.MaxVisiblePoint, result);
        }

        private static void UpdateEyes(InfinilichDeathController self, Vector2 clockhairPosition, bool isInDanger)
        {
            try
            {
                // The private method is looked up by reflection on every call. Failures are
                // swallowed, so the eyes just stop updating.
                MethodInfo updateEyesMethod = AccessTools.Method(typeof(InfinilichDeathController), "UpdateEyes");
                if (updateEyesMethod != null)
                {
                    updateEyesMethod.Invoke(self, new object[] { clockhairPosition, isInDanger });
                }
            }
            catch { }
        }

        private static IEnumerator CustomHandleClockhair(InfinilichDeathController self, PlayerController interactor)
        {
            // The static state is reset, because an earlier run may have left it set.
            _loopShotTriggeredThisClockhair = false;
            _camVel = Vector2.zero;

            try
            {
                // The "past" override is cleared only in the loop-shot branch at the end.
                GameManager.Instance.PrimaryPlayer.SetInputOverride("past");
                if (GameManager.Instance.CurrentGameType == GameManager.GameType.COOP_2_PLAYER && GameManager.Instance.SecondaryPlayer)
                {
                    GameManager.Instance.SecondaryPlayer.SetInputOverride("past");
                }
                GameUIRoot.Instance.ToggleLowerPanels(false, false, string.Empty);
                GameUIRoot.Instance.HideCoreUI(string.Empty);

                CameraController cam = GameManager.Instance.MainCameraController;

                // Store original camera position before zooming into clockhair
                Vector2 cachedOriginalCameraPos = (Vector2)cam.OverridePosition;

                // The anchor is taken once, so the camera leash does not follow the boss sprite.
                Vector2 fixedLichAnchorPos = self.aiAnimator.sprite.WorldCenter;
                cam.SetManualControl(true, true);
                _camVel = Vector2.zero;

                // The camera jumps to the anchor only if it starts more than 2.5 units away.
                if (Vector2.Distance(cachedOriginalCameraPos, fixedLichAnchorPos) > 2.5f)
                {
                    cam.OverridePosition = fixedLichAnchorPos;
                }

                Transform clockhairTransform = (UnityEngine.Object.Instantiate(BraveResources.Load("Clockhair", ".prefab")) as GameObject).transform;
                ClockhairController controller = clockhairTransform.GetComponent<ClockhairController>();

                float elapsed = 0f;
                float duration = controller.ClockhairInDuration;
                Vector3 targetClockhairPosition = GameManager.Instance.PrimaryPlayer.CenterPosition;
                Vector3 startingPosition = targetClockhairPosition + new Vector3(-20f, 5f, 0f);

                controller.renderer.enabled = true;
                controller.spriteAnimator.alwaysUpdateOffscreen = true;
                controller.spriteAnimator.Play("clockhair_intro");
                controller.hourAnimator.Play("hour_hand_intro");
                controller.minuteAnimator.Play("minute_hand_intro");
                controller.secondAnimator.Play("second_hand_intro");

                while (elapsed < duration)
                {
                    // When invariant delta time is zero, 0.05 is added per frame so the intro
                    // still finishes.
                    if (GameManager.INVARIANT_DELTA_TIME == 0f) elapsed += 0.05f;
                    elapsed += GameManager.INVARIANT_DELTA_TIME;
                    float t = elapsed / duration;
                    float tSmoothed = Mathf.SmoothStep(0f, 1f, t);
                    // The target keeps updating during the intro, so the slide follows the
                    // player's aim.
                    targetClockhairPosition = GetTargetClockhairPosition(self, targetClockhairPosition.XY());

                    // SmoothStep eases the arc from 20 units left and 5 up toward the moving
                    // target.
                    Vector3 position = Vector3.Slerp(startingPosition, targetClockhairPosition, tSmoothed);
                    clockhairTransform.position = position.WithZ(0f);

                    UpdateCameraDuringLichClockhair(cam, fixedLichAnchorPos);
                    UpdateEyes(self, clockhairTransform.position.XY(), false);

                    // Renderers are switched on at set points in the intro. The hands appear after
                    // three quarters.
                    if (t > 0.5f) controller.renderer.enabled = true;
                    if (t > 0.75f)
                    {
                        controller.hourAnimator.GetComponent<Renderer>().enabled = true;
                        controller.minuteAnimator.GetComponent<Renderer>().enabled = true;
                        controller.secondAnimator.GetComponent<Renderer>().enabled = true;
                    }
                    controller.sprite.UpdateZDepth();
                    yield return null;
                }

                controller.SetMotionType(1f);
                BraveInput input = BraveInput.GetInstanceForPlayer(GameManager.Instance.PrimaryPlayer.PlayerIDX);
                float timeChargingThisFrame = 0f;
                float chargeDuration = 3f;
                Vector3 cachedScreenShakeOffset = Vector3.zero;
                Vector3 positionShake = Vector3.zero;
                PlayerController targetedPlayer = null;
                bool hasTargetedPlayer = false;

                while (true)
                {
                    // The previous frame's shake offset is taken off before the clockhair is
                    // repositioned, so shake does not build up in the aim.
                    controller.transform.position -= positionShake;
                    controller.transform.position = GetTargetClockhairPosition(self, controller.transform.position.XY());
                    controller.sprite.UpdateZDepth();

                    bool isLichTargeted = CheckLichTarget(self, clockhairTransform);
                    // Target flags are rebuilt each frame.
                    hasTargetedPlayer = false;
                    targetedPlayer = null;

                    // Primary player sequential targeting check
                    if (GameManager.Instance.PrimaryPlayer && GameManager.Instance.PrimaryPlayer.healthHaver && GameManager.Instance.PrimaryPlayer.healthHaver.IsAlive && CheckPlayerTarget(GameManager.Instance.PrimaryPlayer, clockhairTransform))
                    {
                        // The primary player is checked first. The secondary player is only
                        // considered in co-op when the primary is not hit.
                        hasTargetedPlayer = true;
                        targetedPlayer = GameManager.Instance.PrimaryPlayer;
                    }
                    // Secondary player sequential targeting check
                    if (!hasTargetedPlayer && GameManager.Instance.CurrentGameType == GameManager.GameType.COOP_2_PLAYER && GameManager.Instance.SecondaryPlayer && GameManager.Instance.SecondaryPlayer.healthHaver && GameManager.Instance.SecondaryPlayer.healthHaver.IsAlive && CheckPlayerTarget(GameManager.Instance.SecondaryPlayer, clockhairTransform))
                    {
                        hasTargetedPlayer = true;
                        targetedPlayer = GameManager.Instance.SecondaryPlayer;
                    }

                    bool isInDanger = isLichTargeted || hasTargetedPlayer;
                    // Aiming at either target switches the clockhair to its danger motion.
                    controller.SetMotionType(isInDanger ? -10f : 1f);

                    bool isInputPressed = input.ActiveActions.ShootAction.IsPressed || input.ActiveActions.InteractAction.IsPressed;
                    // Charge rises by frame time while the button is held on a target and
                    // otherwise falls at three times that rate. After 3 s held, it drops to zero
                    // in 1 s.
                    timeChargingThisFrame = isInputPressed && isInDanger
                        ? (timeChargingThisFrame + BraveTime.DeltaTime)
                        : Mathf.Max(0f, timeChargingThisFrame - BraveTime.DeltaTime * 3f);

                    UpdateCameraDuringLichClockhair(cam, fixedLichAnchorPos);
                    UpdateEyes(self, controller.transform.position.XY(), isInputPressed);

                    // Fires only when the button is released over a player, after more than 3 s of
                    // charge, while not paused; the Lich still draws the charge but is no shot.
                    if ((input.ActiveActions.ShootAction.WasReleased || input.ActiveActions.InteractAction.WasReleased) && hasTargetedPlayer && timeChargingThisFrame > chargeDuration && !GameManager.Instance.IsPaused)
                    {
                        // Leaving the loop keeps the final hasTargetedPlayer and targetedPlayer
                        // for the branch below.
                        break;
                    }
                    else
                    {
                        // Any leftover charge keeps the effects running, even while it is
                        // draining.
                        if (timeChargingThisFrame > 0f)
                        {
                            // Shake, distortion and desaturation all scale with the charge
                            // fraction, charge divided by 3.
                            cachedScreenShakeOffset = cam.DoFrameScreenShake(
                                Mathf.Lerp(0f, 0.5f, timeChargingThisFrame / chargeDuration),
                                Mathf.Lerp(3f, 8f, timeChargingThisFrame / chargeDuration),
                                Vector3.right, cachedScreenShakeOffset, Time.realtimeSinceStartup);

                            float distortion = Mathf.Lerp(0f, 0.35f, timeChargingThisFrame / chargeDuration);
                            float distortCenter = 0.5f;
                            float distortRadius = Mathf.Lerp(4f, 7f, timeChargingThisFrame / chargeDuration);
                            controller.UpdateDistortion(distortion, distortCenter, distortRadius);

                            float desatAmt = Mathf.Lerp(2f, 0.25f, timeChargingThisFrame / chargeDuration);
                            controller.UpdateDesat(true, desatAmt);

                            // Frame time is added again here. Held charge grows by about two
                            // frames per frame, capped at 3.25 s. Draining charge falls by a net
                            // two frames per frame.
                            timeChargingThisFrame = Mathf.Min(chargeDuration + 0.25f, timeChargingThisFrame + BraveTime.DeltaTime);
                            // Lerp clamps its fraction, so there is no vibration below 1 s of
                            // charge. At 2 s the strength is 0.25 and at 3 s it is 0.5.
                            float vibrationStrength = Mathf.Lerp(0f, 0.5f, (timeChargingThisFrame - 1f) / (chargeDuration - 1f));
                            positionShake = UnityEngine.Random.insideUnitCircle.ToVector3ZUp() * vibrationStrength;

                            BraveInput.DoSustainedScreenShakeVibration(timeChargingThisFrame / chargeDuration * 0.8f);
                            controller.transform.position += positionShake;
                            // At full charge the motion type reaches -2400.
                            controller.SetMotionType(Mathf.Lerp(-10f, -2400f, timeChargingThisFrame / chargeDuration));
                        }
                        else
                        {
                            // With no charge, shake, distortion, desaturation and vibration are
                            // all cleared, and charge is pinned at zero.
                            positionShake = Vector3.zero;
                            cam.ClearFrameScreenShake(cachedScreenShakeOffset);
                            cachedScreenShakeOffset = Vector3.zero;

                            controller.UpdateDistortion(0f, 0f, 0f);
                            controller.UpdateDesat(false, 0f);
                            timeChargingThisFrame = 0f;
                            BraveInput.DoSustainedScreenShakeVibration(0f);
                        }
                        yield return null;
                        continue;
                    }
                }

                // LOOP TRIGGERED!
                cam.ClearFrameScreenShake(cachedScreenShakeOffset);
                // The sustained vibration is stopped before the single strong pulse.
                BraveInput.DoSustainedScreenShakeVibration(0f);
                BraveInput.DoVibrationForAllPlayers(Vibration.Time.Normal, Vibration.Strength.Strong);

                // The fade runs on the clockhair itself, so it continues after this coroutine
                // moves on.
                controller.StartCoroutine(controller.WipeoutDistortionAndFade(0.5f));
                controller.gameObject.SetLayerRecursively(LayerMask.NameToLayer("Unoccluded"));
                Pixelator.Instance.FadeToBlack(0.2f, true, 0.2f);
                Pixelator.Instance.DoRenderGBuffer = false;
                Pixelator.Instance.LerpToLetterbox(0.45f, 0.45f);
                controller.spriteAnimator.PlayAndDisableRenderer("clockhair_fire");
                controller.hourAnimator.GetComponent<Renderer>().enabled = false;
                controller.minuteAnimator.GetComponent<Renderer>().enabled = false;
                controller.secondAnimator.GetComponent<Renderer>().enabled = false;
                // One frame passes so the firing effects start before the transition.
                yield return null;

                // No death triggers, no CrossActScene, pure loop logic
                if (hasTargetedPlayer && targetedPlayer != null && !_loopShotTriggeredThisClockhair)
                {
                    // The guard flag is set first, so the transition cannot start twice.
                    _loopShotTriggeredThisClockhair = true;
                    // Later loop code reads these flags. Each step below swallows its own
                    // exceptions.
                    LoopManager.PendingLichRewards = true;

                    try { controller.UpdateDesat(false, 0f); } catch { }
                    try { controller.UpdateDistortion(0f, 0f, 0f); } catch { }

                    try { GameManager.Instance.PrimaryPlayer.ClearInputOverride("past"); } catch { }
                    try { if (GameManager.Instance.SecondaryPlayer) GameManager.Instance.SecondaryPlayer.ClearInputOverride("past"); } catch { }

                    // Stops every coroutine on GameManager before the transition coroutine starts
                    // there.
                    try { GameManager.Instance.StopAllCoroutines(); } catch { }

                    // Use the custom load screen for the next transition
                    try
                    {
                        // The custom loading screen is requested for the next transition only.
                        LoopManager.LoadingScreenState.UseCustomLoadScreenOnce = true;
                    }
                    catch { }

                    // Start the loop time tube transition
                    try { TimeTubeTransition.StartLoopTimeTubeThenLoop(GameManager.Instance, 0f); } catch { }
                }
            }
            finally
            {
                // Runs however the coroutine ends, including when it is stopped early, so the next
                // run starts with no pan velocity.
                _camVel = Vector2.zero;
            }
        }
    }
}
