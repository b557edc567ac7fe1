/*
 * Checks how enemies scale with the loop and the mod's settings menu: health, movement, attack
 * timings, bullet speed, extra wave enemies, the boss DPS cap, and the refresh driver that
 * reapplies them. Each test opens with Keep or Settings. These commit the menu's default values
 * plus any overrides, and return the values they replaced. Each test closes with End, which
 * commits those values back, sets the loop to 0 and destroys every enemy. Enemies are spawned into
 * rooms of the loaded floor and are checked after a frame. CheckInterval and TestGame.Seconds let
 * simulated time pass for the driver's periodic check.
 */
using System.Collections.Generic;
using System.Linq;
using Brave.BulletScript;
using Dungeonator;
using Gunfiguration;
using UnityEngine;
using Xunit;

namespace LoopTheGungeon.Tests
{
    /// <summary>Enemy scaling (J16-J22): HP, movement and attack speed, projectile speed, extra
    /// enemies, the boss DPS cap and the refresh driver, with the settings' defaults.</summary>
    public class EnemyScalingTests
    {
        public EnemyScalingTests() { TestGame.Start(); }

        static Gunfig Menu => GunfigManager.gunfig;
        static PlayerController Player => TestGame.Player;

        /// <summary>The settings' default values the jobs use, as the menu starts with them.</summary>
        static readonly string[,] Defaults =
        {
            { "Health", "+20%" }, { "Attack Speed", "+20%" }, { "Movement Speed", "+20%" }, { "Projectile Speed", "+20%" },
            { "Room Wave Enemies", "+2" }, { "Boss Health", "+20%" }, { "Boss Attack Speed", "+5%" },
            { "Boss Movement Speed", "+0%" }, { "Boss Projectile Speed", "+5%" }, { "Break DPS cap", "Nah" },
        };

        /// <summary>Chooses the defaults (and the given values) in the menu where another test left
        /// others, and closes it; returns the values to put back.</summary>
        static Dictionary<string, string> Settings(params string[] keyValues)
        {
            // The defaults fill the wanted values first, then keyValues are read as name, value
            // pairs that override them. For example, Settings("Break DPS cap", "Yeah") wants every
            // default except that one. An odd count of keyValues throws at keyValues[i + 1].
            var wanted = new Dictionary<string, string>();
            for (int i = 0; i < Defaults.GetLength(0); i++) wanted[Defaults[i, 0]] = Defaults[i, 1];
            for (int i = 0; i < keyValues.Length; i += 2) wanted[keyValues[i]] = keyValues[i + 1];
            var before = new Dictionary<string, string>();
            foreach (var kv in wanted)
            {
                // A setting is skipped only if both its committed and its pending value already
                // match, so a value left pending by another test is replaced as well.
                if (Menu.Value(kv.Key) == kv.Value && Menu.GetPendingValue(kv.Key) == kv.Value) continue;
                // The committed value, not the pending one, is what PutBack later restores.
                before[kv.Key] = Menu.Value(kv.Key);
                Menu.SetPendingValue(kv.Key, kv.Value);
            }
            // One commit applies every changed setting. With nothing changed, nothing is committed
            // and the returned dictionary is empty.
            if (before.Count > 0) Menu.CommitPendingValues();
            return before;
        }

        static void PutBack(Dictionary<string, string> before)
        {
            // Only the settings that Settings changed are set back, then committed once.
            foreach (var kv in before) Menu.SetPendingValue(kv.Key, kv.Value);
            if (before.Count > 0) Menu.CommitPendingValues();
        }

        /// <summary>
        /// First throws if the floor has no room of that category. The tests use the first NORMAL
        /// room and the first BOSS room.
        /// </summary>
        static RoomHandler Room(PrototypeDungeonRoom.RoomCategory category) =>
            GameManager.Instance.Dungeon.data.rooms.First(r => r.area.PrototypeRoomCategory == category);

        /// <summary>Spawns an enemy as the game does, into a room of the floor; it starts on the next frame.</summary>
        static AIActor Spawn(string kind, RoomHandler room, int x = 4, int y = 4) =>
            AIActor.Spawn(EnemyDatabase.GetOrLoadByGuid(GameData.EnemyGuids[kind]), room.area.basePosition + new IntVector2(x, y), room);

