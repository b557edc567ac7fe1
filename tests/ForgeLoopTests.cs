/*
 * Drives the Forge loop end to end on one started test game. EnterForge resets the shared player
 * to loop 0 and loads floor 5. Talk walks to the button and answers its dialogue. JumpIn steps
 * into the armed rift and runs frames until floor 1 has finished loading. Tests wrap these in
 * TestGame.WithSettings to pick the fee, then check the bark, what was paid, the Keep landing, the
 * loading screen, the frozen run timer and log filtering. Every test reuses the same player and
 * GameManager, so each one puts back what it changed before the next test starts.
 */
using System;
using System.Linq;
using Dungeonator;
using LoopTheGungeon.Content;
using LoopTheGungeon.Core;
using LoopTheGungeon.Patches;
using LoopTheGungeon.Util;
using UnityEngine;
using Xunit;

namespace LoopTheGungeon.Tests
{
    /// <summary>The loop through the Forge: the button, its fee, the rift, the time tube and the landing (J6-J9, J15, J36).</summary>
    public class ForgeLoopTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so TestGame.Start runs before each one.
        /// </summary>
        public ForgeLoopTests() { TestGame.Start(); }

        static PlayerController P => TestGame.Player;
        /// <summary>
        /// Single throws unless exactly one room on the loaded floor has this prototype name, so
        /// every helper that uses Smithy also needs the Forge floor loaded.
        /// </summary>
        static RoomHandler Smithy => GameManager.Instance.Dungeon.data.rooms.Single(r => r.area.PrototypeRoomName == "Blacksmith_TestRoom");
        /// <summary>
        /// Single throws on zero or on two buttons, which is the duplicate case J6 provokes by
        /// raising the generation event a second time.
        /// </summary>
        internal static LoopButtonYesNoInteractable Button => Smithy.interactableObjects.OfType<LoopButtonYesNoInteractable>().Single();
        /// <summary>
        /// Callers read this twice and compare the two values to see whether the run timer moved in
        /// between.
        /// </summary>
        internal static float TimePlayed => GameStatsManager.Instance.GetSessionStatValue(TrackedStats.TIME_PLAYED);
        /// <summary>
        /// Both conditions are needed, because CurrentFloor can already read 1 while the Keep is
        /// still loading.
        /// </summary>
        static bool Landed => GameManager.Instance.CurrentFloor == 1 && !GameManager.Instance.IsLoadingLevel;

        /// <summary>Loop 0, a fresh player of the given kind, then a new Forge floor.</summary>
        static void EnterForge(PlayableCharacters who = PlayableCharacters.Pilot, bool masterRound = false)
        {
            TestGame.SetLoop(0);
            var p = P;
            // ToList copies the list first, because RemovePassiveItem changes the list being
            // enumerated and the enumeration would otherwise throw.
            foreach (var item in p.passiveItems.ToList()) p.RemovePassiveItem(item.PickupObjectId);
            p.characterIdentity = who;
            // One key and no money give the fee rows a known starting point: J7 expects 0 keys
            // only after an armed "1 Key" payment, and 1 in every other case.
            p.carriedConsumables.KeyBullets = 1;
            p.carriedConsumables.Currency = 0;
            // Armor starts at 0 and health at full, so any armor in J7 comes only from the row,
            // which sets it after this call.
            p.healthHaver.Armor = 0f;
            // A zero move input keeps the player standing on the positions WalkTo sets.
            p.MoveInput = Vector2.zero;
            p.healthHaver.ForceSetCurrentHealth(p.healthHaver.GetMaxHealth());
            if (masterRound) p.AcquirePassiveItemPrefabDirectly((PassiveItem)PickupObjectDatabase.GetById(469));
            // Floor 5 is the floor whose tileset J6 asserts to be FORGEGEON.
            TestGame.LoadFloor(5);
        }

        static void WalkTo(Vector2 pos, PlayerController who = null)
        {
            // Null means the primary player; JumpIn passes the second player in the coop test.
            who = who ?? P;
            // The player is teleported, not walked, so the room-enter logic is not triggered by
            // movement.
            who.transform.position = pos.ToVector3ZUp();
            var room = pos.GetAbsoluteRoom();
            // OnEntered is raised by hand only when the target lies in a room other than the
            // current one; a position outside every room moves the player and nothing more.
            if (room != null && room != who.CurrentRoom) room.OnEntered(who);
        }

