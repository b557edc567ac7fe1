/*
 * Exercises the Mastery Shrine, which takes over the hero shrine from loop 1 on, along with the
 * effects of its offers. FreshRun starts a run by Quick Restart, strips every master round and
 * loads a floor at the chosen loop. ShrineOfNewRun uses it for loop 1's Keep and puts the player
 * at the shrine. Talk drives the dialogue by answer indices and requires the talk to end. Offers
 * are then checked for spent credits, blanks, stats, titles, chests, the resume file and Hell Rage
 * stacks. The Lich tests kill the Lich on floor 6 and hold fire on the clockhair. Dispose returns
 * to loop 0 after every test.
 */
using System.IO;
using System.Linq;
using InControl;
using LoopTheGungeon.Config;
using LoopTheGungeon.Content;
using LoopTheGungeon.Core;
using UnityEngine;
using Xunit;
using static LoopTheGungeon.Content.MasteryShrineInteractable;

namespace LoopTheGungeon.Tests
{
    /// <summary>The Mastery Shrine and its offers, Hell Rage, the Hell master round and the Lich's loop.</summary>
    public class MasteryTests : System.IDisposable
    {
        public MasteryTests() { TestGame.Start(); }

        /// <summary>Back to loop 0, which also drops the resume marker the offers write.</summary>
        public void Dispose() => TestGame.SetLoop(0);

        static PlayerController P => TestGame.Player;

        /// <summary>
        /// Single requires exactly one object named "Shrine_Hero" on the loaded floor.
        /// </summary>
        static GameObject HeroShrine() => Object.FindObjectsOfType<AdvancedShrineController>().Single(s => s.name == "Shrine_Hero").gameObject;

        /// <summary>Down to the Keep at the loop (the Breach's own reset check done first).</summary>
        static void Keep(int loop)
        {
            TestGame.Seconds(1f);
            TestGame.SetLoop(loop);
            TestGame.LoadFloor(1);
        }

        /// <summary>A new run (Quick Restart), then floor `floor` at the loop.</summary>
        static void FreshRun(int loop, int floor = 1)
        {
            // The loop is set only after the restart, because a Quick Restart drops the loop back
            // to 0, as the reset test in ResetsAndResumeTests shows.
            GameManager.Instance.DelayedQuickRestart(0.5f);
            TestGame.WaitForLoad();
            // The empty while body repeats RemovePassiveItem for each id until it returns false,
            // so duplicate copies of a round are removed too.
            foreach (int id in LoopManager.MASTER_ROUND_IDS) while (P.RemovePassiveItem(id)) { }
            TestGame.SetLoop(loop);
            TestGame.LoadFloor(floor);
        }

        /// <summary>A new run at the Keep of loop 1, the player walked into the shrine's room.</summary>
        static MasteryShrineInteractable ShrineOfNewRun()
        {
            FreshRun(1);
            var shrine = HeroShrine().GetComponent<MasteryShrineInteractable>();
            // OnEntered is raised by hand because the player is placed rather than walked in; the
            // spot is one unit right and one unit down from the shrine.
            shrine.ParentRoom.OnEntered(P);
            P.transform.position = shrine.transform.position + new Vector3(1f, -1f, 0f);
            return shrine;
        }

        /// <summary>
        /// The item goes through the loot engine's give, so the usual pickup handling runs; the
        /// summary and max health tests rely on that.
        /// </summary>
        static void Give(int id) => LootEngine.TryGivePrefabToPlayer(PickupObjectDatabase.GetById(id).gameObject, P);

        /// <summary>Walks up, interacts, picks each answer in turn (0 the first button) and sees the talk end.</summary>
        static void Talk(IPlayerInteractable shrine, params int[] answers)
        {
            var ui = GameUIRoot.Instance;
            shrine.OnEnteredRange(P);
            shrine.Interact(P);
            foreach (int answer in answers)
            {
                // Each answer waits up to 60 frames for the options to appear. Too many answers
                // fail here, because no options come up for the extra one.
                for (int i = 0; i < 60 && ui.OptionsShown == null; i++) TestGame.Frames(1);
                Assert.NotNull(ui.OptionsShown);
                ui.PendingResponse = answer;
                TestGame.Frames(2);
            }
            // Ten frames after the last answer the options must be gone. Too few answers fail
            // here, because a further question is still waiting.
            TestGame.Frames(10);
            Assert.Null(ui.OptionsShown);
            shrine.OnExitRange(P);
        }

