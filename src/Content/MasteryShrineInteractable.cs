/*
 * Runs a shrine where players give up items listed in LoopManager.MASTER_ROUND_IDS, subject to
 * LoopManager's per-loop consumption checks, and receive a reward chosen by the item's index. It
 * also keeps a per-player count of offers that unlocks titles and chest or item rewards at 5, 10,
 * 15, 20, 25 and 50. Range callbacks and a 0.05 s real-time poll in Update keep an outline and six
 * badge sprites matched to the nearest in-range player who may use the shrine, and swap the shrine
 * art when no living player can. Interact starts one HandleInteractCR per player, which runs
 * tablet prompts built on PromptBottomIndex, consumes the chosen item, grants its reward, adds a
 * credit and queues milestones. PresentPendingMilestonesCR shows those milestones after the
 * offering loop ends. Per-player progress lives on components attached to the player's GameObject,
 * while the in-range set, busy set and pending queue live on the shrine and are wiped by
 * SafeTeardown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Dungeonator;
using LoopTheGungeon.Core;
using LoopTheGungeon.Visuals;

namespace LoopTheGungeon.Content
{
    /// <summary>
    /// Implements IPlayerInteractable, so the game's interaction system supplies the range
    /// callbacks, distance queries and Interact calls; sprite and specRigidbody come from the
    /// BraveBehaviour base.
    /// </summary>
    public class MasteryShrineInteractable : BraveBehaviour, IPlayerInteractable
    {
        /* Fields & Properties */

        public RoomHandler ParentRoom;
        /// <summary>
        /// Anchor for every stone tablet and the key for TextBoxManager checks; Interact does
        /// nothing while it is unset, and a text box already open at this point blocks a new
        /// interaction.
        /// </summary>
        public Transform TalkPoint;

        /// <summary>
        /// Chosen by PickActiveInteractor on each refresh; it can be a player who cannot use the
        /// shrine right now, when no in-range player can.
        /// </summary>
        private PlayerController _activeInteractor;
        /// <summary>
        /// Real-time deadline for the next Update refresh; setting it to 0 makes the next Update
        /// refresh at once.
        /// </summary>
        private float _nextVisualPoll;
        private const float VISUAL_POLL = 0.05f;

        /// <summary>
        /// PlayerIDX values of players inside interaction range; _playerInRange caches whether this
        /// set is non-empty so Update can return early.
        /// </summary>
        private readonly HashSet<int> _playersInRange = new HashSet<int>();
        /// <summary>
        /// PlayerIDX values with a HandleInteractCR running; Interact refuses a second one for the
        /// same player until that coroutine's finally block removes the entry.
        /// </summary>
        private readonly HashSet<int> _busyPlayers = new HashSet<int>();

        /// <summary>
        /// One badge sprite per index, built lazily by EnsureMrBadges; a slot stays null when its
        /// texture or sprite definition could not be made.
        /// </summary>
        private tk2dBaseSprite[] _mrBadgeSpr;
        private bool _mrBadgesReady;
        private const string MR_BADGE_HOLDER = "LOOP_MR_BADGES";
        /// <summary>
        /// Badge offsets relative to the holder object, which sits at the centre of the statue
        /// sprite's untrimmed bounds; entry i belongs to bit i of the inventory mask.
        /// </summary>
        private static readonly Vector3[] MR_BADGE_LOCAL_POS =
        {
            new Vector3( 0.40f,  2.30f, 0f), // MR1 topish
            new Vector3( 0.15f,  2.10f, 0f), // MR2 lower & back
            new Vector3(-0.10f,  2.20f, 0f), // MR3 middle
            new Vector3(-0.40f,  1.90f, 0f), // MR4 in front
            new Vector3(-0.45f,  2.40f, 0f), // MR5 top
            new Vector3( 0.05f,  3.00f, 0f), // MR6 TOP
        };
        /// <summary>
        /// Six indexes, and MR_MASK (binary 111111) keeps only their bits, so any entry of
        /// MASTER_ROUND_IDS past index 5 is ignored by every mask in this class.
        /// </summary>
        private static int MR_COUNT => 6;
        private static int MR_MASK => 63;
        /// <summary>
        /// Armor a Robot player loses per offer; RobotCanPayOfferCost also requires more armor than
        /// this before any offer is allowed.
        /// </summary>
        private const int ROBOT_OFFER_COST = 1;

        /// <summary>
        /// Static caches shared by all shrines, filled on first use from pickup prefabs.
        /// </summary>
        private static GameObject _cachedHealVFX;
        private static GameObject _cachedArmorVFX;
        private static readonly Color OutlineInteractable =
            new Color(0.81f, 0.49f, 0.21f, 1f);
        /// <summary>
        /// Name of the child whose sprite gets the outline; the shrine's own sprite is the
        /// fallback.
        /// </summary>
        private const string OutlineWantedName = "shrine_Base";
        private bool _outlinePartsCached;

        private bool _playerInRange;
        private readonly List<tk2dBaseSprite> _outlineParts = new List<tk2dBaseSprite>(3);
        private PlayerController _lastInteractorInRange;


        private bool _tornDown;

        /// <summary>
        /// Milestone presentations keyed by PlayerIDX, appended by ProcessNewMilestones during the
        /// offer loop and drained once by PresentPendingMilestonesCR.
        /// </summary>
        private readonly Dictionary<int, List<PendingMilestonePresentation>> _pendingMilestones =
            new Dictionary<int, List<PendingMilestonePresentation>>();

        /// <summary>
        /// Chest qualities the spend-tier rolls can return; None is never rolled and maps to no
        /// prefab.
        /// </summary>
        private enum ShrineChestTier
        {
            None = 0,
            B = 1,
            Synergy = 2,
            A = 3,
            S = 4
        }
        private struct ChestWeight
        {
            public ShrineChestTier Tier;
            public float Weight;
            public ChestWeight(ShrineChestTier tier, float weight)
            {
                Tier = tier;
                Weight = weight;
            }
        }
        /// <summary>
        /// Text for one title option: the title, the tablet line and the single button label.
        /// </summary>
        private struct TierVariant
        {
            public string Title;
            public string Line;
            public string Prompt;

            public TierVariant(string title, string line, string prompt)
            {
                Title = title;
                Line = line;
                Prompt = prompt;
            }
        }

        /// <summary>
        /// Per-player progress kept on the player's GameObject, so every shrine that player uses
        /// reads the same values. TotalCreditsSpent counts completed offers,
        /// LastTitleMilestoneShown is the highest supported milestone already queued,
        /// SpendTierChoiceBits holds the rolled title variant per tier in 3-bit slots, and
        /// SpendTierRewardMask holds one bit per tier whose reward has been granted.
        /// </summary>
        public sealed class ShrineCreditSpendMarker : MonoBehaviour
        {
            public int TotalCreditsSpent;
            public int LastTitleMilestoneShown;
            public int SpendTierChoiceBits;
            public int SpendTierRewardMask;
        }
        /// <summary>
        /// Rank label plus the pool of variants from which one is picked, once per player, for that
        /// tier.
        /// </summary>
        private struct TierDefinition
        {
            public string RankPrefix;
            public TierVariant[] Variants;

            public TierDefinition(string rankPrefix, TierVariant[] variants)
            {
                RankPrefix = rankPrefix;
                Variants = variants;
            }
        }
        /// <summary>
        /// Snapshot of the text for one reached milestone, queued so it can be shown after the
        /// offering loop ends.
        /// </summary>
        private sealed class PendingMilestonePresentation
        {
            public int Milestone;
            public string RankPrefix;
            public string Title;
            public string Line;
            public string Prompt;
        }

        /// <summary>
        /// Holds the Coolness added by the index-3 reward. A single StatModifier is created on
        /// first use and added to the player's ownerlessStatModifiers; later calls only overwrite
        /// its amount with the running Stacks total, so two offers give one modifier worth +6
        /// rather than two worth +3.
        /// </summary>
        private sealed class ShrineCoolnessMarker : MonoBehaviour
        {
            public float Stacks;
            public StatModifier Modifier;
            public void EnsureApplied(PlayerController p)
            {
                if (!p) return;
                if (Modifier == null)
                {
                    Modifier = new StatModifier
                    {
                        statToBoost = PlayerStats.StatType.Coolness,
                        amount = Stacks,
                        modifyType = StatModifier.ModifyMethod.ADDITIVE
                    };
                    p.ownerlessStatModifiers.Add(Modifier);
                }
                else
                {
                    Modifier.amount = Stacks;
                }
            }

            /// <summary>
            /// A changed modifier amount only takes effect once stats are recalculated; any
            /// exception from the recalculation is swallowed.
            /// </summary>
            public void Recalc(PlayerController p)
            {
                try
                {
                    p.stats.RecalculateStats(p, false, false);
                }
                catch { }
            }
        }

        /// <summary>
        /// Same pattern as ShrineCoolnessMarker but for Curse; ApplyCurseCleanse drives Stacks
        /// negative.
        /// </summary>
        private sealed class ShrineCurseMarker : MonoBehaviour
        {
            public float Stacks;
            public StatModifier Modifier;

            public void EnsureApplied(PlayerController p)
            {
                if (!p) return;
                if (Modifier == null)
                {
                    Modifier = new StatModifier
                    {
                        statToBoost = PlayerStats.StatType.Curse,
                        amount = Stacks,
                        modifyType = StatModifier.ModifyMethod.ADDITIVE
                    };
                    p.ownerlessStatModifiers.Add(Modifier);
                }
                else
                {
                    Modifier.amount = Stacks;
                }
            }

            public void Recalc(PlayerController p)
            {
                try
                {
                    p.stats.RecalculateStats(p, false, false);
                }
                catch { }
            }
        }

        /// <summary>
        /// Counts index-5 rewards given to this player; GrantHellRageReward keeps it between 0 and
        /// 999.
        /// </summary>
        public sealed class ShrineRageMarker : MonoBehaviour
        {
            public int Stacks;
        }

        /* MonoBehaviour Lifecycle & Internal Cleanup */

        private void Update()
        {
            // Polling only runs while someone is in range; when the last player leaves,
            // OnExitRange clears the visuals instead.
            if (!_playerInRange)
                return;

            // Uses real time, so the 0.05 s poll keeps the same rate when game time is scaled.
            if (Time.realtimeSinceStartup >= _nextVisualPoll)
            {
                _nextVisualPoll = Time.realtimeSinceStartup + VISUAL_POLL;
                RefreshVisualsNow(forceClearIfNone: true);
            }
        }

        /// <summary>
        /// Disabling tears down the same way as destroying.
        /// </summary>
        private void OnDisable()
        {
            SafeTeardown();
        }

        public override void OnDestroy()
        {
            SafeTeardown();
            base.OnDestroy();
        }

        /// <summary>
        /// Runs at most once per component because of _tornDown, whether reached from OnDisable or
        /// OnDestroy. Each step has its own try so one failing step still lets the rest run;
        /// stopping coroutines ends any open interaction, and the busy set is emptied directly so
        /// no player stays marked busy.
        /// </summary>
        private void SafeTeardown()
        {
            if (_tornDown) return;
            _tornDown = true;

            try { StopAllCoroutines(); } catch { }

            try { _busyPlayers.Clear(); } catch { }
            try { _playersInRange.Clear(); } catch { }
            try { _pendingMilestones.Clear(); } catch { }

            _playerInRange = false;
            _activeInteractor = null;
            _lastInteractorInRange = null;
            _nextVisualPoll = 0f;

            try { ClearOutline(); } catch { }
            try { ClearMrBadges(); } catch { }
        }

        /* Static VFX Helpers */

        private static GameObject GetHealVFX()
        {
            // Looks up pickup 85 only while the cache is empty; if the lookup or the HealthPickup
            // cast fails, null is returned and the next call tries again.
            if (_cachedHealVFX == null)
            {
                var heartPickup = PickupObjectDatabase.GetById(85) as HealthPickup;
                if (heartPickup != null)
                    _cachedHealVFX = heartPickup.healVFX;
            }
            return _cachedHealVFX;
        }

        private static GameObject GetArmorVFX()
        {
            // Same lazy pattern as GetHealVFX, reading armorVFX from pickup 120 instead.
            if (_cachedArmorVFX == null)
            {
                var armorPickup = PickupObjectDatabase.GetById(120) as HealthPickup;
                if (armorPickup != null)
                    _cachedArmorVFX = armorPickup.armorVFX;
            }
            return _cachedArmorVFX;
        }

        /* IPlayerInteractable & Distance Logic */

        public float GetDistanceToPoint(Vector2 point)
        {
            // Without a sprite the shrine reports a fixed distance of 100.
            if (!sprite)
                return 100f;

            // Distance is measured to the nearest point of the collider rectangle rather than its
            // centre, then divided by 1.5, so a point 3 units from the collider edge reports 2.
            Vector3 closestPoint = BraveMathCollege.ClosestPointOnRectangle(point, base.specRigidbody.UnitBottomLeft, base.specRigidbody.UnitDimensions);
            return Vector2.Distance(point, closestPoint) / 1.5f;
        }

        public float GetOverrideMaxDistance()
        {
            return -1f;
        }

        /* IPlayerInteractable & Range Callbacks */

        public void OnEnteredRange(PlayerController interactor)
        {
            // A null or destroyed interactor is ignored.
            if (!interactor)
                return;

            // Set semantics make a repeated enter call for the same player harmless.
            _playersInRange.Add(interactor.PlayerIDX);
            _playerInRange = _playersInRange.Count > 0;
            // Zeroing the deadline also lets the next Update refresh, on top of the immediate
            // refresh here.
            _nextVisualPoll = 0f;
            RefreshVisualsNow(forceClearIfNone: true);
        }

        public void OnExitRange(PlayerController interactor)
        {
            // A null interactor removes nothing but still re-evaluates the range state below.
            if (interactor != null)
                _playersInRange.Remove(interactor.PlayerIDX);

            _playerInRange = _playersInRange.Count > 0;

            // Last player gone: drop both interactor references and hide the outline and badges;
            // Update stops polling because _playerInRange is now false.
            if (!_playerInRange)
            {
                _activeInteractor = null;
                _lastInteractorInRange = null;
                ClearOutline();
                ClearMrBadges();
                return;
            }

            // Another player is still in range, so the active interactor is re-picked among those
            // left.
            _nextVisualPoll = 0f;
            RefreshVisualsNow(forceClearIfNone: true);
        }

        /// <summary>
        /// No interaction animation and no flip for any interactor.
        /// </summary>
        public string GetAnimationState(PlayerController interactor, out bool shouldBeFlipped)
        {
            shouldBeFlipped = false;
            return string.Empty;
        }

        /// <summary>
        /// Reapplies outline and badges for the last chosen interactor when someone is in range,
        /// otherwise hides both; unlike RefreshVisualsNow it does not pick a new interactor.
        /// </summary>
        public void SetUnspentState()
        {
            if (_playerInRange && _lastInteractorInRange)
            {
                SetOutlineForInteractor(_lastInteractorInRange);
                SetMrBadgesForInteractor(_lastInteractorInRange);
            }
            else
            {
                ClearOutline();
                ClearMrBadges();
            }
        }

        /* Interaction Entry Point */

        public void Interact(PlayerController interactor)
        {
            // Every failed guard simply ignores the press, with no sound or message.
            if (!interactor) return;
            if (!TalkPoint) return;
            // An open text box at TalkPoint means a tablet is already showing, so a second press
            // cannot stack dialogs.
            if (TextBoxManager.HasTextBox(TalkPoint)) return;

            // Loop count is floored at 0; the shrine does nothing until Scaling.Loops is at least
            // 1.
            int loopsNow = Mathf.Max(0, Scaling.Loops);
            if (loopsNow <= 0) return;

            int pid = interactor.PlayerIDX;
            // The busy entry added next is removed only in HandleInteractCR's finally block.
            if (_busyPlayers.Contains(pid)) return;

            _busyPlayers.Add(pid);
            StartCoroutine(HandleInteractCR(interactor));
        }

        /* Visual Update & Outlines */
        private void CacheOutlinePartsIfNeeded()
        {
            if (_outlinePartsCached) return;   // set TRUE even if cache fails
            _outlinePartsCached = true;

            try
            {
                // Tries the named child's own sprite first, then any sprite below it including
                // inactive ones; at most one part is stored.
                var baseTransform = transform.Find(OutlineWantedName);
                if (baseTransform)
                {
                    var spr = baseTransform.GetComponent<tk2dBaseSprite>();
                    if (spr)
                    {
                        _outlineParts.Add(spr);
                        return;
                    }

                    spr = baseTransform.GetComponentInChildren<tk2dBaseSprite>(true);
                    if (spr)
                    {
                        _outlineParts.Add(spr);
                        return;
                    }
                }
            }
            catch { }
            // Reached when the child is absent, has no sprite, or the search threw; the shrine's
            // own sprite becomes the outlined part if it exists.
            if (_outlineParts.Count == 0 && this.sprite != null)
                _outlineParts.Add(this.sprite);
        }

        private void SetOutlineForInteractor(PlayerController interactor)
        {
            CacheOutlinePartsIfNeeded();
            if (!interactor) { ClearOutline(); return; }
            // Players who cannot use the shrine right now get no outline, even when they are the
            // chosen interactor.
            if (!CanInteractNow(interactor)) { ClearOutline(); return; }

            // Each poll removes and re-adds the outline, leaving every cached part in the
            // OutlineInteractable colour.
            for (int i = 0; i < _outlineParts.Count; i++)
            {
                var s = _outlineParts[i];
                if (!s) continue;
                SpriteOutlineManager.RemoveOutlineFromSprite(s, false);
                SpriteOutlineManager.AddOutlineToSprite(s, OutlineInteractable);
            }
        }

        private void ClearOutline()
        {
            // Calls the cache first so clearing works even before any outline was set.
            CacheOutlinePartsIfNeeded();
            for (int i = 0; i < _outlineParts.Count; i++)
            {
                var s = _outlineParts[i];
                if (s) SpriteOutlineManager.RemoveOutlineFromSprite(s, false);
            }
        }

        /* Player Validation & Global Gating */

        private static bool IsAlivePlayer(PlayerController p)
        {
            try { return p && p.healthHaver != null && p.healthHaver.IsAlive; }
            catch { return false; }
        }

        /// <summary>
        /// True when at least one living player passes LoopManager's per-floor check; no
        /// GameManager, no players or any exception counts as false. ApplySpentVisualGlobal uses
        /// the negation to pick the exhausted art.
        /// </summary>
        public static bool AnyAlivePlayerCanUseShrine()
        {
            try
            {
                var gm = GameManager.Instance;
                if (gm == null) return false;

                var players = gm.AllPlayers;
                if (players == null || players.Length == 0) return false;

                for (int i = 0; i < players.Length; i++)
                {
                    var p = players[i];
                    if (!IsAlivePlayer(p)) continue;

                    if (LoopManager.CanUseMasteryShrineThisFloor1(p))
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// The same three conditions gate outline, badges and the active-interactor choice: a
        /// living player, at least one loop, and LoopManager's per-floor permission.
        /// </summary>
        private bool CanInteractNow(PlayerController p)
        {
            if (!p) return false;
            if (Mathf.Max(0, Scaling.Loops) <= 0) return false;
            if (!IsAlivePlayer(p)) return false;
            return LoopManager.CanUseMasteryShrineThisFloor1(p);
        }

        /* Input Prompts */

        private IEnumerator PromptChooseOneMrToOffer(PlayerController p, int eligibleMask, Action<int> onPickedIdx0)
        {
            // Cycles a tablet through the eligible indexes one at a time and reports the accepted
            // index through onPickedIdx0, or -1 when the player walks away or nothing is eligible;
            // the callback is the result channel because a coroutine cannot return a value.
            eligibleMask &= MR_MASK;

            // Bit i of the mask becomes index i; for example mask 0b010100 gives the list [2, 4].
            var eligible = new List<int>(MR_COUNT);
            for (int idx = 0; idx < MR_COUNT; idx++)
                if ((eligibleMask & (1 << idx)) != 0)
                    eligible.Add(idx);

            if (eligible.Count == 0)
            {
                onPickedIdx0?.Invoke(-1);
                yield break;
            }

            eligible.Sort();
            int cursor = 0;

            // Computed once before the loop; when no eligible index would do anything, the decline
            // button becomes Walk away rather than Choose Another.
            bool anyEffective = false;
            for (int i = 0; i < eligible.Count; i++)
            {
                if (IsMrOfferEffective(p, eligible[i]))
                {
                    anyEffective = true;
                    break;
                }
            }

            int idx0;
            while (true)
            {
                idx0 = eligible[cursor];

                // Futile offers are still shown, with a different button label, so the player sees
                // the index and its reward text.
                bool eff = IsMrOfferEffective(p, idx0);
                string rewardLine = PreviewMrRewardLineSmart(p, idx0);

                string masteryName = MasteryNameByPickupId(LoopManager.MASTER_ROUND_IDS[idx0]);

                TextBoxManager.ShowStoneTablet(
                    TalkPoint.position,
                    TalkPoint,
                    duration: -1f,
                    message:
                        "*-- --- {wj}PROVE YOUR MASTERY{w} --- --*\n\n"
                      + "Offer your " + masteryName + ": " + MrIconTag_Tablet(idx0) + "\n\n"
                      + rewardLine + "\n",
                    isUI: true,
                    useCurrencyIcon: false
                );

                string accept = eff
                    ? "<Offer " + MrIconTag_Button(idx0) + ">"
                    : "<Futile Offer " + MrIconTag_Button(idx0) + ">";

                // Choose Another only appears when there are two or more indexes and at least one
                // of them would have an effect.
                string decline = !anyEffective
                    ? "<Walk away>"
                    : (eligible.Count > 1 ? "<Choose Another>" : "<Walk away>");

                int choice = -1;
                yield return StartCoroutine(PromptBottomIndex(p, accept, decline, r => choice = r));
                // Each answer closes the tablet before the next one is drawn or the caller
                // continues.
                TextBoxManager.ClearTextBox(TalkPoint);

                // Decline either leaves with -1 or steps to the next index, wrapping from the last
                // back to the first, e.g. from 4 back to 2 in [2, 4].
                if (choice == 1)
                {
                    if (!anyEffective || eligible.Count <= 1)
                    {
                        onPickedIdx0?.Invoke(-1);
                        yield break;
                    }

                    cursor = (cursor + 1) % eligible.Count;
                    continue;
                }

                // Any response other than accept or decline redraws the same index.
                if (choice != 0)
                    continue;

                // Accepting a futile offer plays a refusal sound and redraws the same index
                // instead of returning it.
                if (!IsMrOfferEffective(p, idx0))
                {
                    try { AkSoundEngine.PostEvent("Play_OBJ_purchase_unable_01", p.gameObject); } catch { }
                    continue;
                }

                break;
            }

            onPickedIdx0?.Invoke(idx0);
        }

        /// <summary>
        /// Shows a prompt and discards its answer, for screens that only need acknowledging.
        /// </summary>
        private IEnumerator PromptBottom(PlayerController p, string acceptText, string declineText)
        {
            int dummy = -1;
            yield return StartCoroutine(PromptBottomIndex(p, acceptText, declineText, r => dummy = r));
        }

        /* MR Reward Logic (Offer Effective + Rewards + Dialogue) */

        private static bool IsMrOfferEffective(PlayerController p, int mrIdx0)
        {
            // Out-of-range indexes are clamped into 0..5 rather than rejected.
            mrIdx0 = Mathf.Clamp(mrIdx0, 0, MR_COUNT - 1);
            if (!p) return false;

            float curse = 0f;
            try { curse = p.stats.GetStatValue(PlayerStats.StatType.Curse); } catch { }

            // Index 2 heals non-Robot players, so it only counts when health is missing: 2.5 of 3
            // leaves 0.5 missing and is effective, full health is not. A Robot always qualifies
            // because it gets a different reward for this index.
            if (mrIdx0 == 2)
            {
                if (p.characterIdentity == PlayableCharacters.Robot) return true;
                if (p.healthHaver == null) return false;
                try
                {
                    float cur = p.healthHaver.GetCurrentHealth();
                    float max = p.healthHaver.GetMaxHealth();
                    var missing = max - cur;
                    if (missing > 0.001f) return true;
                }
                catch { }
                return false;
            }

            // Index 4 lowers Curse, so it needs some Curse to remove; a failed stat read leaves
            // curse at 0 and makes the offer futile.
            if (mrIdx0 == 4)
                return curse > 0.001f;

            // Every other index always has an effect.
            return true;
        }

        /// <summary>
        /// Returns the reward text shown under the offered index, following the same Robot and
        /// non-Robot branches GrantMrRewardByIndex takes for that player.
        /// </summary>
        private static string PreviewMrRewardLineSmart(PlayerController p, int mrIdx0)
        {
            mrIdx0 = Mathf.Clamp(mrIdx0, 0, MR_COUNT - 1);

            switch (mrIdx0)
            {
                case 0: return "and be {wj}blanked{w}: +3 [sprite \"ui_blank\"]";
                case 1:
                    if (p.characterIdentity == PlayableCharacters.Robot)
                        return "and be {wj}shielded{w}: +3 [sprite \"loop_glass\"]";
                    return "and be {wj}shielded{w}: +3 [sprite \"armor_money_icon_001\"]";
                case 2:
                    if (p.characterIdentity == PlayableCharacters.Robot)
                        return "and be {wj}junked{w}: +2 [sprite \"poopsack_001\"]";
                    return "and be {wj}rejuvenated{w}: +3 [sprite \"heart_big_idle_001\"]";
                case 3:
                    return "and be {wj}cooled{w}: +3 [sprite \"loop_coolness\"]";
                case 4:
                    return "and be {wj}cleansed{w}: -3 [sprite \"loop_curse\"]";
                case 5:
                    {
                        // The damage shown scales with current rage stacks, with zero treated as
                        // one: 0 or 1 stacks show +50%, 3 stacks show +150%.
                        int rageStacks = HellRage.GetRageStacks(p);
                        int dmg = 50 * Mathf.Max(1, rageStacks);
                        string body =
                            $"+{dmg}% damage [sprite \"loop_rage\"]\n" +
                            "on combat start";

                        return "and unleash {wj}Rage{w}: " + body;
                    }
            }

            return string.Empty;
        }

        /// <summary>
        /// Applies the reward for one index. Each side effect has its own try, so a failing sound
        /// or stat call does not cancel the rest, and rewards add to earlier offers rather than
        /// replacing them.
        /// </summary>
        private static void GrantMrRewardByIndex(PlayerController p, int mrIdx0)
        {
            if (!p || p.healthHaver == null) return;

            mrIdx0 = Mathf.Clamp(mrIdx0, 0, MR_COUNT - 1);

            var heal = GetHealVFX();
            var armor = GetArmorVFX();

            bool isRobot = (p.characterIdentity == PlayableCharacters.Robot);
            // Both prefab lookups run for every index, including those that do not use them.
            var scrap = PickupObjectDatabase.GetById(127).gameObject;
            var glass = PickupObjectDatabase.GetById(565).gameObject;


            switch (mrIdx0)
            {
                case 0:
                    try { p.Blanks += 3; } catch { }
                    try { AkSoundEngine.PostEvent("Play_OBJ_silenceblank_use_01", p.gameObject); } catch { }
                    break;

                // A Robot receives three of pickup 565 in place of three armor; the armor effect
                // plays either way.
                case 1:
                    if (isRobot)
                    {
                        try { LootEngine.TryGivePrefabToPlayer(glass, p, false); } catch { }
                        try { LootEngine.TryGivePrefabToPlayer(glass, p, false); } catch { }
                        try { LootEngine.TryGivePrefabToPlayer(glass, p, false); } catch { }

                        if (armor != null)
                            p.PlayEffectOnActor(armor, Vector3.zero);
                    }
                    else
                    {
                        try { p.healthHaver.Armor += 3f; } catch { }
                        if (armor != null)
                            p.PlayEffectOnActor(armor, Vector3.zero);

                        try { AkSoundEngine.PostEvent("Play_OBJ_heal_heart_01", p.gameObject); } catch { }
                    }
                    break;

                // A Robot receives two of pickup 127 in place of healing, and sees the armor
                // effect rather than the heal effect.
                case 2:
                    if (isRobot)
                    {
                        try { LootEngine.TryGivePrefabToPlayer(scrap, p, false); } catch { }
                        try { LootEngine.TryGivePrefabToPlayer(scrap, p, false); } catch { }

                        if (armor != null)
                            p.PlayEffectOnActor(armor, Vector3.zero);
                    }
                    else
                    {
                        try { p.healthHaver.ApplyHealing(3f); } catch { }
                        if (heal != null)
                            p.PlayEffectOnActor(heal, Vector3.zero);

                        try { AkSoundEngine.PostEvent("Play_OBJ_heal_heart_01", p.gameObject); } catch { }
                    }
                    break;

                // Adds 3 to the persistent Coolness stacks, pushes the new total into the single
                // modifier, then recalculates stats.
                case 3:
                    try
                    {
                        var m = p.gameObject.GetOrAddComponent<ShrineCoolnessMarker>();
                        m.Stacks += 3f;
                        m.EnsureApplied(p);
                        m.Recalc(p);

                        if (armor != null)
                            p.PlayEffectOnActor(armor, Vector3.zero);

                        try { AkSoundEngine.PostEvent("Play_ENM_iceslime_shot_02", p.gameObject); } catch { }
                    }
                    catch { }
                    break;

                case 4:
                    // Requests -3 Curse; ApplyCurseCleanse may apply less, or nothing, depending
                    // on the current Curse.
                    try { ApplyCurseCleanse(p, -3f); } catch { }

                    if (heal != null)
                        p.PlayEffectOnActor(heal, Vector3.zero);

                    try { AkSoundEngine.PostEvent("Play_OBJ_shrine_accept_01", p.gameObject); } catch { }
                    break;

                case 5:
                    GrantHellRageReward(p);
                    break;
            }
        }

        /// <summary>
        /// Adds one rage stack, capped at 999, and makes sure the HellRageOnCombat component exists
        /// and is initialised for this player before its activation effect plays.
        /// </summary>
        private static void GrantHellRageReward(PlayerController p)
        {
            if (!p) return;

            var marker = p.gameObject.GetOrAddComponent<ShrineRageMarker>();
            marker.Stacks = Mathf.Clamp(marker.Stacks + 1, 0, 999);
            var onCombat = p.gameObject.GetOrAddComponent<HellRage.HellRageOnCombat>();
            onCombat.Init(p);
            onCombat.PlayActivationFx(3f, 40);

            try
            {
                AkSoundEngine.PostEvent("Play_AGUNIM_VO_FIGHT_LAUGH_02", p.gameObject);
            }
            catch { }
        }

        /// <summary>
        /// Shifts the persistent Curse stacks by amount without letting Curse drop below zero. For
        /// example, Curse 2 with amount -3: Stacks fall by 3, predicted Curse is -1, so 1 is added
        /// back and the net change is -2, taking Curse to 0.
        /// </summary>
        private static void ApplyCurseCleanse(PlayerController p, float amount)
        {
            if (!p || amount == 0f) return;

            try
            {
                float baseCurseForComp = 0f;
                try { baseCurseForComp = Mathf.Max(0f, p.stats.GetStatValue(PlayerStats.StatType.Curse)); } catch { }

                // Nothing to cleanse: a negative amount with no current Curse leaves the marker
                // untouched.
                if (amount < 0f && baseCurseForComp <= 0f)
                    return;

                var m = p.gameObject.GetOrAddComponent<ShrineCurseMarker>();
                m.Stacks += amount;

                float predictedCurse = baseCurseForComp + amount;
                // CeilToInt rounds any fractional overshoot up to a whole stack before adding it
                // back.
                if (predictedCurse < 0f)
                    m.Stacks += Mathf.CeilToInt(-predictedCurse);

                m.EnsureApplied(p);
                m.Recalc(p);
            }
            catch { }
        }

        /// <summary>
        /// Non-Robot players with 1 max health or less cannot offer, and a Robot never trips this
        /// check; a missing health component or any exception counts as too frail.
        /// </summary>
        private static bool NonRobotTooFrailToOffer(PlayerController p)
        {
            if (!p) return true;

            try { if (p.characterIdentity == PlayableCharacters.Robot) return false; }
            catch { return true; }

            try
            {
                if (p.healthHaver == null) return true;
                float max = p.healthHaver.GetMaxHealth();
                // The 0.001 slack lets a max health stored slightly above 1 still count as 1.
                return max <= 1.001f;
            }
            catch { return true; }
        }

        /* Robot-Only Gating for Sacrifice Offer */

        private static bool RobotTooFrailToOffer(PlayerController p, int cost)
        {
            // Only a Robot can be too frail by this check; every other player gets false.
            if (!p || p.characterIdentity != PlayableCharacters.Robot) return false;
            return !RobotCanPayOfferCost(p, cost);
        }

        private static bool RobotCanPayOfferCost(PlayerController p, int armorCost)
        {
            // Non-Robot players always pass, since they pay no armor.
            if (!p || p.characterIdentity != PlayableCharacters.Robot) return true;

            if (p.healthHaver == null) return false;

            int armor = 0;
            // Adding 0.0001 before flooring stops a value a hair under a whole number from losing
            // a level, e.g. 1.99995 counts as 2.
            try { armor = Mathf.FloorToInt(p.healthHaver.Armor + 0.0001f); }
            catch { return false; }

            // Strictly greater: with a cost of 1 a Robot needs at least 2 whole armor, so paying
            // never leaves it below 1.
            return armor > armorCost;
        }

        private static void RobotPayOfferCost(PlayerController p, int armorCost)
        {
            if (!p || p.characterIdentity != PlayableCharacters.Robot) return;
            if (p.healthHaver == null) return;

            float before = p.healthHaver.Armor;
            // Armor after paying never goes below 1; 3 becomes 2, and 1.5 becomes 1 rather than
            // 0.5.
            float after = Mathf.Max(1f, before - armorCost);

            p.healthHaver.Armor = after;
        }
        /// <summary>
        /// Indexes 0 to 4 share a numbered sprite name padded to three digits, index 0 giving
        /// master_token_icon_001 through index 4 giving master_token_icon_005; index 5 has its own
        /// sprite, which differs between tablet and button.
        /// </summary>
        private static string MrIconTag_Tablet(int idx0)
        {
            idx0 = Mathf.Clamp(idx0, 0, MR_COUNT - 1);
            if (idx0 < 5)
                return $"[sprite \"master_token_icon_{(idx0 + 1):000}\"]";
            return "[sprite \"loop_hell_round\"]";
        }

        private static string MrIconTag_Button(int idx0)
        {
            idx0 = Mathf.Clamp(idx0, 0, MR_COUNT - 1);
            if (idx0 < 5)
                return $"[sprite \"master_token_icon_{(idx0 + 1):000}\"]";
            return "[sprite \"loop_hell_round_box\"]";
        }

        /// <summary>
        /// Builds icon tags for every set bit in index order, joined by spaces; mask 0b000101 gives
        /// the tags for indexes 0 and 2, and an empty mask gives an empty string.
        /// </summary>
        private static string MrIconsForMask(int mask, bool forButton)
        {
            mask &= MR_MASK;
            var list = new List<string>(MR_COUNT);
            for (int i = 0; i < MR_COUNT; i++)
                if ((mask & (1 << i)) != 0)
                    list.Add(forButton ? MrIconTag_Button(i) : MrIconTag_Tablet(i));

            return list.Count > 0 ? string.Join(" ", list.ToArray()) : string.Empty;
        }

        /// <summary>
        /// Sets bit i when MASTER_ROUND_IDS[i] is a positive id, the player holds one, and
        /// LoopManager still allows consuming it this loop. HandleInteractCR calls it again before
        /// each step, so the mask follows the latest inventory and consumption state.
        /// </summary>
        private static int EligibleOfferMaskThisLoop(PlayerController p)
        {
            if (!p) return 0;

            int elig = 0;

            for (int i = 0; i < LoopManager.MASTER_ROUND_IDS.Length; i++)
            {
                int mrPid = LoopManager.MASTER_ROUND_IDS[i];
                if (mrPid <= 0) continue;

                if (!LoopManager.HasAnyMasterRound(p, mrPid)) continue;
                if (!LoopManager.CanConsumeMasterRoundThisLoop(p, mrPid)) continue;

                elig |= (1 << i);
            }

            return elig & MR_MASK;
        }

        /// <summary>
        /// Bit positions in SpendTierRewardMask; tier 50 uses bit 6 and bit 5 is never assigned.
        /// Other tiers give -1, which TryGrantSpendTierReward treats as no reward.
        /// </summary>
        private static int SpendTierBitIndex(int tier)
        {
            switch (tier)
            {
                case 5: return 0;
                case 10: return 1;
                case 15: return 2;
                case 20: return 3;
                case 25: return 4;
                case 50: return 6;
                default: return -1;
            }
        }

        /// <summary>
        /// Three-bit slot in SpendTierChoiceBits for each titled tier; tier 50 has no slot because
        /// its text is fixed.
        /// </summary>
        private static int SpendTierChoiceSlot(int tier)
        {
            switch (tier)
            {
                case 5: return 0;
                case 10: return 1;
                case 15: return 2;
                case 20: return 3;
                case 25: return 4;
                default: return -1;
            }
        }

        /// <summary>
        /// Returns the player's variant index for a tier, rolling and storing it the first time so
        /// later calls repeat the same choice. Each slot stores the index plus one, so 0 means not
        /// yet rolled: tier 10 uses slot 1 at shift 3, and if bits 3 to 5 read 0, a roll of 1 from
        /// two variants stores 2 there and returns 1.
        /// </summary>
        private static int GetOrRollTierChoiceIdx(ShrineCreditSpendMarker m, int tier, int variantCount)
        {
            if (m == null)
                return 0;

            // Counts are clamped to 1..8, and a single variant needs neither a roll nor storage.
            variantCount = Mathf.Clamp(variantCount, 1, 8);
            if (variantCount == 1)
                return 0;

            int slot = SpendTierChoiceSlot(tier);
            if (slot < 0)
                return 0;

            int shift = slot * 3;
            int encoded = (m.SpendTierChoiceBits >> shift) & 0x7;

            // A stored value outside 1..variantCount, including 0, is treated as unrolled and
            // replaced.
            if (encoded >= 1 && encoded <= variantCount)
                return encoded - 1;

            int idx0 = UnityEngine.Random.Range(0, variantCount);
            int encodedRolled = idx0 + 1;

            // Clears the slot's three bits before writing, so an earlier out-of-range value does
            // not mix with the new one.
            m.SpendTierChoiceBits &= ~(0x7 << shift);
            m.SpendTierChoiceBits |= (encodedRolled & 0x7) << shift;

            return idx0;
        }
        /// <summary>
        /// Label for each titled tier; any other tier gets a question-mark label.
        /// </summary>
        private static string RankPrefixForTier(int tier)
        {
            switch (tier)
            {
                case 5: return "MASTERY TITLE {wj}I{w}";
                case 10: return "MASTERY TITLE {wj}II{w}";
                case 15: return "MASTERY TITLE {wj}III{w}";
                case 20: return "MASTERY TITLE {wj}IV{w}";
                case 25: return "MASTERY TITLE {wj}V{w}";
                default: return "MASTERY TITLE {wj}?{w}";
            }
        }

        /// <summary>
        /// Title pools per tier, from which one variant per player per tier is picked through
        /// GetOrRollTierChoiceIdx; tier 25 has a single variant, so nothing is rolled or stored for
        /// it.
        /// </summary>
        private static readonly Dictionary<int, TierDefinition> _tiers = new Dictionary<int, TierDefinition>
        {
            {
                5,
                new TierDefinition(
                    RankPrefixForTier(5),
                    new[]
                    {
                        new TierVariant(
                            "TRIGGER {wj}TRAINEE!{w}",
                            "\"You are {wj}no{w} longer pointing it {wj}backwards.{w}\"\n",
                            "<Try Not to Shoot Yourself>"
                        ),
                        new TierVariant(
                            "RECOIL {wj}ROOKIE!{w}",
                            "\"The ceiling is {wj}not{w} the target.\"\n",
                            "<Agree to Disagree>"
                        ),
                        new TierVariant(
                            "SAFETY {wj}SINNER!{w}",
                            "\"You get foam bullets, for {wj}everone's{w} safety.\"\n",
                            "<Chew on the Foam>"
                        ),
                    })
            },
            {
                10,
                new TierDefinition(
                    RankPrefixForTier(10),
                    new[]
                    {
                        new TierVariant(
                            "RICOCHET {wj}RASCAL!{w}",
                            "\"At least {wj}half{w} of those were on purpose.\"\n",
                            "<Pretend They Were>"
                        ),
                        new TierVariant(
                            "STRAY SHOT {wj}SPECIALIST!{w}",
                            "\"The {wj}only{w} thing safe is the {wj}enemy.{w}\"\n",
                            "<Apologize to the Pots>"
                        ),
                    })
            },
            {
                15,
                new TierDefinition(
                    RankPrefixForTier(15),
                    new[]
                    {
                        new TierVariant(
                            "BULLET {wj}BARRON!{w}",
                            "\"Solving {wj}minimal{w} problems with {wj}maximum{w} bullets.\"\n",
                            "<Stand Proudly>"
                        ),
                        new TierVariant(
                            "MAJOR {wj}MISFIRE!{w}",
                            "\"They can't dodge {wj}all{w} of it.\"\n",
                            "<Make 'em Dance>"
                        ),
                    })
            },
            {
                20,
                new TierDefinition(
                    RankPrefixForTier(20),
                    new[]
                    {
                        new TierVariant(
                            "GUNGEON {wj}GLADIATOR!{w}",
                            "\"Who brings a {wj}Knife{w} to a {wj}Gunfight?{w}\"\n",
                            "<Pull Out a Second Knife>"
                        ),
                        new TierVariant(
                            "DUNGEON {wj}DYNAMO!{w}",
                            "\"Never missed a {wj}roll.{w} Never hit a {wj}shot.{w}\"\n",
                            "<Roll With it>"
                        ),
                    })
            },
            {
                25,
                new TierDefinition(
                    RankPrefixForTier(25),
                    new[]
                    {
                        new TierVariant(
                            "LEAD {wj}LEGEND!{w}",
                            "\"The {wj}ink{w} runs out before the {wj}admirers{w} do.\"\n",
                            "<Sign the Autograph>"
                        ),
                    })
            },
        };

        /// <summary>
        /// Looks up the tier's pool and returns the player's stored or newly rolled variant. An
        /// unknown tier or empty pool returns a default variant with null text, which
        /// ProcessNewMilestones skips, while rankPrefix still falls back to RankPrefixForTier.
        /// </summary>
        private static TierVariant GetOrRollTierVariant(ShrineCreditSpendMarker m, int tier, out string rankPrefix)
        {
            rankPrefix = RankPrefixForTier(tier);

            TierDefinition def;
            if (!_tiers.TryGetValue(tier, out def) || def.Variants == null || def.Variants.Length == 0)
                return default(TierVariant);

            rankPrefix = string.IsNullOrEmpty(def.RankPrefix) ? rankPrefix : def.RankPrefix;

            int idx0 = GetOrRollTierChoiceIdx(m, tier, def.Variants.Length);
            // Keeps the returned index inside the pool even if the stored choice were larger.
            idx0 = Mathf.Clamp(idx0, 0, def.Variants.Length - 1);
            return def.Variants[idx0];
        }
        /// <summary>
        /// Spawns the pickup at the player's centre with no velocity and plays the standard poof
        /// there; an id that resolves to nothing does nothing.
        /// </summary>
        private static void DropPickupAtPlayer(PlayerController p, int pickupId)
        {
            if (!p) return;
            var pickup = PickupObjectDatabase.GetById(pickupId);
            if (!pickup) return;

            Vector2 center = p.CenterPosition;
            LootEngine.SpawnItem(pickup.gameObject, center, Vector2.zero, 0f, true, false, false);
            LootEngine.DoDefaultItemPoof(center);
        }
        private static Chest GetChestPrefabForTier(RewardManager rm, ShrineChestTier tier)
        {
            if (rm == null)
                return null;

            switch (tier)
            {
                case ShrineChestTier.B: return rm.B_Chest;
                case ShrineChestTier.Synergy: return rm.Synergy_Chest;
                case ShrineChestTier.A: return rm.A_Chest;
                case ShrineChestTier.S: return rm.S_Chest;
                default: return null;
            }
        }

        /// <summary>
        /// Picks a tier with probability proportional to its weight; negative weights count as zero
        /// and an all-zero list returns B. With weights 0.30, 0.40, 0.20, 0.10 and a roll of 0.65,
        /// the cursor passes 0.30, stops at 0.70 and returns Synergy.
        /// </summary>
        private static ShrineChestTier RollWeighted(params ChestWeight[] weights)
        {
            float total = 0f;
            for (int i = 0; i < weights.Length; i++)
                total += Mathf.Max(0f, weights[i].Weight);

            if (total <= 0.0001f)
                return ShrineChestTier.B;

            float roll = UnityEngine.Random.value * total;
            float cursor = 0f;

            for (int i = 0; i < weights.Length; i++)
            {
                float w = Mathf.Max(0f, weights[i].Weight);
                cursor += w;
                if (roll <= cursor)
                    return weights[i].Tier;
            }

            // Fallback for float rounding when the roll lands just past the final cursor value.
            return weights[weights.Length - 1].Tier;
        }

        /// <summary>
        /// Higher spend tiers shift weight toward A and S; tier 25's weights sum to 0.99, which
        /// RollWeighted absorbs by scaling the roll to the total.
        /// </summary>
        private static ShrineChestTier RollChestTierForSpendTier(int tier)
        {
            switch (tier)
            {
                case 5:
                    return RollWeighted(
                        new ChestWeight(ShrineChestTier.B, 0.30f),
                        new ChestWeight(ShrineChestTier.Synergy, 0.40f),
                        new ChestWeight(ShrineChestTier.A, 0.20f),
                        new ChestWeight(ShrineChestTier.S, 0.10f)
                    );

                case 10:
                    return RollWeighted(
                        new ChestWeight(ShrineChestTier.B, 0.20f),
                        new ChestWeight(ShrineChestTier.Synergy, 0.30f),
                        new ChestWeight(ShrineChestTier.A, 0.30f),
                        new ChestWeight(ShrineChestTier.S, 0.20f)
                    );

                case 15:
                    return RollWeighted(
                        new ChestWeight(ShrineChestTier.Synergy, 0.30f),
                        new ChestWeight(ShrineChestTier.A, 0.40f),
                        new ChestWeight(ShrineChestTier.S, 0.30f)
                    );

                case 20:
                    return RollWeighted(
                        new ChestWeight(ShrineChestTier.Synergy, 0.10f),
                        new ChestWeight(ShrineChestTier.A, 0.50f),
                        new ChestWeight(ShrineChestTier.S, 0.40f)
                    );

                case 25:
                    return RollWeighted(
                        new ChestWeight(ShrineChestTier.A, 0.33f),
                        new ChestWeight(ShrineChestTier.S, 0.66f)
                    );

                default:
                    return ShrineChestTier.B;
            }
        }
        /// <summary>
        /// Player index 1 maps to 1; every other index, a null player or an exception maps to 0.
        /// </summary>
        private static int GetPlayer0or1(PlayerController p)
        {
            try
            {
                return (p != null && p.PlayerIDX == 1) ? 1 : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Slot order tried by SpawnShrineChestForPlayer; the second entry is the fallback when the
        /// first cell is not usable.
        /// </summary>
        private static int[] PreferredSlotOrderForPlayer(PlayerController p)
        {
            return (GetPlayer0or1(p) == 0)
                ? new[] { 0, 1 } // P1 gets left chest / top tile if it fits
                : new[] { 1, 0 }; // P2 gets right chest / bottom tile if it fits
        }

        /// <summary>
        /// A cell qualifies only if it is in bounds, belongs to this room, is floor and is not
        /// marked occupied; any exception counts as unusable.
        /// </summary>
        private static bool IsOpenFloorCellInRoom(DungeonData data, RoomHandler room, IntVector2 c)
        {
            try
            {
                if (data == null || room == null)
                    return false;

                if (!data.CheckInBoundsAndValid(c))
                    return false;

                var cd = data[c];
                if (cd == null) return false;
                if (cd.parentRoom != room) return false;
                if (cd.type != CellType.FLOOR) return false;
                if (cd.isOccupied) return false;

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Marks the 2x2 block anchored at cell and extending right and up, so a later spawn at the
        /// same slot sees it as occupied and moves to the other slot.
        /// </summary>
        private static void MarkChestOccupied(DungeonData data, IntVector2 cell)
        {
            try
            {
                if (data == null)
                    return;

                // Chest sprite footprint is effectively 2x2 on map.
                if (data.CheckInBoundsAndValid(cell)) data[cell].isOccupied = true;
                if (data.CheckInBoundsAndValid(cell + IntVector2.Right)) data[cell + IntVector2.Right].isOccupied = true;
                if (data.CheckInBoundsAndValid(cell + IntVector2.Up)) data[cell + IntVector2.Up].isOccupied = true;
                if (data.CheckInBoundsAndValid(cell + IntVector2.One)) data[cell + IntVector2.One].isOccupied = true;
            }
            catch { }
        }

        /// <summary>
        /// Tries the player's preferred slot and then the other, spawning at the first cell that is
        /// open floor. Returns false when both are taken or invalid, which leaves the tier's reward
        /// bit unset so the reward can be retried.
        /// </summary>
        private static bool SpawnShrineChestForPlayer(PlayerController p, ShrineChestTier tier)
        {
            if (!p || tier == ShrineChestTier.None)
                return false;

            var gm = GameManager.Instance;
            var room = p.CurrentRoom;
            var rm = gm != null ? gm.RewardManager : null;
            var data = gm != null ? gm.Dungeon?.data : null;

            // Missing room, reward manager or dungeon data fails before any slot is tried.
            if (room == null || rm == null || data == null)
                return false;

            var prefab = GetChestPrefabForTier(rm, tier);
            if (!prefab)
                return false;

            var order = PreferredSlotOrderForPlayer(p);

            for (int oi = 0; oi < order.Length; oi++)
            {
                int slot = order[oi];
                if (slot < 0 || slot >= SHRINE_CHEST_SLOTS.Length)
                    continue;

                // Slots are offsets from the room's base position; a room based at (40, 20) tries
                // cells (46, 30) and (49, 30).
                var cell = room.area.basePosition + SHRINE_CHEST_SLOTS[slot];
                if (!IsOpenFloorCellInRoom(data, room, cell))
                    continue;

                try
                {
                    // A spawn that returns nothing or throws moves on to the next slot.
                    var chest = Chest.Spawn(prefab, cell, room, true);
                    if (!chest)
                        continue;

                    if (chest.lootTable != null)
                    {
                        // value > 0.8 gives the guns table about one time in five, and the items
                        // table otherwise.
                        chest.lootTable.lootTable = (UnityEngine.Random.value > 0.8f)
                            ? rm.GunsLootTable
                            : rm.ItemsLootTable;
                    }

                    // Shrine chests are never mimics and open without a key; hiding the lock
                    // renderer matches the unlocked state.
                    chest.overrideMimicChance = 0f;
                    chest.IsLocked = false;
                    if (chest.LockAnimator != null)
                        chest.LockAnimator.renderer.enabled = false;

                    LootEngine.DoDefaultItemPoof(chest.transform.position.XY());
                    // Occupancy is marked only after a successful spawn.
                    MarkChestOccupied(data, cell);
                    return true;
                }
                catch
                {
                    // try the other valid slot
                    continue;
                }
            }

            return false;
        }

        /* Spend-Threshold Reward Grants (5 / 10 / 15 / 20 / 25 / 50) */

        private static bool TryGrantSpendTierReward(PlayerController p, ShrineCreditSpendMarker m, int tier)
        {
            // Grants a tier's reward once per player, guarded by its bit in SpendTierRewardMask,
            // and reports whether anything was granted by this call. A call for an already granted
            // tier returns false with no effect, which lets PresentPendingMilestonesCR retry
            // freely.
            if (!p || m == null)
                return false;

            int bitIdx = SpendTierBitIndex(tier);
            if (bitIdx < 0)
                return false;

            int bit = 1 << bitIdx;
            if ((m.SpendTierRewardMask & bit) != 0)
                return false;

            // Tier 50 drops pickup 485 at the player instead of a chest, and its bit is set before
            // the drop.
            if (tier == 50)
            {
                int pid = 485;
                if (pid <= 0) return false;

                m.SpendTierRewardMask |= bit;
                DropPickupAtPlayer(p, pid);
                return true;
            }

            ShrineChestTier chestTier = RollChestTierForSpendTier(tier);
            // When no chest could be placed the bit stays clear so a later call can try again.
            if (!SpawnShrineChestForPlayer(p, chestTier))
                return false;

            m.SpendTierRewardMask |= bit;
            return true;
        }
        /// <summary>
        /// Rounds down to a multiple of 5 and caps at 50; 13 offers give 10 and 57 give 50.
        /// </summary>
        private static int HighestReachedMilestone(int totalCreditsSpent)
        {
            int v = (Mathf.Max(0, totalCreditsSpent) / 5) * 5;
            return Mathf.Clamp(v, 0, 50);
        }

        private static bool IsSupportedMilestone(int ms)
        {
            switch (ms)
            {
                case 5:
                case 10:
                case 15:
                case 20:
                case 25:
                case 50:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Queues a presentation for each supported milestone past the last one queued, up to the
        /// current count, in ascending order, and records each in RunSummary as it goes. Milestones
        /// 30 to 45 are skipped without advancing LastTitleMilestoneShown. With
        /// LastTitleMilestoneShown at 5 and 15 offers, 10 and 15 are queued and the field ends at
        /// 15.
        /// </summary>
        private void ProcessNewMilestones(PlayerController p, ShrineCreditSpendMarker m)
        {
            if (!p || m == null)
                return;

            int milestone = HighestReachedMilestone(m.TotalCreditsSpent);
            // Fewer than 5 offers: nothing to show.
            if (milestone < 5)
                return;

            int lastShown = Mathf.Max(0, m.LastTitleMilestoneShown);
            List<PendingMilestonePresentation> newly = null;

            for (int ms = lastShown + 5; ms <= milestone; ms += 5)
            {
                if (!IsSupportedMilestone(ms))
                    continue;

                string rankPrefix;
                string title;
                string line;
                string prompt;

                // Keep hidden mastery separate from normal tier pools
                if (ms == 50)
                {
                    rankPrefix = "Mastery Rank X";
                    title = "Reginald{wj}?{w}";
                    line = "\"You might be {wj}Him.{w}\"\n";
                    prompt = "<Who?>";
                }
                else
                {
                    var v = GetOrRollTierVariant(m, ms, out rankPrefix);
                    // A tier with no text is skipped and not marked shown.
                    if (string.IsNullOrEmpty(v.Title) || string.IsNullOrEmpty(v.Line))
                        continue;

                    title = v.Title;
                    line = v.Line;
                    prompt = string.IsNullOrEmpty(v.Prompt) ? "<Stand Proudly>" : v.Prompt;
                }

                // Marked when queued rather than when displayed, so the same milestone is never
                // queued twice.
                m.LastTitleMilestoneShown = ms;

                try { RunSummary.RecordMasteryTitleReached(ms, title); } catch { }
                if (ms >= 25) { try { ShrineSpritesOverride.TryResetMasteryShrineVisuals(); } catch { } }

                if (newly == null)
                    newly = new List<PendingMilestonePresentation>();

                newly.Add(new PendingMilestonePresentation
                {
                    Milestone = ms,
                    RankPrefix = rankPrefix,
                    Title = title,
                    Line = line,
                    Prompt = prompt
                });
            }

            if (newly == null || newly.Count == 0)
                return;

            // Appends to any queue the player already has, so several offers in one visit build
            // one ordered list.
            int pid = p.PlayerIDX;
            List<PendingMilestonePresentation> queue;
            if (!_pendingMilestones.TryGetValue(pid, out queue))
            {
                queue = new List<PendingMilestonePresentation>();
                _pendingMilestones[pid] = queue;
            }

            queue.AddRange(newly);
        }
        /// <summary>
        /// Runs after the offer loop: first retries chest rewards for milestones already passed,
        /// then for each queued milestone grants its reward and shows its title tablet, waiting for
        /// the player to acknowledge each before the next.
        /// </summary>
        private IEnumerator PresentPendingMilestonesCR(PlayerController p)
        {
            if (!p || !TalkPoint)
                yield break;

            int pid = p.PlayerIDX;
            List<PendingMilestonePresentation> q;
            bool queued = _pendingMilestones.TryGetValue(pid, out q);

            // A milestone already shown whose chest found no open slot is granted again here,
            // before the new titles; its bit is still unset.
            var spendMarker = p.gameObject.GetOrAddComponent<ShrineCreditSpendMarker>();
            // A queue starting at 15 retries 5 and 10; with no queue, every supported milestone up
            // to LastTitleMilestoneShown is retried, and already granted ones return at once.
            int retryUpTo = queued && q.Count > 0 ? q[0].Milestone - 5 : spendMarker.LastTitleMilestoneShown;
            for (int ms = 5; ms <= retryUpTo; ms += 5)
            {
                if (!IsSupportedMilestone(ms)) continue;
                try { TryGrantSpendTierReward(p, spendMarker, ms); }
                catch (Exception ex) { Debug.LogException(ex); }
            }

            if (!queued)
                yield break;

            // The queue is removed before presenting, so a later run of this coroutine finds
            // nothing to show.
            _pendingMilestones.Remove(pid);

            for (int i = 0; i < q.Count; i++)
            {
                var item = q[i];

                try
                {
                    var m = p.gameObject.GetOrAddComponent<ShrineCreditSpendMarker>();
                    // The chest for a milestone is attempted before its tablet appears; if no slot
                    // is free, a later visit retries it.
                    TryGrantSpendTierReward(p, m, item.Milestone);
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }

                string msg =
                    "*-- --- {wj}MASTERY TITLE REACHED{w} --- --*\n\n" +
                    $"{item.RankPrefix}: {item.Title}\n\n" +
                    $"{item.Line}";

                TextBoxManager.ShowStoneTablet(
                    TalkPoint.position,
                    TalkPoint,
                    duration: -1f,
                    message: msg,
                    isUI: true,
                    useCurrencyIcon: false
                );

                // Single-button prompt: PromptBottomIndex turns the empty decline text into a
                // blank option.
                yield return StartCoroutine(PromptBottom(p, item.Prompt, string.Empty));
                TextBoxManager.ClearTextBox(TalkPoint);
            }
        }

        /* Tablet Text Helpers (Mastery Labels & Dominant Line) */

        private static string AdjectiveForUniqueMasteries(int uniqueCount)
        {
            // Wording for how many indexes are eligible; 0 gives unknown, though HandleInteractCR
            // only shows the header with at least one.
            uniqueCount = Mathf.Clamp(uniqueCount, 0, MR_COUNT);
            switch (uniqueCount)
            {
                case 1: return "{wj}meager{w}";
                case 2: return "{wj}modest{w}";
                case 3: return "{wj}formidable{w}";
                case 4: return "{wj}powerful{w}";
                case 5: return "{wj}mythical{w}";
                case 6: return "{wj}impossible{w}";
                default: return "unknown";
            }
        }

        /// <summary>
        /// Flavour line for the pickup id LoopManager reports as dominant; unknown ids give an
        /// empty string, so BuildDominantMasteryLine uses its fallback.
        /// </summary>
        private static string DominantLineForMr(int pickupId)
        {
            switch (pickupId)
            {
                case 469: return "{wj}crowned{w} by old lineage.";
                case 471: return "{wj}carved{w} by drowned iron.";
                case 468: return "{wj}buried{w} by forgotten mines.";
                case 470: return "{wj}hallowed{w} by eternal ice.";
                case 467: return "{wj}forged{w} by dragunfire.";
                default:
                    if (pickupId == LoopManager.HellMasterRoundId)
                        return "{wj}damned{w} by Hell.";
                    return string.Empty;
            }
        }

        /// <summary>
        /// Display name for an offered item by pickup id; unknown ids fall back to a bare Mastery
        /// label.
        /// </summary>
        private static string MasteryNameByPickupId(int pickupId)
        {
            switch (pickupId)
            {
                case 469: return "{wj}Mastery{w} of the {wj}Keep{w}";
                case 471: return "{wj}Mastery{w} of the {wj}Gungeon{w}";
                case 468: return "{wj}Mastery{w} of the {wj}Mines{w}";
                case 470: return "{wj}Mastery{w} of the {wj}Hollow{w}";
                case 467: return "{wj}Mastery{w} of the {wj}Forge{w}";
                default:
                    if (pickupId == LoopManager.HellMasterRoundId)
                        return "{wj}Mastery{w} of {wj}Hell{w}";
                    return "{wj}Mastery{w}";
            }
        }

        /// <summary>
        /// Returns the dominant line followed by a blank line for the header, or a fixed fallback
        /// when there is no dominant id, no matching line, or an exception.
        /// </summary>
        private static string BuildDominantMasteryLine(PlayerController p)
        {
            try
            {
                int dom;
                if (LoopManager.TryGetDominantMasteryForShrine(p, out dom))
                {
                    string line = DominantLineForMr(dom);
                    if (!string.IsNullOrEmpty(line))
                        return line + "\n\n";
                }
            }
            catch { }

            return "The shrine finds no mastery in your memories.\n\n";
        }

        /* Shrine Badges */

        private static bool IsLeadLegendUnlocked()
        {
            try
            {
                // Read only when the badges are first built, so a later change does not swap the
                // sixth badge's texture. Tier 25 is the legend title, as for the shrine art.
                return RunSummary.HasMasteryTitleReached(25);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Lit texture for each badge index; only index 5 varies, between two textures depending on
        /// whether the tier-25 title was reached.
        /// </summary>
        private static Texture2D GetBadgeTexByIndex(int idx)
        {
            switch (idx)
            {
                case 0: return ModTextures.MasteryShrine.Mr1LitTex;
                case 1: return ModTextures.MasteryShrine.Mr2LitTex;
                case 2: return ModTextures.MasteryShrine.Mr3LitTex;
                case 3: return ModTextures.MasteryShrine.Mr4LitTex;
                case 4: return ModTextures.MasteryShrine.Mr5LitTex;
                case 5: return IsLeadLegendUnlocked() ? ModTextures.MasteryShrine.Mr6LitLegendTex : ModTextures.MasteryShrine.Mr6LitTex;
                default: return null;
            }
        }
        /// <summary>
        /// Counts set bits among the low six by clearing the lowest set bit each pass; 0b101101
        /// takes four passes and returns 4.
        /// </summary>
        private static int CountBits(int mask)
        {
            mask &= MR_MASK;
            int c = 0;
            while (mask != 0)
            {
                mask &= (mask - 1);
                c++;
            }
            return c;
        }

        /// <summary>
        /// Builds the six hidden badge sprites under the statue once per shrine. Each texture is
        /// added as a new sprite definition in the statue's own collection with the statue's
        /// material, so badges draw with the statue's atlas setup. The array is allocated before
        /// any check, so ClearMrBadges and SetMrBadgesForInteractor see null slots if building
        /// stops early.
        /// </summary>
        private void EnsureMrBadges()
        {
            if (_mrBadgesReady) return;

            Transform statue = null;
            tk2dBaseSprite statueSpr = null;
            _mrBadgeSpr = new tk2dBaseSprite[MR_COUNT];

            try
            {
                statue = transform.Find("ShrineStatue");
                if (statue) statueSpr = statue.GetComponent<tk2dBaseSprite>();
            }
            catch { }

            // No statue child, statue sprite or collection: stop with all slots null and
            // _mrBadgesReady still false.
            if (!statue || !statueSpr || statueSpr.Collection == null)
                return;

            Transform holder = null;
            try { holder = transform.Find(MR_BADGE_HOLDER); }
            catch { holder = null; }

            if (!holder)
            {
                var go = new GameObject(MR_BADGE_HOLDER);
                go.transform.SetParent(statue, false);

                var b = statueSpr.GetUntrimmedBounds();
                // The holder sits at the centre of the statue's untrimmed bounds, which is the
                // origin for MR_BADGE_LOCAL_POS.
                go.transform.localPosition = new Vector3(b.center.x, b.center.y, 0f);
                go.transform.localRotation = Quaternion.identity;
                go.transform.localScale = Vector3.one;

                holder = go.transform;
            }

            var col = statueSpr.Collection;
            var mat = statueSpr.renderer != null ? statueSpr.renderer.sharedMaterial : null;
            if (!mat) return;

            int total = 0;

            for (int i = 0; i < MR_COUNT; i++)
            {
                var tex = GetBadgeTexByIndex(i);
                if (!tex) continue;

                string n = $"LOOP_MR_BADGE_{i}";
                int id = ShrineSpritesOverride.AddBadgeSpriteDef(col, mat, tex, n, 16f);
                // A negative id means the definition could not be added; that badge slot stays
                // null.
                if (id < 0) continue;

                var go = new GameObject($"MR_Badge_{i}");
                go.transform.SetParent(holder, false);
                go.transform.localRotation = Quaternion.identity;
                go.transform.localScale = Vector3.one;
                go.transform.localPosition =
                    (i >= 0 && i < MR_BADGE_LOCAL_POS.Length) ? MR_BADGE_LOCAL_POS[i] : Vector3.zero;

                var s = go.AddComponent<tk2dSprite>();
                s.SetSprite(col, id);
                s.ForceBuild();

                // Raising HeightOffGround and then updating the z depth sets the badge's draw
                // order against the statue.
                s.HeightOffGround = 10f;
                s.UpdateZDepth();
                ModTextures.Tk2dUpdateMaterialSafe(s);

                // Badges start hidden; SetMrBadgesForInteractor turns on the owned ones.
                if (s.renderer != null) s.renderer.enabled = false;

                _mrBadgeSpr[i] = s;
                total++;
            }

            // Counts as ready only if at least one badge was built.
            _mrBadgesReady = total > 0;
        }

        /// <summary>
        /// Shows badge i exactly when bit i is set in the player's inventory mask, which reflects
        /// what they hold rather than what is eligible this loop; players who cannot use the shrine
        /// see no badges.
        /// </summary>
        private void SetMrBadgesForInteractor(PlayerController p)
        {
            EnsureMrBadges();
            if (_mrBadgeSpr == null) return;

            if (!p || !CanInteractNow(p))
            {
                ClearMrBadges();
                return;
            }

            int mask = LoopManager.GetMasterRoundMaskFromInventory(p);
            for (int i = 0; i < MR_COUNT; i++)
            {
                var s = _mrBadgeSpr[i];
                if (!s || s.renderer == null) continue;

                bool has = (mask & (1 << i)) != 0;
                s.renderer.enabled = has;

            }
        }


        /* Active Interactor Selection & Global Visuals */

        private static bool IsAlive(PlayerController p)
        {
            try { return p && p.healthHaver != null && p.healthHaver.IsAlive; }
            catch { return false; }
        }

        /// <summary>
        /// Among living players in range, returns the nearest one who can use the shrine now, or
        /// failing that the nearest in-range player regardless. Distance is to the collider centre
        /// when there is a collider, otherwise to the transform position.
        /// </summary>
        private PlayerController PickActiveInteractor()
        {
            var gm = GameManager.Instance;
            if (gm == null || gm.AllPlayers == null)
                return null;

            Vector2 shrinePos = transform.position.XY();
            try
            {
                if (base.specRigidbody != null)
                    shrinePos = base.specRigidbody.UnitCenter;
            }
            catch { }

            PlayerController best = null;
            float bestDist = float.MaxValue;

            PlayerController bestLocked = null;
            float bestLockedDist = float.MaxValue;

            var players = gm.AllPlayers;
            for (int i = 0; i < players.Length; i++)
            {
                var p = players[i];
                if (!IsAlive(p)) continue;
                if (!_playersInRange.Contains(p.PlayerIDX)) continue;

                float d = Vector2.Distance(p.CenterPosition, shrinePos);

                // Tracked before the permission check, so a fallback exists when nobody qualifies.
                if (d < bestLockedDist)
                {
                    bestLockedDist = d;
                    bestLocked = p;
                }

                if (!CanInteractNow(p))
                    continue;

                if (d < bestDist)
                {
                    bestDist = d;
                    best = p;
                }
            }

            return best ?? bestLocked;
        }

        /// <summary>
        /// Refreshes the spent art first, then re-picks the interactor and applies outline and
        /// badges for that player; forceClearIfNone hides both when no living player is in range.
        /// </summary>
        private void RefreshVisualsNow(bool forceClearIfNone)
        {
            ApplySpentVisualGlobal();

            _activeInteractor = PickActiveInteractor();
            // Kept equal to _activeInteractor so SetUnspentState reuses the latest pick.
            _lastInteractorInRange = _activeInteractor;

            if (_activeInteractor == null)
            {
                if (forceClearIfNone)
                {
                    ClearOutline();
                    ClearMrBadges();
                }
                return;
            }

            SetOutlineForInteractor(_activeInteractor);
            SetMrBadgesForInteractor(_activeInteractor);
        }
        /// <summary>
        /// Chooses the exhausted art when no living player can use the shrine this floor; if that
        /// check throws, the normal art is kept.
        /// </summary>
        private void ApplySpentVisualGlobal()
        {
            bool exhausted = true;
            try
            {
                exhausted = !AnyAlivePlayerCanUseShrine();
            }
            catch
            {
                exhausted = false;
            }

            try
            {
                LoopTheGungeon.Visuals.ShrineSpritesOverride.Apply(base.gameObject, exhausted);
            }
            catch { }
        }
        /// <summary>
        /// Hides every built badge, and does nothing before EnsureMrBadges has allocated the array.
        /// </summary>
        private void ClearMrBadges()
        {
            if (_mrBadgeSpr == null) return;
            for (int i = 0; i < _mrBadgeSpr.Length; i++)
            {
                var s = _mrBadgeSpr[i];
                if (!s || s.renderer == null) continue;
                s.renderer.enabled = false;
            }
        }

        /* Core Interaction Coroutine (Deal Prompts & Spend Logic) */

        private IEnumerator HandleInteractCR(PlayerController p)
        {
            // The whole flow sits in try/finally so this player's busy entry is removed when the
            // coroutine finishes, whichever branch it leaves by.
            try
            {
                // Exhausted this loop: show the faded inscription with a single button and end.
                if (LoopManager.IsMasteryShrineExhaustedThisLoop(p))
                {
                    TextBoxManager.ShowStoneTablet(
                        TalkPoint.position,
                        TalkPoint,
                        duration: -1f,
                        message:
                            "A shrine to an old {wj}gunslinger.{w}\n" +
                            "There is an inscription...\n\n" +
                            "\"Master the {wj}present{w};\n" +
                            "you'll {wj}never{w} reach your future.\"\n\n" +
                            "The rest has {wj}faded{w} away.\n",
                        isUI: true,
                        useCurrencyIcon: false
                    );

                    yield return StartCoroutine(PromptBottomIndex(
                        p,
                        acceptText: "<Walk away>",
                        declineText: string.Empty,
                        onDone: r => { /* ignore */ }
                    ));

                    TextBoxManager.ClearTextBox(TalkPoint);
                    yield break;
                }

                int openingChoice = -1;

                // Frailty is checked before the header so the button text can warn the player;
                // accepting while too weak still ends the flow below.
                bool headerCanOffer = !RobotTooFrailToOffer(p, ROBOT_OFFER_COST) && !NonRobotTooFrailToOffer(p);

                int eligMaskNow = EligibleOfferMaskThisLoop(p) & MR_MASK;

                // Nothing eligible: dormant tablet with a single button, then end.
                if (eligMaskNow == 0)
                {
                    TextBoxManager.ShowStoneTablet(
                        TalkPoint.position,
                        TalkPoint,
                        duration: -1f,
                        message:
                            "A shrine to an old {wj}gunslinger.{w}\n" +
                            "A fading glow {wj}lingering{w} within its eyes.\n\n" +
                            "It lies {wj}dormant{w}, waiting for a {wj}worthy{w} sacrifice.\n",
                        isUI: true,
                        useCurrencyIcon: false
                    );

                    yield return StartCoroutine(PromptBottomIndex(
                        p,
                        acceptText: "<Walk away>",
                        declineText: string.Empty,
                        onDone: r => { /* ignore */ }
                    ));

                    TextBoxManager.ClearTextBox(TalkPoint);
                    yield break;
                }

                // The number of eligible indexes picks the adjective; mask 0b000111 gives three
                // and formidable.
                int eligibleCount = Mathf.Clamp(CountBits(eligMaskNow), 0, MR_COUNT);

                string eligIcons = MrIconsForMask(eligMaskNow, forButton: false);

                string eligIconsButton = MrIconsForMask(eligMaskNow, forButton: true);

                string dominantLine = BuildDominantMasteryLine(p);

                string header =
                    "*-- --- {wj}PROVE YOUR MASTERY{w} --- --*\n\n" +
                    "The shrine {wj}demands{w} memories of {wj}perfection.{w}\n\n" +
                    "Your memories seem " + AdjectiveForUniqueMasteries(eligibleCount) +
                    (!string.IsNullOrEmpty(eligIcons) ? ("; " + eligIcons) : "") + "\n" +
                    (!string.IsNullOrEmpty(dominantLine) ? dominantLine : "") +
                    "{wj}Prove{w} it, and be {wj}rewarded{w} accordingly.\n";

                string button = !headerCanOffer
                    ? ("<Too Weak to Sacrifice " + eligIconsButton + ">")
                    : ("<Prove Mastery " + eligIconsButton + ">");

                TextBoxManager.ShowStoneTablet(
                    TalkPoint.position,
                    TalkPoint,
                    duration: -1f,
                    message: header,
                    isUI: true,
                    useCurrencyIcon: false
                );

                yield return StartCoroutine(PromptBottomIndex(
                    p,
                    acceptText: button,
                    declineText: "<Walk Away>",
                    onDone: r => openingChoice = r
                ));

                TextBoxManager.ClearTextBox(TalkPoint);

                // Only accept (0) continues; declining or any other response ends the visit.
                if (openingChoice != 0)
                    yield break;

                if (!headerCanOffer)
                    yield break;

                // State is re-read after the prompt, since it waited for several frames before the
                // player answered.
                int eligMaskAfterChoice = EligibleOfferMaskThisLoop(p) & MR_MASK;
                if (eligMaskAfterChoice == 0)
                    yield break;

                if (RobotTooFrailToOffer(p, ROBOT_OFFER_COST) || NonRobotTooFrailToOffer(p))
                    yield break;

                bool doneAll = false;

                // One offer per pass; the loop ends when nothing is eligible, the player walks
                // away, becomes too frail, or declines to offer more.
                while (!doneAll)
                {
                    int eligMaskForPick = EligibleOfferMaskThisLoop(p) & MR_MASK;
                    if (eligMaskForPick == 0)
                    {
                        break;
                    }

                    int pickedIdx0 = -1;
                    yield return StartCoroutine(PromptChooseOneMrToOffer(
                        p,
                        eligMaskForPick,
                        idx => pickedIdx0 = idx
                    ));

                    if (pickedIdx0 < 0)
                        break;

                    if (pickedIdx0 < 0 || pickedIdx0 >= MR_COUNT)
                        continue;

                    // Rechecked after the prompt and before anything is consumed, so a futile pick
                    // costs nothing.
                    if (!IsMrOfferEffective(p, pickedIdx0))
                        continue;

                    int mrIdx0Loop = pickedIdx0;
                    int mrPid = LoopManager.MASTER_ROUND_IDS[mrIdx0Loop];
                    if (mrPid <= 0)
                        continue;

                    // Possession and per-loop permission are checked again just before
                    // consumption.
                    if (!LoopManager.HasAnyMasterRound(p, mrPid))
                        continue;

                    if (!LoopManager.CanConsumeMasterRoundThisLoop(p, mrPid))
                        continue;

                    // Frailty ends the whole visit rather than trying another index, since it
                    // applies to every offer.
                    if (RobotTooFrailToOffer(p, ROBOT_OFFER_COST) || NonRobotTooFrailToOffer(p))
                    {
                        doneAll = true;
                        break;
                    }

                    // Consumption comes first: if it fails, no armor is taken and no reward or
                    // credit is given.
                    if (!LoopManager.TryConsumeOneMasterRound(p, mrPid))
                        continue;

                    // After a successful consume: take the Robot's armor cost, mark this id
                    // consumed for the loop, grant the reward and record the offer.
                    RobotPayOfferCost(p, ROBOT_OFFER_COST);
                    LoopManager.MarkMasterRoundConsumedThisLoop(p, mrPid);

                    GrantMrRewardByIndex(p, mrIdx0Loop);
                    RunSummary.MarkMasteryOfferUsed();

                    var m = p.gameObject.GetOrAddComponent<ShrineCreditSpendMarker>();
                    // Each offer adds one credit; the count drives the milestones queued next.
                    m.TotalCreditsSpent = Mathf.Max(0, m.TotalCreditsSpent) + 1;

                    // Only queues presentations; their chests and tablets wait until the loop
                    // ends.
                    ProcessNewMilestones(p, m);

                    // Persist after this offer (inclusive floor count).
                    try
                    {
                        int loopOffset = Mathf.Max(0, Plugin.GlobalLoopOffset);
                        if (loopOffset > 0)
                            LoopManager.ResumeDisk.Mark(loopOffset);
                    }
                    catch { }

                    // Refresh badges and outline straight away, since the player's inventory has
                    // just changed.
                    _nextVisualPoll = 0f;
                    RefreshVisualsNow(forceClearIfNone: true);

                    int again = -1;

                    // A fresh mask after the offer decides whether to ask again; an empty one ends
                    // the loop.
                    int eligMask2 = EligibleOfferMaskThisLoop(p) & MR_MASK;
                    if (eligMask2 == 0)
                    {
                        doneAll = true;
                        break;
                    }

                    bool headerCanOffer2 = (!RobotTooFrailToOffer(p, ROBOT_OFFER_COST) && !NonRobotTooFrailToOffer(p));

                    string eligIcons2 = MrIconsForMask(eligMask2, forButton: false);
                    string accept2 = headerCanOffer2
                        ? ("<Offer More " + MrIconsForMask(eligMask2, forButton: true) + ">")
                        : ("<Too Weak to Offer " + MrIconsForMask(eligMask2, forButton: true) + ">");

                    TextBoxManager.ShowStoneTablet(
                        TalkPoint.position,
                        TalkPoint,
                        duration: -1f,
                        message:
                            "*-- --- {wj}PROVE YOUR MASTERY{w} --- --*\n\n" +
                            "The shrine still senses {wj}mastery{w} in your memories.\n\n" +
                            "Will you offer {wj}more{w}? " + eligIcons2 + "\n",
                        isUI: true,
                        useCurrencyIcon: false
                    );

                    yield return StartCoroutine(PromptBottomIndex(
                        p,
                        acceptText: accept2,
                        declineText: "<Walk Away>",
                        onDone: r => again = r
                    ));

                    TextBoxManager.ClearTextBox(TalkPoint);

                    // Accepting while too weak still ends the loop, as the button text already
                    // said.
                    if (again != 0 || !headerCanOffer2)
                    {
                        doneAll = true;
                        break;
                    }
                }

                // Final refresh before the milestone tablets so the shrine shows the end state.
                _nextVisualPoll = 0f;
                RefreshVisualsNow(forceClearIfNone: true);

                // Present and grant any newly unlocked title transactions now (once).
                yield return StartCoroutine(PresentPendingMilestonesCR(p));
            }
            finally
            {
                // Clearing the busy entry lets this player interact again.
                if (p != null) _busyPlayers.Remove(p.PlayerIDX);
            }
        }

        /// <summary>
        /// Shows two bottom-screen options for p and reports the response index through onDone;
        /// callers treat 0 as accept and 1 as decline. Input is overridden while waiting and
        /// restored in finally, even when the wait ends by an exception.
        /// </summary>
        private IEnumerator PromptBottomIndex(PlayerController p, string acceptText, string declineText, Action<int> onDone)
        {
            try
            {
                // Callers that want a single button pass empty text, which becomes a blank second
                // option.
                if (string.IsNullOrEmpty(declineText)) declineText = " ";

                p.SetInputOverride("loopMasteryShrine");

                GameUIRoot.Instance.DisplayPlayerConversationOptions(p, null, acceptText, declineText);

                int resp = -1;
                // Polls once per frame until the UI reports a response.
                while (!GameUIRoot.Instance.GetPlayerConversationResponse(out resp))
                    yield return null;

                onDone?.Invoke(resp);
            }
            finally
            {
                // Restores input in three independent steps: drop this override, reset to full
                // input, then clear every override on the player.
                try { if (p) p.ClearInputOverride("loopMasteryShrine"); } catch { }
                try { if (p) p.CurrentInputState = PlayerInputState.AllInput; } catch { }
                try { if (p) p.ClearAllInputOverrides(); } catch { }
            }
        }


        /// <summary>
        /// Chest cells relative to the room's base position, three cells apart so two 2x2 chests
        /// never overlap; the first player prefers slot 0 and the second player slot 1.
        /// </summary>
        private static readonly IntVector2[] SHRINE_CHEST_SLOTS = new IntVector2[]
        {
            new IntVector2(6, 10),
            new IntVector2(9, 10),
        };
    }
}