        /// <summary>Walks up to the button, presses interact and picks the answer; returns the options shown.</summary>
        internal static string[] Talk(int answer)
        {
            // Standing on the talk point puts the player in range, so the interact press reaches
            // this button.
            WalkTo(Button.TalkPoint.position.XY());
            P.PressInteract();
            // Two frames give the dialogue time to put its options up before they are read.
            TestGame.Frames(2);
            var options = GameUIRoot.Instance.OptionsShown;
            Assert.NotNull(options);
            // The answer is the index of the option, 0 being the first, and the five frames that
            // follow let the bark, the fee and the arming resolve.
            GameUIRoot.Instance.PendingResponse = answer;
            TestGame.Frames(5);
            // The options come back as shown before the answer, so callers can check which choices
            // were offered.
            return options;
        }

        /// <summary>The player (or the given one) steps into the armed rift; frames run until the Keep has loaded.</summary>
        internal static void JumpIn(Action eachFrame = null, PlayerController who = null)
        {
            var rift = Button.Rift;
            // The rift only takes a jumper once an accepted Talk has armed it.
            Assert.True(rift.Armed);
            who = who ?? P;
            WalkTo(rift.transform.position.XY(), who);
            // The trigger is raised directly instead of waiting for the physics engine to find the
            // overlap.
            rift.specRigidbody.RaiseTriggerCollision(who.specRigidbody);
            // The loop is capped at 60 * 30 = 1800 single frames (thirty seconds at sixty frames a
            // second) and stops as soon as Landed holds. eachFrame runs after every frame, so
            // callers can observe the transition while it happens.
            for (int i = 0; i < 60 * 30 && !Landed; i++) { TestGame.Frames(1); eachFrame?.Invoke(); }
            Assert.True(Landed, "the Keep did not load");
        }

        static void PayFreeAndJumpIn(Action eachFrame = null)
        {
            // The shared setup for J9, J15 and J36 uses the "Free!" fee, so Talk(0) arms the rift
            // without taking anything from the player.
            TestGame.WithSettings(() =>
            {
                EnterForge();
                Talk(0);
                JumpIn(eachFrame);
            }, (GunfigManager.FEE, "Free!"));
        }

        [Fact]
        public void J6_ForgeFloor_HoldsButtonAndRiftOnce()
        {
            TestGame.SetLoop(0);
            TestGame.LoadFloor(5);
            var room = Smithy;
            Assert.Equal(GlobalDungeonData.ValidTilesets.FORGEGEON, GameManager.Instance.Dungeon.tileIndices.tilesetId);
            // Passing true also counts inactive children, so a hidden duplicate button would still
            // fail the Single below.
            var buttons = room.hierarchyParent.GetComponentsInChildren<LoopButtonYesNoInteractable>(true);
            Assert.Equal("LoopTheGungeon_LoopButton", Assert.Single(buttons).name);
            Assert.Contains(buttons[0], room.interactableObjects);
            Assert.NotNull(buttons[0].transform.Find("NPC_CryoButton/TalkPoint"));
            Assert.Equal("LoopTheGungeon_Rift", buttons[0].Rift.name);
            // The rift hangs from the room's hierarchy root, as a sibling of the button and not
            // its child.
            Assert.Same(room.hierarchyParent, buttons[0].Rift.transform.parent);
            Assert.False(buttons[0].Rift.Armed);

            // The library's post-generation event raised again for the same floor.
            typeof(Alexandria.DungeonAPI.DungeonHooks).GetMethod("GenerationFinished", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, null);
            // After the second event the room still holds exactly one button, both in its
            // hierarchy and in its interactable list.
            Assert.Single(room.hierarchyParent.GetComponentsInChildren<LoopButtonYesNoInteractable>(true));
            Assert.Single(room.interactableObjects.OfType<LoopButtonYesNoInteractable>());

            // A master round lying in another room of the floor is not one dropped in the button's.
            var round = UnityEngine.Object.Instantiate(PickupObjectDatabase.GetById(469).gameObject);
            // The same active instance is moved from another room into the button's room, so
            // position is the only thing that differs between the false and the true result.
            round.SetActive(true);
            round.transform.position = GameManager.Instance.Dungeon.data.rooms.First(r => r != room).area.Center.ToVector3ZUp();
            Assert.False(ForgeLoopPayment.IsMasterRoundDroppedInRoom(1, room));
            round.transform.position = room.area.Center.ToVector3ZUp();
            Assert.True(ForgeLoopPayment.IsMasterRoundDroppedInRoom(1, room));
            // The round is destroyed so that no stray pickup is left on the floor.
            UnityEngine.Object.Destroy(round);
        }

