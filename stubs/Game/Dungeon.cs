// Stand-in for the game's dungeon (Enter the Gungeon, namespace Dungeonator): a generated floor as
// rooms on a grid of cells. Generation lays out an entrance room, a combat room, a boss room and the
// floor's own rooms (the Keep's hero shrine room, the Forge's blacksmith room), plainly.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Dungeonator
{
    public enum CellType { WALL, FLOOR, PIT }

    [Flags]
    public enum CellTypes { WALL = 1, FLOOR = 2, PIT = 4 }

    public delegate bool CellValidator(IntVector2 cellPosition);

    public class CellData
    {
        public IntVector2 position;
        public CellType type = CellType.WALL;
        public RoomHandler parentRoom;
        public bool isOccupied;
    }

    public class CellArea
    {
        public string PrototypeRoomName = "";
        public PrototypeDungeonRoom.RoomCategory PrototypeRoomCategory = PrototypeDungeonRoom.RoomCategory.NORMAL;
        public IntVector2 basePosition;
        public IntVector2 dimensions;
        public Vector2 Center => new Vector2(basePosition.x + dimensions.x / 2f, basePosition.y + dimensions.y / 2f);
    }

    public class DungeonData
    {
        public List<RoomHandler> rooms = new List<RoomHandler>();
        readonly CellData[,] _cells;
        public int Width => _cells.GetLength(0);
        public int Height => _cells.GetLength(1);
        public RoomHandler Entrance => rooms.FirstOrDefault(r => r.area.PrototypeRoomCategory == PrototypeDungeonRoom.RoomCategory.ENTRANCE);

        public DungeonData(int width, int height)
        {
            _cells = new CellData[width, height];
            for (int x = 0; x < width; x++)
                for (int y = 0; y < height; y++)
                    _cells[x, y] = new CellData { position = new IntVector2(x, y) };
        }

        public CellData this[IntVector2 key] => _cells[key.x, key.y];
        public CellData this[int x, int y] => _cells[x, y];
        public bool CheckInBoundsAndValid(IntVector2 c) => c.x >= 0 && c.y >= 0 && c.x < Width && c.y < Height && _cells[c.x, c.y] != null;
        public bool isTopWall(int x, int y) => CheckInBoundsAndValid(new IntVector2(x, y)) && _cells[x, y].type == CellType.FLOOR
            && CheckInBoundsAndValid(new IntVector2(x, y + 1)) && _cells[x, y + 1].type == CellType.WALL;
    }

    public class TileIndices
    {
        public GlobalDungeonData.ValidTilesets tilesetId;
    }

    public class DungeonFlowNode
    {
        public PrototypeDungeonRoom overrideExactRoom;
    }

    public class DungeonFlow
    {
        public List<DungeonFlowNode> AllNodes = new List<DungeonFlowNode>();
    }

    public class SemioticDungeonGenSettings
    {
        public List<DungeonFlow> flows = new List<DungeonFlow>();
    }

    public class SharedDungeonSettings
    {
        public WeightedGameObjectCollection ChestsForBosses = new WeightedGameObjectCollection();
    }

    public class Dungeon : MonoBehaviour
    {
        public static bool IsGenerating;
        /// <summary>Host side: the shared settings every generated floor gets (the boss chests).</summary>
        public static SharedDungeonSettings SharedSettings = new SharedDungeonSettings();
        /// <summary>Host side: called for each generated floor after its rooms are laid out and before
        /// generation ends, as the floor's own placed objects would be.</summary>
        public static event Action<Dungeon> FloorPopulating;

        public TileIndices tileIndices = new TileIndices();
        public DungeonData data;
        public string DungeonFloorName = "";
        public string DungeonFloorLevelTextOverride;
        public float GeneratedMagnificence;
        public SemioticDungeonGenSettings PatternSettings = new SemioticDungeonGenSettings();
        public SharedDungeonSettings sharedSettingsPrefab;
        public int FloorIndex;
        public bool IsGeneratingThis { get; private set; } = true;

        void Start()
        {
            IsGenerating = true;
            Generate();
            IsGeneratingThis = false;
            IsGenerating = false;
        }

        /// <summary>Lays out the floor's rooms.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Generate()
        {
            sharedSettingsPrefab = SharedSettings;
            // Every floor gets the same 140 x 20 grid and a fixed list of rooms in one row, each
            // 16 x 12 cells and 20 cells apart (room n starts at x = 2 + 20n). Floor index 0 gets
            // the entrance only. The game instead builds each floor from its dungeon flow, so room
            // count and placement here say nothing about real floors.
            data = new DungeonData(140, 20);
            AddRoom("Entrance", PrototypeDungeonRoom.RoomCategory.ENTRANCE);
            if (FloorIndex != 0)
            {
                AddRoom("Combat_01", PrototypeDungeonRoom.RoomCategory.NORMAL);
                if (tileIndices.tilesetId == GlobalDungeonData.ValidTilesets.CASTLEGEON)
                {
                    var shrineRoom = AddRoom("Shrine_Room", PrototypeDungeonRoom.RoomCategory.SPECIAL);
                    AdvancedShrineController.CreateHeroShrine(shrineRoom);
                }
                if (tileIndices.tilesetId == GlobalDungeonData.ValidTilesets.FORGEGEON)
                {
                    var smith = AddRoom("Blacksmith_TestRoom", PrototypeDungeonRoom.RoomCategory.SPECIAL);
                    var hole = new GameObject("VFX_BlacksmithFloorHole");
                    hole.AddComponent<MeshRenderer>();
                    hole.transform.SetParent(smith.hierarchyParent, false);
                    hole.transform.position = (smith.area.Center + new Vector2(0f, -3f)).ToVector3ZUp();
                }
                var bossRoom = AddRoom("Boss_01", PrototypeDungeonRoom.RoomCategory.BOSS);
                if (tileIndices.tilesetId == GlobalDungeonData.ValidTilesets.HELLGEON) InfinilichDeathController.CreateLich(bossRoom);
            }
            FloorPopulating?.Invoke(this);
        }

        /// <summary>Adds a room of 16 x 12 floor cells after the last one.</summary>
        public RoomHandler AddRoom(string name, PrototypeDungeonRoom.RoomCategory category)
        {
            var area = new CellArea
            {
                PrototypeRoomName = name,
                PrototypeRoomCategory = category,
                basePosition = new IntVector2(2 + data.rooms.Count * 20, 2),
                dimensions = new IntVector2(16, 12),
            };
            var room = new RoomHandler(area);
            var parent = new GameObject("Room_" + name);
            parent.transform.position = area.basePosition.ToVector3();
            room.hierarchyParent = parent.transform;
            for (int x = 0; x < area.dimensions.x; x++)
                for (int y = 0; y < area.dimensions.y; y++)
                {
                    var cell = data[area.basePosition.x + x, area.basePosition.y + y];
                    cell.type = CellType.FLOOR;
                    cell.parentRoom = room;
                }
            data.rooms.Add(room);
            return room;
        }

        public RoomHandler GetRoomFromPosition(IntVector2 pos) => data != null && data.CheckInBoundsAndValid(pos) ? data[pos].parentRoom : null;
    }

    public class RoomHandler
    {
        public enum ActiveEnemyType { All, RoomClear }

        public static bool HasGivenRoomChestRewardThisRun;
        public static List<IPlayerInteractable> unassignedInteractableObjects = new List<IPlayerInteractable>();
        public static int NumberOfRoomsToPreventChestSpawning;

        public CellArea area;
        public Transform hierarchyParent;
        public bool IsWinchesterArcadeRoom;
        public bool HasBeenEntered { get; private set; }
        public readonly List<IPlayerInteractable> interactableObjects = new List<IPlayerInteractable>();
        /// <summary>Reinforcement waves: the enemy prefabs each layer places.</summary>
        public List<PrototypeRoomObjectLayer> remainingReinforcementLayers = new List<PrototypeRoomObjectLayer>();
        readonly List<AIActor> _activeEnemies = new List<AIActor>();
        float m_activeDifficultyModifier = 1f;

        public RoomHandler(CellArea area) { this.area = area; }

        public List<AIActor> GetActiveEnemies(ActiveEnemyType type)
        {
            // The type argument is ignored in this stub, so RoomClear returns the same list as
            // All. The game leaves out enemies that do not count toward clearing the room.
            _activeEnemies.RemoveAll(a => !a || !a.healthHaver || !a.healthHaver.IsAlive);
            return new List<AIActor>(_activeEnemies);
        }

        public void RegisterEnemy(AIActor enemy)
        {
            if (!_activeEnemies.Contains(enemy)) _activeEnemies.Add(enemy);
            enemy.ParentRoom = this;
        }

        public void DeregisterEnemy(AIActor enemy) => _activeEnemies.Remove(enemy);

        public void RegisterInteractable(IPlayerInteractable ixable)
        {
            if (ixable != null && !interactableObjects.Contains(ixable)) interactableObjects.Add(ixable);
        }

        public void DeregisterInteractable(IPlayerInteractable ixable) => interactableObjects.Remove(ixable);

        /// <summary>A player enters the room; its enemies wake and the player enters combat.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEntered(PlayerController p)
        {
            HasBeenEntered = true;
            p.CurrentRoom = this;
            if (GetActiveEnemies(ActiveEnemyType.All).Count > 0) p.EnteredCombat();
        }

        /// <summary>Places a reinforcement wave.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TriggerReinforcementLayer(int index, bool removeLayer = true, bool disableDrops = false, int specifyObjectIndex = -1, int specifyObjectCount = -1, bool instant = false)
        {
            // This stub ignores disableDrops, specifyObjectIndex, specifyObjectCount and instant:
            // every enemy in the layer is placed at once with no options applied.
            if (index < 0 || index >= remainingReinforcementLayers.Count) return false;
            var layer = remainingReinforcementLayers[index];
            var placed = PlaceObjectsFromLayer(layer);
            if (removeLayer) remainingReinforcementLayers.RemoveAt(index);
            return placed.Count > 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<GameObject> PlaceObjectsFromLayer(PrototypeRoomObjectLayer layer)
        {
            var placed = new List<GameObject>();
            foreach (var o in layer.placedObjects)
            {
                // This stub places only enemies and skips entries that hold a nonenemyBehaviour.
                // The game places those non-enemy objects as well.
                var prefab = o.enemyBehaviourGuid != null ? EnemyDatabase.GetOrLoadByGuid(o.enemyBehaviourGuid) : null;
                if (prefab == null) continue;
                var actor = AIActor.Spawn(prefab, area.basePosition + o.position, this, true);
                placed.Add(actor.gameObject);
            }
            return placed;
        }

        public IntVector2? GetRandomAvailableCell(IntVector2? footprint = null, CellTypes? passableCellTypes = null, bool canPassOccupied = false, CellValidator cellValidator = null)
        {
            // passableCellTypes is ignored, and only the lower-left cell of each footprint
            // position is tested for occupancy. For example, a 2 x 2 footprint in a 16 x 12 room
            // has 15 x 11 = 165 candidate positions, whatever the other cells hold. The game
            // checks every cell the footprint covers.
            var data = GameManager.Instance.Dungeon.data;
            var size = footprint ?? IntVector2.One;
            var cells = new List<IntVector2>();
            for (int x = 0; x <= area.dimensions.x - size.x; x++)
                for (int y = 0; y <= area.dimensions.y - size.y; y++)
                {
                    var c = area.basePosition + new IntVector2(x, y);
                    if (!canPassOccupied && data[c].isOccupied) continue;
                    if (cellValidator != null && !cellValidator(c)) continue;
                    cells.Add(c);
                }
            return cells.Count == 0 ? (IntVector2?)null : cells[UnityEngine.Random.Range(0, cells.Count)];
        }

        public IntVector2 GetBestRewardLocation(IntVector2 rewardSize, Vector2 idealPoint, bool restrictToCenter = true)
        {
            // restrictToCenter is ignored in this stub. Among the positions whose lower-left cell
            // is free, the one nearest idealPoint by squared distance wins. IntVector2.NegOne
            // comes back when every cell is occupied.
            var data = GameManager.Instance.Dungeon.data;
            IntVector2 best = IntVector2.NegOne;
            float bestDist = float.MaxValue;
            for (int x = 0; x <= area.dimensions.x - rewardSize.x; x++)
                for (int y = 0; y <= area.dimensions.y - rewardSize.y; y++)
                {
                    var c = area.basePosition + new IntVector2(x, y);
                    if (data[c].isOccupied) continue;
                    float d = (c.ToVector2() - idealPoint).sqrMagnitude;
                    if (d < bestDist) { bestDist = d; best = c; }
                }
            return best;
        }

        public List<T> GetComponentsAbsoluteInRoom<T>() where T : Component
        {
            var dungeon = GameManager.Instance.Dungeon;
            return UnityEngine.Object.FindObjectsOfType<T>().Where(c => dungeon.GetRoomFromPosition(c.transform.position.IntXY()) == this).ToList();
        }
    }
}

public class PrototypeDungeonRoom : ScriptableObject
{
    public enum RoomCategory { CONNECTOR, HUB, NORMAL, BOSS, REWARD, SPECIAL, SECRET, ENTRANCE, EXIT }
    public List<PrototypePlacedObjectData> placedObjects = new List<PrototypePlacedObjectData>();
    public List<PrototypeRoomObjectLayer> additionalObjectLayers = new List<PrototypeRoomObjectLayer>();
}

public class PrototypeRoomObjectLayer
{
    public List<PrototypePlacedObjectData> placedObjects = new List<PrototypePlacedObjectData>();
}

public class PrototypePlacedObjectData
{
    public DungeonPlaceableBehaviour nonenemyBehaviour;
    public string enemyBehaviourGuid;
    public IntVector2 position;
}

public static class GlobalDungeonData
{
    public enum ValidTilesets { GUNGEON = 1, CASTLEGEON = 2, SEWERGEON = 4, CATHEDRALGEON = 8, MINEGEON = 16, CATACOMBGEON = 32, FORGEGEON = 64, HELLGEON = 128, SPACEGEON = 256, PHOBOSGEON = 512, WESTGEON = 1024, OFFICEGEON = 2048, BELLYGEON = 4096, JUNGLEGEON = 8192, FINALGEON = 16384, RATGEON = 32768 }
}

public static class DungeonDatabase
{
    static readonly Dictionary<string, Dungeonator.Dungeon> _prefabs = new Dictionary<string, Dungeonator.Dungeon>();
    public static void Register(string name, Dungeonator.Dungeon prefab) => _prefabs[name] = prefab;
    /// <summary>
    /// Only prefabs registered here are found, and any other name gives null. The game loads the
    /// floor prefab from its own assets.
    /// </summary>
    public static Dungeonator.Dungeon GetOrLoadByName(string name) => _prefabs.TryGetValue(name, out var d) ? d : null;
}
