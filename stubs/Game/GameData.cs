// Stand-in for the game's (Enter the Gungeon) own assets, loaded when its GameManager wakes: the
// pickups the plugin names by id, loot tables and chests, enemy prefabs, synergies, and the prefabs
// it loads by name (the Forge's "CryoHellButton", the "Clockhair", the controller button sprite and
// the Lord of the Jammed). Each is a plain object holding what the plugin reads.
using System.Collections.Generic;
using Dungeonator;
using UnityEngine;

/// <summary>
/// Load builds the assets once per process, since a static flag makes later calls return at once.
/// Each prefab is an inactive GameObject kept across scene loads. Pickup adds the component, id,
/// name, quality and an EncounterTrackable, then registers the item in PickupObjectDatabase. Loot
/// ids count up from 600: B, A and S items take 600 to 611, their guns 612 to 614, C items 615 to
/// 618 and the four further guns 619 to 622, and all of them go into the RewardManager tables.
/// Enemy prefabs get 10 HP, or 100 with a DPS cap of 40 for the three bosses, and register in
/// EnemyDatabase.
/// </summary>
public static class GameData
{
    static bool _loaded;

    /// <summary>Enemy GUIDs of the prefabs loaded, by name.</summary>
    public static readonly Dictionary<string, string> EnemyGuids = new Dictionary<string, string>
    {
        { "bullet_kin", "01972dee89fc4404a5c408d50007dad5" },
        { "shotgun_kin", "128db2f0781141bcb505d8f00f9e4d47" },
        { "bullet_king", "ffca09398635467da3b1f4a54bcfda80" },
        { "smiley", "ea40fcc863d34b0088f490f4e57f8913" },
        { "shades", "c00390483f394a849c36143eb878998f" },
        { "r2g2", "1ccdace06ebd42dc984d46cb1f0db6cf" },
        { "blacklisted", "88f037c3f93b4362a040a87b30770407" },
    };

