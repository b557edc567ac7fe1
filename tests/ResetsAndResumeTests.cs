/*
 * Checks each way the loop offset drops back to 0 and the log line each one prints. It also checks
 * that a pending resume marker keeps the loop across a return to the Breach. Save & Quit followed
 * by a plugin restart and Continue must bring back the loop, rage stacks and shrine credits. Run
 * wraps an action between a log mark and a wait for load and returns the log it wrote.
 * BreachAtLoop puts the game in the Breach at a chosen loop.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;
using LoopTheGungeon.Content;
using LoopTheGungeon.Core;
using UnityEngine;
using Xunit;
using static LoopTheGungeon.Content.MasteryShrineInteractable;

namespace LoopTheGungeon.Tests
{
    /// <summary>The resets, Save &amp; Quit and Continue, and the Clone (J12-J14).</summary>
    public class ResetsAndResumeTests : IDisposable
    {
        public ResetsAndResumeTests() { TestGame.Start(); }

        public void Dispose() => TestGame.SetLoop(0);

        static GameManager GM => GameManager.Instance;

        /// <summary>The Breach, with its own reset check done, then loop n set by the console.</summary>
        static void BreachAtLoop(int n)
        {
            // The one-second wait lets the Breach's own reset on arrival run before the loop is
            // set, so it does not clear n.
            GM.DelayedLoadCharacterSelect(0.5f);
            TestGame.WaitForLoad();
            TestGame.Seconds(1f);
            TestGame.SetLoop(n);
        }

        /// <summary>
        /// By default Run waits one more second after the load, so messages logged after arrival
        /// are included.
        /// </summary>
        static string Run(Action act, float seconds = 1f)
        {
            int mark = TestGame.Mark();
            act();
            TestGame.WaitForLoad();
            TestGame.Seconds(seconds);
            return TestGame.Since(mark);
        }

        static FoyerGungeonDoor Door(bool custom, string level)
        {
            // A bare door with only the custom-level flag and level name set drives HandleLoading
            // for the Breach exit and the tutorial cases.
            var door = new GameObject("Door").AddComponent<FoyerGungeonDoor>();
            door.LoadsCustomLevel = custom;
            door.LevelNameToLoad = level;
            return door;
        }

        [Fact]
        public void EachReset_PrintsItsLineAndLeavesLoopZero()
        {
            BreachAtLoop(2);
            // Every reset case sets loop 2 again first, because the previous case has left the
            // offset at 0.
            Assert.Contains("Loop reset: Returned to Breach (was Loop 2).", Run(() => GM.DelayedLoadCharacterSelect(0.5f)));
            Assert.Equal(0, Plugin.GlobalLoopOffset);

            TestGame.LoadFloor(1);
            TestGame.SetLoop(2);
            Assert.Contains("Loop reset: Quick Restart (was Loop 2).", Run(() => GM.DelayedQuickRestart(0.5f)));
            Assert.Equal(0, Plugin.GlobalLoopOffset);

            BreachAtLoop(2);
            Assert.Contains("Breach Exit Override: lingering loop reset (was Loop 2).", Run(() => Door(false, "").HandleLoading(TestGame.Player)));
            Assert.Equal(0, Plugin.GlobalLoopOffset);

            BreachAtLoop(2);
            Assert.Contains("Tutorial Entrance Override: lingering loop reset (was Loop 2).", Run(() => Door(true, "tt_tutorial").HandleLoading(TestGame.Player)));
            Assert.Equal(0, Plugin.GlobalLoopOffset);

            BreachAtLoop(2);
            var elevator = new GameObject("Elevator").AddComponent<ShortcutElevatorController>();
            Assert.Contains("Shortcut Elevator Override: lingering loop reset (was Loop 2).", Run(() => elevator.TriggerShortcut()));
            Assert.Equal(0, Plugin.GlobalLoopOffset);

            TestGame.SetLoop(2);
            // Loading "fs_pilot" forgets the loop at once, yet the next Breach return still prints
            // a run summary that names Loop 2.
            Assert.Contains("Entered The Past: loop forgotten (reached loop 2).", Run(() => GM.LoadCustomLevel("fs_pilot")));
            Assert.Equal(0, Plugin.GlobalLoopOffset);
            string breach = Run(() => GM.DelayedLoadCharacterSelect(0.5f));
            Assert.Contains("[RUN SUMMARY]", breach);
            Assert.Contains("Loop 2", breach);
        }

        [Fact]
        public void BreachReturn_KeepsTheLoopWhileAResumeMarkerIsPending()
        {
            BreachAtLoop(2);
            // Loading floor 1 at loop 2 leaves a resume marker pending, and while it is pending, a
            // Breach return prints no reset and keeps loop 2.
            TestGame.LoadFloor(1);
            Assert.True(LoopManager.ResumeDisk.IsPending());
            Assert.DoesNotContain("Loop reset", Run(() => GM.DelayedLoadCharacterSelect(0.5f)));
            Assert.Equal(2, Plugin.GlobalLoopOffset);
        }

        /// <summary>Save &amp; Quit to the main menu, a new start of the plugin as the loader makes it, and Continue.</summary>
        internal static string SaveQuitAndContinue()
        {
            int mark = TestGame.Mark();
            GM.DelayedLoadCharacterSelect(0.5f, true, true);
            TestGame.WaitForLoad();
            // The plugin instance is destroyed and a frame passes for its OnDestroy, then its
            // Harmony patches are removed, so the reload patches the game once.
            UnityEngine.Object.Destroy(Plugin.Instance);
            TestGame.Frames(1);
            Plugin.HarmonyInstance.UnpatchAll(Plugin.GUID);
            // A new process loads the game's sprites afresh: the shrine collection loses what the
            // plugin added to it (whose materials its OnDestroy has destroyed).
            var shrineSprites = ((GameObject)ResourceCache.Acquire("ControllerButtonSprite")).GetComponent<tk2dBaseSprite>().Collection;
            // Ordinal comparison removes every definition whose name starts with "LOOP_".
            shrineSprites.spriteDefinitions = shrineSprites.spriteDefinitions.Where(d => !d.name.StartsWith("LOOP_", StringComparison.Ordinal)).ToArray();
            // The plugin is loaded again from its own assembly, and the mid-game save is
            // continued. The three seconds let the resume messages reach the log.
            Chainloader.LoadPlugin<Plugin>(typeof(Plugin).Assembly.Location);
            TestGame.Frames(1);
            GM.ContinueMidGameSave();
            TestGame.WaitForLoad();
            TestGame.Seconds(3f);
            return TestGame.Since(mark);
        }

        [Fact]
        public void SaveAndQuit_ThenContinue_BringsBackLoopRageAndCredits()
        {
            // This sets up loop 1 with one rage stack and one credit, then loop 2 on floor 2, so
            // the save holds a marker to resume from.
            MasteryTests.OfferHellRound();
            TestGame.SetLoop(2);
            TestGame.LoadFloor(2);
            string output = SaveQuitAndContinue();
            var p = TestGame.Player;
            Assert.Equal(2, Plugin.GlobalLoopOffset);
            Assert.Equal(1, HellRage.GetRageStacks(p));
            Assert.Equal(1, p.GetComponent<ShrineCreditSpendMarker>().TotalCreditsSpent);
            Assert.Contains("[LOOP] Resumed Run: Loop 2 active!", output);
            Assert.Contains("[ENEMIES]", output);
            Assert.Equal(2, GM.CurrentFloor);
            // Once the run has resumed, the marker is no longer pending.
            Assert.False(LoopManager.ResumeDisk.IsPending());
        }

        [Fact]
        public void ResumeAtLoopZero_LeavesTheNextLoopsWorking()
        {
            TestGame.WithSettings(() =>
            {
                TestGame.SetLoop(0);
                TestGame.LoadFloor(5);
                // Resuming at loop 0 must still allow two Forge loops in a row. The second loop
                // loads floor 5 again, because the first one ended at the Keep.
                SaveQuitAndContinue();
                Assert.Equal(5, GM.CurrentFloor);
                for (int loop = 1; loop <= 2; loop++)
                {
                    if (loop == 2) TestGame.LoadFloor(5);
                    ForgeLoopTests.Talk(0);
                    ForgeLoopTests.JumpIn();
                    Assert.Equal(loop, Plugin.GlobalLoopOffset);
                    Assert.Equal("Loop " + loop + "!", GameUIRoot.Instance.LevelNameShown);
                    // Two seconds of movement end the frozen timer from the landing; the next
                    // second must then add play time.
                    TestGame.Player.MoveInput = Vector2.right;
                    TestGame.Seconds(2f);
                    TestGame.Player.MoveInput = Vector2.zero;
                    float t = ForgeLoopTests.TimePlayed;
                    TestGame.Seconds(1f);
                    Assert.True(ForgeLoopTests.TimePlayed > t, "the run timer is frozen after loop " + loop);
                }
            }, (GunfigManager.FEE, "Free!"));
        }

        [Fact]
        public void Clone_InALoopedRun_KeepsTheLoopAndRestartsFloorOne()
        {
            TestGame.LoadFloor(3);
            TestGame.SetLoop(1);
            var p = TestGame.Player;
            // With item 311 held, 100 damage leaves CloneInProgress set instead of ending the run.
            p.AcquirePassiveItemPrefabDirectly((PassiveItem)PickupObjectDatabase.GetById(311));
            int mark = TestGame.Mark();
            p.healthHaver.ApplyDamage(100f, Vector2.zero, "test");
            Assert.True(LoopManager.CloneInProgress);
            GM.DelayedQuickRestart(0.5f);
            TestGame.WaitForLoad();
            TestGame.Seconds(2f);
            string output = TestGame.Since(mark);
            // The Quick Restart that follows prints the clone line instead of a reset. The player
            // is back on floor 1 at loop 1, alive, and the clone flag is cleared.
            Assert.DoesNotContain("Loop reset", output);
            Assert.Contains("[LOOP] Clone triggered! Restarting loop 1!", output);
            Assert.Equal(1, Plugin.GlobalLoopOffset);
            Assert.Equal(1, GM.CurrentFloor);
            Assert.True(p.healthHaver.IsAlive);
            Assert.False(LoopManager.CloneInProgress);
        }
    }
}
