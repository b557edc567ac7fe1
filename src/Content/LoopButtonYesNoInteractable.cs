/*
 * A button NPC that, when an in-range player interacts, asks for payment and, once paid, arms the
 * linked rift. The payment is a master round, a key or nothing, depending on the configured mode.
 * Interact works out what the player can pay at that moment and starts the DoPrompt coroutine.
 * DoPrompt runs the choice dialogue, charges through ForgeLoopPayment and shows a closing bark. A
 * _busy flag blocks overlapping conversations. The outline, the chatter sound and the return to
 * the idle clip each run in their own coroutine, whose handle is stopped before that coroutine is
 * started again. The child NPC sprite and animator are looked up lazily and cached.
 */
using System.Collections;
using System.Collections.Generic;
using Dungeonator;
using LoopTheGungeon.Core;
using LoopTheGungeon.Visuals;
using UnityEngine;

namespace LoopTheGungeon.Content
{
    public class LoopButtonYesNoInteractable : BraveBehaviour, IPlayerInteractable
    {
        /// <summary>
        /// Room searched for a requested round that was dropped on the floor.
        /// </summary>
        public RoomHandler ParentRoom;

        /// <summary>
        /// Anchor for prompts and barks, and the preferred point for distance checks; while it is
        /// null, ShowBark shows nothing.
        /// </summary>
        public Transform TalkPoint;

        /// <summary>
        /// Its Armed state picks the dialogue branch, and Arm is called after a successful payment.
        /// While it is null, the armed branch is never taken.
        /// </summary>
        public LoopRiftController Rift;

        /// <summary>
        /// Set by Interact before DoPrompt starts, and cleared by DoPrompt's finally block or by
        /// OnDisable. While set, it blocks new interactions and keeps the outline from being shown.
        /// </summary>
        private bool _busy;

        /// <summary>
        /// Cached by EnsureNpcAnimator together with _npcAnim and _npcSprite.
        /// </summary>
        private Transform _npcTf;

        private tk2dSpriteAnimator _npcAnim;

        private tk2dSprite _npcSprite;

        private Coroutine _talkChatterCo;

        /// <summary>
        /// Loop condition of TalkChatterCR, so clearing it ends the chatter on the next frame even
        /// if the coroutine is not stopped.
        /// </summary>
        private bool _talkChatterRunning;

        private Coroutine _returnIdleCo;

        /// <summary>
        /// Mirrors whether _inRangePlayers is non-empty.
        /// </summary>
        private bool _inRange;

        private Coroutine _outlineCo;

        /// <summary>
        /// Seconds, in real time, before the outline comes back after a conversation.
        /// </summary>
        private const float OUTLINE_RESHOW_DELAY = 2.5f;

        private const string TALK_SFX = "Play_CHR_oldman_voice_01";

        private const string CLIP_IDLE = "button_hell_idle";

        private const string CLIP_TALK = "button_hell_talk";

        private const string CLIP_PRESS = "button_hell_press";

        private bool _hasRequestedMasterRound;

        /// <summary>
        /// PlayerIDX values of the players currently in range. A set keeps repeated enter calls
        /// from adding duplicates, and the outline stays while any player remains.
        /// </summary>
        private readonly HashSet<int> _inRangePlayers = new HashSet<int>();

        /// <summary>
        /// -1 means no round chosen yet; otherwise a value from 1 to 5 after clamping.
        /// </summary>
        private int _requestedMasterRound = -1;

        /// <summary>
        /// Clears the conversation lock, the in-range set and pending idle or chatter work, so a
        /// re-enabled button starts idle and can be talked to.
        /// </summary>
        private void OnDisable()
        {
            if (_talkChatterRunning) { StopTalkChatter(); }
            CancelReturnToIdle();
            _busy = false;
            _inRangePlayers.Clear();
            _inRange = false;
        }
        public float GetDistanceToPoint(Vector2 point)
        {
            // Uses TalkPoint first, then the sprite's world center, then the transform position.
            Vector2 talkPosition = (TalkPoint ? (Vector2)TalkPoint.position : (this.sprite ? this.sprite.WorldCenter : (Vector2)base.transform.position));
            return Vector2.Distance(point, talkPosition);
        }