    internal static void Load(GameManager gm)
    {
        if (_loaded) return;
        _loaded = true;

        // Master rounds: Keep, Gungeon, Mines, Hollow, Forge.
        foreach (var id in new[] { 469, 471, 468, 470, 467 }) Pickup<BasicStatPickup>(id, "Master Round", PickupObject.ItemQuality.SPECIAL).IsMasteryToken = true;
        Pickup<HealthPickup>(85, "Heart", PickupObject.ItemQuality.COMMON).healVFX = Prefab("HealVFX");
        Pickup<HealthPickup>(120, "Armor", PickupObject.ItemQuality.COMMON).armorVFX = Prefab("ArmorVFX");
        Pickup<PassiveItem>(127, "Junk", PickupObject.ItemQuality.SPECIAL);
        Pickup<PassiveItem>(148, "Lies", PickupObject.ItemQuality.SPECIAL);
        var singularity = Pickup<SpawnObjectPlayerItem>(155, "Singularity", PickupObject.ItemQuality.A);
        singularity.objectToSpawn = Prefab("Singularity");
        singularity.objectToSpawn.AddComponent<BlackHoleDoer>();
        singularity.objectToSpawn.AddComponent<tk2dSprite>();
        Pickup<PassiveItem>(303, "Broken Bullet", PickupObject.ItemQuality.SPECIAL);
        Pickup<PassiveItem>(311, "Clone", PickupObject.ItemQuality.A);
        Pickup<SpecialKeyItem>(316, "Gnawed Key", PickupObject.ItemQuality.SPECIAL);
        Pickup<PassiveItem>(350, "Obsidian Shell Casing", PickupObject.ItemQuality.SPECIAL);
        Pickup<PassiveItem>(485, "Orange", PickupObject.ItemQuality.S);
        Pickup<PassiveItem>(565, "Glass Guon Stone", PickupObject.ItemQuality.D);

        // Loot: a few items of each quality, and a gun.
        var rm = gm.RewardManager;
        int next = 600;
        foreach (var q in new[] { PickupObject.ItemQuality.B, PickupObject.ItemQuality.A, PickupObject.ItemQuality.S })
            for (int i = 0; i < 4; i++)
            {
                var item = Pickup<PassiveItem>(next++, q + " Item " + i, q);
                rm.ItemsLootTable.defaultItemDrops.Add(new WeightedGameObject { gameObject = item.gameObject, pickupId = item.PickupObjectId });
            }
        foreach (var q in new[] { PickupObject.ItemQuality.B, PickupObject.ItemQuality.A, PickupObject.ItemQuality.S })
        {
            var gun = Pickup<Gun>(next++, q + " Gun", q);
            rm.GunsLootTable.defaultItemDrops.Add(new WeightedGameObject { gameObject = gun.gameObject, pickupId = gun.PickupObjectId });
        }
        // More of it: C items, and a C gun and a second gun of the other qualities.
        for (int i = 0; i < 4; i++) rm.ItemsLootTable.defaultItemDrops.Add(Loot(Pickup<PassiveItem>(next++, "C Item " + i, PickupObject.ItemQuality.C)));
        foreach (var q in new[] { PickupObject.ItemQuality.C, PickupObject.ItemQuality.B, PickupObject.ItemQuality.A, PickupObject.ItemQuality.S })
            rm.GunsLootTable.defaultItemDrops.Add(Loot(Pickup<Gun>(next++, q + " Gun", q)));
        rm.B_Chest = ChestPrefab("Chest_Wood_Two_Items", rm.ItemsLootTable);
        rm.A_Chest = ChestPrefab("Chest_Red", rm.ItemsLootTable);
        rm.S_Chest = ChestPrefab("Chest_Black", rm.ItemsLootTable);
        rm.Synergy_Chest = ChestPrefab("Chest_Synergy", rm.ItemsLootTable);
        var pedestal = Prefab("Boss_Pedestal");
        pedestal.AddComponent<RewardPedestal>();
        Dungeon.SharedSettings.ChestsForBosses.Add(new WeightedGameObject { gameObject = pedestal });

        // Enemies.
        foreach (var kv in EnemyGuids)
        {
            var go = Prefab("Enemy_" + kv.Key);
            var actor = go.AddComponent<AIActor>();
            actor.EnemyGuid = kv.Value;
            actor.ActorName = kv.Key;
            var hh = go.AddComponent<HealthHaver>();
            bool boss = kv.Key == "bullet_king" || kv.Key == "smiley" || kv.Key == "shades";
            hh.IsBoss = boss;
            hh.SetHealthMaximum(boss ? 100f : 10f, null, true);
            hh.ForceSetCurrentHealth(hh.GetMaxHealth());
            if (boss) hh.SetBossDpsCap(40f);
            go.AddComponent<BehaviorSpeculator>();
            go.AddComponent<AIShooter>();
            go.AddComponent<AIBulletBank>();
            EnemyDatabase.Register(actor);
        }
        gm.SynergyManager.synergies = new[]
        {
            new AdvancedSynergyEntry { NameKey = "#BULLET_TIME", bonusSynergies = new List<CustomSynergyType> { CustomSynergyType.BULLET_TIME } },
            new AdvancedSynergyEntry { NameKey = "#MIDAS", bonusSynergies = new List<CustomSynergyType> { CustomSynergyType.MIDAS } },
        };

        Resources.Register("CryoHellButton", CryoHellButton());
        Resources.Register("Clockhair", Clockhair());
        var button = Prefab("ControllerButtonSprite");
        button.AddComponent<tk2dSprite>().SetSprite(ResourceCache.ShrineCollection, 0);
        Resources.Register("ControllerButtonSprite", button);
        var reaper = Prefab("SuperReaper");
        reaper.AddComponent<SuperReaperController>();
        Resources.Register("SuperReaper", reaper);
    }

