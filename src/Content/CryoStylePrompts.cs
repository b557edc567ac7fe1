/*
 * Shows a prompt in a text box at a speak point plus a conversation option menu, waits for the
 * player to pick, then passes the chosen index to a callback. Start launches Run as a coroutine on
 * a host behaviour. Run stores each option string in the string database under a numbered key,
 * locks input with a named override, and polls the UI once per frame for the answer. It then
 * repairs player state, clears the text box and invokes the callback. A finally block clears the
 * override and resets input and two private fields on every player, so this also happens when the
 * body throws.
 */
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace LoopTheGungeon.Content
{
    internal static class CryoStylePrompts
    {
        /// <summary>
        /// Harmony reference to a private PlayerController flag, read and written by name; it is
        /// forced to false after the conversation.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerController, bool> _handlingQueuedAnimRef =
            AccessTools.FieldRefAccess<PlayerController, bool>("m_handlingQueuedAnimation");

        /// <summary>
        /// Reference to the private nullable gun angle override; setting it to null removes any
        /// forced aim left over from the conversation UI.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerController, float?> _overrideGunAngleRef =
            AccessTools.FieldRefAccess<PlayerController, float?>("m_overrideGunAngle");

        /// <summary>
        /// Returns without starting anything, and without ever calling onResult, if host or player
        /// is null; otherwise the prompt lives as long as the host's coroutine.
        /// </summary>
        public static void Start(
            BraveBehaviour host,
            PlayerController player,
            Transform speakPoint,
            string promptText,
            string[] options,
            System.Action<int> onResult)
        {
            if (host == null || player == null) return;
            host.StartCoroutine(Run(player, speakPoint, promptText, options, onResult));
        }

        /// <summary>
        /// Each restore step sits in its own try so one failure does not skip the rest: input back
        /// to AllInput, queued-animation flag off, aim override cleared, animator resumed, velocity
        /// cap off, plus a one-frame-later animator update.
        /// </summary>
        private static void FixPostConversationState(PlayerController p)
        {
            if (!p) return;
            try { p.CurrentInputState = PlayerInputState.AllInput; } catch { }
            try { _handlingQueuedAnimRef(p) = false; } catch { }
            try { _overrideGunAngleRef(p) = null; } catch { }
            try { if (p.spriteAnimator != null) p.spriteAnimator.Resume(); } catch { }
            try { if (p.specRigidbody != null) p.specRigidbody.CapVelocity = false; } catch { }
            try { p.StartCoroutine(KickAnimatorNextFrame(p)); } catch { }
        }

        /// <summary>
        /// Waits one frame, then forces a zero-time animator update; the destroyed-object check
        /// covers a player that is gone by then.
        /// </summary>
        private static IEnumerator KickAnimatorNextFrame(PlayerController p)
        {
            yield return null;
            if (!p) yield break;
            try
            {
                if (p.spriteAnimator != null)
                    p.spriteAnimator.UpdateAnimation(0f);
            }
            catch { }
        }

        private static IEnumerator Run(
            PlayerController player,
            Transform speakPoint,
            string promptText,
            string[] options,
            System.Action<int> onResult)
        {
            try
            {
                if (speakPoint != null)
                {
                    // Clearing first replaces any box already attached to this speak point instead
                    // of stacking a second one.
                    TextBoxManager.ClearTextBox(speakPoint);
                    TextBoxManager.ShowTextBox(
                        speakPoint.position + new Vector3(0f, 0f, -5f),
                        speakPoint,
                        -1f,
                        promptText,
                        string.Empty,
                        false,
                        TextBoxManager.BoxSlideOrientation.NO_ADJUSTMENT,
                        false,
                        false);
                }

                // Built at runtime with no string keys; only the responses list is filled below,
                // one per option.
                var talk = new TalkModule
                {
                    moduleID = "loop_prompt_runtime",
                    stringKeys = new string[0],
                    responses = new System.Collections.Generic.List<TalkResponse>(),
                    moduleResultActions = new System.Collections.Generic.List<TalkResult>(),
                };

                if (options != null)
                {
                    for (int i = 0; i < options.Length; i++)
                    {
                        // Keys follow the option's position, so the response index reported later
                        // equals the index into options; every call overwrites the same keys.
                        string key = "#LOOP_FORGE_OPTION_" + i;
                        // A null option is shown as empty text rather than skipped, which keeps
                        // indices aligned.
                        string text = options[i] ?? string.Empty;
                        ETGMod.Databases.Strings.Core.Set(key, text);
                        talk.responses.Add(new TalkResponse { response = key });
                    }
                }

                int response = -1;
                // The same override name is cleared in the finally block, which ends the input
                // lock.
                player.SetInputOverride("loopButtonResponse");
                GameUIRoot.Instance.DisplayPlayerConversationOptions(player, talk, string.Empty, string.Empty);
                // No timeout: the loop polls the UI once per frame until a response exists.
                while (!GameUIRoot.Instance.GetPlayerConversationResponse(out response))
                    yield return null;

                // One extra frame passes after the choice before player state is repaired.
                yield return null;

                FixPostConversationState(player);
                if (speakPoint != null) TextBoxManager.ClearTextBox(speakPoint);
                // Runs after cleanup, so the callback sees restored input; a null callback is
                // skipped.
                onResult?.Invoke(response);
            }
            finally
            {
                try
                {
                    // Cleanup covers all players, not only the one that was prompted.
                    var gm = GameManager.Instance;
                    if (gm != null && gm.AllPlayers != null)
                    {
                        for (int i = 0; i < gm.AllPlayers.Length; i++)
                        {
                            PlayerController p = gm.AllPlayers[i];
                            if (!p) continue;
                            try { p.ClearInputOverride("loopButtonResponse"); } catch { }
                            try { p.CurrentInputState = PlayerInputState.AllInput; } catch { }
                            try { _handlingQueuedAnimRef(p) = false; } catch { }
                            try { _overrideGunAngleRef(p) = null; } catch { }
                        }
                    }
                }
                catch { }

                if (speakPoint != null)
                {
                    try { TextBoxManager.ClearTextBox(speakPoint); } catch { }
                }
            }
        }
    }
}
