using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using LoopTheGungeon.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LoopTheGungeon.Tests
{
    /// <summary>
    /// Starts the plugin once per run the way the host example does, and drives the game stand-in
    /// as the game would. Everything printed to standard output is kept for the tests to read.
    /// </summary>
    public static class TestGame
    {
        static readonly object _lock = new object();
        static bool _started;
        static readonly StringBuilder _output = new StringBuilder();

        public static string ResourcesDirectory { get; private set; }
        /// <summary>What the start printed, up to the Breach loaded.</summary>
        public static string StartOutput { get; private set; }
        public static string ConfigDirectory { get; private set; }
        /// <summary>The primary player (the game makes a new one on Continue).</summary>
        public static PlayerController Player => GameManager.Instance.PrimaryPlayer;

        sealed class Tee : TextWriter
        {
            readonly TextWriter _inner;
            public Tee(TextWriter inner) { _inner = inner; }
            public override Encoding Encoding => Encoding.UTF8;
            public override void Write(char value) { lock (_output) _output.Append(value); }
            public override void Write(string value) { lock (_output) _output.Append(value); }
            public override void WriteLine(string value) { lock (_output) _output.Append(value).Append('\n'); }
        }

        public static void Start()
        {
            lock (_lock)
            {
                if (_started) return;
                _started = true;
                System.Console.SetOut(new Tee(System.Console.Out));
                var root = Path.Combine(Path.GetTempPath(), "loopthegungeon-tests-" + Guid.NewGuid().ToString("N"));
                ResourcesDirectory = Path.Combine(root, "Resources");
                ConfigDirectory = Path.Combine(root, "config");
                Host.Start(ResourcesDirectory, ConfigDirectory);
                StartOutput = AllOutput();
                Host.CreatePlayer();
            }
        }

        /// <summary>The output length now; pass it to Since to read what was printed after.</summary>
        public static int Mark() { lock (_output) return _output.Length; }
        public static string Since(int mark) { lock (_output) return _output.ToString(mark, _output.Length - mark); }
        public static string AllOutput() { lock (_output) return _output.ToString(); }

        /// <summary>Types a line into the console and returns what it printed.</summary>
        public static string Command(string line)
        {
            int mark = Mark();
            ETGModConsole.RunCommand(line);
            return Since(mark);
        }

        public static void Frames(int n) { for (int i = 0; i < n; i++) Simulation.Step(); }
        public static void Seconds(float s) => Simulation.Run(s);

        /// <summary>Steps frames until the game has finished loading a level.</summary>
        public static void WaitForLoad(float timeout = 30f)
        {
            Frames(2);
            float t = 0f;
            while (GameManager.Instance.IsLoadingLevel && t < timeout) { Simulation.Step(); t += Simulation.DefaultFrame; }
            Assert.False(GameManager.Instance.IsLoadingLevel, "level did not finish loading");
            Frames(2);
        }

        /// <summary>Loads a floor (1 the Keep ... 5 the Forge) as the elevator down does.</summary>
        public static void LoadFloor(int index)
        {
            var gm = GameManager.Instance;
            if (!GameStatsManager.Instance.IsInSession) gm.BeginSession();
            gm.SetNextLevelIndex(index);
            gm.DelayedLoadNextLevel(0.5f);
            WaitForLoad();
        }

        /// <summary>Runs body with the settings changed through the settings menu, and puts them back after.</summary>
        public static void WithSettings(Action body, params (string key, string value)[] settings)
        {
            var menu = GunfigManager.gunfig;
            var old = settings.Select(s => (s.key, menu.Value(s.key))).ToArray();
            try
            {
                foreach (var (k, v) in settings) menu.SetPendingValue(k, v);
                menu.CommitPendingValues();
                body();
            }
            finally
            {
                foreach (var (k, v) in old) menu.SetPendingValue(k, v);
                menu.CommitPendingValues();
            }
        }

        /// <summary>Sets the loop through the console, as a player would (loop 0 clears the run).</summary>
        public static void SetLoop(int n) => Command("loop " + n);
    }
}