        static float Stat(PlayerStats.StatType stat) => P.stats.GetStatValue(stat);

        [Fact]
        public void Keep_AtLoopOne_HasTheMasteryShrine_AtLoopZeroNot()
        {
            Keep(1);
            var shrine = HeroShrine();
            var ms = shrine.GetComponent<MasteryShrineInteractable>();
            Assert.NotNull(ms);
            // From loop 1 the shrine keeps its object, but its own controller is disabled and the
            // mastery component is registered in the room instead.
            Assert.False(shrine.GetComponent<AdvancedShrineController>().enabled);
            Assert.Contains(ms, ms.ParentRoom.interactableObjects);
            // Back at loop 0, a reloaded Keep has no mastery component on the hero shrine.
            Keep(0);
            Assert.Null(HeroShrine().GetComponent<MasteryShrineInteractable>());
        }

        [Fact]
        public void Shrine_KeepRound_GivesThreeBlanksOnceALoop_CountsACredit_AndWritesTheResumeMarker()
        {
            var shrine = ShrineOfNewRun();
            Give(469);
            int blanks = P.Blanks;
            Talk(shrine, 0, 0); // prove mastery, offer the Keep's round
            // The first offer adds 3 blanks, takes the round and counts one credit.
            Assert.Equal(blanks + 3, P.Blanks);
            Assert.False(P.HasPassiveItem(469));
            Assert.Equal(1, P.GetComponent<ShrineCreditSpendMarker>().TotalCreditsSpent);
            // The resume data is read straight from the file in the resources directory. It must
            // be pending at loop 1, and its offered-masteries string must contain "|c=1,".
            var data = JsonUtility.FromJson<DataStorage.Data>(File.ReadAllText(Path.Combine(TestGame.ResourcesDirectory, "data.loopthegungeon.json")));
            Assert.True(data.ResumePending);
            Assert.Equal(1, data.SavedLoopOffset);
            Assert.Contains("|c=1,", data.ResumeOfferedMasteries);

            Give(469); // the same round again in this loop: the shrine lies dormant
            // A single answer is enough here, because the dormant reply ends the talk after the
            // first choice.
            Talk(shrine, 0);
            Assert.Contains("dormant", TextBoxManager.Shown.Last());
            Assert.Equal(blanks + 3, P.Blanks);
            Assert.True(P.HasPassiveItem(469));
            Assert.Equal(1, P.GetComponent<ShrineCreditSpendMarker>().TotalCreditsSpent);
        }

        [Fact]
        public void Shrine_FifthCredit_GivesATitleAndAChest_HollowRoundCools_ForgeRoundCleanses()
        {
            var shrine = ShrineOfNewRun();
            // Credits start at 4, so the Hollow's round makes 5, which reaches the title, and the
            // Forge's round makes 6.
            P.gameObject.GetOrAddComponent<ShrineCreditSpendMarker>().TotalCreditsSpent = 4;
            var cursed = new StatModifier { statToBoost = PlayerStats.StatType.Curse, amount = 5f, modifyType = StatModifier.ModifyMethod.ADDITIVE };
            // Adding 5 curse gives a known base, so the drop of 3 can be measured; the finally
            // block removes it and recalculates.
            P.ownerlessStatModifiers.Add(cursed);
            try
            {
                // Stats are recalculated before the base values are read, so the added curse
                // already counts.
                P.stats.RecalculateStats(P);
                float cool = Stat(PlayerStats.StatType.Coolness), curse = Stat(PlayerStats.StatType.Curse);
                // The chests are listed beforehand, so Except isolates the one the title spawns.
                var chests = Object.FindObjectsOfType<Chest>();
                Give(470);
                Give(467);
                // prove, offer the Hollow's round, offer more, offer the Forge's round, the title
                Talk(shrine, 0, 0, 0, 0, 0);
                Assert.Equal(cool + 3f, Stat(PlayerStats.StatType.Coolness));
                Assert.Equal(curse - 3f, Stat(PlayerStats.StatType.Curse));
                Assert.Contains("MASTERY TITLE REACHED", TextBoxManager.Shown.Last());
                // Reaching 5 records title 5 but not title 10.
                Assert.True(RunSummary.HasMasteryTitleReached(5));
                Assert.False(RunSummary.HasMasteryTitleReached(10));
                var chest = Object.FindObjectsOfType<Chest>().Except(chests).Single();
                Assert.False(chest.IsLocked);
                // The new chest is unlocked and lies in the shrine's own room.
                Assert.Equal(shrine.ParentRoom, chest.transform.position.GetAbsoluteRoom());
            }
            finally
            {
                P.ownerlessStatModifiers.Remove(cursed);
                P.stats.RecalculateStats(P);
            }
        }