        /// <summary>
        /// Exceptions from the outline manager are swallowed; with no NPC sprite found, nothing
        /// changes.
        /// </summary>
        private void SetOutline(bool on)
        {
            EnsureNpcAnimator();
            if (_npcSprite == null) { return; }
            try
            {
                if (on)
                {
                    SpriteOutlineManager.AddOutlineToSprite(_npcSprite, Color.white);
                }
                else
                {
                    SpriteOutlineManager.RemoveOutlineFromSprite(_npcSprite, false);
                }
            }
            catch {}
        }

        private void StopOutlineCo()
        {
            if (_outlineCo != null) { StopCoroutine(_outlineCo); _outlineCo = null; }
        }

        /// <summary>
        /// Cancels any pending change first, so only the most recently scheduled outline state ever
        /// applies.
        /// </summary>
        private void ScheduleOutline(bool on, float delay)
        {
            StopOutlineCo();
            _outlineCo = StartCoroutine(OutlineAfterDelay(on, delay));
        }

        private IEnumerator OutlineAfterDelay(bool on, float delay)
        {
            if (delay > 0f)
            {
                // Real-time wait, so time scaling does not stretch the delay.
                yield return new WaitForSecondsRealtime(delay);
            }
            // Showing is checked again after the delay: if every player left or a new conversation
            // began meanwhile, the outline stays off. Hiding is never blocked.
            if (on)
            {
                if (!_inRange) { _outlineCo = null; yield break; }
                if (_busy) { _outlineCo = null; yield break; }
            }
            SetOutline(on);
            _outlineCo = null;
        }

        public float GetOverrideMaxDistance()
        {
            // Fixed maximum interaction distance override of 2.
            return 2f;
        }

        /// <summary>
        /// Registers the player's index; an index that can't be read becomes -1 and is not stored.
        /// The clip is refreshed, and the outline appears unless a conversation is running.
        /// </summary>
        public void OnEnteredRange(PlayerController interactor)
        {
            int idx = -1;
            try { idx = (interactor ? interactor.PlayerIDX : -1); } catch { idx = -1; }
            if (idx >= 0) { _inRangePlayers.Add(idx); }
            _inRange = _inRangePlayers.Count > 0;
            RefreshButtonVisuals();
            if (!_busy) { SetOutline(true); }
        }

        /// <summary>
        /// When one co-op player leaves and another remains, the outline stays. Any pending delayed
        /// outline is cancelled either way.
        /// </summary>
        public void OnExitRange(PlayerController interactor)
        {
            int idx = -1;
            try { idx = (interactor ? interactor.PlayerIDX : -1); } catch { idx = -1; }
            if (idx >= 0) { _inRangePlayers.Remove(idx); }
            _inRange = _inRangePlayers.Count > 0;
            StopOutlineCo();
            if (_inRange)
            {
                if (!_busy) { SetOutline(true); }
            }
            else
            {
                SetOutline(false);
            }
        }

        public string GetAnimationState(PlayerController interactor, out bool shouldBeFlipped)
        {
            // Supplies no animation name and no flip for the interacting player.
            shouldBeFlipped = false;
            return null;
        }

        /// <summary>
        /// Sound emitter, in order of preference: the NPC sprite's object, then this object, then
        /// the primary player. Null only if all three are missing.
        /// </summary>
        private GameObject GetTalkEmitter()
        {
            EnsureNpcAnimator();
            if (_npcSprite != null) { return _npcSprite.gameObject; }
            if (base.gameObject != null) { return base.gameObject; }
            if (!GameManager.Instance?.PrimaryPlayer) { return null; }
            return GameManager.Instance.PrimaryPlayer.gameObject;
        }

