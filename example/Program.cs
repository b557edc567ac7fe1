using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;

namespace LoopTheGungeon.Example
{
    /// <summary>
    /// Starts the plugin in the host, steps frames in real time and hands each line read from
    /// standard input to the ETGMod console. Ends when input ends.
    /// Arguments: [resources folder] [config folder].
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string resources = args.Length > 0 ? args[0] : Path.Combine(Directory.GetCurrentDirectory(), "run", "Resources");
            string config = args.Length > 1 ? args[1] : Path.Combine(Directory.GetCurrentDirectory(), "run", "BepInEx", "config");
            Host.Start(resources, config);
            Host.CreatePlayer();

            var lines = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = System.Console.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();

            var clock = Stopwatch.StartNew();
            double last = 0;
            while (!lines.IsCompleted)
            {
                while (lines.TryTake(out var typed)) ETGModConsole.RunCommand(typed);
                double now = clock.Elapsed.TotalSeconds;
                Simulation.Step((float)Math.Max(now - last, 1e-4));
                last = now;
                Thread.Sleep(16);
            }
            for (int i = 0; i < 3; i++) Simulation.Step();
            return 0;
        }
    }
}
