using System.IO;
using LoopTheGungeon.Config;
using Xunit;

namespace LoopTheGungeon.Tests
{
    public class StartTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so this call runs before each test in the
        /// class.
        /// </summary>
        public StartTests() { TestGame.Start(); }

        [Fact]
        public void Start_AppliesEveryPatchAndBuildsTheMod()
        {
            string output = TestGame.StartOutput;
            Assert.Contains("Harmony patching OK.", output);
            // Both checks are case-sensitive, so "FAIL" and "failed" are matched only in exactly
            // these forms anywhere in the startup output.
            Assert.DoesNotContain("FAIL", output);
            Assert.DoesNotContain("failed", output);
            Assert.Contains("Loop The Gungeon started LOoOoping!", output);
            Assert.NotNull(GunfigManager.gunfig);
            Assert.True(ETGModConsole.CommandDescriptions.ContainsKey("loop_status"));
            // The ID must already be positive here, which shows the content was registered during
            // startup.
            Assert.True(Content.MasterRoundHell.MasterRoundHellID > 0);
            Assert.Contains(GameManager.Instance.GetComponents<UnityEngine.MonoBehaviour>(), c => c.GetType().Name == "ScalingRefreshDriver");
        }

        [Fact]
        public void DataFile_IsCreatedWithDefaults()
        {
            string path = Path.Combine(TestGame.ResourcesDirectory, "data.loopthegungeon.json");
            Assert.True(File.Exists(path));
            // Deleting the file first means the next assertion can only pass if Init writes it
            // again.
            File.Delete(path);
            DataStorage.Init();
            Assert.True(File.Exists(path));
            var data = UnityEngine.JsonUtility.FromJson<DataStorage.Data>(File.ReadAllText(path));
            Assert.False(data.DebugMode);
            Assert.False(data.ResumePending);
        }

        [Fact]
        public void DebugMode_InTheDataFile_SwitchesOnTheLoopDebugLines()
        {
            string path = Path.Combine(TestGame.ResourcesDirectory, "data.loopthegungeon.json");
            // A live boss is spawned so the cap calls below have an existing boss to act on, and
            // one frame is run before the checks begin.
            var boss = AIActor.Spawn(EnemyDatabase.GetOrLoadByGuid(GameData.EnemyGuids["bullet_king"]), new IntVector2(5, 5), null);
            TestGame.Frames(1);
            try
            {
                // Mark and Since scope the output check to the lines written after this point, so
                // earlier startup output cannot affect the result.
                int quiet = TestGame.Mark();
                Patches.BossDpsCapPatch.ApplyBossDpsCapSettingToExistingBosses(true);
                Patches.BossDpsCapPatch.ApplyBossDpsCapSettingToExistingBosses(false);
                Assert.DoesNotContain("[LOOP]", TestGame.Since(quiet));

                // The replacement only matches this exact spacing; if the saved JSON is formatted
                // differently, nothing changes and the assertion at 56 fails.
                File.WriteAllText(path, File.ReadAllText(path).Replace("\"DebugMode\": false", "\"DebugMode\": true"));
                // Init is called again so the edited DebugMode value is read before the cap is
                // toggled.
                DataStorage.Init();
                int mark = TestGame.Mark();
                Patches.BossDpsCapPatch.ApplyBossDpsCapSettingToExistingBosses(true);
                Assert.Contains("[LOOP] Boss DPS cap removed", TestGame.Since(mark));
            }
            finally
            {
                // Restoring the flag, reloading it, resetting the cap and removing the boss leave
                // the file and scene in their earlier state for other tests, even after a failed
                // assertion.
                File.WriteAllText(path, File.ReadAllText(path).Replace("\"DebugMode\": true", "\"DebugMode\": false"));
                DataStorage.Init();
                Patches.BossDpsCapPatch.ApplyBossDpsCapSettingToExistingBosses(false);
                UnityEngine.Object.Destroy(boss.gameObject);
                TestGame.Frames(1);
            }
        }
    }

    public class ConsoleTests
    {
        public ConsoleTests() { TestGame.Start(); }

        [Fact]
        public void LoopStatus_AtLoopZero_SaysTheLoopIsOutThere()
        {
            TestGame.SetLoop(0);
            Assert.Contains("The loop is still out there.", TestGame.Command("loop_status"));
        }

        [Fact]
        public void LoopCommand_SetsTheLoopAndStatusShowsIt()
        {
            // The test starts from loop 0 so the change to 2 can be seen in GlobalLoopOffset.
            TestGame.SetLoop(0);
            string set = TestGame.Command("loop 2");
            Assert.Contains("[LOOP DEV] Loop set to 2:", set);
            Assert.Contains("[BOSSES]", set);
            Assert.Contains("[ENEMIES]", set);
            Assert.Contains("[ECONOMY]", set);
            Assert.Equal(2, Plugin.GlobalLoopOffset);

            string status = TestGame.Command("loop_status");
            Assert.Contains("[LOOP STATUS]", status);
            Assert.Contains("Loop 2", status);
            Assert.Contains("[BOSSES]", status);
            Assert.Contains("[MASTERIES]", status);
            Assert.Contains("[BOSS KILLS]", status);
            Assert.Contains("[RUN TIME]", status);

            // Setting loop 0 prints the previous value, here 2, and returns the game to its
            // starting loop.
            Assert.Contains("[LOOP DEV] Loop reset (was Loop 2).", TestGame.Command("loop 0"));
        }

        [Theory]
        [InlineData("loop x")]
        [InlineData("loop")]
        public void LoopCommand_WithoutANumber_IsRefused(string line)
        {
            TestGame.SetLoop(1);
            Assert.Contains("Dev command - invalid arguments.", TestGame.Command(line));
            Assert.Equal(1, Plugin.GlobalLoopOffset);
            TestGame.SetLoop(0);
        }

        [Fact]
        public void LoopCommand_Negative_GivesZero()
        {
            // The test starts at 3 so that clamping "-4" to 0 shows up as a change.
            TestGame.SetLoop(3);
            TestGame.Command("loop -4");
            Assert.Equal(0, Plugin.GlobalLoopOffset);
        }
    }
}
