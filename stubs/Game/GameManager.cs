// Stand-in for the game (Enter the Gungeon): the GameManager with its level loading, the run's
// stats, saves, options and the Breach's doors and loaders. Level loading does what the game's does,
// plainly: IsLoadingLevel turns true, the loading screen shows, after the delay the floor's scene
// loads and its Dungeon is generated, then IsLoadingLevel turns false.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Dungeonator;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Awake makes this the static instance kept across loads, adds any missing stats manager or UI
/// components, then loads the game data. Every level load runs through the LoadLevel coroutine. It
/// sets IsLoadingLevel and shows a FoyerPreloader, waits the delay or one frame, then loads
/// LoadingDungeon and the floor scene, whose callback builds the Dungeon. It waits while the
/// Dungeon generates, places players in the entrance room and clears the flag, and above floor 0,
/// except on Continue, writes a midgame save. DelayedLoadNextLevel loads _nextLevelIndex and
/// advances it by one, while quick restart loads floor 1 and sets it to 2.
/// </summary>
public class GameManager : BraveBehaviour
{
    public enum GameType { SINGLE_PLAYER, COOP_2_PLAYER }

    /// <summary>Floor index to scene and tileset; index 0 is the Breach.</summary>
    public static readonly (string scene, GlobalDungeonData.ValidTilesets tileset, string name)[] Floors =
    {
        ("tt_foyer", GlobalDungeonData.ValidTilesets.CASTLEGEON, "The Breach"),
        ("tt_castle", GlobalDungeonData.ValidTilesets.CASTLEGEON, "Keep of the Lead Lord"),
        ("tt5", GlobalDungeonData.ValidTilesets.GUNGEON, "Gungeon Proper"),
        ("tt_mines", GlobalDungeonData.ValidTilesets.MINEGEON, "Black Powder Mine"),
        ("tt_catacombs", GlobalDungeonData.ValidTilesets.CATACOMBGEON, "The Hollow"),
        ("tt_forge", GlobalDungeonData.ValidTilesets.FORGEGEON, "The Forge"),
        ("tt_bullethell", GlobalDungeonData.ValidTilesets.HELLGEON, "Bullet Hell"),
    };

    static GameManager _instance;
    public static GameManager Instance => _instance ? _instance : null;
    public static bool HasInstance => _instance;
    public static GameOptions Options { get; set; } = new GameOptions();
    public static float INVARIANT_DELTA_TIME => Time.unscaledDeltaTime;
    public static bool IsCoopPast;
    public static bool IsGunslingerPast;
    public static bool IsBossIntro;
    public static float AIActorSpeedModifier = 1f;

    public Dungeon Dungeon;
    public bool IsLoadingLevel;
    public bool PreventPausing;
    public bool IsPaused;
    public GameType CurrentGameType = GameType.SINGLE_PLAYER;
    public RunData RunData = new RunData();
    public GlobalInjectionData GlobalInjectionData = new GlobalInjectionData();
    public List<string> ExtantShopTrackableGuids = new List<string>();
    public RewardManager RewardManager = new RewardManager();
    public SynergyManager SynergyManager = new SynergyManager();
    public CameraController MainCameraController;
    public readonly List<PlayerController> Players = new List<PlayerController>();

    /// <summary>The floor index of the floor loaded now (0 the Breach, -1 a custom level).</summary>
    public int CurrentFloor { get; private set; }
    int _nextLevelIndex = 1;