    static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        Object.DontDestroyOnLoad(go);
        return go;
    }

    static T Pickup<T>(int id, string name, PickupObject.ItemQuality quality) where T : PickupObject
    {
        var go = Prefab(name);
        var item = go.AddComponent<T>();
        item.PickupObjectId = id;
        item.itemName = name;
        item.quality = quality;
        go.AddComponent<EncounterTrackable>().DisplayName = name;
        PickupObjectDatabase.Register(item);
        return item;
    }

    static WeightedGameObject Loot(PickupObject item) => new WeightedGameObject { gameObject = item.gameObject, pickupId = item.PickupObjectId };

    static Chest ChestPrefab(string name, GenericLootTable table)
    {
        var go = Prefab(name);
        var chest = go.AddComponent<Chest>();
        chest.lootTable.lootTable = table;
        var lockObj = new GameObject("Lock");
        lockObj.transform.SetParent(go.transform, false);
        chest.LockAnimator = lockObj.AddComponent<tk2dSpriteAnimator>();
        lockObj.AddComponent<MeshRenderer>();
        return chest;
    }

    static tk2dSpriteAnimationClip Clip(string name, tk2dSpriteCollectionData col, params int[] ids)
    {
        var frames = new tk2dSpriteAnimationFrame[ids.Length];
        for (int i = 0; i < ids.Length; i++) frames[i] = new tk2dSpriteAnimationFrame { spriteCollection = col, spriteId = ids[i] };
        return new tk2dSpriteAnimationClip { name = name, frames = frames, fps = 8f };
    }

    /// <summary>The Forge's end-times button: "NPC_CryoButton" with its talk point, talker, animator and clips.</summary>
    static GameObject CryoHellButton()
    {
        var root = Prefab("CryoHellButton");
        var npc = new GameObject("NPC_CryoButton");
        npc.transform.SetParent(root.transform, false);
        var talk = new GameObject("TalkPoint");
        talk.transform.SetParent(npc.transform, false);
        talk.transform.localPosition = new Vector3(0.5f, 1.5f, 0f);
        npc.AddComponent<TalkDoerLite>();
        npc.AddComponent<AIAnimator>();
        var colObj = Prefab("CryoButtonCollection");
        var col = colObj.AddComponent<tk2dSpriteCollectionData>();
        col.spriteCollectionName = "NPC_Collection";
        var mat = new Material(Shader.Find("tk2d/BlendVertexColor")) { mainTexture = new Texture2D(64, 64), name = "NPC_Collection material" };
        var defs = new List<tk2dSpriteDefinition>();
        foreach (var n in new[] { "button_hell_idle_001", "button_hell_idle_002", "button_hell_talk_001", "button_hell_talk_002", "button_hell_press_001" })
            defs.Add(ResourceCache.NewDefinition(n, mat));
        col.spriteDefinitions = defs.ToArray();
        var sprite = npc.AddComponent<tk2dSprite>();
        sprite.SetSprite(col, 0);
        var lib = colObj.AddComponent<tk2dSpriteAnimation>();
        lib.clips = new[] { Clip("button_hell_idle", col, 0, 1), Clip("button_hell_talk", col, 2, 3), Clip("button_hell_press", col, 4) };
        var animator = npc.AddComponent<tk2dSpriteAnimator>();
        animator.Library = lib;
        return root;
    }

    static GameObject Clockhair()
    {
        var go = Prefab("Clockhair");
        go.AddComponent<tk2dSprite>();
        go.AddComponent<tk2dSpriteAnimator>();
        var c = go.AddComponent<ClockhairController>();
        tk2dSpriteAnimator Hand(string n)
        {
            var h = new GameObject(n);
            h.transform.SetParent(go.transform, false);
            h.AddComponent<tk2dSprite>();
            return h.AddComponent<tk2dSpriteAnimator>();
        }
        c.hourAnimator = Hand("hour");
        c.minuteAnimator = Hand("minute");
        c.secondAnimator = Hand("second");
        go.SetActive(true); // the game's prefab is active, and so is each copy of it
        return go;
    }
}
