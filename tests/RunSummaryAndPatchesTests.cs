/*
 * Drives the mod through the running test game to check five behaviours: the run summary printed
 * on Quick Restart, the tally of the Resourceful Rat's Punchout win, the Dragun's drops and chests
 * for each living player, a second pickup of item 303, and the Banish option for the Lord of the
 * Jammed. Console output is checked by taking a TestGame.Mark before an action and stripping
 * colour tags from what TestGame.Since returns. Most tests first set loop 0 and Quick Restart, so
 * kills and drops from earlier tests don't carry over. Any shared state a test changes (flags, a
 * second player, menu values, curse) is put back in a finally block.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using LoopTheGungeon.Example;
using UnityEngine;
using Xunit;

namespace LoopTheGungeon.Tests
{
    public class RunSummaryAndPatchesTests
    {
        /// <summary>
        /// Gunfig key of the option, used to read its value before the test and to commit "Yeah",
        /// "Nah" and the saved value.
        /// </summary>
        const string Banish = "Banish Lord of the Jammed";

        /// <summary>
        /// xUnit builds a new instance for every test, so each test makes sure the shared game is
        /// started before it runs.
        /// </summary>
        public RunSummaryAndPatchesTests() { TestGame.Start(); }

        /// <summary>The console text without its colour tags.</summary>
        static string Plain(string s) => Regex.Replace(s, "<[^>]+>", "");

        /// <summary>The Quick Restart of the pause menu: a new run on the Keep.</summary>
        static void QuickRestart()
        {
            // The restart is delayed by half a second, so WaitForLoad is needed before the next
            // step can act on the new run rather than the old one.
            GameManager.Instance.DelayedQuickRestart(0.5f);
            TestGame.WaitForLoad();
        }

        static void KillBoss(string name)
        {
            // Spawns the boss from the GameData.EnemyGuids entry at cell (5,5). It waits one frame
            // so the actor is set up before the 100000 damage that the tests count as its kill.
            var boss = AIActor.Spawn(EnemyDatabase.GetOrLoadByGuid(GameData.EnemyGuids[name]), new IntVector2(5, 5), null);
            TestGame.Frames(1);
            boss.healthHaver.ApplyDamage(100000f, Vector2.zero, "test");
        }

        /// <summary>A second player joins, as co-op does.</summary>
        static PlayerController AddPlayer()
        {
            var p = Host.CreatePlayer();
            // Not primary and index 1, so it takes the second player's slot alongside
            // TestGame.Player.
            p.IsPrimaryPlayer = false;
            p.PlayerIDX = 1;
            return p;
        }

        static void RemovePlayer(PlayerController p)
        {
            // It is taken out of the Players list before Destroy, and one frame lets Unity finish
            // the destroy at the end of the frame.
            GameManager.Instance.Players.Remove(p);
            Object.Destroy(p.gameObject);
            TestGame.Frames(1);
        }

        /// <summary>A new run (its Dragun event cleared) on the Forge, with the Dragun's room.</summary>
        static DraGunRoomPlaceable DragunRoomOnTheForge()
        {
            TestGame.SetLoop(0);
            QuickRestart();
            TestGame.LoadFloor(5);
            // A bare DraGunRoomPlaceable on a new object, so tests can call DraGunDied directly
            // without a real fight.
            return new GameObject("DraGunRoom").AddComponent<DraGunRoomPlaceable>();
        }

        /// <summary>
        /// Reads the pickup id of every DebrisObject in the scene, so every debris object is
        /// expected to carry a PickupObject.
        /// </summary>
        static List<int> ItemsOnTheFloor() =>
            Object.FindObjectsOfType<DebrisObject>().Select(d => d.GetComponent<PickupObject>().PickupObjectId).ToList();

        [Fact]
        public void QuickRestart_AtLoop1_PrintsTheBossKillsOfTheRunOutsideTheBreach()
        {
            TestGame.SetLoop(0);
            QuickRestart();
            TestGame.LoadFloor(0);
            TestGame.Seconds(1f);
            // This Bullet King dies on floor 0 at loop 0. The summary below counts only the three
            // floor-1 kills, with smiley and shades reported together as one Trigger Twins, giving
            // a total of 2.
            KillBoss("bullet_king");
            TestGame.SetLoop(1);
            TestGame.LoadFloor(1);
            KillBoss("bullet_king");
            KillBoss("smiley");
            KillBoss("shades");

            int mark = TestGame.Mark();
            QuickRestart();
            string printed = Plain(TestGame.Since(mark));
            Assert.Contains("[RUN SUMMARY] Loop 1 reached!", printed);
            Assert.Contains("[BOSS KILLS] Total Bosses defeated = 2\n", printed);
            Assert.Contains("[Keep of the Lead Lord] Bullet King = 1, Trigger Twins = 1\n", printed);
            Assert.Contains("[RUN TIME] Time: 00:00:", printed);
            // Quick Restart also ends the loop and sets GlobalLoopOffset back to 0.
            Assert.Contains("Loop reset: Quick Restart (was Loop 1).", printed);
            Assert.Equal(0, Plugin.GlobalLoopOffset);
        }

        [Fact]
        public void RatPunchoutWin_IsCountedOncePerFightOnTheRatsEntry()
        {
            TestGame.SetLoop(0);
            QuickRestart();
            TestGame.SetLoop(1);
            var rat = new GameObject("ResourcefulRat");
            // The GUID is the one the summary names Resourceful Rat. IsBoss lets the kill be
            // counted as a boss kill.
            rat.AddComponent<AIActor>().EnemyGuid = "4d164ba3f62648809a4a82c90fc22cae";
            var health = rat.AddComponent<HealthHaver>();
            health.IsBoss = true;
            TestGame.Frames(1);
            health.ApplyDamage(100000f, Vector2.zero, "test");
            var fight = new GameObject("Punchout").AddComponent<PunchoutController>();
            // DoWinFade is called once with false and once with true, yet the summary shows one
            // Punchout win and one boss in total. The health kill and the win share the Rat's
            // single entry.
            fight.DoWinFade(false);
            fight.DoWinFade(true);

            int mark = TestGame.Mark();
            QuickRestart();
            string printed = Plain(TestGame.Since(mark));
            Assert.Contains("[BOSS KILLS] Total Bosses defeated = 1\n", printed);
            Assert.Contains("[Rat's Lair] Resourceful Rat = 1 (Punchout wins = 1)\n", printed);
        }

        [Fact]
        public void DragunShell_BecomesOneItemPerLivingPlayer_AndStillDropsUntilTheQuestIsDone()
        {
            var stats = GameStatsManager.Instance;
            var second = AddPlayer();
            try
            {
                // With this flag set, the two living players get two items and item 350 is not
                // among them.
                stats.SetFlag(GungeonFlags.BLACKSMITH_BULLET_COMPLETE, true);
                var room = DragunRoomOnTheForge();
                room.DraGunDied(TestGame.Player.CenterPosition);
                TestGame.Frames(1);
                var drops = ItemsOnTheFloor();
                Assert.Equal(2, drops.Count);
                Assert.DoesNotContain(350, drops);

                stats.SetFlag(GungeonFlags.BLACKSMITH_BULLET_COMPLETE, false);
                room = DragunRoomOnTheForge();
                // 100 damage takes the second player out of the living count. One item for the one
                // living player, plus one item 350, again makes two drops.
                second.healthHaver.ApplyDamage(100f, Vector2.zero, "test");
                room.DraGunDied(TestGame.Player.CenterPosition);
                TestGame.Frames(1);
                drops = ItemsOnTheFloor();
                Assert.Equal(2, drops.Count);
                Assert.Single(drops, id => id == 350);
            }
            finally
            {
                stats.SetFlag(GungeonFlags.BLACKSMITH_BULLET_COMPLETE, false);
                RemovePlayer(second);
            }
        }

        [Fact]
        public void AdvancedDragun_LeavesAnUnlockedSChestPerLivingPlayer()
        {
            var second = AddPlayer();
            try
            {
                var room = DragunRoomOnTheForge();
                second.transform.position = new Vector3(4f, 4f, 0f);
                var dragun = new GameObject("AdvancedDraGun").AddComponent<AdvancedDraGunDeathController>();
                // The advanced Dragun's death on its own leaves no chest, even after two seconds.
                // The chests come only from the room's DraGunDied below.
                dragun.OnBossDeath(Vector2.down);
                TestGame.Seconds(2f);
                Assert.Empty(Object.FindObjectsOfType<Chest>());

                room.DraGunDied(Vector2.zero);
                TestGame.Frames(2);
                var chests = Object.FindObjectsOfType<Chest>();
                Assert.Equal(2, chests.Length);
                foreach (var chest in chests)
                {
                    Assert.Equal(PickupObject.ItemQuality.S, chest.ChestQuality);
                    Assert.False(chest.IsLocked);
                    Assert.Equal(0f, chest.overrideMimicChance);
                    Assert.False(chest.LockAnimator.renderer.enabled);
                    // Each chest is S quality, unlocked, without a mimic chance or a visible lock,
                    // and forced to hold exactly one item, which is also S quality.
                    Assert.Equal(PickupObject.ItemQuality.S, PickupObjectDatabase.GetById(Assert.Single(chest.forceContentIds)).quality);
                }
            }
            finally
            {
                RemovePlayer(second);
            }
        }

        [Fact]
        public void BrokenBullet_PickedUpWhileHeld_GivesLiesAndKeepsTheFirst()
        {
            var player = TestGame.Player;
            // Removes the items again and again until neither 303 nor 148 is removed, so copies
            // left by earlier tests are gone too.
            void Clear() { while (player.RemovePassiveItem(303) || player.RemovePassiveItem(148)) { } }
            var bullet = PickupObjectDatabase.GetById(303).gameObject;
            Clear();
            try
            {
                LootEngine.SpawnItem(bullet, player.transform.position, Vector2.zero, 0f).GetComponent<PassiveItem>().Pickup(player);
                var first = Assert.Single(player.passiveItems, p => p.PickupObjectId == 303);
                Assert.False(player.HasPassiveItem(148));

                var again = LootEngine.SpawnItem(bullet, player.transform.position, Vector2.zero, 0f).GetComponent<PassiveItem>();
                again.Pickup(player);
                TestGame.Frames(1);
                // A second 303 picked up while one is held gives item 148 instead. The held 303
                // stays the same instance, and the new pickup object is destroyed; Unity's bool
                // operator reads a destroyed object as false.
                Assert.True(player.HasPassiveItem(148));
                Assert.Same(first, Assert.Single(player.passiveItems, p => p.PickupObjectId == 303));
                Assert.False(again);
            }
            finally
            {
                Clear();
            }
        }

        [Fact]
        public void LordOfTheJammed_BanishedOnSpawn_AndSummonedAtCurse10WhenAllowedAgain()
        {
            var menu = GunfigManager.gunfig;
            string before = menu.Value(Banish);
            var player = TestGame.Player;
            TestGame.SetLoop(0);
            // Other tests may leave curse on the player (the shrine's curse offer): this brings it to 10.
            float amount = 10f - player.stats.GetStatValue(PlayerStats.StatType.Curse);
            var curse = new StatModifier { statToBoost = PlayerStats.StatType.Curse, modifyType = StatModifier.ModifyMethod.ADDITIVE, amount = amount };
            TestGame.LoadFloor(1);
            try
            {
                // With Banish on, a Lord of the Jammed is destroyed within two frames of becoming
                // active.
                menu.SetPendingValue(Banish, "Yeah");
                menu.CommitPendingValues();
                var reaper = Object.Instantiate(Resources.Load<GameObject>("SuperReaper"));
                reaper.SetActive(true);
                TestGame.Frames(2);
                Assert.False(reaper);

                player.ownerlessStatModifiers.Add(curse);
                player.stats.RecalculateStats(player);
                menu.SetPendingValue(Banish, "Nah");
                menu.CommitPendingValues();
                TestGame.Frames(2);
                // With Banish off again and curse at 10, the mod summons one within two frames, 2
                // units to the right of the player.
                var summoned = Object.FindObjectOfType<SuperReaperController>();
                Assert.NotNull(summoned);
                Assert.Equal(player.CenterPosition.x + 2f, summoned.transform.position.x);
            }
            finally
            {
                player.ownerlessStatModifiers.Remove(curse);
                player.stats.RecalculateStats(player);
                // Every summoned reaper is destroyed, and the saved option is committed back, so
                // later tests start without a reaper and with Banish as it was.
                foreach (var r in Object.FindObjectsOfType<SuperReaperController>()) Object.Destroy(r.gameObject);
                menu.SetPendingValue(Banish, before);
                menu.CommitPendingValues();
                TestGame.Frames(1);
            }
        }
    }
}