        /// <summary>
        /// Each row gives: fee, character, starting armor, whether the player holds a round, the
        /// answer index (1 is No), the expected bark, and whether the rift arms. For example, a
        /// Robot with 2 armor pays the round fee, while a Robot with 1 armor gets TOO_FRAIL and the
        /// rift stays unarmed.
        /// </summary>
        [Theory]
        [InlineData("1 Master Round", PlayableCharacters.Pilot, 0f, true, 0, LoopButtonDialogue.YES_CONFIRM, true)]
        [InlineData("1 Master Round", PlayableCharacters.Robot, 2f, true, 0, LoopButtonDialogue.YES_CONFIRM, true)]
        [InlineData("1 Master Round", PlayableCharacters.Robot, 1f, true, 0, LoopButtonDialogue.TOO_FRAIL_CONFIRM, false)]
        [InlineData("1 Master Round", PlayableCharacters.Pilot, 0f, true, 1, LoopButtonDialogue.NO_CONFIRM, false)]
        [InlineData("1 Master Round", PlayableCharacters.Pilot, 0f, false, 0, LoopButtonDialogue.NO_CURRENCY_CONFIRM, false)]
        [InlineData("1 Key", PlayableCharacters.Pilot, 0f, false, 0, LoopButtonDialogue.YES_CONFIRM, true)]
        [InlineData("Free!", PlayableCharacters.Pilot, 0f, false, 0, LoopButtonDialogue.YES_CONFIRM, true)]
        public void J7_ButtonFee_PaysAndArmsOrBarks(string fee, PlayableCharacters who, float armor, bool holdsRound, int answer, string bark, bool arms)
        {
            // The finally block resets identity and armor even when an assertion fails, because
            // the player object carries over into later tests.
            try
            {
                TestGame.WithSettings(() => TalkToTheButton(fee, who, armor, holdsRound, answer, bark, arms), (GunfigManager.FEE, fee));
            }
            finally
            {
                P.characterIdentity = PlayableCharacters.Pilot;
                P.healthHaver.Armor = 0f;
            }
        }

        static void TalkToTheButton(string fee, PlayableCharacters who, float armor, bool holdsRound, int answer, string bark, bool arms)
        {
            EnterForge(who, holdsRound);
            P.healthHaver.Armor = armor;
            var options = Talk(answer);

            // The bark is read from the text box at the button's talk point.
            Assert.Equal(bark, TextBoxManager.GetText(Button.TalkPoint));
            Assert.Equal(arms, Button.Rift.Armed);
            // A round is paid only when the rift armed under the master round fee. In the No row
            // the player holds the round and keeps it, because that row expects 469 still held.
            bool paysRound = arms && fee == "1 Master Round";
            Assert.Equal(holdsRound && !paysRound, P.HasPassiveItem(469));
            // The expected keys are 0 only for an armed "1 Key" payment; otherwise they stay at
            // the 1 that EnterForge set.
            Assert.Equal(arms && fee == "1 Key" ? 0 : 1, P.carriedConsumables.KeyBullets);
            // A Robot that pays the round is expected to end at 1 armor, starting from the row's
            // 2; every other row keeps the armor the row set.
            Assert.Equal(paysRound && who == PlayableCharacters.Robot ? 1f : armor, P.healthHaver.Armor);
            // With no round under the round fee, the only option is NO_CURRENCY_OPTION. A frail
            // Robot gets only TOO_FRAIL_OPTION. Every other case offers NO_OPTION second.
            if (!holdsRound && fee == "1 Master Round") Assert.Equal(new[] { LoopButtonDialogue.NO_CURRENCY_OPTION }, options);
            else if (bark == LoopButtonDialogue.TOO_FRAIL_CONFIRM) Assert.Equal(new[] { LoopButtonDialogue.TOO_FRAIL_OPTION }, options);
            else Assert.Equal(LoopButtonDialogue.NO_OPTION, options[1]);
        }