        private static void EnsureAkEmitterOnce(GameObject go)
        {
            if (!go) { return; }
            // Adds a Wwise AkGameObj when missing, so PostEvent has a registered game object to
            // play from.
            if (go.GetComponent<AkGameObj>() == null) { go.AddComponent<AkGameObj>(); }
        }

        private void StartTalkChatter(float maxDuration)
        {
            // Restarting stops any earlier chatter first, so only one chatter loop ever runs.
            StopTalkChatter();
            _talkChatterRunning = true;
            _talkChatterCo = StartCoroutine(TalkChatterCR(maxDuration));
        }

        private void StopTalkChatter()
        {
            _talkChatterRunning = false;
            if (_talkChatterCo != null) { StopCoroutine(_talkChatterCo); _talkChatterCo = null; }
        }

        /// <summary>
        /// Posts the talk sound at random 0.03 to 0.05 second intervals of game delta time. It
        /// stops when maxDuration has elapsed or StopTalkChatter clears the flag. Example: 1.5
        /// seconds gives roughly 30 to 50 posts.
        /// </summary>
        private IEnumerator TalkChatterCR(float maxDuration)
        {
            GameObject emitter = GetTalkEmitter();
            if (!emitter) { yield break; }
            EnsureAkEmitterOnce(emitter);
            float elapsed = 0f;
            float nextFireIn = UnityEngine.Random.Range(0.03f, 0.05f);
            while (_talkChatterRunning && elapsed < maxDuration)
            {
                elapsed += BraveTime.DeltaTime;
                nextFireIn -= BraveTime.DeltaTime;
                if (nextFireIn <= 0f)
                {
                    try { AkSoundEngine.PostEvent(TALK_SFX, emitter); } catch {}
                    nextFireIn = UnityEngine.Random.Range(0.03f, 0.05f);
                }
                yield return null;
            }
            _talkChatterRunning = false;
            _talkChatterCo = null;
        }

        /// <summary>
        /// Plays idle, except during a conversation, when the current clip name is played again so
        /// the talk or press clip is not cut to idle.
        /// </summary>
        public void RefreshButtonVisuals()
        {
            EnsureNpcAnimator();
            if (_npcAnim == null) { return; }
            try
            {
                string resumeClip = CLIP_IDLE;
                if (_busy && _npcAnim.CurrentClip != null && !string.IsNullOrEmpty(_npcAnim.CurrentClip.name))
                {
                    resumeClip = _npcAnim.CurrentClip.name;
                }
                _npcAnim.Play(resumeClip);
            }
            catch {}
        }

        /// <summary>
        /// Returns at once once both components are cached. It first looks for a direct child named
        /// NPC_CryoButton, then searches all descendants, inactive ones included. The sprite and
        /// animator come from that child or its children.
        /// </summary>
        private void EnsureNpcAnimator()
        {
            if (_npcAnim != null && _npcSprite != null) { return; }
            if (_npcTf == null)
            {
                try { _npcTf = base.transform.Find("NPC_CryoButton"); } catch { _npcTf = null; }
                if (_npcTf == null)
                {
                    Transform[] ts = GetComponentsInChildren<Transform>(true);
                    for (int i = 0; i < ts.Length; i++)
                    {
                        if (ts[i] && ts[i].name == "NPC_CryoButton") { _npcTf = ts[i]; break; }
                    }
                }
            }
            if (_npcTf == null)
            {
                if (Scaling.DebugSpam) { ETGModConsole.Log("<color=#f55656>[LOOP]</color> <color=#FFFFFF>NPC_CryoButton not found.</color>"); }
                return;
            }
            _npcSprite = _npcTf.GetComponent<tk2dSprite>();
            if (_npcSprite == null) { _npcSprite = _npcTf.GetComponentInChildren<tk2dSprite>(true); }
            _npcAnim = _npcTf.GetComponent<tk2dSpriteAnimator>();
            if (_npcAnim == null) { _npcAnim = _npcTf.GetComponentInChildren<tk2dSpriteAnimator>(true); }
            // Clearing _npcAnim makes every later call search for the components again, and
            // callers that test _npcAnim do nothing meanwhile.
            if (_npcAnim == null || _npcSprite == null || _npcAnim.Library == null)
            {
                if (Scaling.DebugSpam) { ETGModConsole.Log("<color=#f55656>[LOOP]</color> <color=#FFFFFF>NPC_CryoButton missing sprite/anim/library.</color>"); }
                _npcAnim = null;
                return;
            }
            try
            {
                // Applies the button animation override, rebuilds the sprite and refreshes its
                // material before the first idle play; failures are ignored.
                ButtonSpritesOverride.ApplyLoopButtonAnimator(_npcAnim);
                _npcSprite.ForceBuild();
                ModTextures.Tk2dUpdateMaterialSafe(_npcAnim.Sprite);
            }
            catch {}
            try { _npcAnim.enabled = true; } catch {}
            try { _npcAnim.Play(CLIP_IDLE); } catch {}
        }

