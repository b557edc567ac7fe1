// Small working replacement for the Alexandria modding library (nobody serves it here), written from
// the plugin's calls: the dungeon generation hook, item building and registration, sprites and atlas
// items, Chamber Gun masteries, loot-table removal and custom shop items.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Alexandria
{
    /// <summary>The library's own plugin: the loader starts it before the mods that depend on it.</summary>
    [BepInPlugin("alexandria.etgmod.alexandria", "Alexandria", "0.4")]
    public class AlexandriaPlugin : BaseUnityPlugin
    {
        static bool _hooked;

        void Awake()
        {
            if (_hooked) return;
            _hooked = true;
            var harmony = new Harmony("alexandria.etgmod.alexandria");
            harmony.Patch(AccessTools.Method(typeof(Dungeonator.Dungeon), nameof(Dungeonator.Dungeon.Generate)),
                postfix: new HarmonyMethod(typeof(DungeonAPI.DungeonHooks), nameof(DungeonAPI.DungeonHooks.GenerationFinished)));
        }
    }
}

namespace Alexandria.DungeonAPI
{
    public static class DungeonHooks
    {
        public static event Action OnPostDungeonGeneration;

        internal static void GenerationFinished()
        {
            if (OnPostDungeonGeneration == null) return;
            foreach (Action handler in OnPostDungeonGeneration.GetInvocationList())
            {
                try { handler(); }
                catch (Exception e) { Debug.LogError("[Alexandria] OnPostDungeonGeneration handler failed: " + e); }
            }
        }
    }
}

namespace Alexandria.ItemAPI
{
    public static class FakePrefabExtensions
    {
        /// <summary>An inactive copy kept across scenes, used as a prefab.</summary>
        public static GameObject InstantiateAndFakeprefab(this GameObject target)
        {
            // In this stub the copy is only deactivated and kept across scenes. Alexandria also
            // records the object as a fake prefab so that copies made from it come out active.
            // Here, Instantiate on the copy gives copies that stay inactive like their source.
            var copy = UnityEngine.Object.Instantiate(target);
            copy.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(copy);
            return copy;
        }
    }

    public static class ItemBuilder
    {
        static int _nextId = 824;

        /// <summary>Adds a sprite made from a PNG embedded in the calling assembly ("A/B/c" names the
        /// resource "A.B.c.png").</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject AddSpriteToObject(string name, string resourcePath, GameObject obj)
        {
            var asm = Assembly.GetCallingAssembly();
            var tex = new Texture2D(1, 1) { name = name };
            using (var stream = asm.GetManifestResourceStream(resourcePath.Replace('/', '.') + ".png"))
            {
                if (stream == null) throw new FileNotFoundException("Embedded resource not found: " + resourcePath);
                var bytes = new MemoryStream();
                stream.CopyTo(bytes);
                tex.LoadImage(bytes.ToArray());
            }
            var collection = obj.AddComponent<tk2dSpriteCollectionData>();
            collection.spriteCollectionName = name + "_Collection";
            int id = SpriteBuilder.AddSpriteToCollection(tex, collection, name);
            obj.AddComponent<tk2dSprite>().SetSprite(collection, id);
            return obj;
        }

        /// <summary>Gives the item its id and encounter entry, registers it (in the loot tables too, as
        /// the mod API does) and keeps it as a prefab.</summary>
        public static void SetupItem(PickupObject item, string shortDesc, string longDesc, string idPool = "customItems")
        {
            // This stub never uses shortDesc, longDesc or idPool, so the item gets no short or
            // long description. Alexandria writes both descriptions into the item's encounter
            // entry.
            var track = item.gameObject.GetOrAddComponent<EncounterTrackable>();
            track.DisplayName = item.gameObject.name;
            EncounterDatabase.Add(new EncounterDatabaseEntry { myGuid = track.EncounterGuid });
            item.itemName = item.gameObject.name;
            item.PickupObjectId = Math.Max(_nextId++, PickupObjectDatabase.Instance.Objects.Count);
            PickupObjectDatabase.Register(item);
            var rm = GameManager.Instance?.RewardManager;
            if (rm != null) (item is Gun ? rm.GunsLootTable : rm.ItemsLootTable).defaultItemDrops.Add(new WeightedGameObject { gameObject = item.gameObject, pickupId = item.PickupObjectId });
            item.gameObject.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(item.gameObject);
        }

        public static StatModifier AddPassiveStatModifier(PickupObject po, PlayerStats.StatType statType, float amount, StatModifier.ModifyMethod method = StatModifier.ModifyMethod.ADDITIVE)
        {
            var mod = new StatModifier { statToBoost = statType, amount = amount, modifyType = method };
            if (po is PassiveItem passive)
                passive.passiveStatModifiers = (passive.passiveStatModifiers ?? new StatModifier[0]).Concat(new[] { mod }).ToArray();
            return mod;
        }
    }