        [Fact]
        public void J8_PayingAndJumpingIn_LoopsBackToTheKeep()
        {
            TestGame.WithSettings(() =>
            {
                // This test runs with the master round fee and the TAX setting "Yeah". The 50
                // currency set here is expected to be 0 after landing.
                EnterForge(masterRound: true);
                P.carriedConsumables.Currency = 50;
                // The first option names the fee as a give of one master round sprite, and
                // accepting it takes item 469 away from the player.
                Assert.Equal("Sure! <Give " + LoopButtonDialogue.MasterRoundSprite(1) + ">", Talk(0)[0]);
                Assert.False(P.HasPassiveItem(469));
                // The mark makes Since return only the log lines written after this point.
                int mark = TestGame.Mark();
                JumpIn();

                // The jump raises GlobalLoopOffset from 0 to 1 and lands on the CASTLEGEON tileset
                // with the loop shown as the level name.
                Assert.Equal(1, Plugin.GlobalLoopOffset);
                Assert.Contains("[LOOP] Loop 1 triggered!", TestGame.Since(mark));
                Assert.Equal(0, P.carriedConsumables.Currency);
                Assert.Equal(GlobalDungeonData.ValidTilesets.CASTLEGEON, GameManager.Instance.Dungeon.tileIndices.tilesetId);
                Assert.Equal("Loop 1!", GameUIRoot.Instance.LevelNameShown);
                Assert.True(P.IsVisible);

                // The landing lock holds input, then the player moves again.
                var start = P.transform.position;
                // With this move input held, the position is unchanged after 0.5 s and has moved
                // right after 1 s, so the landing lock ends somewhere in that second window.
                P.MoveInput = new Vector2(3f, 0f);
                TestGame.Seconds(0.5f);
                Assert.Equal(start, P.transform.position);
                TestGame.Seconds(0.5f);
                Assert.True(P.transform.position.x > start.x);
                Assert.False(P.IsInputOverridden);
                // Move input is cleared again so later tests start with a standing player.
                P.MoveInput = Vector2.zero;
            }, (GunfigManager.FEE, "1 Master Round"), (GunfigManager.TAX, "Yeah"));
        }

        [Fact]
        public void J8_Coop_TheRoundTheOtherPlayerHolds_IsThePayment_AndWhoeverJumpsInLandsWithoutPitImmunity()
        {
            var gm = GameManager.Instance;
            // A second player with index 1 under the two-player game type is enough for the
            // payment and the jump to see a partner.
            var second = gm.CreatePlayer();
            second.IsPrimaryPlayer = false;
            second.PlayerIDX = 1;
            gm.CurrentGameType = GameManager.GameType.COOP_2_PLAYER;
            try
            {
                TestGame.WithSettings(() =>
                {
                    EnterForge();
                    // Only the second player holds the round. The primary player talks, yet the
                    // payment is expected to be taken from the second player's items.
                    second.AcquirePassiveItemPrefabDirectly((PassiveItem)PickupObjectDatabase.GetById(469));
                    Assert.Equal("Sure! <Give " + LoopButtonDialogue.MasterRoundSprite(1) + ">", Talk(0)[0]);
                    Assert.False(second.HasPassiveItem(469));
                    // The second player is the one who jumps. After one more second, neither
                    // player may be immune to pits.
                    JumpIn(who: second);
                    TestGame.Seconds(1f);
                    Assert.False(second.ImmuneToPits.Value);
                    Assert.False(P.ImmuneToPits.Value);
                }, (GunfigManager.FEE, "1 Master Round"));
            }
            finally
            {
                // The finally block takes the second player out of the list, destroys it and
                // restores single player. The extra frame lets Unity's deferred Destroy take
                // effect before the next test.
                gm.Players.Remove(second);
                UnityEngine.Object.Destroy(second.gameObject);
                gm.CurrentGameType = GameManager.GameType.SINGLE_PLAYER;
                TestGame.Frames(1);
            }
        }