        static float MaxHp(AIActor a) => a.healthHaver.GetMaxHealth();

        /// <summary>Frames for one check of the scaling driver: a little over 0.1 s of real time.</summary>
        static void CheckInterval() => TestGame.Seconds(0.11f);

        /// <summary>Loads the Keep at the given loop, with the settings' defaults and the given values.</summary>
        static Dictionary<string, string> Keep(int loop, params string[] settings)
        {
            // The menu is set before the floor loads, and the floor is loaded with the loop at 0.
            // Only after the load is the requested loop set.
            var before = Settings(settings);
            TestGame.SetLoop(0);
            TestGame.LoadFloor(1);
            TestGame.SetLoop(loop);
            return before;
        }

        static void End(Dictionary<string, string> settings)
        {
            PutBack(settings);
            TestGame.SetLoop(0);
            // Destroy does not remove the enemies at once; the frame that follows gives the
            // destroys a frame end to take effect before the next test.
            foreach (var a in StaticReferenceManager.AllEnemies.ToList()) Object.Destroy(a.gameObject);
            TestGame.Frames(1);
        }

        [Fact]
        public void Hp_NewEnemiesGetTheFloorCurveAndBossesTheirGrowth()
        {
            var settings = Keep(1);
            try
            {
                var room = Room(PrototypeDungeonRoom.RoomCategory.NORMAL);
                var kin = Spawn("bullet_kin", room);
                var king = Spawn("bullet_king", room, 8);
                TestGame.Frames(1);
                // At loop 1 with the defaults, the kin has 21 and the king 120.
                Assert.Equal(21f, MaxHp(kin), 3);
                Assert.Equal(120f, MaxHp(king), 3);
                // Current health equals the scaled maximum, so a new enemy starts at full health.
                Assert.Equal(21f, kin.healthHaver.GetCurrentHealth(), 3);

                TestGame.SetLoop(2);
                var kin2 = Spawn("bullet_kin", room, 6);
                var king2 = Spawn("bullet_king", room, 10);
                TestGame.Frames(1);
                // The loop-2 values are 1.2 times the loop-1 ones: 21 × 1.2 = 25.2 for the kin and
                // 120 × 1.2 = 144 for the king.
                Assert.Equal(25.2f, MaxHp(kin2), 3);
                Assert.Equal(144f, MaxHp(king2), 3);
            }
            finally { End(settings); }
        }

        [Fact]
        public void Hp_OutsideMaximumBecomesTheBase_AndBlackPhantomKeepsItRight()
        {
            var settings = Keep(1);
            try
            {
                var room = Room(PrototypeDungeonRoom.RoomCategory.NORMAL);
                var kin = Spawn("bullet_kin", room);
                TestGame.Frames(1);

                // The game sets 20 on a loop-1 enemy: taken as scaled, its base is 20 / 2.1.
                kin.healthHaver.SetHealthMaximum(20f);
                // Read back, the maximum is still 20, not 20 scaled a second time.
                Assert.Equal(20f, MaxHp(kin), 3);

                // Black Phantom: the game's x1.5 + 5 goes on that base, then is scaled again.
                kin.BecomeBlackPhantom();
                Assert.True(kin.IsBlackPhantom);
                // (20 / 2.1) × 1.5 + 5 ≈ 19.29, and 19.29 × 2.1 = 40.5. Undoing the phantom
                // returns to the same 20.
                Assert.Equal(40.5f, MaxHp(kin), 3);
                kin.UnbecomeBlackPhantom();
                Assert.Equal(20f, MaxHp(kin), 3);

                TestGame.SetLoop(2);
                // The kin's loop-2 factor is 1.2 times its loop-1 factor of 2.1, so the base 20 /
                // 2.1 becomes 24, which is 20 × 1.2.
                Assert.Equal(24f, MaxHp(kin), 3);
            }
            finally { End(settings); }
        }

