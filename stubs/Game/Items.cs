// Stand-in for the game (Enter the Gungeon): pickups and their database, loot, chests, pedestals,
// encounters and synergies. Plain data; picking up, dropping and spawning do what the game's do to
// the player's lists and the room.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Dungeonator;
using UnityEngine;

public class PickupObject : BraveBehaviour
{
    public enum ItemQuality { EXCLUDED = -100, SPECIAL = -50, COMMON = 0, D = 1, C = 2, B = 3, A = 4, S = 5 }

    public static bool RatBeatenAtPunchout;

    public int PickupObjectId = -1;
    public ItemQuality quality = ItemQuality.D;
    public bool ShouldBeExcludedFromShops;
    public int ForcedPositionInAmmonomicon = -1;
    public string itemName = "";
    public int PurchasePrice;

    public string DisplayName => encounterTrackable != null ? encounterTrackable.DisplayName : itemName;
}

public class DebrisObject : BraveBehaviour { }

public class PassiveItem : PickupObject
{
    public StatModifier[] passiveStatModifiers;
    public PlayerController Owner { get; private set; }
    public bool PickedUp => Owner != null;

    /// <summary>Adds the item to the player's passive items, as the game's pickup does.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Pickup(PlayerController player)
    {
        Owner = player;
        player.passiveItems.Add(this);
        transform.SetParent(player.transform, false);
        transform.localPosition = Vector3.zero;
        DontDestroyOnLoad(gameObject);
        player.stats.RecalculateStats(player);
    }

    /// <summary>Takes the item off the player and leaves it in the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual DebrisObject Drop(PlayerController player)
    {
        player.passiveItems.Remove(this);
        OnRemovedFromPlayer(player);
        transform.SetParent(null, true);
        transform.position = player.transform.position;
        player.stats.RecalculateStats(player);
        return gameObject.GetOrAddComponent<DebrisObject>();
    }

    internal void OnRemovedFromPlayer(PlayerController player) => Owner = null;
}

public class BasicStatPickup : PassiveItem
{
    public bool IsMasteryToken;

    public override void Pickup(PlayerController player) => base.Pickup(player);
    public override DebrisObject Drop(PlayerController player) => base.Drop(player);
}

public class SpecialKeyItem : PassiveItem
{
    public enum SpecialKeyType { RESOURCEFUL_RAT_LAIR }
    public SpecialKeyType keyType = SpecialKeyType.RESOURCEFUL_RAT_LAIR;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Pickup(PlayerController player) => base.Pickup(player);
}

public class PlayerItem : PickupObject { }

public class SpawnObjectPlayerItem : PlayerItem
{
    public GameObject objectToSpawn;
}

public class HealthPickup : PickupObject
{
    public float healAmount;
    public GameObject healVFX;
    public GameObject armorVFX;
}

public class Gun : PickupObject
{
    public int ReloadCount;
    /// <summary>
    /// Only counts calls in this stub; the game's ForceImmediateReload reloads the gun.
    /// </summary>
    public void ForceImmediateReload(bool forceImmediate = false) => ReloadCount++;
}

public class BlackHoleDoer : BraveBehaviour
{
    public bool HasHellSynergy;
    public bool affectsBullets;
    public bool destroysBullets;
    public bool affectsEnemies;
    public float damageToEnemiesPerSecond;
    public bool affectsPlayer;
    public float damageToPlayerPerSecond;
    public bool affectsDebris;
    public bool destroysDebris;
    public float gravitationalForce;
    public float gravitationalForceActors;
    public float coreDuration = 5f;
}

public class ObjectDatabase<T> where T : UnityEngine.Object
{
    public List<T> Objects = new List<T>();
}

public class PickupObjectDatabase : ObjectDatabase<PickupObject>
{
    public static PickupObjectDatabase Instance { get; } = new PickupObjectDatabase();

    public static PickupObject GetById(int id) => id >= 0 && id < Instance.Objects.Count ? Instance.Objects[id] : null;

    /// <summary>Host side: puts a prefab at its id.</summary>
    public static void Register(PickupObject item)
    {
        while (Instance.Objects.Count <= item.PickupObjectId) Instance.Objects.Add(null);
        Instance.Objects[item.PickupObjectId] = item;
    }
}

public static class LootEngine
{
    /// <summary>Puts a copy of the item in the world at the position.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static DebrisObject SpawnItem(GameObject item, Vector3 spawnPosition, Vector2 spawnDirection, float force, bool invalidUntilGrounded = true, bool doDefaultItemPoof = false, bool disablePostProcessing = false)
    {
        // Spawn direction, force and the poof and post-processing flags are ignored in this stub,
        // which only copies the item, activates it and places it; the game's SpawnItem launches
        // the item into the room as debris with that direction and force.
        var copy = UnityEngine.Object.Instantiate(item);
        copy.SetActive(true);
        copy.transform.position = spawnPosition;
        return copy.GetOrAddComponent<DebrisObject>();
    }