        [Fact]
        public void J9_NextLoadingScreen_ShowsALoopMessageOnce()
        {
            // Reflection reads the private static LoopMessages array, so the label can be checked
            // against it.
            var messages = (string[])typeof(LoadingScreenPatch).GetField("LoopMessages", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            FoyerPreloader screen = null;
            dfSpriteAnimation throbber = null;
            PayFreeAndJumpIn(() =>
            {
                // The cast to object makes this a plain reference null check, bypassing Unity's
                // overloaded ==, so the first preloader found stays captured even after Unity
                // destroys it.
                if ((object)screen == null && (screen = UnityEngine.Object.FindObjectOfType<FoyerPreloader>()) != null)
                    throbber = screen.Throbber.GetComponent<dfSpriteAnimation>();
            });
            // The captured screen must show one of the loop messages as unlocalized text, with its
            // throbber playing in reverse.
            Assert.Contains(screen.LoadingLabel.Text, messages);
            Assert.False(screen.LoadingLabel.IsLocalized);
            Assert.True(throbber.IsPlaying && throbber.IsReversed);

            // An ordinary level load one frame later must not show a loop message, so the message
            // appears only once per loop.
            GameManager.Instance.SetNextLevelIndex(2);
            GameManager.Instance.DelayedLoadNextLevel(0.5f);
            TestGame.Frames(1);
            Assert.DoesNotContain(UnityEngine.Object.FindObjectOfType<FoyerPreloader>().LoadingLabel.Text, messages);
            // Waiting for the load keeps the next test from starting mid-transition.
            TestGame.WaitForLoad();
        }

        [Fact]
        public void J15_TimePlayed_FrozenThroughTheLoopUntilThePlayerMoves()
        {
            float frozenAt = -1f;
            string frozenText = null;
            var timer = UnityEngine.Object.FindObjectOfType<SpeedrunTimer>();
            PayFreeAndJumpIn(() =>
            {
                // Only frames where the timer is frozen and no level is loading count. The first
                // such frame records the stat and the timer text, and every later one must match
                // them.
                if (!LoopManager.IsRunTimerFrozen() || GameManager.Instance.IsLoadingLevel) return;
                if (frozenText == null) { frozenAt = TimePlayed; frozenText = timer.tk2dTarget.text; }
                Assert.Equal(frozenAt, TimePlayed);
                Assert.Equal(frozenText, timer.tk2dTarget.text);
            });
            // A non-null text proves that at least one frozen frame was actually seen.
            Assert.NotNull(frozenText);
            // Two more seconds standing still after landing must leave the stat unchanged.
            TestGame.Seconds(2f);
            Assert.Equal(frozenAt, TimePlayed);

            // One second of movement must advance the stat by more than half a second and change
            // the displayed text.
            P.MoveInput = new Vector2(1f, 0f);
            TestGame.Seconds(1f);
            P.MoveInput = Vector2.zero;
            Assert.True(TimePlayed > frozenAt + 0.5f);
            Assert.NotEqual(frozenText, timer.tk2dTarget.text);
        }

        [Fact]
        public void J36_ListedUnityLogSpam_DroppedDuringTheTubeOnly()
        {
            const string spam = "Returning valid boss: Bullet King";
            int mark = -1;
            string during = null;
            PayFreeAndJumpIn(() =>
            {
                // The during guard makes the two lines log only once, on the first frame the tube
                // is active.
                if (during != null || !TimeTubeTransition.TubeActive) return;
                mark = TestGame.Mark();
                Debug.Log(spam);
                Debug.Log("Room cleared");
                during = TestGame.Since(mark);
            });
            // While the tube is active the listed spam line is dropped and the ordinary line is
            // kept.
            Assert.DoesNotContain(spam, during);
            Assert.Contains("Room cleared", during);

            // After landing, the same spam line reaches the log again, so the filter applies only
            // while the tube is active.
            mark = TestGame.Mark();
            Debug.Log(spam);
            Assert.Contains(spam, TestGame.Since(mark));
        }
    }
}
