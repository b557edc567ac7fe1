/*
 * Keeps the static state that lets a run loop back to its start and carry its progress across that
 * restart. TriggerLoop raises the global loop counter, resets game globals kept per run, freezes
 * the run timer and loads level index 1. OnPostDungeonGeneration then finishes that handoff once
 * the new floor exists. A save-and-quit writes a disk marker with the run id, loop offset, a
 * pipe-separated mastery payload and a run summary. On resume, RestoreOfferedMasteriesFromPayload
 * parses the payload into pending per-player values, which the ApplyPending methods put back onto
 * player components. Players are keyed only by PlayerIDX 0 or 1, and any other index is skipped
 * throughout.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Dungeonator;
using LoopTheGungeon.Config;
using static LoopTheGungeon.Content.MasteryShrineInteractable;
using LoopTheGungeon.Patches;
using LoopTheGungeon.Util;
using static HellRage;

namespace LoopTheGungeon.Core
{
    public static class LoopManager
    {
        #region STATE

        /// <summary>
        /// TriggerLoop sets this back to false on every loop; nothing in this class sets it to
        /// true.
        /// </summary>
        public static bool ResetNoticeEmitted = false;

        /// <summary>
        /// While true, TriggerLoop returns at once without touching any state.
        /// </summary>
        public static bool CloneInProgress = false;

        /// <summary>
        /// OnPostDungeonGeneration lowers this once the next floor is generated, so at most it
        /// lasts until the first floor built after it was raised.
        /// </summary>
        public static bool SuppressMasterRoundPickup = false;

        /// <summary>
        /// Raised only by SaveAndQuitBoundary and lowered by ClearResumeRuntime, so it marks a
        /// resume that began with a save-and-quit to the main menu.
        /// </summary>
        public static bool ResumeCrossedRunBoundary = false;

        public static bool ShortcutResetArmed = false;

        // Resume flow state.
        public static ResumeState ResumeMode = ResumeState.None;

        /// <summary>
        /// Resets the resume machine to None and drops the cached midgame probe, so the next
        /// HasValidMidgameSave_Stable call must see the save again for the full settle time.
        /// </summary>
        public static void ClearResumeRuntime()
        {
            ResumeMode = ResumeState.None;
            ResumeCrossedRunBoundary = false;
            ResetMidgameProbeCache();
        }

        /// <summary>
        /// True only in the three active states; None and StaleCleared both count as no resume in
        /// progress.
        /// </summary>
        public static bool IsResumeFlow() =>
            ResumeMode == ResumeState.Armed ||
            ResumeMode == ResumeState.Transitioning ||
            ResumeMode == ResumeState.Landed;

        /// <summary>
        /// Arming also clears the midgame probe cache, so an old "save present" reading cannot
        /// carry into the new resume.
        /// </summary>
        public static void ArmResume()
        {
            ResumeMode = ResumeState.Armed;
            ResetMidgameProbeCache();
        }

        /// <summary>
        /// Moves only Armed to Transitioning; from any other state, including None, the call does
        /// nothing, so calling it before ArmResume has no effect.
        /// </summary>
        public static void MarkResumeTransitioning()
        {
            if (ResumeMode == ResumeState.Armed)
                ResumeMode = ResumeState.Transitioning;
        }

        /// <summary>
        /// Unlike MarkResumeTransitioning, this sets Landed from any state without checking the
        /// current one.
        /// </summary>
        public static void MarkResumeLanded()
        {
            ResumeMode = ResumeState.Landed;
        }

        public static void MarkResumeStaleCleared()
        {
            ResumeMode = ResumeState.StaleCleared;
        }

        /// <summary>
        /// Forward path is None, Armed, Transitioning, Landed; StaleCleared is a separate end state
        /// set by MarkResumeStaleCleared.
        /// </summary>
        public enum ResumeState
        {
            None,
            Armed,
            Transitioning,
            Landed,
            StaleCleared
        }

        private const int RunMetaVersion = 1;

        /// <summary>Current run identity.</summary>
        private static string _runGuid = null;

        // Restored across loop transitions.
        private static bool _pendingRageRestore = false;
        /// <summary>
        /// Per-player values indexed by PlayerIDX, so slot 0 is player 1 and slot 1 is player 2;
        /// the credit arrays below use the same layout.
        /// </summary>
        private static int[] _pendingRageStacks = new int[2];

        /// <summary>
        /// Pipe-separated text built by RefreshPayloadNow and parsed by
        /// RestoreOfferedMasteriesFromPayload, for example "v=1|r=3,0|c=10,0,2,0,5,0,1,0".
        /// </summary>
        private static string _offeredMasteriesPayload = null;

        /// <summary>
        /// Raised by the parser when any credit field for either player holds a non-default value;
        /// ApplyPendingCreditRestoreIfAny lowers it after writing the values onto players.
        /// </summary>
        private static bool _pendingCreditRestore = false;
        private static int[] _pendingCreditsSpent = new int[2];
        private static int[] _pendingLastTitleShown = new int[2];
        private static int[] _pendingSpendRewardMask = new int[2];
        private static int[] _pendingSpendChoiceBits = new int[2];

        /// <summary>
        /// Creates the id lazily as 32 hex digits with no hyphens. An empty string counts as
        /// missing, so an empty id set from disk is replaced by a fresh one here.
        /// </summary>
        public static string GetOrCreateRunGuid()
        {
            if (!string.IsNullOrEmpty(_runGuid))
                return _runGuid;
            _runGuid = Guid.NewGuid().ToString("N");
            return _runGuid;
        }

        /// <summary>
        /// A null id is stored as empty, and GetOrCreateRunGuid will then mint a new id instead of
        /// keeping it.
        /// </summary>
        public static void SetRunGuidFromDisk(string runGuid)
        {
            _runGuid = runGuid ?? string.Empty;
        }

        public static void SetOfferedMasteriesPayload(string payload)
        {
            _offeredMasteriesPayload = payload ?? string.Empty;
        }

        public static string GetOfferedMasteriesPayload()
        {
            return _offeredMasteriesPayload ?? string.Empty;
        }

        /// <summary>
        /// Sets the stored payload and rebuilds every pending rage and credit value from it. The
        /// payload is stored before parsing, so GetOfferedMasteriesPayload returns it even if
        /// parsing fails.
        /// </summary>
        public static void RestoreOfferedMasteriesFromPayload(string payload)
        {
            // Every pending value is zeroed first, so fields absent from this payload never keep
            // numbers from an earlier restore.
            _offeredMasteriesPayload = payload ?? string.Empty;
            _pendingRageRestore = false;
            _pendingRageStacks[0] = 0;
            _pendingRageStacks[1] = 0;

            _pendingCreditRestore = false;
            _pendingCreditsSpent[0] = _pendingCreditsSpent[1] = 0;
            _pendingLastTitleShown[0] = _pendingLastTitleShown[1] = 0;
            _pendingSpendRewardMask[0] = _pendingSpendRewardMask[1] = 0;
            _pendingSpendChoiceBits[0] = _pendingSpendChoiceBits[1] = 0;

            if (string.IsNullOrEmpty(_offeredMasteriesPayload))
                return;

            try
            {
                // Only sections starting with "r=" or "c=" are read; the "v=" version section and
                // any unknown section fall through and are ignored.
                var parts = _offeredMasteriesPayload.Split('|');
                for (int i = 0; i < parts.Length; i++)
                {
                    var part = parts[i];
                    if (string.IsNullOrEmpty(part))
                        continue;

                    // Rage section: "r=3,0" yields stacks [3, 0]. A field that fails to parse is
                    // left at 0 by TryParse writing straight into the array.
                    if (part.StartsWith("r=", StringComparison.Ordinal))
                    {
                        var rem = part.Substring(2);
                        var rv = rem.Split(',');
                        if (rv.Length >= 1)
                            int.TryParse(rv[0], out _pendingRageStacks[0]);
                        if (rv.Length >= 2)
                            int.TryParse(rv[1], out _pendingRageStacks[1]);
                        // Negative stack counts become 0, so "r=-2,4" yields [0, 4] and still arms
                        // the restore because player 2 has stacks.
                        if (_pendingRageStacks[0] < 0)
                            _pendingRageStacks[0] = 0;
                        if (_pendingRageStacks[1] < 0)
                            _pendingRageStacks[1] = 0;
                        // The restore is armed only when some player has stacks, so "r=0,0" leaves
                        // it off.
                        _pendingRageRestore = (_pendingRageStacks[0] > 0 || _pendingRageStacks[1] > 0);
                        continue;
                    }

                    // Credit section: "c=10,0,2,0,5,0,1,0" gives spent [10,0], title [2,0], reward
                    // mask [5,0] and choice bits [1,0]. Missing trailing fields keep their zeroed
                    // values.
                    if (part.StartsWith("c=", StringComparison.Ordinal))
                    {
                        var rem = part.Substring(2);
                        var rv = rem.Split(',');

                        // c=p1_spent,p2_spent,p1_title,p2_title,p1_reward_mask,p2_reward_mask,p1_choice_bits,p2_choice_bits
                        if (rv.Length >= 1 && int.TryParse(rv[0], out int t))
                            _pendingCreditsSpent[0] = Mathf.Max(0, t);
                        if (rv.Length >= 2 && int.TryParse(rv[1], out t))
                            _pendingCreditsSpent[1] = Mathf.Max(0, t);
                        if (rv.Length >= 3 && int.TryParse(rv[2], out t))
                            _pendingLastTitleShown[0] = Mathf.Max(0, t);
                        if (rv.Length >= 4 && int.TryParse(rv[3], out t))
                            _pendingLastTitleShown[1] = Mathf.Max(0, t);
                        // The mask and choice fields are bit sets, so unlike the spent and title
                        // counts they are not clamped at zero; a negative value is kept as parsed.
                        if (rv.Length >= 5 && int.TryParse(rv[4], out t))
                            _pendingSpendRewardMask[0] = t;
                        if (rv.Length >= 6 && int.TryParse(rv[5], out t))
                            _pendingSpendRewardMask[1] = t;
                        if (rv.Length >= 7 && int.TryParse(rv[6], out t))
                            _pendingSpendChoiceBits[0] = t;
                        if (rv.Length >= 8 && int.TryParse(rv[7], out t))
                            _pendingSpendChoiceBits[1] = t;

                        // Any non-zero field arms the credit restore; with the example payload the
                        // spent value of 10 alone is enough.
                        _pendingCreditRestore =
                            _pendingCreditsSpent[0] > 0 || _pendingCreditsSpent[1] > 0 ||
                            _pendingLastTitleShown[0] > 0 || _pendingLastTitleShown[1] > 0 ||
                            _pendingSpendRewardMask[0] != 0 || _pendingSpendRewardMask[1] != 0 ||
                            _pendingSpendChoiceBits[0] != 0 || _pendingSpendChoiceBits[1] != 0;
                        continue;
                    }
                }
            }
            catch
            {
                // On any exception both restores are disarmed and every pending value goes back to
                // zero, so a payload that fails partway applies nothing.
                _pendingRageRestore = false;
                _pendingRageStacks[0] = 0;
                _pendingRageStacks[1] = 0;

                _pendingCreditRestore = false;
                _pendingCreditsSpent[0] = _pendingCreditsSpent[1] = 0;
                _pendingLastTitleShown[0] = _pendingLastTitleShown[1] = 0;
                _pendingSpendRewardMask[0] = _pendingSpendRewardMask[1] = 0;
                _pendingSpendChoiceBits[0] = _pendingSpendChoiceBits[1] = 0;
            }
        }

        /// <summary>
        /// A new id is minted even when one already exists, and the per-loop shrine consumption
        /// table is cleared with it.
        /// </summary>
        public static void BeginNewRunIdentity()
        {
            _runGuid = Guid.NewGuid().ToString("N");
            ResetMasteryShrineRuntime();
        }


        #endregion

        #region MIDGAME — stable detection + save & quit gating

        /// <summary>
        /// Time after which the next real probe may run; zero makes the first call probe at once.
        /// </summary>
        private static float _nextMidgameProbeAt = 0f;
        private static bool _cachedHasMidgame = false;
        private static float _trueSince = -999f;
        private static float _falseSince = -999f;

        // Require true for a short time
        private const float ProbeEverySeconds = 1.0f;
        /// <summary>
        /// Example: the save first reads true at t=10, so _trueSince is 10 and the method reports
        /// true only from t=11.5 onward, as long as the probes keep seeing it.
        /// </summary>
        private const float RequireTrueForSeconds = 1.50f;

        /// <summary>Stable probe for midgame detection.</summary>
        public static bool HasValidMidgameSave_Stable()
        {
            // Real time since startup is used, so paused or scaled game time does not slow the
            // probe or the settle window.
            float now = Time.realtimeSinceStartup;

            // Evaluate cache.
            if (now >= _nextMidgameProbeAt)
            {
                // At most one real probe per second; calls in between reuse the cached reading.
                _nextMidgameProbeAt = now + ProbeEverySeconds;

                bool raw = false;
                try { raw = GameManager.HasValidMidgameSave(); }
                catch { raw = false; }

                // Track edges.
                if (raw != _cachedHasMidgame)
                {
                    _cachedHasMidgame = raw;
                    if (raw) _trueSince = now;
                    else _falseSince = now;
                }
            }

            // A true reading must have held for RequireTrueForSeconds before it counts, which
            // keeps a save that is still being written from being reported too early.
            return _cachedHasMidgame &&
                   (Time.realtimeSinceStartup - _trueSince) >= RequireTrueForSeconds;
        }

        /// <summary>Invalidate cached midgame detection.</summary>
        public static void ResetMidgameProbeCache()
        {
            _nextMidgameProbeAt = 0f;
            _cachedHasMidgame = false;
            _trueSince = -999f;
            _falseSince = -999f;
        }

        /// <summary>Arm save/quit continuity markers.</summary>
        public static bool SaveAndQuitBoundary(float delay, bool unloadGameData, bool doMainMenu)
        {
            // With no running dungeon, or when the exit is not to the main menu, nothing is
            // marked; every path returns true.
            var gm = GameManager.Instance;
            if (gm == null || gm.Dungeon == null) return true;
            if (!doMainMenu) return true;

            // Order matters: the boundary flag is raised first, the disk marker is written with
            // the current loop offset (clamped at zero), and only then is the resume armed and
            // moved straight to Transitioning.
            ResumeCrossedRunBoundary = true;
            ResumeDisk.Mark(Mathf.Max(0, Plugin.GlobalLoopOffset));
            ArmResume();
            MarkResumeTransitioning();

            if (Scaling.DebugSpam)
                ETGModConsole.Log("<color=#48ff00>[LOOP]</color> <color=#FFFFFF>Save & Quit confirmed: disk marker armed & updated.</color>");

            return true;
        }

        /// <summary>Save & Quit return state.</summary>
        public static bool SaveAndQuitReturn = false;


        /// <summary>
        /// Resets the game's run-scoped globals for a run that restarts without a full new session.
        /// Each reset has its own try, so one that throws does not stop the later ones.
        /// </summary>
        static void QuickRestartLite()
        {
            try
            {
                var gm = GameManager.Instance;
                if (gm == null) return;

                try
                {
                    // The timer is frozen only when no post-load handoff is already pending, so a
                    // captured session time is not replaced before OnPostDungeonGeneration uses
                    // it.
                    if (!_pendingBeginSessionAfterLoad)
                        FreezeRunTimerNow();
                }
                catch { }


                try { GameManager.IsCoopPast = false; } catch { }
                try { GameManager.IsGunslingerPast = false; } catch { }
                try { GameManager.IsBossIntro = false; } catch { }
                try { BossManager.HasOverriddenCoreBoss = false; } catch { }
                try { PickupObject.RatBeatenAtPunchout = false; } catch { }
                try { RoomHandler.HasGivenRoomChestRewardThisRun = false; } catch { }
                try { RoomHandler.unassignedInteractableObjects?.Clear(); } catch { }
                try { RoomHandler.NumberOfRoomsToPreventChestSpawning = 0; } catch { }
                try { BaseShopController.HasLockedShopProcedurally = false; } catch { }
                try { gm.ExtantShopTrackableGuids?.Clear(); } catch { }
                try { Chest.ToggleCoopChests(false); } catch { }
                try { Chest.DoneResourcefulRatMimicThisSession = false; } catch { }
                try { Chest.HasDroppedResourcefulRatNoteThisSession = false; } catch { }
                try { Projectile.ResetGlobalProjectileDepth(); } catch { }
                try { BasicBeamController.ResetGlobalBeamHeight(); } catch { }
                try { MetaInjectionData.ClearBlueprint(); } catch { }
                // Reprocesses the run injection data with false after the blueprint is cleared;
                // the order follows the sequence of these calls.
                try { GameManager.Instance.GlobalInjectionData.PreprocessRun(false); } catch { }
                try { ResetMagnificence(); } catch { }
                try { ResetSynergyFactor(); } catch { }

                // AgdInjectionRunCounts is zeroed in place rather than replaced, so any holder of
                // the array sees the cleared counts.
                var run = gm.RunData;
                if (run != null)
                {
                    run.SpawnAngryToadie = false;
                    if (run.AgdInjectionRunCounts != null)
                        Array.Clear(run.AgdInjectionRunCounts, 0, run.AgdInjectionRunCounts.Length);
                }

            }
            catch { }
        }

        // Transition guard.
        static bool _loopLoadInProgress = false;

        // Timer freeze state.
        static bool _pendingBeginSessionAfterLoad = false;
        /// <summary>
        /// TIME_PLAYED session value captured when the timer froze; PostLoadBeginSession hands it
        /// to the run summary and then zeroes it.
        /// </summary>
        static float _pendingSessionTimePlayed = 0f;
        /// <summary>
        /// Read by ShouldSuppressRunSummaryTime and TryGetFrozenTimePlayed; only
        /// ClearTimerFreezeLatch lowers it.
        /// </summary>
        static bool _timerFrozen = false;

        /// <summary>Finish pending session handoff after load.</summary>
        static void PostLoadBeginSession()
        {
            // The pending flag is cleared before any other work, so the handoff runs once even if
            // a later step throws.
            if (!_pendingBeginSessionAfterLoad) return;
            _pendingBeginSessionAfterLoad = false;

            var gm = GameManager.Instance;
            var sMan = GameStatsManager.Instance;
            if (gm == null || sMan == null)
            {
                try { ClearTimerFreezeLatch(); } catch { }
                return;
            }

            // A player is looked up in three ways: the primary player among AllPlayers, then any
            // live entry, then gm.PrimaryPlayer. Only whether one is found matters here; if none
            // is, the freeze is released and the rest is skipped.
            PlayerController localPlayer = null;
            try
            {
                var players = gm.AllPlayers;
                if (players != null)
                {
                    for (int i = 0; i < players.Length; i++)
                    {
                        if (players[i] && players[i].IsPrimaryPlayer) { localPlayer = players[i]; break; }
                    }
                    if (localPlayer == null)
                        for (int i = 0; i < players.Length; i++)
                        { if (players[i]) { localPlayer = players[i]; break; } }
                }
            }
            catch { }
            if (localPlayer == null)
            {
                try { localPlayer = gm.PrimaryPlayer; } catch { }
            }
            if (localPlayer == null)
            {
                try { ClearTimerFreezeLatch(); } catch { }
                return;
            }

            try
            {
                // The captured time is passed on only while a stats session is open and the value
                // is positive, so a zero capture leaves the summary alone.
                if (sMan.IsInSession && _pendingSessionTimePlayed > 0f)
                    RunSummary.CaptureSessionTimeValue(_pendingSessionTimePlayed);
            }
            catch { }

            // Releases the pit-immunity override under the "LoopTheGungeon" key on every player,
            // since the one who entered the rift may be the co-op partner; the key must match the
            // one used when it was set.
            foreach (var pl in gm.AllPlayers) if (pl) pl.ImmuneToPits.SetOverride("LoopTheGungeon", false);

            // Run time stays suppressed until NotifyPlayerMoved sees movement or a shot, keeping
            // the fall into the new floor out of the totals.
            try { ArmSuppressRunTimeUntilMovement(); } catch { }

            try { ClearTimerFreezeLatch(); } catch { }
            _pendingSessionTimePlayed = 0f;
        }

        enum LoopDestination
        {
            Floor1
        }

        /// <summary>
        /// Loads the level at index 1 after the given delay. Returns without effect during a level
        /// load or while a loop load is already under way, so repeated triggers cannot queue a
        /// second load.
        /// </summary>
        static void PerformLoopLoad(LoopDestination dest, float delay)
        {
            var gm = GameManager.Instance;
            if (gm == null) return;

            bool isLoading = false;
            try { isLoading = gm.IsLoadingLevel; }
            catch { isLoading = false; }

            if (isLoading)
                return;

            // The flag stays up until OnPostDungeonGeneration lowers it on one of its paths, or
            // until the load calls below throw.
            if (_loopLoadInProgress)
                return;
            _loopLoadInProgress = true;

            try
            {
                // Index 1 is set before the delayed load so the load picks that level as the next
                // one.
                gm.SetNextLevelIndex(1);
                gm.DelayedLoadNextLevel(delay);
            }
            catch
            {
                _loopLoadInProgress = false;
            }
        }

        /// <summary>Post-dungeon-generation loop setup.</summary>
        public static void OnPostDungeonGeneration()
        {
            // Every early exit before the loop check lowers the loop-load flag, so a generation in
            // the foyer or with no dungeon unblocks later loop loads.
            try
            {
                var gm = GameManager.Instance;
                if (gm == null)
                { _loopLoadInProgress = false; return; }

                if (gm.IsFoyer)
                { _loopLoadInProgress = false; return; }

                var dungeon = gm.Dungeon;
                if (dungeon == null)
                { _loopLoadInProgress = false; return; }

                // The master-round pickup suppression lasts only until the next floor is
                // generated.
                if (SuppressMasterRoundPickup)
                    SuppressMasterRoundPickup = false;

                int loops = Mathf.Max(0, Scaling.Loops);

                // With no loops yet, floors generate untouched, and neither the loop-load flag nor
                // the time-tube spam flag is released on this path. A save-and-quit return at loop 0
                // is cleared here, so it cannot be taken for the first loop's arrival.
                if (loops <= 0)
                {
                    SaveAndQuitReturn = false;
                    return;
                }

                // Spawn scaling and NPC state are cleared before ScalingRefresh runs, so the
                // refresh starts from empty state for the new loop.
                LoopTheGungeon.Util.SpawnCountScaler.ClearAllState();
                LoopTheGungeon.Patches.NpcState.ClearAll();

                try { LoopTheGungeon.Util.ScalingRefresh.RefreshAll(); } catch { }

                // A save-and-quit return only sets the "Loop N!" floor text and consumes its flag;
                // it does not release the loop-load flag or begin the timer session handoff.
                if (SaveAndQuitReturn)
                {
                    dungeon.DungeonFloorLevelTextOverride = $"Loop {loops}!";
                    SaveAndQuitReturn = false;
                }
                else
                {
                    // The full post-loop handoff runs only when the generated floor uses the
                    // CASTLEGEON tileset: floor text, loot reset, landing lock, timer handoff and
                    // shrine visual reset.
                    if (dungeon.tileIndices.tilesetId == GlobalDungeonData.ValidTilesets.CASTLEGEON)
                    {
                        dungeon.DungeonFloorLevelTextOverride = $"Loop {loops}!";
                        LoopTheGungeon.Patches.DragunLootPatch.ResetRuntime();

                        try
                        {
                            LoopTheGungeon.Util.TimeTubeTransition.LandingLock.Arm(0.85f);
                        }
                        catch { }

                        try
                        {
                            PostLoadBeginSession();
                        }
                        catch { }

                        try
                        {
                            LoopTheGungeon.Visuals.ShrineSpritesOverride.TryResetMasteryShrineVisuals();
                            LoopTheGungeon.Visuals.ShrineSpritesOverride.ClearIds();
                        }
                        catch { }


                        // Released last, after the handoff steps have run, so another loop cannot
                        // start while they are in progress.
                        _loopLoadInProgress = false;
                        UnityLogSpamSuppressor.SuppressTimeTubeSpam = false;
                    }

                    
                }
            }
            catch (Exception e)
            {
                ETGModConsole.Log($"<color=#f55656>[LOOP]</color> <color=#FFFFFF>OnPostDungeonGeneration handler failed: {e.Message}</color>");
            }
        }

        #endregion

        #region RUN TIME

        /// <summary>
        /// Run summary time is held back while the timer is frozen across the load or while waiting
        /// for the player's first movement.
        /// </summary>
        public static bool ShouldSuppressRunSummaryTime()
        {
            return _timerFrozen || _suppressRunTimeUntilMovement;
        }

        // Keep pit fall and start time out of run totals.
        static bool _suppressRunTimeUntilMovement = false;

        /// <summary>
        /// Raised only by PostLoadBeginSession after a loop load; NotifyPlayerMoved lowers it.
        /// </summary>
        static void ArmSuppressRunTimeUntilMovement()
        {
            _suppressRunTimeUntilMovement = true;
        }

        /// <summary>
        /// Ignores calls when nothing is suppressed, and for a missing or dead player, so a death
        /// cannot restart run time.
        /// </summary>
        public static void NotifyPlayerMoved(PlayerController p)
        {
            if (!_suppressRunTimeUntilMovement) return;
            if (!p || p.healthHaver == null || !p.healthHaver.IsAlive) return;

            try
            {
                // A squared speed above 0.0001 means a speed above 0.01, so tiny drift does not
                // count as moving.
                if (p.Velocity.sqrMagnitude > 0.0001f)
                {
                    _suppressRunTimeUntilMovement = false;
                    return;
                }

                // Firing also ends the suppression, so a player who shoots without moving still
                // starts the run timer.
                var inp = BraveInput.GetInstanceForPlayer(p.PlayerIDX);
                if (inp != null && inp.ActiveActions != null)
                {
                    var shoot = inp.ActiveActions.ShootAction;
                    if (shoot != null && shoot.IsPressed)
                        _suppressRunTimeUntilMovement = false;
                }
            }
            catch { }
        }

        /// <summary>
        /// Latches the freeze at the first call; later calls return at once until
        /// ClearTimerFreezeLatch runs.
        /// </summary>
        public static void FreezeRunTimerNow()
        {
            if (_timerFrozen) return;
            // The latch is set before the session check, so the timer counts as frozen even when
            // no session is open; in that case no handoff is queued.
            _timerFrozen = true;

            try
            {
                var sMan = GameStatsManager.Instance;
                // Without an open session the captured time and the pending handoff stay
                // untouched.
                if (sMan == null || !sMan.IsInSession) return;

                float curTimePlayed = 0f;
                try { curTimePlayed = sMan.GetSessionStatValue(TrackedStats.TIME_PLAYED); }
                catch { curTimePlayed = 0f; }

                // Queues PostLoadBeginSession and records the time both here and in the run
                // summary right away.
                _pendingBeginSessionAfterLoad = true;
                _pendingSessionTimePlayed = curTimePlayed;

                RunSummary.CaptureSessionTimeValue(curTimePlayed);
            }
            catch { }
        }

        public static bool IsRunTimerFrozen() => _timerFrozen;

        /// <summary>
        /// Returns false and 0 when not frozen. While frozen it reports the captured session time,
        /// for example 754.2 seconds captured when the loop fired.
        /// </summary>
        public static bool TryGetFrozenTimePlayed(out float t)
        {
            t = 0f;
            if (!_timerFrozen) return false;

            // Always return the frozen total for the UI while frozen.
            t = _pendingSessionTimePlayed;
            // The captured value starts at 0 and is never negative when set from the stats, so
            // this check passes whenever the latch is set.
            return t >= 0f;
        }

        static void ClearTimerFreezeLatch()
        {
            _timerFrozen = false;
        }

        #endregion

        #region LOOP ENTRY

        /// <summary>
        /// Starts the next loop from the current floor. It is skipped with no game, no dungeon, in
        /// the foyer, or while a clone is in progress. The steps run in order: clear clone and
        /// resume state, clear the disk marker, reset shrine use, raise the loop counter,
        /// optionally zero casings, reset run globals, then load.
        /// </summary>
        public static void TriggerLoop(float delay = 0f)
        {
            var gameManager = GameManager.Instance;
            if (gameManager == null || gameManager.Dungeon == null) return;
            if (gameManager.IsFoyer) return;

            // Checked before any state is touched, so a blocked trigger leaves the loop count and
            // all markers as they were.
            if (CloneInProgress) return;

            // New destination run.
            EndCloneRun();
            // Clearing the resume runtime and the disk marker keeps a later launch from resuming
            // the run that is now being looped.
            ClearResumeRuntime();

            // Clear resume overlay state.
            if (Plugin.Instance != null)
                Plugin.Instance.ClearResumeAnnouncement();

            // Clear disk resume marker.
            ResumeDisk.TryClear();
            ResetNoticeEmitted = false;

            ResetMasteryShrineRuntime();

            // The counter is raised before logging and the load, so the log and the scaling
            // summary show the new loop number; for example, offset 2 becomes loop 3.
            Plugin.GlobalLoopOffset++;
            int loop = Plugin.GlobalLoopOffset;

            ETGModConsole.Log($"<color=#00ffb3>[LOOP] Loop {loop} triggered!</color>");

            LoopTheGungeon.Console.ConsoleCommands.PrintLoopScalingSummary("LOOP");

            // Casings are zeroed only when the config option reads exactly "Yeah"; any other value
            // or a config error keeps them.
            if (ShouldResetCasings())
            {
                try { ResetCasingsForAllPlayers(0); } catch { }
            }

            
            // Runs before the load so the timer freeze and the global resets are in place when the
            // new floor begins generating.
            QuickRestartLite();

            PerformLoopLoad(LoopDestination.Floor1, delay);
            
        }

        static bool ShouldResetCasings()
        {
            // A missing config, or any exception while reading it, means no reset.
            try { return GunfigManager.gunfig != null && GunfigManager.gunfig.Value("Pay Loop tax") == "Yeah"; }
            catch { return false; }
        }

        /// <summary>
        /// Sets every present player's currency to toAmount; a negative amount becomes 0, and one
        /// player's failure does not stop the others.
        /// </summary>
        public static void ResetCasingsForAllPlayers(int toAmount = 0)
        {
            var players = GameManager.Instance?.AllPlayers;
            if (players == null) return;

            toAmount = Mathf.Max(0, toAmount);

            for (int i = 0; i < players.Length; i++)
            {
                var p = players[i];
                if (!p) continue;

                try
                {
                    var cons = p.carriedConsumables;
                    if (cons != null) cons.Currency = toAmount;
                }
                catch { }
            }

            if (Scaling.DebugSpam)
                ETGModConsole.Log("<color=#48ff00>[LOOP]</color> Casings reset on loop.");
        }

        // Reflection fields for restart cleanup.
        private static readonly FieldInfo PlayerStatsMagnificenceField = typeof(PlayerStats).GetField("m_magnificence", BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// Private fields found by reflection; any that are not found stay null, and the resets
        /// below then skip them.
        /// </summary>
        private static readonly FieldInfo PlayerStatsFloorMagnificenceField = typeof(PlayerStats).GetField("m_floorMagnificence", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo GameStatsManagerSessionSynergiesField = typeof(GameStatsManager).GetField("m_sessionSynergies", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Zeroes both players' stored magnificence fields, the dungeon's generated magnificence
        /// and the extra heart-tier magnificence, so the looped run starts from zero magnificence.
        /// </summary>
        static void ResetMagnificence()
        {
            try
            {
                var gm = GameManager.Instance;
                if (gm == null) return;

                if (gm.PrimaryPlayer != null && gm.PrimaryPlayer.stats != null)
                {
                    var stats = gm.PrimaryPlayer.stats;
                    if (PlayerStatsMagnificenceField != null)
                        PlayerStatsMagnificenceField.SetValue(stats, 0f);
                    if (PlayerStatsFloorMagnificenceField != null)
                        PlayerStatsFloorMagnificenceField.SetValue(stats, 0f);
                }

                if (gm.SecondaryPlayer != null && gm.SecondaryPlayer.stats != null)
                {
                    var stats = gm.SecondaryPlayer.stats;
                    if (PlayerStatsMagnificenceField != null)
                        PlayerStatsMagnificenceField.SetValue(stats, 0f);
                    if (PlayerStatsFloorMagnificenceField != null)
                        PlayerStatsFloorMagnificenceField.SetValue(stats, 0f);
                }

                // With no dungeon loaded, the player and reward values are still reset.
                if (gm.Dungeon != null)
                    gm.Dungeon.GeneratedMagnificence = 0f;

                RewardManager.AdditionalHeartTierMagnificence = 0f;
            }
            catch { }
        }

        /// <summary>
        /// Empties the session synergy set in place through reflection; if the field is missing or
        /// holds something other than a HashSet of ints, nothing is cleared.
        /// </summary>
        static void ResetSynergyFactor()
        {
            try
            {
                if (GameManager.Instance == null) return;

                if (GameStatsManager.HasInstance)
                {
                    var sMan = GameStatsManager.Instance;
                    // The set is cleared rather than replaced, so the stats manager keeps the same
                    // set object.
                    if (GameStatsManagerSessionSynergiesField != null)
                        (GameStatsManagerSessionSynergiesField.GetValue(sMan) as HashSet<int>)?.Clear();
                }
            }
            catch { }
        }

        // Restore persisted mastery shrine state after scene change.
        public static void ApplyPendingRageRestoreIfAny()
        {
            // Applies the pending rage stacks as a ShrineRageMarker and a HellRageOnCombat
            // component on each living player, then disarms. Players who are dead or have no
            // stacks are skipped, but the pending values are still cleared after the pass.
            if (!_pendingRageRestore)
                return;

            try
            {
                var players = GameManager.Instance?.AllPlayers;
                if (players == null)
                    return;

                for (int i = 0; i < players.Length; i++)
                {
                    var p = players[i];
                    if (!p) continue;
                    if (p.healthHaver == null || !p.healthHaver.IsAlive) continue;

                    // A failed PlayerIDX read gives -1, and any key other than 0 or 1 is skipped,
                    // since the pending arrays hold only two slots.
                    int key = -1;
                    try { key = p.PlayerIDX; } catch { key = -1; }
                    if (key != 0 && key != 1) continue;

                    // Clamped to 0..999 here, so for example 1500 parsed stacks are applied as
                    // 999.
                    int stacks = Mathf.Clamp(_pendingRageStacks[key], 0, 999);
                    if (stacks <= 0) continue;

                    // Apply the marker.
                    try
                    {
                        // An existing marker is reused and only its stack count is overwritten.
                        var marker = p.GetComponent<ShrineRageMarker>();
                        if (marker == null)
                            marker = p.gameObject.AddComponent<ShrineRageMarker>();
                        marker.Stacks = stacks;
                    }
                    catch { }

                    // Re-attach Rage.
                    try
                    {
                        // Init runs even when the component already existed, so each restore binds
                        // it to this player again.
                        var rageComp = p.GetComponent<HellRageOnCombat>();
                        if (rageComp == null)
                            rageComp = p.gameObject.AddComponent<HellRageOnCombat>();
                        rageComp.Init(p);
                    }
                    catch { }
                }

                // Disarming comes after the loop, so a failure inside one player's try still
                // leaves the rest of that player set.
                _pendingRageRestore = false;
                _pendingRageStacks[0] = 0;
                _pendingRageStacks[1] = 0;
            }
            catch { }
        }

        /// <summary>
        /// Writes the pending credit values onto each player's ShrineCreditSpendMarker and then
        /// disarms. Unlike the rage restore, dead players are not skipped.
        /// </summary>
        public static void ApplyPendingCreditRestoreIfAny()
        {
            if (!_pendingCreditRestore)
                return;

            try
            {
                var players = GameManager.Instance?.AllPlayers;
                if (players == null)
                    return;

                for (int i = 0; i < players.Length; i++)
                {
                    var p = players[i];
                    if (!p) continue;

                    int key = -1;
                    try { key = p.PlayerIDX; } catch { key = -1; }
                    if (key != 0 && key != 1) continue;

                    // Counts are clamped at zero again; the masks are passed through unchanged.
                    int spent = Mathf.Max(0, _pendingCreditsSpent[key]);
                    int title = Mathf.Max(0, _pendingLastTitleShown[key]);
                    int reward = _pendingSpendRewardMask[key];
                    int choices = _pendingSpendChoiceBits[key];

                    // A player whose four values are all zero gets no marker added.
                    if (spent == 0 && title == 0 && reward == 0 && choices == 0)
                        continue;

                    try
                    {
                        var marker = p.GetComponent<ShrineCreditSpendMarker>();
                        if (marker == null)
                            marker = p.gameObject.AddComponent<ShrineCreditSpendMarker>();

                        marker.TotalCreditsSpent = spent;
                        marker.LastTitleMilestoneShown = title;
                        marker.SpendTierRewardMask = reward;
                        marker.SpendTierChoiceBits = choices;
                    }
                    catch { }
                }

                // Pending values are cleared after one pass whether or not each player's marker
                // was written.
                _pendingCreditRestore = false;
                _pendingCreditsSpent[0] = _pendingCreditsSpent[1] = 0;
                _pendingLastTitleShown[0] = _pendingLastTitleShown[1] = 0;
                _pendingSpendRewardMask[0] = _pendingSpendRewardMask[1] = 0;
                _pendingSpendChoiceBits[0] = _pendingSpendChoiceBits[1] = 0;
            }
            catch { }
        }

        /// <summary>
        /// Zeroes the credit fields on each player's existing marker without removing it, then
        /// clears the payload and all pending credit values. Rage markers and pending rage values
        /// are left as they are.
        /// </summary>
        public static void ResetMasteryShrineMarkers()
        {
            try
            {
                var players = GameManager.Instance?.AllPlayers;
                if (players == null)
                    return;

                for (int i = 0; i < players.Length; i++)
                {
                    var p = players[i];
                    if (!p) continue;

                    try
                    {
                        var m = p.GetComponent<ShrineCreditSpendMarker>();
                        if (m != null)
                        {
                            m.TotalCreditsSpent = 0;
                            m.LastTitleMilestoneShown = 0;
                            m.SpendTierChoiceBits = 0;
                            m.SpendTierRewardMask = 0;
                        }
                    }
                    catch { }
                }


                // The payload is cleared to empty here, so a later GetOfferedMasteriesPayload
                // returns nothing until RefreshPayloadNow rebuilds it.
                _offeredMasteriesPayload = string.Empty;
                _pendingCreditRestore = false;
                _pendingCreditsSpent[0] = _pendingCreditsSpent[1] = 0;
                _pendingLastTitleShown[0] = _pendingLastTitleShown[1] = 0;
                _pendingSpendRewardMask[0] = _pendingSpendRewardMask[1] = 0;
                _pendingSpendChoiceBits[0] = _pendingSpendChoiceBits[1] = 0;
            }
            catch { }
        }



        /// <summary>
        /// True only when the player has consumed all six slots this loop, including slot 5, whose
        /// id starts as -1. Before the first loop, or for keys other than 0 or 1, it returns false.
        /// </summary>
        public static bool IsMasteryShrineExhaustedThisLoop(PlayerController p)
        {
            if (!p) return false;

            int loops = Mathf.Max(0, Scaling.Loops);
            if (loops <= 0) return false;

            int key = GetPlayerKey(p);
            if (!IsValidPlayerKey(key)) return false;


            // Any slot not yet consumed ends the check early with false.
            for (int i = 0; i < MR_COUNT; i++)
            {
                if (!_mrConsumedThisLoop[key, i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Usable only after at least one loop, for player 1 or 2, while some slot is left
        /// unconsumed.
        /// </summary>
        public static bool CanUseMasteryShrineThisFloor1(PlayerController p)
        {
            if (!p) return false;


            int loops = Mathf.Max(0, Scaling.Loops);
            if (loops <= 0) return false;

            if (!IsValidPlayerKey(GetPlayerKey(p))) return false; // only P1/P2

            return !IsMasteryShrineExhaustedThisLoop(p);
        }


        /// <summary>
        /// Rebuilds the payload from live player components, using zeros for players without
        /// markers. Example: player 1 has 3 rage stacks, 10 spent, title 2, reward mask 5 and
        /// choice bits 1, with no player 2, giving "v=1|r=3,0|c=10,0,2,0,5,0,1,0".
        /// </summary>
        public static void RefreshPayloadNow()
        {
            int p1Rage = 0;
            int p2Rage = 0;

            int p1Spent = 0;
            int p2Spent = 0;
            int p1Title = 0;
            int p2Title = 0;
            int p1Reward = 0;
            int p2Reward = 0;

            int p1Choices = 0;
            int p2Choices = 0;

            // Only keys 0 and 1 are read, so the two-slot payload stays aligned with the two-slot
            // pending arrays.
            try
            {
                var players = GameManager.Instance?.AllPlayers;
                if (players != null)
                {
                    for (int i = 0; i < players.Length; i++)
                    {
                        var p = players[i];
                        if (!p) continue;

                        int key = -1;
                        try { key = p.PlayerIDX; } catch { key = -1; }
                        if (key != 0 && key != 1) continue;

                        // Save mastery spend markers.
                        try
                        {
                            var marker = p.GetComponent<ShrineCreditSpendMarker>();
                            if (marker != null)
                            {
                                int spent = Mathf.Max(0, marker.TotalCreditsSpent);
                                int title = Mathf.Max(0, marker.LastTitleMilestoneShown);
                                int reward = marker.SpendTierRewardMask;
                                int choices = 0;
                                // Reading the choice bits has its own try, so a failure there
                                // keeps the other credit values already read for this player.
                                try { choices = marker.SpendTierChoiceBits; } catch { choices = 0; }

                                if (key == 0)
                                {
                                    p1Spent = spent;
                                    p1Title = title;
                                    p1Reward = reward;
                                    p1Choices = choices;
                                }
                                else
                                {
                                    p2Spent = spent;
                                    p2Title = title;
                                    p2Reward = reward;
                                    p2Choices = choices;
                                }
                            }
                        }
                        catch { }

                        try
                        {
                            var rm = p.GetComponent<ShrineRageMarker>();
                            if (rm != null)
                            {
                                int st = Mathf.Max(0, rm.Stacks);
                                if (key == 0) p1Rage = st;
                                else p2Rage = st;
                            }
                        }
                        catch { }
                    }
                }
            }
            catch
            {
                // Only the rage values are zeroed on an outer failure; credit values read before
                // the failure stay in the payload.
                p1Rage = 0;
                p2Rage = 0;
            }


            // The field order here must match the parser: rage as p1,p2, then credits as spent,
            // title, reward mask and choice bits, each as p1,p2.
            _offeredMasteriesPayload =
                $"v={RunMetaVersion}" +
                $"|r={Mathf.Max(0, p1Rage)},{Mathf.Max(0, p2Rage)}" +
                $"|c={p1Spent},{p2Spent},{p1Title},{p2Title},{p1Reward},{p2Reward},{p1Choices},{p2Choices}";

        }

        /// <summary>
        /// -1 for a null player or a failed read; IsValidPlayerKey rejects it.
        /// </summary>
        static int GetPlayerKey(PlayerController p)
        {
            try { return p != null ? p.PlayerIDX : -1; }
            catch { return -1; }
        }

        /// <summary>
        /// Only player indexes 0 and 1 are tracked, matching the first dimension of the consumption
        /// table.
        /// </summary>
        static bool IsValidPlayerKey(int key) => (key == 0 || key == 1);

        /// <summary>
        /// Slot k of this table is bit k in inventory masks and column k in the consumption table.
        /// Slot 5 starts as -1 until SetHellMasterRoundId replaces it.
        /// </summary>
        internal static readonly int[] MASTER_ROUND_IDS = new int[MR_COUNT]
        {
            469,
            471,
            468,
            470,
            467,
            -1 // Hell placeholder
        };

        /// <summary>
        /// The array initializer must have exactly this many entries, and the table columns use the
        /// same count.
        /// </summary>
        internal const int MR_COUNT = 6;
        /// <summary>
        /// (1 &lt;&lt; 6) - 1 gives 63, with all six slot bits set.
        /// </summary>
        internal const int MR_MASK = (1 << MR_COUNT) - 1;

        /// <summary>
        /// Reads slot 5 each time, so it reflects the latest SetHellMasterRoundId call.
        /// </summary>
        public static int HellMasterRoundId => MASTER_ROUND_IDS[5];

        /// <summary>
        /// Writes into the shared table, so the masks, slot lookups and shrine choice all see the
        /// new id from this point on.
        /// </summary>
        public static void SetHellMasterRoundId(int id)
        {
            MASTER_ROUND_IDS[5] = id;
        }

        /// <summary>
        /// Bit k is set when MASTER_ROUND_IDS[k] is held. Example: holding 469 and 467 sets bits 0
        /// and 4, giving 17. The scan stops early once all six bits are set.
        /// </summary>
        public static int GetMasterRoundMaskFromInventory(PlayerController p)
        {
            // A missing player or an empty or unreadable inventory gives 0.
            if (!p) return 0;

            List<PassiveItem> list = null;
            try { list = p.passiveItems; } catch { list = null; }
            if (list == null || list.Count == 0) return 0;

            int mask = 0;

            for (int i = 0; i < list.Count; i++)
            {
                var it = list[i];
                if (it == null) continue;

                int id = -1;
                // An item whose id cannot be read is skipped, not treated as a failure of the
                // whole scan.
                try { id = it.PickupObjectId; } catch { continue; }

                for (int k = 0; k < MASTER_ROUND_IDS.Length; k++)
                {
                    if (id == MASTER_ROUND_IDS[k])
                    {
                        mask |= (1 << k);
                        break;
                    }
                }

                // Since the mask only gains bits, reaching 63 means no later item can change it.
                if (mask == MR_MASK) break;
            }

            return mask & MR_MASK;
        }

        /// <summary>
        /// Linear scan for an exact id; a missing player or empty inventory gives false.
        /// </summary>
        public static bool HasAnyMasterRound(PlayerController p, int pickupId)
        {
            if (!p) return false;

            List<PassiveItem> list = null;
            try { list = p.passiveItems; } catch { list = null; }
            if (list == null || list.Count == 0) return false;

            for (int i = 0; i < list.Count; i++)
            {
                var it = list[i];
                if (it == null) continue;

                int id = -1;
                try { id = it.PickupObjectId; } catch { continue; }

                if (id == pickupId)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Removes one master round only when it is held and its slot is still free this loop. It
        /// does not mark the slot consumed, so the caller must call MarkMasterRoundConsumedThisLoop
        /// for the limit to hold.
        /// </summary>
        public static bool TryConsumeOneMasterRound(PlayerController p, int pickupId)
        {
            if (!p) return false;

            // Check inventory.
            if (!HasAnyMasterRound(p, pickupId)) return false;

            // Enforce loop-local limits.
            if (!CanConsumeMasterRoundThisLoop(p, pickupId)) return false;

            // Returns false if removal throws, so callers only see success after the item was
            // removed.
            try
            {
                p.RemovePassiveItem(pickupId);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Row is the player key 0 or 1, column is the slot index; ResetMasteryShrineRuntime clears
        /// it on each loop, new run identity and clone window.
        /// </summary>
        static readonly bool[,] _mrConsumedThisLoop = new bool[2, MR_COUNT];

        /// <summary>
        /// Returns the first matching slot, or -1 when the id is not in the table.
        /// </summary>
        static int GetMrIndex(int pickupId)
        {
            for (int i = 0; i < MASTER_ROUND_IDS.Length; i++)
                if (MASTER_ROUND_IDS[i] == pickupId) return i;
            return -1;
        }

        /// <summary>
        /// Looks from slot 5 down to slot 0, so higher slots win. A held round whose slot is still
        /// free is chosen first. Only if none is free does the second pass return the highest held
        /// round even though it was used this loop.
        /// </summary>
        public static bool TryGetDominantMasteryForShrine(PlayerController p, out int pickupId)
        {
            pickupId = -1;
            if (!p) return false;

            // Ids of 0 or less are skipped, so slot 5 is ignored while it still holds -1.
            for (int i = MASTER_ROUND_IDS.Length - 1; i >= 0; i--)
            {
                var id = MASTER_ROUND_IDS[i];
                if (id <= 0) continue;
                if (!HasAnyMasterRound(p, id)) continue;
                if (!CanConsumeMasterRoundThisLoop(p, id)) continue;

                pickupId = id;
                return true;
            }

            // Fallback pass: same order without the per-loop limit, so a player holding any master
            // round always gets an id.
            for (int i = MASTER_ROUND_IDS.Length - 1; i >= 0; i--)
            {
                var id = MASTER_ROUND_IDS[i];
                if (id <= 0) continue;
                if (!HasAnyMasterRound(p, id)) continue;

                pickupId = id;
                return true;
            }

            return false;
        }

        /// <summary>
        /// False for a missing player, a key other than 0 or 1, or an id not in the table;
        /// otherwise true while that slot is unused this loop.
        /// </summary>
        public static bool CanConsumeMasterRoundThisLoop(PlayerController p, int pickupId)
        {
            if (!p) return false;

            int k = GetPlayerKey(p);
            if (!IsValidPlayerKey(k)) return false;

            int idx = GetMrIndex(pickupId);
            if (idx < 0) return false;

            return !_mrConsumedThisLoop[k, idx];
        }

        /// <summary>
        /// Marking is idempotent, and ids outside the table are ignored.
        /// </summary>
        public static void MarkMasterRoundConsumedThisLoop(PlayerController p, int pickupId)
        {
            if (!p) return;

            int k = GetPlayerKey(p);
            if (!IsValidPlayerKey(k)) return;

            int idx = GetMrIndex(pickupId);
            if (idx < 0) return;

            _mrConsumedThisLoop[k, idx] = true;
        }

        /// <summary>
        /// Zeroes every entry of the two-by-six table, making all slots usable again for both
        /// players.
        /// </summary>
        public static void ResetMasteryShrineRuntime()
        {
            try { Array.Clear(_mrConsumedThisLoop, 0, _mrConsumedThisLoop.Length); }
            catch { }
        }


        // Clone run stats window.
        public static bool CloneRunActive = false;
        public static int CloneWindowId = 0;

        /// <summary>
        /// Opens a new clone window: raises the window id, records the trigger in the run summary
        /// and frees all shrine slots.
        /// </summary>
        public static void BeginCloneRunNewWindow()
        {
            CloneRunActive = true;

            // Negative ids count as 0, and the result stays within 1..4095; for example 0 becomes
            // 1 and 4095 stays 4095.
            CloneWindowId = Mathf.Clamp(Mathf.Max(0, CloneWindowId) + 1, 1, 4095);

            RunSummary.RecordCloneTrigger();
            // Clear mastery state for this clone run.
            ResetMasteryShrineRuntime();
        }


        /// <summary>
        /// Called at the start of every TriggerLoop, so looping always closes any clone window and
        /// resets its id to 0.
        /// </summary>
        public static void EndCloneRun()
        {
            CloneRunActive = false;
            CloneWindowId = 0;
        }

        #endregion

        #region DISK RESUME MARKER
        public static bool LastLichWasFlawless = false;
        public static bool PendingLichRewards = false;

        /// <summary>
        /// Reads and writes the resume marker in DataStorage.DataStore. A marker is valid only when
        /// pending, with a non-negative loop offset and a non-empty run id.
        /// </summary>
        public static class ResumeDisk
        {
            /// <summary>
            /// All out values start empty or 0, so every false return leaves them in that state.
            /// </summary>
            public static bool TryReadPending(out int loopOffset, out string runGuid, out string offeredMasteries, out string runSummary)
            {
                loopOffset = 0; runGuid = string.Empty; offeredMasteries = string.Empty; runSummary = string.Empty;

                try
                {
                    var d = DataStorage.DataStore;
                    if (d == null) return false;

                    if (!d.ResumePending) return false;
                    // An invalid offset or empty run id also clears the stored marker, so a broken
                    // marker is not offered again.
                    if (d.SavedLoopOffset < 0) { TryClear(); return false; }

                    runGuid = d.ResumeRunGuid ?? string.Empty;
                    if (string.IsNullOrEmpty(runGuid)) { TryClear(); return false; }

                    // load
                    loopOffset = d.SavedLoopOffset;
                    offeredMasteries = d.ResumeOfferedMasteries ?? string.Empty;
                    runSummary = d.ResumeRunSummary ?? string.Empty;

                    return true;
                }
                catch
                {
                    loopOffset = 0; runGuid = string.Empty; offeredMasteries = string.Empty; runSummary = string.Empty;
                    return false;
                }
            }

            /// <summary>
            /// Writes the marker for the given loop offset; a negative offset clears it instead.
            /// The payload is refreshed from live players first, so the saved mastery text matches
            /// the current markers.
            /// </summary>
            public static void Mark(int loopOffset)
            {
                try
                {
                    if (loopOffset < 0)
                    {
                        TryClear();
                        return;
                    }

                    string runGuid = LoopManager.GetOrCreateRunGuid();

                    string offered = string.Empty;
                    string summary = string.Empty;

                    // Each piece is gathered in its own try, so a failed summary still saves with
                    // an empty summary string.
                    try { RefreshPayloadNow(); } catch { }
                    try { offered = GetOfferedMasteriesPayload(); } catch { offered = string.Empty; }
                    try { summary = RunSummary.GetSnapshot(loopOffset); } catch { summary = string.Empty; }

                    var d = DataStorage.DataStore;
                    if (d == null)
                    {
                        d = new DataStorage.Data();
                        DataStorage.DataStore = d;
                    }

                    d.SavedLoopOffset = Mathf.Max(0, loopOffset);
                    d.ResumeRunGuid = runGuid ?? string.Empty;
                    d.ResumeOfferedMasteries = offered ?? string.Empty;
                    d.ResumeRunSummary = summary ?? string.Empty;
                    // The pending flag is set after the other fields and just before the save, so
                    // the marker is not saved as pending without its data.
                    d.ResumePending = true;

                    DataStorage.Save();
                }
                catch { }
            }

            /// <summary>
            /// Any exception from clearing is dropped, so callers can clear the marker without
            /// guarding it.
            /// </summary>
            public static void TryClear()
            {
                try { DataStorage.ClearResume(); }
                catch { }
            }

            /// <summary>
            /// Same checks as TryReadPending, but read-only: an invalid marker is reported as not
            /// pending and left on disk.
            /// </summary>
            public static bool IsPending()
            {
                try
                {
                    var d = DataStorage.DataStore;
                    if (d == null) return false;

                    if (!d.ResumePending) return false;
                    if (d.SavedLoopOffset < 0) return false;
                    if (string.IsNullOrEmpty(d.ResumeRunGuid ?? string.Empty)) return false;

                    return true;
                }
                catch { return false; }
            }
        }
        #endregion

        internal static class LoadingScreenState
        {
            public static bool UseCustomLoadScreenOnce = false;
        }
    }
}