    public static bool TryGivePrefabToPlayer(GameObject item, PlayerController player, bool suppressPopup = false)
    {
        var copy = UnityEngine.Object.Instantiate(item);
        copy.SetActive(true);
        var passive = copy.GetComponent<PassiveItem>();
        if (passive != null) { passive.Pickup(player); return true; }
        var active = copy.GetComponent<PlayerItem>();
        if (active != null) { player.activeItems.Add(active); return true; }
        var gun = copy.GetComponent<Gun>();
        if (gun != null) { player.guns.Add(gun); return true; }
        UnityEngine.Object.Destroy(copy);
        return false;
    }

    public static int PoofCount;
    /// <summary>
    /// Only counts calls in this stub; the game's DoDefaultItemPoof plays its poof effect at the
    /// position.
    /// </summary>
    public static void DoDefaultItemPoof(Vector2 worldPosition, bool large = false, bool suppressSound = false) => PoofCount++;
}

public class WeightedGameObject
{
    public GameObject gameObject;
    public int pickupId = -1;
    public float weight = 1f;
}

public class WeightedGameObjectCollection
{
    public List<WeightedGameObject> elements = new List<WeightedGameObject>();
    public void Add(WeightedGameObject w) => elements.Add(w);
    public GameObject SelectByWeight()
    {
        float total = elements.Sum(e => e.weight), r = UnityEngine.Random.value * total;
        foreach (var e in elements) { r -= e.weight; if (r <= 0f) return e.gameObject; }
        return elements.LastOrDefault()?.gameObject;
    }
}

public class GenericLootTable
{
    public WeightedGameObjectCollection defaultItemDrops = new WeightedGameObjectCollection();
}

public class LootData
{
    public GenericLootTable lootTable;
}

public class RewardManager : ScriptableObject
{
    public enum RewardSource { UNSPECIFIED, BOSS_PEDESTAL }

    public static float AdditionalHeartTierMagnificence;

    public GenericLootTable GunsLootTable = new GenericLootTable();
    public GenericLootTable ItemsLootTable = new GenericLootTable();
    public Chest B_Chest, A_Chest, S_Chest, Synergy_Chest;

    /// <summary>Picks an item of the asked quality from the table (null when none matches).</summary>
    public GameObject GetItemForPlayer(PlayerController player, GenericLootTable tableToUse, PickupObject.ItemQuality targetQuality, List<GameObject> excludedObjects, bool ignorePlayerTraits = false, System.Random safeRandom = null, bool bossStyle = false, List<GameObject> additionalExcludedObjects = null, bool forceSynergyCompletion = false, RewardSource rewardSource = RewardSource.UNSPECIFIED)
    {
        // This stub picks uniformly among the table entries of exactly the asked quality and
        // ignores the player, safeRandom and the other flags; the game's GetItemForPlayer draws
        // from safeRandom when one is given and takes the player into account.
        var candidates = tableToUse.defaultItemDrops.elements
            .Select(e => e.gameObject)
            .Where(g => g != null && g.GetComponent<PickupObject>() is PickupObject p && p.quality == targetQuality)
            .Where(g => excludedObjects == null || !excludedObjects.Contains(g))
            .ToList();
        return candidates.Count == 0 ? null : candidates[UnityEngine.Random.Range(0, candidates.Count)];
    }

    public static bool AnyPlayerHasItem(int id) => GameManager.Instance.AllPlayers.Any(p => p.HasPickupID(id));

    /// <summary>Places a chest of the quality at the room-local cell.</summary>
    public Chest GenerationSpawnRewardChestAt(IntVector2 positionInRoom, RoomHandler targetRoom, PickupObject.ItemQuality? targetQuality = null, float overrideMimicChance = -1f)
    {
        var prefab = targetQuality == PickupObject.ItemQuality.S ? S_Chest : targetQuality == PickupObject.ItemQuality.A ? A_Chest : B_Chest;
        if (prefab == null) return null;
        var chest = Chest.Spawn(prefab, positionInRoom + targetRoom.area.basePosition, targetRoom, true);
        chest.ChestQuality = targetQuality ?? PickupObject.ItemQuality.B;
        chest.overrideMimicChance = overrideMimicChance;
        return chest;
    }
}

public class Chest : DungeonPlaceableBehaviour
{
    public static bool DoneResourcefulRatMimicThisSession;
    public static bool HasDroppedResourcefulRatNoteThisSession;
    public static bool CoopChests;
    public static void ToggleCoopChests(bool coopDead) => CoopChests = coopDead;

    public LootData lootTable = new LootData();
    public List<int> forceContentIds = new List<int>();
    public float overrideMimicChance = -1f;
    public bool IsLocked = true;
    public tk2dSpriteAnimator LockAnimator;
    public PickupObject.ItemQuality ChestQuality = PickupObject.ItemQuality.B;