        [Fact]
        public void MovementAndAttackSpeed_ScaleAtLoop1_AndComeBackAtLoop0()
        {
            var settings = Keep(1);
            try
            {
                var room = Room(PrototypeDungeonRoom.RoomCategory.NORMAL);
                var kin = Spawn("bullet_kin", room);
                var king = Spawn("bullet_king", room, 8);
                // A ShootGunBehavior set as the kin's only attack behaviour, so the test can set
                // and read its timers directly.
                var shoot = new ShootGunBehavior();
                kin.behaviorSpeculator.AttackBehaviors = new List<BehaviorBase> { shoot };
                TestGame.Frames(1);

                // The kin scales by +20%: movement goes from 2 to 2.4, and its cooldown, aim and
                // bullet-bank time scales are 1.2. The king's movement of 2 matches Boss Movement
                // Speed +0%, and its cooldown scale of 1.05 matches Boss Attack Speed +5%.
                Assert.Equal(2.4f, kin.MovementSpeed, 4);
                Assert.Equal(1.2f, kin.behaviorSpeculator.CooldownScale, 4);
                Assert.Equal(1.2f, kin.aiShooter.AimTimeScale, 4);
                Assert.Equal(1.2f, kin.bulletBank.TimeScale, 4);
                Assert.Equal(2f, king.MovementSpeed, 4);
                Assert.Equal(1.05f, king.behaviorSpeculator.CooldownScale, 4);

                // The game puts a timing back to its base: the next check scales it again.
                kin.behaviorSpeculator.CooldownScale = 1f;
                CheckInterval();
                Assert.Equal(1.2f, kin.behaviorSpeculator.CooldownScale, 4);

                // Shooting timers run 1.2 times as fast: 0.5 s takes 0.6 s off.
                shoot.ReloadTimer = shoot.NextShotTimer = 1f;
                TestGame.Seconds(0.5f);
                // 1 − 0.5 × 1.2 = 0.4 for both timers.
                Assert.Equal(0.4f, shoot.ReloadTimer, 3);
                Assert.Equal(0.4f, shoot.NextShotTimer, 3);

                TestGame.SetLoop(0);
                // Back at loop 0, every value returns to its base at once, without waiting for a
                // check.
                Assert.Equal(2f, kin.MovementSpeed, 4);
                Assert.Equal(1f, kin.behaviorSpeculator.CooldownScale, 4);
                Assert.Equal(1f, kin.aiShooter.AimTimeScale, 4);
                Assert.Equal(1f, kin.bulletBank.TimeScale, 4);
                Assert.Equal(1f, king.behaviorSpeculator.CooldownScale, 4);
                shoot.ReloadTimer = 1f;
                TestGame.Seconds(0.5f);
                // Now 0.5 s takes exactly 0.5 off: 1 − 0.5 = 0.5.
                Assert.Equal(0.5f, shoot.ReloadTimer, 3);
            }
            finally { End(settings); }
        }

        /// <summary>A bullet script the enemy fires, run each frame by its source.</summary>
        static Bullet Fire(AIActor shooter)
        {
            // The source is added to the shooter's own object, and its root bullet uses the
            // shooter's bullet bank, so the script runs as that enemy's.
            var source = shooter.gameObject.AddComponent<BulletScriptSource>();
            source.RootBullet = new Bullet { BulletManager = shooter.bulletBank };
            return source.RootBullet;
        }