        [Fact]
        public void Shrine_ChestOfAMilestoneWithNoOpenSlot_ComesAtTheNextOffer()
        {
            var shrine = ShrineOfNewRun();
            var marker = P.gameObject.GetOrAddComponent<ShrineCreditSpendMarker>();
            marker.TotalCreditsSpent = 4;
            var data = GameManager.Instance.Dungeon.data;
            // The cells at offsets (6,10) and (9,10) from the room's base position are marked
            // occupied, so the title's chest has nowhere to go.
            var slots = new[] { new IntVector2(6, 10), new IntVector2(9, 10) }.Select(o => data[shrine.ParentRoom.area.basePosition + o]).ToArray();
            foreach (var cell in slots) cell.isOccupied = true;
            var chests = Object.FindObjectsOfType<Chest>();
            Give(469);
            Talk(shrine, 0, 0, 0); // prove, offer the Keep's round, the title
            Assert.True(RunSummary.HasMasteryTitleReached(5));
            // Credit 4 goes to 5 with the Keep's round: the title is recorded, but no chest
            // appears.
            Assert.Empty(Object.FindObjectsOfType<Chest>().Except(chests));

            // After the cells are freed, the Hollow's round brings credits to 6, and the held-back
            // chest appears then, even though no new title is reached.
            foreach (var cell in slots) cell.isOccupied = false;
            Give(470);
            Talk(shrine, 0, 0); // prove, offer the Hollow's round: no new title
            Assert.Equal(6, marker.TotalCreditsSpent);
            Assert.Single(Object.FindObjectsOfType<Chest>().Except(chests));
        }

        /// <summary>Offers the Hell round at a new run's shrine: one rage stack.</summary>
        internal static void OfferHellRound()
        {
            // The answers prove mastery and then offer the Hell round; ResetsAndResumeTests also
            // uses this helper to set up a run with one rage stack.
            var shrine = ShrineOfNewRun();
            Give(MasterRoundHell.MasterRoundHellID);
            Talk(shrine, 0, 0);
            Assert.Equal(1, HellRage.GetRageStacks(P));
        }

        [Fact]
        public void HellRage_OneStack_EnteringCombatGivesHalfMoreDamageForSixSeconds()
        {
            OfferHellRound();
            // Base damage is 1. One stack gives 1.5 at 0.6 s and still at 6.3 s after entering
            // combat, and 1 again by 7.0 s.
            Assert.Equal(1f, Stat(PlayerStats.StatType.Damage));
            P.EnteredCombat();
            TestGame.Seconds(0.6f);
            Assert.Equal(1.5f, Stat(PlayerStats.StatType.Damage));
            TestGame.Seconds(5.7f);
            Assert.Equal(1.5f, Stat(PlayerStats.StatType.Damage));
            TestGame.Seconds(0.7f);
            Assert.Equal(1f, Stat(PlayerStats.StatType.Damage));
        }

        [Fact]
        public void HellRage_ResetDuringTheRage_PutsDamageBackToBase()
        {
            OfferHellRound();
            // Two stacks give 2.0 against one stack's 1.5, which is 0.5 more damage for each
            // stack.
            P.GetComponent<ShrineRageMarker>().Stacks = 2;
            P.EnteredCombat();
            TestGame.Seconds(1f);
            Assert.Equal(2f, Stat(PlayerStats.StatType.Damage));
            GameManager.Instance.DelayedQuickRestart(0.5f); // resets the run, rage stacks with it
            TestGame.WaitForLoad();
            // Seven seconds after the restart, both the stacks and the damage must be back at
            // base, so nothing from the rage carries into the new run.
            TestGame.Seconds(7f);
            Assert.Equal(0, HellRage.GetRageStacks(P));
            Assert.Equal(1f, Stat(PlayerStats.StatType.Damage));
        }

