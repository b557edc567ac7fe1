using System.IO;
using Alexandria;
using BepInEx.Bootstrap;
using UnityEngine;

namespace LoopTheGungeon.Example
{
    /// <summary>
    /// The host's part of the start: the mod loader's objects, the plugins as BepInEx loads them
    /// (Alexandria first, then this plugin), then the game's GameManager, and the Breach loaded as
    /// the game does at its start.
    /// </summary>
    public static class Host
    {
        public static Plugin Plugin { get; private set; }

        public static void Start(string resourcesDirectory, string configDirectory)
        {
            Directory.CreateDirectory(resourcesDirectory);
            Directory.CreateDirectory(configDirectory);
            ETGMod.ResourcesDirectory = resourcesDirectory;
            BepInEx.Paths.ConfigPath = configDirectory;

            var modLoader = new GameObject("ETGModLoader");
            Object.DontDestroyOnLoad(modLoader);
            modLoader.AddComponent<ETGModMainBehaviour>();
            modLoader.AddComponent<ETGModConsole>();

            Chainloader.LoadPlugin<AlexandriaPlugin>(typeof(AlexandriaPlugin).Assembly.Location);
            Plugin = Chainloader.LoadPlugin<Plugin>(typeof(Plugin).Assembly.Location);

            var game = new GameObject("_GameManager");
            game.AddComponent<GameManager>();
            Simulation.Step();

            GameManager.Instance.LoadFoyer();
            while (GameManager.Instance.IsLoadingLevel) Simulation.Step();
        }

        /// <summary>A player as the game creates one at the character select.</summary>
        public static PlayerController CreatePlayer() => GameManager.Instance.CreatePlayer();
    }
}