        [Fact]
        public void ProjectileSpeed_FloorAndBossRoom_AndR2G2BurstUnscaled()
        {
            var settings = Keep(1);
            try
            {
                // Right after Keep(1), the global enemy bullet speed multiplier is already 1.2 for
                // the floor.
                Assert.Equal(1.2f, Projectile.BaseEnemyBulletSpeedMultiplier, 4);
                // The game puts the bullet speed back to its base: the next check scales it again.
                Projectile.BaseEnemyBulletSpeedMultiplier = 1f;
                CheckInterval();
                Assert.Equal(1.2f, Projectile.BaseEnemyBulletSpeedMultiplier, 4);

                var room = Room(PrototypeDungeonRoom.RoomCategory.NORMAL);
                var r2g2 = Spawn("r2g2", room);
                var kin = Spawn("bullet_kin", room, 8);
                TestGame.Frames(1);
                var burst = Fire(r2g2);
                var plain = Fire(kin);
                TestGame.Frames(1);
                // The R2G2 burst gets a last-frame time scale of 1 / 1.2 ≈ 0.833 while its
                // TimeScale stays 1, and 0.833 × 1.2 = 1. The kin's script keeps a time scale of
                // 1.
                Assert.Equal(1f / 1.2f, burst.LastFrameTimeScale, 4);
                Assert.Equal(1f, burst.TimeScale, 4);
                Assert.Equal(1f, plain.LastFrameTimeScale, 4);

                // In the boss room the multiplier follows Boss Projectile Speed at 1.05. Back in
                // the entrance it returns to the floor's 1.2 after the next check.
                Room(PrototypeDungeonRoom.RoomCategory.BOSS).OnEntered(Player);
                CheckInterval();
                Assert.Equal(1.05f, Projectile.BaseEnemyBulletSpeedMultiplier, 4);
                GameManager.Instance.Dungeon.data.Entrance.OnEntered(Player);
                CheckInterval();
                Assert.Equal(1.2f, Projectile.BaseEnemyBulletSpeedMultiplier, 4);

                TestGame.SetLoop(0);
                // The change to loop 0 restores 1 at once.
                Assert.Equal(1f, Projectile.BaseEnemyBulletSpeedMultiplier, 4);
            }
            finally { End(settings); }
        }

        [Fact]
        public void ExtraEnemies_FirstWaveOnceAndEachReinforcement_NotInBossRoomsOrOfBlacklistedKinds()
        {
            // A new run, so no room of this layout counts as scaled already.
            var settings = Settings();
            // A quick restart after 0.5 s, followed by WaitForLoad, gives the new run. Only the
            // default settings are committed, so Room Wave Enemies is +2.
            GameManager.Instance.DelayedQuickRestart(0.5f);
            TestGame.WaitForLoad();
            TestGame.SetLoop(1);
            try
            {
                string kin = GameData.EnemyGuids["bullet_kin"], shotgun = GameData.EnemyGuids["shotgun_kin"];
                var room = Room(PrototypeDungeonRoom.RoomCategory.NORMAL);
                // Three first-wave enemies of two kinds, each given a currency drop, so each extra
                // can be matched to the kind it copies.
                var first = new[] { Spawn("bullet_kin", room, 3, 3), Spawn("bullet_kin", room, 6, 3), Spawn("shotgun_kin", room, 9, 3) };
                first[0].AssignedCurrencyToDrop = first[1].AssignedCurrencyToDrop = 3;
                first[2].AssignedCurrencyToDrop = 5;
                TestGame.Frames(1);

                room.OnEntered(Player);
                var all = room.GetActiveEnemies(RoomHandler.ActiveEnemyType.All);
                var extras = all.Except(first).ToList();
                // Entering adds the +2 from Room Wave Enemies. Each extra is one of the room's
                // kinds and carries that kind's drop: 3 for a kin and 5 for a shotgun kin.
                Assert.Equal(2, extras.Count);
                foreach (var e in extras)
                {
                    Assert.Contains(e.EnemyGuid, new[] { kin, shotgun });
                    Assert.Equal(e.EnemyGuid == kin ? 3 : 5, e.AssignedCurrencyToDrop);
                }

                room.OnEntered(Player);
                // Entering again adds nothing: the count is still 3 + 2 = 5.
                Assert.Equal(5, room.GetActiveEnemies(RoomHandler.ActiveEnemyType.All).Count);

                var layer = new PrototypeRoomObjectLayer();
                layer.placedObjects.Add(new PrototypePlacedObjectData { enemyBehaviourGuid = kin, position = new IntVector2(3, 8) });
                layer.placedObjects.Add(new PrototypePlacedObjectData { enemyBehaviourGuid = kin, position = new IntVector2(6, 8) });
                room.remainingReinforcementLayers.Add(layer);
                Assert.True(room.TriggerReinforcementLayer(0));
                var now = room.GetActiveEnemies(RoomHandler.ActiveEnemyType.All);
                // A reinforcement layer of two kin brings them plus two extras: 5 + 2 + 2 = 9, and
                // all the new ones are kin.
                Assert.Equal(9, now.Count);
                Assert.All(now.Except(all), e => Assert.Equal(kin, e.EnemyGuid));

                var boss = Room(PrototypeDungeonRoom.RoomCategory.BOSS);
                for (int i = 0; i < 3; i++) Spawn("bullet_kin", boss, 3 + 3 * i);
                var other = GameManager.Instance.Dungeon.AddRoom("Combat_Blacklisted", PrototypeDungeonRoom.RoomCategory.NORMAL);
                for (int i = 0; i < 3; i++) Spawn("blacklisted", other, 3 + 3 * i);
                TestGame.Frames(1);
                boss.OnEntered(Player);
                other.OnEntered(Player);
                // Three kin in the boss room, and three of the blacklisted kind in another room,
                // stay three each after entering.
                Assert.Equal(3, boss.GetActiveEnemies(RoomHandler.ActiveEnemyType.All).Count);
                Assert.Equal(3, other.GetActiveEnemies(RoomHandler.ActiveEnemyType.All).Count);
            }
            finally { End(settings); }
        }