        [Fact]
        public void HellRound_IsRegistered_SellsAsAMasteryRound_AndOpensHellOnlyFromTitle25()
        {
            int id = MasterRoundHell.MasterRoundHellID;
            var hell = PickupObjectDatabase.GetById(id) as MasterRoundHell;
            Assert.NotNull(hell);
            // The Hell round sits at index 5 of MASTER_ROUND_IDS, is marked as a mastery token and
            // has a sprite.
            Assert.Equal(id, LoopManager.MASTER_ROUND_IDS[5]);
            Assert.True(hell.IsMasteryToken);
            Assert.NotNull(hell.sprite.GetCurrentSpriteDef());
            var rm = GameManager.Instance.RewardManager;
            // It must be absent from both default loot tables and present in every synergy's
            // optional items.
            Assert.DoesNotContain(rm.ItemsLootTable.defaultItemDrops.elements.Concat(rm.GunsLootTable.defaultItemDrops.elements), e => e.pickupId == id);
            Assert.All(GameManager.Instance.SynergyManager.synergies, s => Assert.Contains(id, s.OptionalItemIDs));
            // A second registration (as a plugin started again makes) keeps the synergy's other items.
            var bulletTime = GameManager.Instance.SynergyManager.synergies.First(s => s.bonusSynergies.Contains(CustomSynergyType.BULLET_TIME));
            // 469 is put into the synergy's list before the second registration. Both ids must be
            // present afterwards, and then 469 is removed to restore the list.
            bulletTime.OptionalItemIDs.Add(469);
            Synergy.AddItemToSynergy(CustomSynergyType.BULLET_TIME, id);
            Assert.Contains(469, bulletTime.OptionalItemIDs);
            Assert.Contains(id, bulletTime.OptionalItemIDs);
            bulletTime.OptionalItemIDs.Remove(469);

            // A bare SellCellController on a new GameObject is enough for its sold-item coroutine,
            // which must count a copy of the Hell round as one mastery round sold.
            var sellCreep = new GameObject("SellCellController").AddComponent<SellCellController>();
            var sold = Object.Instantiate(hell.gameObject).GetComponent<PickupObject>();
            sellCreep.StartCoroutine(sellCreep.HandleSoldItem(sold));
            TestGame.Frames(2);
            Assert.Equal(1, sellCreep.MasteryRoundsSold);

            FreshRun(1);
            float maxHealth = P.healthHaver.GetMaxHealth();
            Give(id);
            // The give raises max health by exactly 1.
            Assert.Equal(maxHealth + 1f, P.healthHaver.GetMaxHealth());
            var chamberGun = sellCreep.gameObject.AddComponent<Alexandria.Misc.AdvancedChamberGunController>();
            // The chamber gun refuses the Hell round for HELLGEON until title 25 has been recorded
            // in the run summary.
            Assert.False(chamberGun.PlayerHasValidMasterRoundForTileset(P, (int)GlobalDungeonData.ValidTilesets.HELLGEON));
            RunSummary.RecordMasteryTitleReached(25, "LEAD LEGEND!");
            Assert.True(chamberGun.PlayerHasValidMasterRoundForTileset(P, (int)GlobalDungeonData.ValidTilesets.HELLGEON));
            P.RemovePassiveItem(id);
            Object.Destroy(sellCreep.gameObject);
        }

        [Fact]
        public void MasterRoundPickup_IsRecordedInTheRunSummary_NotRightAfterAResume()
        {
            FreshRun(1);
            Give(469);
            // The pickup is recorded once in the loop_status output; while
            // SuppressMasterRoundPickup is set, a second pickup leaves the count at 1.
            Assert.Contains("Total Masteries earned: 1 (The Keep)", TestGame.Command("loop_status"));
            LoopManager.SuppressMasterRoundPickup = true; // as a resume sets it until its floor is generated
            try
            {
                Give(469);
                Assert.Contains("Total Masteries earned: 1 (The Keep)", TestGame.Command("loop_status"));
            }
            finally { LoopManager.SuppressMasterRoundPickup = false; }
        }

        /// <summary>A new run's Bullet Hell: the player walks into the Lich's fight (hit in it or not) and
        /// the Lich dies; the clockhair comes in on the player.</summary>
        static void KillTheLich(bool playerHit)
        {
            // Pending rewards are cleared first, so a value left by an earlier test cannot satisfy
            // the asserts.
            LoopManager.PendingLichRewards = false;
            FreshRun(1, 6);
            var lich = Object.FindObjectOfType<InfinilichDeathController>();
            lich.GetComponent<LichIntroDoer>().PlayerWalkedIn(P);
            // Half a point of damage makes the fight not flawless, which the pedestal test reads
            // as one fewer reward.
            if (playerHit) P.healthHaver.ApplyDamage(0.5f, Vector2.zero, "Lich");
            // The damage of 1e6 kills the Lich outright.
            lich.healthHaver.ApplyDamage(1e6f, Vector2.zero, "Gun");
            BraveInput.GetInstanceForPlayer(P.PlayerIDX).ActiveActions.Aim.Vector = Vector2.zero;
            TestGame.Seconds(2f);
        }