    public static Chest Spawn(Chest chestPrefab, IntVector2 basePosition, RoomHandler room, bool ignoreWeights = false)
    {
        var go = UnityEngine.Object.Instantiate(chestPrefab.gameObject);
        go.SetActive(true);
        go.transform.position = basePosition.ToVector3();
        var chest = go.GetComponent<Chest>();
        chest.lootTable = new LootData { lootTable = chestPrefab.lootTable?.lootTable };
        chest.forceContentIds = new List<int>(chestPrefab.forceContentIds);
        room?.RegisterInteractable(chest as IPlayerInteractable);
        return chest;
    }
}

public class RewardPedestal : DungeonPlaceableBehaviour
{
    public PickupObject contents;
    public bool SpawnsTertiarySet;
    public bool OffsetTertiarySet;
    public bool IsBossRewardPedestal;
    public string MimicGuid;
    public bool Configured;

    public static RewardPedestal Spawn(RewardPedestal pedestalPrefab, IntVector2 basePosition, RoomHandler room)
    {
        var go = UnityEngine.Object.Instantiate(pedestalPrefab.gameObject);
        go.SetActive(true);
        go.transform.position = basePosition.ToVector3();
        return go.GetComponent<RewardPedestal>();
    }

    public void ForceConfiguration() => Configured = true;
}

public class EncounterTrackable : MonoBehaviour
{
    public string EncounterGuid = Guid.NewGuid().ToString("N");
    public string DisplayName = "";
}

public class EncounterDatabaseEntry
{
    public string myGuid;
    public bool usesPurpleNotifications;
}

public static class EncounterDatabase
{
    static readonly Dictionary<string, EncounterDatabaseEntry> _entries = new Dictionary<string, EncounterDatabaseEntry>();
    public static void Add(EncounterDatabaseEntry entry) => _entries[entry.myGuid] = entry;
    public static EncounterDatabaseEntry GetEntry(string guid) => guid != null && _entries.TryGetValue(guid, out var e) ? e : null;
}

public enum CustomSynergyType { NONE, BULLET_TIME, MIDAS }

public class AdvancedSynergyEntry
{
    public string NameKey = "";
    public List<int> MandatoryItemIDs = new List<int>();
    public List<int> OptionalItemIDs = new List<int>();
    public List<CustomSynergyType> bonusSynergies = new List<CustomSynergyType>();
}

public class SynergyManager
{
    public AdvancedSynergyEntry[] synergies = new AdvancedSynergyEntry[0];
}

public class ShopItemController : BraveBehaviour
{
    public enum ShopCurrencyType { COINS, META_CURRENCY, KEYS, BLANKS }

    public PickupObject item;
    public int CurrentPrice;
    public ShopCurrencyType CurrencyType = ShopCurrencyType.COINS;
    public bool IsResourcefulRatKey;
    public bool Locked;
    public bool Acquired;

    public int ModifiedPrice
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => CurrentPrice;
    }

    public void Initialize(PickupObject i, int price)
    {
        item = i;
        CurrentPrice = price;
        InitializeInternal(i);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void InitializeInternal(PickupObject i) { }

    /// <summary>A player buys the item: the price is charged in coins when affordable and not locked.</summary>
    public bool Buy(PlayerController player)
    {
        if (Locked || Acquired) return false;
        int price = ModifiedPrice;
        if (CurrencyType == ShopCurrencyType.COINS)
        {
            if (player.carriedConsumables.Currency < price) return false;
            player.carriedConsumables.Currency -= price;
        }
        Acquired = true;
        return true;
    }
}

public class BaseShopController : DungeonPlaceableBehaviour
{
    public static bool HasLockedShopProcedurally;
}

public class SellCellController : DungeonPlaceableBehaviour
{
    /// <summary>The game's own master rounds (Keep, Gungeon, Mines, Hollow, Forge): the ones it counts as sold.</summary>
    static readonly int[] GameMasteryTokenIds = { 469, 471, 468, 470, 467 };

    int m_masteryRoundsSold;
    public int MasteryRoundsSold => m_masteryRoundsSold;

    /// <summary>The Sell Creep takes an item and pays half its value in casings, at most 200.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public System.Collections.IEnumerator HandleSoldItem(PickupObject targetItem)
    {
        yield return null;
        int payout = Mathf.Clamp(Mathf.CeilToInt(targetItem.PurchasePrice * 0.5f), 0, 200);
        var player = GameManager.Instance.BestActivePlayer;
        player.carriedConsumables.Currency += payout;
        if (Array.IndexOf(GameMasteryTokenIds, targetItem.PickupObjectId) >= 0) m_masteryRoundsSold++;
        UnityEngine.Object.Destroy(targetItem.gameObject);
    }
}