        [Theory]
        [InlineData("Yeah", -1f)]
        [InlineData("Nah", 40f)]
        public void BreakDpsCap_SetsANewBossUncappedOnlyWhenOn(string setting, float expectedCap)
        {
            var settings = Keep(1, "Break DPS cap", setting);
            try
            {
                var king = Spawn("bullet_king", Room(PrototypeDungeonRoom.RoomCategory.BOSS));
                TestGame.Frames(1);
                // The king spawns at loop 1 in the boss room. With "Yeah" its cap is -1; with
                // "Nah" it is 40.
                Assert.Equal(expectedCap, king.healthHaver.BossDpsCap);
            }
            finally { End(settings); }
        }

        [Fact]
        public void Driver_PicksUpAChangeWithin0_1sOfRealTime_AndComesWithANewGameManager()
        {
            var settings = Keep(1);
            var old = GameManager.Instance;
            GameManager second = null;
            // The time scale is saved so the finally block can restore it after the pause below.
            float timeScale = Time.timeScale;
            try
            {
                var kin = Spawn("bullet_kin", Room(PrototypeDungeonRoom.RoomCategory.NORMAL));
                TestGame.Frames(1);
                Assert.Equal(21f, MaxHp(kin), 3);

                // The game is paused; the loop is restored as a resumed save does, with no refresh.
                Time.timeScale = 0f;
                // Setting GlobalLoopOffset directly changes nothing until the driver's next check.
                Plugin.GlobalLoopOffset = 2;
                Assert.Equal(21f, MaxHp(kin), 3);
                // The simulation's Time.Advance adds the full dt to realtimeSinceStartup even at a
                // time scale of 0, so 0.11 s of real time still passes and the check runs. It
                // gives 21 × 1.2 = 25.2 health and 2 × 1.4 = 2.8 speed.
                CheckInterval();
                Assert.Equal(25.2f, MaxHp(kin), 3);
                Assert.Equal(2.8f, kin.MovementSpeed, 4);

                // A new GameManager brings its own driver; the old one's is gone.
                foreach (var c in old.GetComponents<MonoBehaviour>().Where(c => c.GetType().Name == "ScalingRefreshDriver"))
                    Object.Destroy(c);
                // The old driver was found by its type name and destroyed above, so any change
                // picked up from now on comes only from this new GameManager's driver.
                second = new GameObject("_GameManager2").AddComponent<GameManager>();
                // The new GameManager shares the old one's dungeon, and one frame lets it run
                // Start before the loop changes.
                second.Dungeon = old.Dungeon;
                TestGame.Frames(1);
                Plugin.GlobalLoopOffset = 1;
                CheckInterval();
                // Back at loop 1 after one check: 21 health and 2.4 speed.
                Assert.Equal(21f, MaxHp(kin), 3);
                Assert.Equal(2.4f, kin.MovementSpeed, 4);
            }
            finally
            {
                Time.timeScale = timeScale;
                if (second != null)
                {
                    // The first GameManager comes back as the instance, with its driver.
                    Object.DestroyImmediate(second.gameObject);
                    old.Awake();
                }
                End(settings);
            }
        }
    }
}