        /// <summary>Holds fire on the clockhair for the given time, then lets go.</summary>
        static void Charge(float seconds)
        {
            PlayerAction shoot = BraveInput.GetInstanceForPlayer(P.PlayerIDX).ActiveActions.ShootAction;
            // Fire is held for the given seconds and then released; the three frames let the
            // release be handled before callers assert.
            shoot.SetPressed(true);
            TestGame.Seconds(seconds);
            shoot.SetPressed(false);
            TestGame.Frames(3);
        }

        [Fact]
        public void Lich_ClockhairReleasedOnThePlayerAfterAFullCharge_SetsRewardsPendingAndLoops()
        {
            KillTheLich(false);
            // A 0.5 s hold does not set the rewards, but a 2 s hold does and also asks for the
            // custom load screen once.
            Charge(0.5f);
            Assert.False(LoopManager.PendingLichRewards);
            Charge(2f);
            Assert.True(LoopManager.PendingLichRewards);
            Assert.True(LoopManager.LoadingScreenState.UseCustomLoadScreenOnce);
            TestGame.Seconds(1f);
            TestGame.WaitForLoad();
            // FreshRun started at loop 1, so the loop from the Lich makes it 2 and lands at the
            // CASTLEGEON Keep.
            Assert.Equal(2, Plugin.GlobalLoopOffset);
            Assert.Equal(GlobalDungeonData.ValidTilesets.CASTLEGEON, GameManager.Instance.Dungeon.tileIndices.tilesetId);
            Assert.Equal("Loop 2!", GameUIRoot.Instance.LevelNameShown);
        }

        [Fact]
        public void Lich_ClockhairReleasedOnTheLich_StaysUp_SoThePlayerCanStillLoop()
        {
            KillTheLich(false);
            var lich = Object.FindObjectOfType<InfinilichDeathController>();
            // Last is taken as the clockhair the Lich brought in.
            Vector2 aim = Object.FindObjectsOfType<ClockhairController>().Last().transform.position.XY(); // the one the Lich brought in
            var playerAt = P.transform.position;
            // The player is moved 5 units away and the Lich is placed at an offset from the aim
            // point, so the release lands on the Lich and not on the player.
            P.transform.position = playerAt + new Vector3(5f, 0f, 0f);
            lich.transform.position = (aim + new Vector2(-0.375f, 1.5f)).ToVector3ZUp();
            Charge(2f);
            // Releasing on the Lich sets nothing, yet the clockhair stays up, so moving the player
            // back and charging again still loops.
            Assert.False(LoopManager.PendingLichRewards);

            P.transform.position = playerAt;
            Charge(2f);
            Assert.True(LoopManager.PendingLichRewards);
            TestGame.Seconds(1f);
            TestGame.WaitForLoad();
            Assert.Equal("Loop 2!", GameUIRoot.Instance.LevelNameShown);
        }

        /// <summary>
        /// Each row gives whether the player was hit and the number of pedestals expected: a hit
        /// run finds 2 pedestals and no Hell round, a flawless run finds 3 with the Hell round
        /// among them.
        /// </summary>
        [Theory]
        [InlineData(false, 3)]
        [InlineData(true, 2)]
        public void Lich_NextKeep_HasTwoRewardPedestals_AndTheHellRoundWhenFlawless(bool playerHit, int pedestals)
        {
            KillTheLich(playerHit);
            Charge(2f);
            TestGame.Seconds(1f);
            TestGame.WaitForLoad();
            var room = HeroShrine().GetComponent<MasteryShrineInteractable>().ParentRoom;
            var found = Object.FindObjectsOfType<RewardPedestal>().Where(r => r.transform.position.GetAbsoluteRoom() == room).ToList();
            Assert.Equal(pedestals, found.Count);
            Assert.Equal(!playerHit, found.Any(r => r.contents.PickupObjectId == MasterRoundHell.MasterRoundHellID));
            // The pending flag is cleared once the next Keep has placed the rewards.
            Assert.False(LoopManager.PendingLichRewards);
        }
    }
}
