/*
 * Checks the Gunfig-backed settings menu: presets that fill in pending values, a committed option
 * that reaches bosses already alive, committed values read back from the config file when the menu
 * is rebuilt, and the getters that turn option strings into numbers. Pending values change only
 * the menu until CommitPendingValues. Each test restores, in finally, the values the other tests
 * expect.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Gunfiguration;
using UnityEngine;
using Xunit;

namespace LoopTheGungeon.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// The one Gunfig menu the plugin registers, read through GunfigManager.
        /// </summary>
        static Gunfig Menu => GunfigManager.gunfig;

        public SettingsTests() { TestGame.Start(); }

        /// <summary>Chooses a value and closes the menu, as a player does.</summary>
        static void Commit(string key, string value)
        {
            // Committing is what makes a value take effect and reach the config file. Setting it
            // pending alone does not.
            Menu.SetPendingValue(key, value);
            Menu.CommitPendingValues();
        }

        [Fact]
        public void EnemyPreset_WritesItsValuesAndFollowsChanges()
        {
            try
            {
                Menu.SetPendingValue("Enemy Scaling Preset", "Hard");
                // "Hard" writes all five enemy values into the pending set.
                Assert.Equal("+40%", Menu.GetPendingValue("Health"));
                Assert.Equal("+30%", Menu.GetPendingValue("Attack Speed"));
                Assert.Equal("+20%", Menu.GetPendingValue("Movement Speed"));
                Assert.Equal("+20%", Menu.GetPendingValue("Projectile Speed"));
                Assert.Equal("+3", Menu.GetPendingValue("Room Wave Enemies"));

                Menu.SetPendingValue("Health", "+45%");
                // Changing any one value so it no longer matches a preset turns the preset box to
                // Custom.
                Assert.Equal("Custom", Menu.GetPendingValue("Enemy Scaling Preset"));

                foreach (var key in new[] { "Health", "Attack Speed", "Movement Speed", "Projectile Speed" })
                    Menu.SetPendingValue(key, "+300%");
                Assert.Equal("Custom", Menu.GetPendingValue("Enemy Scaling Preset"));
                Menu.SetPendingValue("Room Wave Enemies", "+30");
                // Four values at +300% still read Custom. Only once the fifth, Room Wave Enemies,
                // matches too does the box show Game Breaking, so a preset is matched on all five
                // values.
                Assert.Equal("Game Breaking", Menu.GetPendingValue("Enemy Scaling Preset"));

                Menu.SetPendingValue("Boss Health", "+40%");
                // The boss values feed only the Boss Scaling Preset, so the enemy preset is
                // unaffected.
                Assert.Equal("Custom", Menu.GetPendingValue("Boss Scaling Preset"));
                Assert.Equal("Game Breaking", Menu.GetPendingValue("Enemy Scaling Preset"));
            }
            finally
            {
                // Nothing chosen here is committed: every pending value goes back to its value (the
                // preset boxes then show the preset those values match).
                foreach (var key in new[] { "Health", "Attack Speed", "Movement Speed", "Projectile Speed", "Room Wave Enemies", "Boss Health", "Boss Attack Speed", "Boss Movement Speed", "Boss Projectile Speed" })
                    Menu.SetPendingValue(key, Menu.Value(key));
            }
        }

        [Fact]
        public void BreakDpsCap_CommittedChangesLiveBosses()
        {
            var boss = AIActor.Spawn(EnemyDatabase.GetOrLoadByGuid(GameData.EnemyGuids["bullet_king"]), new IntVector2(5, 5), null);
            TestGame.Frames(1);
            try
            {
                // The spawned Bullet King starts with a cap of 40. Committing "Yeah" sets -1 on
                // the living boss, and "Nah" puts back 40.
                Assert.Equal(40f, boss.healthHaver.BossDpsCap);
                Commit("Break DPS cap", "Yeah");
                Assert.Equal(-1f, boss.healthHaver.BossDpsCap);
                Commit("Break DPS cap", "Nah");
                Assert.Equal(40f, boss.healthHaver.BossDpsCap);
            }
            finally
            {
                Commit("Break DPS cap", "Nah");
                Object.Destroy(boss.gameObject);
                TestGame.Frames(1);
            }
        }

        [Fact]
        public void CommittedValue_IsReadBackWhenTheMenuIsBuiltAgain()
        {
            try
            {
                Commit("Pay Loop tax", "Nah");
                Commit("Health", "+25%");
                Assert.True(File.Exists(Path.Combine(TestGame.ConfigDirectory, "Loop The Gungeon.cfg")));

                // A new start: the library's menus and the plugin's menu are built again from the file.
                var menus = (Dictionary<string, Gunfig>)typeof(Gunfig).GetField("_menus", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                menus.Clear();
                GunfigManager._initialized = false;
                GunfigManager.Init();

                Assert.Equal("Nah", Menu.Value("Pay Loop tax"));
                Assert.Equal("+25%", Menu.Value("Health"));
                // "+25%" is read as 0.25, to three decimal places.
                Assert.Equal(0.25f, GunfigManager.GetEnemyHpPerLoop(), 3);
            }
            finally
            {
                Commit("Pay Loop tax", "Yeah");
                Commit("Health", "+20%");
            }
        }

        [Fact]
        public void Getters_ParseTheOptionStrings()
        {
            // These results come from whatever values are committed when this test runs. The other
            // tests restore their values so the results here stay fixed.
            Assert.Equal(2, GunfigManager.GetExtraEnemiesPerLoop());
            Assert.Equal(0.2f, GunfigManager.GetShopPricingPerLoop(), 3);
            Assert.Equal(0.2f, GunfigManager.GetSpecialPricingPerLoop(), 3);
            Assert.Equal(0.05f, GunfigManager.GetBossAtkSpeedPerLoop(), 3);
            Assert.Equal(0f, GunfigManager.GetBossMoveSpeedPerLoop(), 3);
        }
    }
}