        private void PlayClip(string clipName)
        {
            EnsureNpcAnimator();
            // Does nothing if the animator, its library or the clip name is missing.
            if (_npcAnim != null && _npcAnim.Library != null && !string.IsNullOrEmpty(clipName))
            {
                _npcAnim.Play(clipName);
            }
        }

        private void CancelReturnToIdle()
        {
            if (_returnIdleCo != null) { StopCoroutine(_returnIdleCo); _returnIdleCo = null; }
        }

        private void ScheduleReturnToIdle(float t)
        {
            // Only the latest requested return to idle stays pending.
            CancelReturnToIdle();
            _returnIdleCo = StartCoroutine(ReturnToIdleAfterSeconds(t));
        }

        private void PlayPressThenIdle()
        {
            PlayClip(CLIP_PRESS);
            // The press clip plays for 1.5 real-time seconds before switching back to idle.
            ScheduleReturnToIdle(1.5f);
        }

        private IEnumerator ReturnToIdleAfterSeconds(float seconds)
        {
            yield return new WaitForSecondsRealtime(seconds);
            PlayClip(CLIP_IDLE);
            _returnIdleCo = null;
        }

        public int RequestedMasterRound => _requestedMasterRound;

        public void SetHasRequestedMasterRound(bool value)
        {
            _hasRequestedMasterRound = value;
        }

        /// <summary>
        /// Any value other than -1 is clamped to 1 to 5, so 0 becomes 1 and 9 becomes 5.
        /// </summary>
        public void SetRequestedMasterRound(int roundNumber)
        {
            if (roundNumber == -1)
            {
                _requestedMasterRound = -1;
                if (Scaling.DebugSpam) { ETGModConsole.Log("<color=#48ff00>[LOOP]</color> <color=#FFFFFF>Loop Button doesn't see any treasures yet.</color>"); }
            }
            else
            {
                _requestedMasterRound = Mathf.Clamp(roundNumber, 1, 5);
                if (Scaling.DebugSpam) { ETGModConsole.Log("<color=#48ff00>[LOOP]</color> " + string.Format("<color=#FFFFFF>Loop Button is requesting MR{0}.</color>", _requestedMasterRound)); }
            }
        }