    public static class SpriteBuilder
    {
        /// <summary>Appends a definition covering the whole texture to the collection; returns its id.</summary>
        public static int AddSpriteToCollection(Texture2D tex, tk2dSpriteCollectionData collection, string name)
        {
            var mat = new Material(Shader.Find("tk2d/BlendVertexColor")) { mainTexture = tex, name = name };
            float w = tex.width / 16f, h = tex.height / 16f;
            var def = new tk2dSpriteDefinition
            {
                name = name,
                material = mat,
                materialInst = mat,
                uvs = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) },
                position0 = new Vector3(0, 0), position1 = new Vector3(w, 0), position2 = new Vector3(0, h), position3 = new Vector3(w, h),
                texelSize = new Vector2(1f / 16f, 1f / 16f),
                boundsDataCenter = new Vector3(w / 2f, h / 2f), boundsDataExtents = new Vector3(w, h),
                untrimmedBoundsDataCenter = new Vector3(w / 2f, h / 2f), untrimmedBoundsDataExtents = new Vector3(w, h),
            };
            var defs = collection.spriteDefinitions ?? new tk2dSpriteDefinition[0];
            collection.spriteDefinitions = defs.Concat(new[] { def }).ToArray();
            return collection.spriteDefinitions.Length - 1;
        }
    }
}

namespace Alexandria.CharacterAPI
{
    public static class ToolsCharApi
    {
        public static dfAtlas.ItemInfo AddNewItemToAtlas(dfAtlas atlas, Texture2D tex, string name = null)
        {
            var item = new dfAtlas.ItemInfo
            {
                name = name ?? tex.name,
                texture = tex,
                region = new Rect(0f, 0f, 1f, 1f),
                sizeInPixels = new Vector2(tex.width, tex.height),
            };
            atlas.AddItem(item);
            return item;
        }
    }
}

namespace Alexandria.Misc
{
    public static class ChamberGunAPI
    {
        /// <summary>Floor tileset id to the ids of the items that count as its mastery, the game's own first.</summary>
        internal static readonly Dictionary<int, List<int>> Masteries = new Dictionary<int, List<int>>
        {
            { (int)GlobalDungeonData.ValidTilesets.CASTLEGEON, new List<int> { 469 } },
            { (int)GlobalDungeonData.ValidTilesets.GUNGEON, new List<int> { 471 } },
            { (int)GlobalDungeonData.ValidTilesets.MINEGEON, new List<int> { 468 } },
            { (int)GlobalDungeonData.ValidTilesets.CATACOMBGEON, new List<int> { 470 } },
            { (int)GlobalDungeonData.ValidTilesets.FORGEGEON, new List<int> { 467 } },
        };

        public static void AddAsChamberGunMastery(PickupObject masteryItem, string modName, int floorTilesetID)
        {
            if (!Masteries.TryGetValue(floorTilesetID, out var ids)) Masteries[floorTilesetID] = ids = new List<int>();
            if (!ids.Contains(masteryItem.PickupObjectId)) ids.Add(masteryItem.PickupObjectId);
        }
    }

    /// <summary>Lives on the Chamber Gun: the chamber for a floor opens when its mastery is held.</summary>
    public class AdvancedChamberGunController : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool PlayerHasValidMasterRoundForTileset(PlayerController player, int t)
        {
            return player != null && ChamberGunAPI.Masteries.TryGetValue(t, out var ids) && ids.Any(player.HasPickupID);
        }
    }

    public static class LootUtility
    {
        public static void RemovePickupFromLootTables(PickupObject po)
        {
            var rm = GameManager.Instance?.RewardManager;
            if (rm == null) return;
            foreach (var table in new[] { rm.GunsLootTable, rm.ItemsLootTable })
                table.defaultItemDrops.elements.RemoveAll(e => e.pickupId == po.PickupObjectId || (e.gameObject != null && e.gameObject == po.gameObject));
        }
    }
}

namespace Alexandria.NPCAPI
{
    public class CustomShopItemController : BraveBehaviour
    {
        public enum ShopCurrencyType { COINS, META_CURRENCY, KEYS, BLANKS, CUSTOM }

        public PickupObject item;
        public int CurrentPrice;
        public ShopCurrencyType CurrencyType = ShopCurrencyType.COINS;

        public int ModifiedPrice
        {
            // This stub gives CurrentPrice unchanged, whatever the currency type or the player's
            // price modifiers. Alexandria's shop item controller applies those modifiers to the
            // price.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => CurrentPrice;
        }
    }
}