    public bool IsFoyer => Dungeon != null && CurrentFloor == 0;
    public PlayerController[] AllPlayers => Players.Where(p => p).ToArray();
    public PlayerController PrimaryPlayer => Players.FirstOrDefault(p => p && p.IsPrimaryPlayer);
    public PlayerController SecondaryPlayer => Players.FirstOrDefault(p => p && !p.IsPrimaryPlayer);
    public PlayerController BestActivePlayer => Players.FirstOrDefault(p => p && p.healthHaver && p.healthHaver.IsAlive) ?? PrimaryPlayer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        _instance = this;
        DontDestroyOnLoad(gameObject);
        if (!GameStatsManager.HasInstance) GameStatsManager.Instance = new GameStatsManager();
        if (MainCameraController == null) MainCameraController = gameObject.AddComponent<CameraController>();
        if (!GameUIRoot.Instance) gameObject.AddComponent<GameUIRoot>();
        if (!Pixelator.Instance) gameObject.AddComponent<Pixelator>();
        if (!FindObjectOfType<SpeedrunTimer>()) gameObject.AddComponent<SpeedrunTimer>();
        GameData.Load(this);
    }

    void Update()
    {
        var stats = GameStatsManager.Instance;
        if (stats != null && stats.IsInSession && !IsLoadingLevel && !IsPaused && !IsFoyer)
            stats.RegisterStatChange(TrackedStats.TIME_PLAYED, Time.unscaledDeltaTime);
    }

    public static bool HasValidMidgameSave() => SaveManager.MidGameSaveExists() && SaveManager.LoadMidGame().IsValid();

    public void SetNextLevelIndex(int index) => _nextLevelIndex = index;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DelayedLoadNextLevel(float delay)
    {
        int index = _nextLevelIndex;
        _nextLevelIndex = index + 1;
        StartCoroutine(LoadLevel(delay, index, null));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadCustomLevel(string custom)
    {
        StartCoroutine(LoadLevel(0f, -1, custom));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DelayedQuickRestart(float delay)
    {
        EndSession();
        SaveManager.InvalidateMidGame();
        _nextLevelIndex = 2;
        StartCoroutine(LoadLevel(delay, 1, null, beginSession: true));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DelayedLoadCharacterSelect(float delay, bool unloadGameData = false, bool doMainMenu = false)
    {
        EndSession();
        // Save & Quit (to the main menu) keeps the midgame save for Continue; any other return ends the run.
        if (!doMainMenu) SaveManager.InvalidateMidGame();
        _nextLevelIndex = 1;
        StartCoroutine(LoadLevel(delay, 0, null, unloadPlayers: unloadGameData));
    }

    /// <summary>A player of the character, as the character select creates one.</summary>
    public PlayerController CreatePlayer(PlayableCharacters character = PlayableCharacters.Pilot)
    {
        var go = new GameObject("Player" + character);
        var player = go.AddComponent<PlayerController>();
        player.characterIdentity = character;
        Players.Add(player);
        player.stats.RecalculateStats(player);
        player.healthHaver.ForceSetCurrentHealth(player.healthHaver.GetMaxHealth());
        return player;
    }

    /// <summary>Starts a run from the Breach (the game does this when a player enters the Gungeon).</summary>
    public void BeginSession()
    {
        GameStatsManager.Instance.BeginNewSession();
    }

    void EndSession()
    {
        GameStatsManager.Instance?.EndSession();
    }

    /// <summary>Loads the Breach now, as the game does at its start.</summary>
    public void LoadFoyer() => StartCoroutine(LoadLevel(0f, 0, null));

    /// <summary>Continue: loads the floor of the midgame save, as the main menu's Continue does.</summary>
    public void ContinueMidGameSave()
    {
        var save = SaveManager.LoadMidGame();
        if (save == null || !save.IsValid()) return;
        if (!PrimaryPlayer) CreatePlayer(save.characterIdentity);
        GameStatsManager.Instance.BeginNewSession();
        GameStatsManager.Instance.RegisterStatChange(TrackedStats.TIME_PLAYED, save.timePlayed);
        _nextLevelIndex = save.levelSaved + 1;
        StartCoroutine(LoadLevel(0f, save.levelSaved, null, fromContinue: true));
    }

    IEnumerator LoadLevel(float delay, int floor, string custom, bool beginSession = false, bool fromContinue = false, bool unloadPlayers = false)
    {
        IsLoadingLevel = true;
        var loadingScreen = new GameObject("LoadingScreen");
        DontDestroyOnLoad(loadingScreen);
        loadingScreen.AddComponent<FoyerPreloader>();
        if (delay > 0f) yield return new WaitForSeconds(delay);
        else yield return null;

        string sceneName = custom ?? Floors[floor].scene;
        CurrentFloor = custom == null ? floor : -1;
        SceneManager.LoadScene("LoadingDungeon");
        if (unloadPlayers)
        {
            foreach (var p in Players) if (p) Destroy(p.gameObject);
            Players.Clear();
        }
        yield return null;
        Dungeon = null;
        SceneManager.LoadScene(sceneName, () =>
        {
            var go = new GameObject("Dungeon");
            Dungeon = go.AddComponent<Dungeon>();
            Dungeon.tileIndices.tilesetId = custom == null ? Floors[floor].tileset : GlobalDungeonData.ValidTilesets.CASTLEGEON;
            Dungeon.DungeonFloorName = custom == null ? Floors[floor].name : custom;
            Dungeon.FloorIndex = CurrentFloor;
        });
        if (beginSession && !GameStatsManager.Instance.IsInSession) BeginSession();
        while (Dungeon != null && Dungeon.IsGeneratingThis) yield return null;
        if (Dungeon != null)
        {
            PlacePlayers();
            if (GameUIRoot.Instance) GameUIRoot.Instance.ShowLevelName(string.IsNullOrEmpty(Dungeon.DungeonFloorLevelTextOverride) ? Dungeon.DungeonFloorName : Dungeon.DungeonFloorLevelTextOverride);
        }
        IsLoadingLevel = false;
        if (loadingScreen) Destroy(loadingScreen);
        if (CurrentFloor > 0 && !fromContinue) SaveManager.SaveMidGame(this);
    }

    void PlacePlayers()
    {
        var start = Dungeon.data.Entrance;
        if (start == null) return;
        foreach (var p in AllPlayers)
        {
            p.transform.position = start.area.Center.ToVector3ZUp();
            p.CurrentRoom = start;
            start.OnEntered(p);
        }
    }
}

public class GameOptions
{
    public enum GenericHighMedLowOption { LOW, MEDIUM, HIGH, VERY_LOW }
    public GenericHighMedLowOption ShaderQuality = GenericHighMedLowOption.HIGH;
}

public class RunData
{
    public bool SpawnAngryToadie;
    public int[] AgdInjectionRunCounts = new int[8];
}

public class GlobalInjectionData
{
    public int PreprocessCount;
    public void PreprocessRun(bool doDebug = false) => PreprocessCount++;
}

public static class MetaInjectionData
{
    public static void ClearBlueprint() { }
}

public static class BossManager
{
    public static bool HasOverriddenCoreBoss;
}

public enum TrackedStats { TIME_PLAYED, ENEMIES_KILLED, BOSSES_KILLED, TOTAL_MONEY_COLLECTED }

public enum GungeonFlags { NONE, BLACKSMITH_BULLET_COMPLETE }

public class GameStatsManager
{
    public static GameStatsManager Instance { get; set; }
    public static bool HasInstance => Instance != null;

    readonly Dictionary<TrackedStats, float> _session = new Dictionary<TrackedStats, float>();
    readonly HashSet<GungeonFlags> _flags = new HashSet<GungeonFlags>();
    HashSet<int> m_sessionSynergies = new HashSet<int>();

    public bool IsInSession { get; private set; }
    public bool IsRainbowRun;

    public void BeginNewSession()
    {
        IsInSession = true;
        _session.Clear();
        m_sessionSynergies.Clear();
    }

    public void EndSession() => IsInSession = false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RegisterStatChange(TrackedStats stat, float value)
    {
        if (!IsInSession) return;
        _session.TryGetValue(stat, out var v);
        _session[stat] = v + value;
    }

    public float GetSessionStatValue(TrackedStats stat) => _session.TryGetValue(stat, out var v) ? v : 0f;
    public bool GetFlag(GungeonFlags flag) => _flags.Contains(flag);
    public void SetFlag(GungeonFlags flag, bool value) { if (value) _flags.Add(flag); else _flags.Remove(flag); }
}

/// <summary>The game's save files, kept in memory.</summary>
public static class SaveManager
{
    public class SaveType
    {
        public string filePattern;
    }

    public enum SaveSlot { A, B, C, D }

    public static SaveType GameSave = new SaveType { filePattern = "Slot{0}.save" };
    public static SaveType MidGameSave = new SaveType { filePattern = "Active{0}.game" };

    static readonly Dictionary<SaveType, object> _files = new Dictionary<SaveType, object>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Save<T>(T obj, SaveType saveType, int playTimeMin, uint versionNumber, SaveSlot? overrideSaveSlot = null)
    {
        _files[saveType] = obj;
        return true;
    }

    /// <summary>The game's midgame save, written when a floor is reached. On .NET a Harmony patch of
    /// Save closed over a class replaces the code shared by all reference types, and that code takes
    /// the method's instantiation as a hidden first argument, which direct calls do not reach: when
    /// Save is patched, the call passes it as the runtime would, so the patched Save runs as in the game.</summary>
    internal static void SaveMidGame(GameManager gm)
    {
        var data = new MidGameSaveData(gm.CurrentFloor, GameStatsManager.Instance.GetSessionStatValue(TrackedStats.TIME_PLAYED));
        if (gm.PrimaryPlayer) data.characterIdentity = gm.PrimaryPlayer.characterIdentity;
        int minutes = (int)(data.timePlayed / 60f);
        var closed = typeof(SaveManager).GetMethod(nameof(Save)).MakeGenericMethod(typeof(MidGameSaveData));
        if (HarmonyLib.Harmony.GetPatchInfo(closed) == null) { Save(data, MidGameSave, minutes, 1u, null); return; }
        unsafe
        {
            var save = (delegate*<IntPtr, MidGameSaveData, SaveType, int, uint, SaveSlot?, bool>)closed.MethodHandle.GetFunctionPointer();
            save(closed.MethodHandle.Value, data, MidGameSave, minutes, 1u, null);
        }
    }

    public static bool MidGameSaveExists() => _files.ContainsKey(MidGameSave);
    public static MidGameSaveData LoadMidGame() => _files.TryGetValue(MidGameSave, out var o) ? o as MidGameSaveData : null;
    public static void InvalidateMidGame() { if (LoadMidGame() is MidGameSaveData d) d.invalidated = true; }
}

public class MidGameSaveData
{
    public int levelSaved;
    public float timePlayed;
    public bool invalidated;
    public PlayableCharacters characterIdentity;
    public MidGameSaveData(int levelSaved, float timePlayed) { this.levelSaved = levelSaved; this.timePlayed = timePlayed; }
    public bool IsValid() => !invalidated && levelSaved > 0;
}

/// <summary>The loading screen shown while a level loads.</summary>
public class FoyerPreloader : MonoBehaviour
{
    public dfLabel LoadingLabel;
    public dfControl Throbber;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (LoadingLabel == null)
        {
            var label = new GameObject("LoadingLabel");
            label.transform.SetParent(transform, false);
            LoadingLabel = label.AddComponent<dfLabel>();
            LoadingLabel.Text = "#LOADING";
            LoadingLabel.IsLocalized = true;
        }
        if (Throbber == null)
        {
            var throbber = new GameObject("Throbber");
            throbber.transform.SetParent(transform, false);
            Throbber = throbber.AddComponent<dfSprite>();
            var anim = throbber.AddComponent<dfSpriteAnimation>();
            anim.AutoRun = true;
        }
    }
}

public class FoyerGungeonDoor : BraveBehaviour
{
    public bool LoadsCharacterSelect;
    public bool LoadsCustomLevel;
    public string LevelNameToLoad = "";
    public bool ReturnToFoyerFromTutorial;

    /// <summary>A player walks through the door.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleLoading(PlayerController player)
    {
        var gm = GameManager.Instance;
        if (LoadsCharacterSelect) gm.DelayedLoadCharacterSelect(0.5f);
        else if (LoadsCustomLevel) gm.LoadCustomLevel(LevelNameToLoad);
        else { gm.BeginSession(); gm.SetNextLevelIndex(1); gm.DelayedLoadNextLevel(0.5f); }
    }
}

public class ShortcutElevatorController : BraveBehaviour
{
    public int targetFloor = 2;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TriggerShortcut()
    {
        var gm = GameManager.Instance;
        gm.BeginSession();
        gm.SetNextLevelIndex(targetFloor);
        gm.DelayedLoadNextLevel(0.5f);
    }
}

public class MainMenuFoyerController : MonoBehaviour
{
    public dfControl TitleCard;

    void Awake()
    {
        if (TitleCard == null)
        {
            var ui = new GameObject("UI Root");
            ui.transform.SetParent(transform, false);
            ui.AddComponent<dfGUIManager>();
            var card = new GameObject("TitleCard");
            card.transform.SetParent(ui.transform, false);
            TitleCard = card.AddComponent<dfSprite>();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitializeMainMenu()
    {
        TitleCard.IsVisible = true;
    }
}