        /// <summary>
        /// Ignored while a conversation runs, in the foyer, or when the interactor's index is not
        /// in the in-range set. It snapshots whether the player has the currency and can afford it,
        /// and DoPrompt builds its options from that snapshot.
        /// </summary>
        public void Interact(PlayerController interactor)
        {
            if (_busy) { return; }
            if (interactor == null) { return; }
            GameManager gm = GameManager.Instance;
            if (gm == null || gm.IsFoyer) { return; }

            int playerIdx = (interactor != null) ? interactor.PlayerIDX : -1;
            if (playerIdx < 0 || !_inRangePlayers.Contains(playerIdx))
            {
                return;
            }

            GunfigManager.PaymentMode mode = GunfigManager.GetCurrentPaymentMode();
            int requestedMasterRound = RequestedMasterRound;
            bool hadCurrencyAtInteractionStart = false;
            bool couldOfferAtInteractionStart = true;

            if (mode == GunfigManager.PaymentMode.MasterRound)
            {
                // No round requested yet: choose one at random among the rounds any player holds,
                // in the same way as DetermineRequestedMasterRound, and keep it for later
                // interactions. When none is held, it stays -1.
                if (requestedMasterRound == -1)
                {
                    List<int> heldRounds = new List<int>();
                    for (int round = 1; round <= 5; round++)
                    {
                        if (ForgeLoopPayment.HasMasterRound(interactor, round))
                        {
                            heldRounds.Add(round);
                        }
                    }
                    if (heldRounds.Count > 0)
                    {
                        int index = UnityEngine.Random.Range(0, heldRounds.Count);
                        int selected = heldRounds[index];
                        SetRequestedMasterRound(selected);
                        requestedMasterRound = selected;
                        _hasRequestedMasterRound = true;
                    }
                }
                else if (requestedMasterRound > 0 && !ForgeLoopPayment.HasMasterRound(interactor, requestedMasterRound) &&
                         !ForgeLoopPayment.IsMasterRoundDroppedInRoom(requestedMasterRound, ParentRoom))
                {
                    _hasRequestedMasterRound = false;
                }

                hadCurrencyAtInteractionStart = requestedMasterRound != -1 && ForgeLoopPayment.HasMasterRound(interactor, requestedMasterRound);
                couldOfferAtInteractionStart = requestedMasterRound != -1 && ForgeLoopPayment.CanOfferMasterRound(interactor, requestedMasterRound);
            }
            else if (mode == GunfigManager.PaymentMode.Key)
            {
                hadCurrencyAtInteractionStart = ForgeLoopPayment.HasKey(interactor);
                // Health does not limit key payments.
                couldOfferAtInteractionStart = true;
            }
            else
            {
                // Free mode always counts as paid and affordable.
                hadCurrencyAtInteractionStart = true;
                couldOfferAtInteractionStart = true;
            }

            // Set before the coroutine starts, so a second Interact in the same frame returns
            // early.
            _busy = true;

            StartCoroutine(DoPrompt(interactor, requestedMasterRound, hadCurrencyAtInteractionStart, couldOfferAtInteractionStart, mode));
        }

        /// <summary>
        /// Choices come from the snapshot taken in Interact, but the payment is checked again when
        /// Yes is picked, because the prompt may stay open for a while. The finally block always
        /// clears _busy, stops the chatter and, if a player is still in range, brings back the
        /// outline after the delay.
        /// </summary>
        private IEnumerator DoPrompt(PlayerController interactor, int requestedMasterRound, bool hadCurrencyAtInteractionStart, bool couldOfferAtInteractionStart, GunfigManager.PaymentMode mode)
        {
            bool gotResult = false;
            int selectedIndex = -1;
            try
            {
                try { SpriteOutlineManager.RemoveOutlineFromSprite(_npcSprite, false); }
                catch { }

                // Already armed: the player only acknowledges, and nothing is charged.
                if (Rift != null && Rift.Armed)
                {
                    PlayClip(CLIP_TALK);
                    StartTalkChatter(1.5f);
                    CryoStylePrompts.Start(this, interactor, TalkPoint, LoopButtonDialogue.ARMED_BUTTON, new string[] { LoopButtonDialogue.ARMED_PLAYER }, delegate (int result)
                    {
                        gotResult = true;
                        selectedIndex = result;
                    });
                    while (!gotResult)
                    {
                        // Stops waiting if the button is destroyed or its object deactivated, so
                        // the callback is never awaited forever.
                        if (!this || !gameObject || !gameObject.activeInHierarchy) { yield break; }
                        yield return null;
                    }
                    yield return null;
                    ShowBark(LoopButtonDialogue.ArmedConfirm);
                    ScheduleReturnToIdle(0.15f);
                }
                else
                {
                    string prompt = LoopButtonDialogue.UnarmedButton(requestedMasterRound, mode);
                    string[] options;
                    if (!hadCurrencyAtInteractionStart && mode != GunfigManager.PaymentMode.Free)
                    {
                        options = new string[] { LoopButtonDialogue.NO_CURRENCY_OPTION };
                    }
                    else if (mode == GunfigManager.PaymentMode.MasterRound && !couldOfferAtInteractionStart)
                    {
                        options = new string[] { LoopButtonDialogue.TOO_FRAIL_OPTION };
                    }
                    else
                    {
                        options = new string[] { LoopButtonDialogue.YesOption(requestedMasterRound, mode), LoopButtonDialogue.NO_OPTION };
                    }
                    PlayClip(CLIP_TALK);
                    StartTalkChatter(1.5f);
                    CryoStylePrompts.Start(this, interactor, TalkPoint, prompt, options, delegate (int result)
                    {
                        gotResult = true;
                        selectedIndex = result;
                    });

                    while (!gotResult)
                    {
                        if (!this || !gameObject || !gameObject.activeInHierarchy) { yield break; }
                        yield return null;
                    }
                    yield return null;

                    // The single-option cases end here whatever the chosen index, so index 0 never
                    // means Yes for them.
                    if (!hadCurrencyAtInteractionStart && mode != GunfigManager.PaymentMode.Free)
                    {
                        ShowBark(LoopButtonDialogue.NO_CURRENCY_CONFIRM);
                        ScheduleReturnToIdle(0.15f);
                        yield break;
                    }
                    if (mode == GunfigManager.PaymentMode.MasterRound && !couldOfferAtInteractionStart)
                    {
                        ShowBark(LoopButtonDialogue.TOO_FRAIL_CONFIRM);
                        ScheduleReturnToIdle(0.15f);
                        yield break;
                    }

                    // Index 0 is Yes; any other index is treated as No.
                    if (selectedIndex == 0)
                    {
                        bool paid = false;
                        if (mode == GunfigManager.PaymentMode.MasterRound)
                        {
                            // Checked again because health, armor or held items may have changed
                            // while the prompt was open. A failed check leaves paid false, and the
                            // failure bark is shown.
                            if (ForgeLoopPayment.CanOfferMasterRound(interactor, requestedMasterRound))
                            {
                                paid = ForgeLoopPayment.TryPayForLoop(interactor, requestedMasterRound);
                            }
                        }
                        else if (mode == GunfigManager.PaymentMode.Key)
                        {
                            paid = ForgeLoopPayment.TryPayKey(interactor);
                        }
                        else
                        {
                            paid = true;
                        }

                        if (!paid)
                        {
                            ShowBark(LoopButtonDialogue.PaymentFailed(requestedMasterRound, mode));
                            ScheduleReturnToIdle(0.15f);
                            yield break;
                        }

                        // Arms the rift first, then plays the press clip, which returns to idle
                        // after 1.5 seconds.
                        Rift?.Arm();
                        PlayPressThenIdle();
                        ShowBark(LoopButtonDialogue.YES_CONFIRM);
                    }
                    else
                    {
                        ShowBark(LoopButtonDialogue.NO_CONFIRM);
                        ScheduleReturnToIdle(0.15f);
                    }
                }
            }
            finally
            {
                StopTalkChatter();
                _busy = false;
                if (_inRange)
                {
                    ScheduleOutline(true, OUTLINE_RESHOW_DELAY);
                }
            }
        }

        /// <summary>
        /// Bark lasting two seconds by default, placed at TalkPoint offset 5 units along negative z
        /// and tied to that transform. Null or empty text shows nothing.
        /// </summary>
        private void ShowBark(string text, float seconds = 2f)
        {
            if (TalkPoint == null) { return; }
            if (string.IsNullOrEmpty(text)) { return; }
            TextBoxManager.ShowTextBox(
                TalkPoint.position + new Vector3(0f, 0f, -5f),
                TalkPoint,
                seconds,
                text,
                string.Empty,
                false,
                TextBoxManager.BoxSlideOrientation.NO_ADJUSTMENT,
                false,
                false
            );
        }
    }
}
