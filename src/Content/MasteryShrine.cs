/*
 * Replaces the hero shrine on a looped Castle floor with a mastery shrine interactable and, when a
 * Lich clear has queued rewards, spawns reward pedestals below it. OnPostDungeonGeneration filters
 * the floor, converts the first matching shrine by disabling it and registering a
 * MasteryShrineInteractable on the same object, then hands the room and shrine position to
 * LichPedestals.TrySpawn. TrySpawn rolls a quality tier per pedestal, rolls item ids that no
 * living player owns with bounded retries, spawns configured pedestals and marks their cells
 * occupied. It reads and resets LoopManager.PendingLichRewards and
 * LoopManager.LastLichWasFlawless, and one takenIds set keeps the pedestals from one call from
 * sharing an item.
 */
using System;
using System.Collections.Generic;
using Dungeonator;
using LoopTheGungeon.Core;
using Alexandria.DungeonAPI;
using LoopTheGungeon.Visuals; // For ShrineSpritesOverride
using UnityEngine;


namespace LoopTheGungeon.Content
{
    public static class MasteryShrine
    {
        // Public entry you call from your dungeon-gen hook (e.g., OnPostDungeonGeneration)
        public static void OnPostDungeonGeneration()
        {
            // Any exception from the steps below lands in the outer catch and is logged, so the
            // generation hook never sees it.
            try
            {
                var gm = GameManager.Instance;
                if (gm == null || gm.Dungeon == null) return;
                if (gm.IsFoyer) return;
                // Only non-foyer floors using the CASTLEGEON tileset get a shrine.
                if (gm.Dungeon.tileIndices.tilesetId != GlobalDungeonData.ValidTilesets.CASTLEGEON) return;
                
                // Mathf.Max clamps a negative loop count to zero, so only a positive Scaling.Loops
                // lets the conversion go ahead.
                if (Mathf.Max(0, Scaling.Loops) <= 0) return;

                // Find the Hero Shrine in this floor
                // grab every advanced shrine onscreen
                var shrines = GameObject.FindObjectsOfType<AdvancedShrineController>();
                if (shrines == null) return;

                // Pick ONE champion: explicit Hero shrine or flagged legendary
                AdvancedShrineController champion = null;
                // The loop stops at the first match, so only one shrine from the returned array is
                // converted and any later matches stay as they are.
                for (int i = 0; i < shrines.Length; i++)
                {
                    var cand = shrines[i];
                    // The Unity bool conversion also skips destroyed components, not just null
                    // entries.
                    if (!cand) continue;

                    // A null name becomes empty so IndexOf cannot throw.
                    var name = cand.gameObject.name ?? string.Empty;
                    // Substring match ignoring case, so a name such as "shrine_hero(Clone)" also
                    // counts.
                    bool isHeroShrine = name.IndexOf("Shrine_Hero", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool isLegendaryFlag = cand.IsLegendaryHeroShrine;

                    if (isHeroShrine || isLegendaryFlag)
                    {
                        champion = cand;
                        break; // found the one to convert
                    }
                }

                // If no champion, don't convert anything else (Dragun/Beholster/Senator stay as-is)
                if (!champion) return;

                // Idempotence guard
                if (champion.GetComponent<MasteryShrineInteractable>() != null) return;

                // Which room is the champion in?
                RoomHandler room = champion.transform.position.GetAbsoluteRoom();
                // Nothing has been changed yet at this point, so a shrine outside any room is left
                // fully intact.
                if (room == null) return;

                // Unregister & disable the original so it can't be used
                try { room.DeregisterInteractable(champion); } catch { }
                // Deregistration comes first so the room no longer offers the original, and
                // disabling the component stops its own logic.
                champion.enabled = false;

                // Attach our mastery shrine replacement and register it
                var ms = champion.gameObject.AddComponent<MasteryShrineInteractable>();
                ms.ParentRoom = room;
                // The shrine's own talkPoint wins; otherwise a child named "talkpoint" is
                // searched, and the result can still be null.
                ms.TalkPoint = champion.talkPoint != null ? champion.talkPoint : FindTalkPointFallback(champion.transform);
                ms.SetUnspentState();
                // Registering with the room lets the room's interaction handling find the
                // replacement where the original was.
                room.RegisterInteractable(ms);
                
                // Shrine UI icons
                try { ShrineSpritesOverride.TryInstallUiIcons(); } catch { }

                
                // If a LoopTheLich clear queued rewards, spawn them on this floor.
                if (LoopManager.PendingLichRewards)
                {
                    // TrySpawn checks the pending flag again itself; the shrine position is the
                    // base that the pedestal offsets are added to.
                    LichPedestals.TrySpawn(room, champion.transform.position.XY());
                }
                
                // Apply our shrine sprites
                try { ShrineSpritesOverride.Apply(champion.gameObject, false); } catch { }

                // The distortion wave is centred 3 units right and 5 units up from the shrine's
                // position.
                Vector2 pos = champion.transform.PositionVector2() + new Vector2(3f, 5f);
                try
                {
                    // Each visual step has its own try, so a failing effect neither skips the
                    // later steps nor reaches the outer catch.
                    Exploder.DoDistortionWave(pos, 0.4f, 0.15f, 10f, 0.4f);
                }
                catch { }

                if (Scaling.DebugSpam)
                    ETGModConsole.Log("<color=#48ff00>[LOOP]</color> <color=#FFFFFF>Mastery Shrine awakened.</color>");
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, not the stack trace.
                ETGModConsole.Log("<color=#f55656>[LOOP]</color> <color=#FFFFFF>Mastery Shrine install failed: " + ex.Message + "</color>");
            }
        }

        /// <summary>
        /// Tries an exact direct child named "talkpoint" first, then every descendant including
        /// inactive ones and the root itself, comparing names without case; null if nothing
        /// matches.
        /// </summary>
        private static Transform FindTalkPointFallback(Transform root)
        {
            if (!root) return null;
            // typical names used: "talkpoint"
            var direct = root.Find("talkpoint");
            if (direct) return direct;

            // search children for 'talkpoint' (case-insensitive)
            var all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
                if (all[i] && (all[i].name ?? string.Empty).Equals("talkpoint", StringComparison.OrdinalIgnoreCase))
                    return all[i];

            return null; // caller will default to root.position
        }
        
        /// <summary>
        /// Holds no mutable state; everything it changes lives in LoopManager and in the dungeon
        /// cell data.
        /// </summary>
        public static class LichPedestals
        {
            // 5-roll baseline
            private const int REROLLS = 5;

            // Pedestal prefab source (proven pattern)
            private static RewardPedestal GetPedestalPrefab()
            {
                // Picks a weighted random entry from the floor's boss chest set, so repeated calls
                // may return different prefabs; any failure yields null and TrySpawn then spawns
                // nothing.
                try
                {
                    var coll = GameManager.Instance?.Dungeon?.sharedSettingsPrefab?.ChestsForBosses;
                    if (coll == null) return null;

                    var go = coll.SelectByWeight();
                    if (!go) return null;

                    return go.GetComponent<RewardPedestal>() ?? go.GetComponentInChildren<RewardPedestal>(true);
                }
                catch { return null; }
            }
            
            // Pedestal offsets relative to the shrine.
            private static readonly IntVector2 S1_OFFSET = new IntVector2(0, -7);
            /// <summary>
            /// Offsets are in cells below the shrine cell; for a shrine at (20,30) the pedestals
            /// land at (20,23), (24,23) and, for a flawless clear, (22,23).
            /// </summary>
            private static readonly IntVector2 S2_OFFSET = new IntVector2(4, -7);
            private static readonly IntVector2 HELL_OFFSET = new IntVector2(2, -7);
            

            public static void TrySpawn(RoomHandler room, Vector2 shrineWorldPos)
            {
                if (room == null) return;
                // Repeated here so a direct call is a no-op when no rewards are queued.
                if (!LoopManager.PendingLichRewards) return;

                var pedestalPrefab = GetPedestalPrefab();
                if (!pedestalPrefab) return;

                // Determine which clears we should grant pedestals for.
                // "Normal" always grants. "Flawless" grants if LastLichWasFlawless.
                bool canFlawless = false;
                // If the read throws, canFlawless stays false and no flawless pedestal is tried.
                try { canFlawless = LoopManager.LastLichWasFlawless; } catch { }

                var data = GameManager.Instance?.Dungeon?.data;
                if (data == null) return;

                // Grab rm here only
                var gm = GameManager.Instance;
                var rm = (gm != null) ? gm.RewardManager : null;
                if (rm == null) return;

                // Only "real" players (authoritative allAlive)
                var allAlivePlayers = GetAlivePlayers();
                // With no living player, ownership checks have nothing to compare against, so the
                // method returns before touching either flag.
                if (allAlivePlayers == null || allAlivePlayers.Length == 0) return;

                // Base the roll on the first alive player.
                var rollPlayer = allAlivePlayers[0];

                IntVector2 center = shrineWorldPos.ToIntVector2();

                // Normal-tier pedestals (skipped in rainbow runs)
                bool spawnedAny = false;

                // Shared by both quality pedestals so they cannot roll the same id; the flawless
                // pedestal uses a fixed id and is not added.
                var takenIds = new HashSet<int>();

                // Both tiers are rolled even on rainbow runs, where they go unused.
                var s1 = SAB();
                var s2 = ABC();

                // Rainbow runs skip only the two quality pedestals; the flawless pedestal can
                // still appear.
                bool isRainbowRun = GameStatsManager.HasInstance && GameStatsManager.Instance != null && GameStatsManager.Instance.IsRainbowRun;
                if (!isRainbowRun)
                {
                    // The non-short-circuit |= always runs the second attempt even when the first
                    // succeeded.
                    spawnedAny |= TrySpawnQualityFallbackPedestal(pedestalPrefab, room, data, rm, rollPlayer, allAlivePlayers, center + S1_OFFSET, takenIds, s1);
                    spawnedAny |= TrySpawnQualityFallbackPedestal(pedestalPrefab, room, data, rm, rollPlayer, allAlivePlayers, center + S2_OFFSET, takenIds, s2);
                }

                // Flawless extra pedestal
                if (canFlawless)
                {
                    var cell = center + HELL_OFFSET;
                    // A cell that is outside the room, not floor or already occupied silently
                    // drops the flawless pedestal.
                    if (IsOpenFloorCellInRoom(data, room, cell))
                    {
                        int id = MasterRoundHell.MasterRoundHellID;
                        // A non-positive id is treated as an item that was never registered, so
                        // nothing spawns.
                        if (id > 0)
                            spawnedAny |= SpawnConfiguredPedestal(pedestalPrefab, room, cell, id);
                    }
                }

                // Only consume the pending flag if we actually spawned something.
                if (spawnedAny)
                    LoopManager.PendingLichRewards = false;
                
                // The pending flag survives a call that spawned nothing, but the flawless chance
                // is spent as soon as a call gets past the early returns.
                LoopManager.LastLichWasFlawless = false;
            }
            private static bool TrySpawnQualityFallbackPedestal(RewardPedestal pedestalPrefab, RoomHandler room, DungeonData data, RewardManager rm, PlayerController rollPlayer, PlayerController[] allAlivePlayers, IntVector2 cell, HashSet<int> takenIds, PickupObject.ItemQuality primaryQuality)
            {
                // Prefer the requested quality; S falls back to A.
                try
                {
                    // Checking the cell first avoids spending rolls on a pedestal that cannot be
                    // placed.
                    if (!IsOpenFloorCellInRoom(data, room, cell)) return false;

                    // bias: guns (20%) else items
                    var table = (UnityEngine.Random.value > 0.8f) ? rm.GunsLootTable : rm.ItemsLootTable;

                    int id = RollUnownedPickupIdOfExactQuality(
                        rm, rollPlayer, allAlivePlayers, table,
                        primaryQuality, REROLLS, takenIds);

                    // If we asked for S and missed, allow A (still avoid owned)
                    if (id <= 0 && primaryQuality == PickupObject.ItemQuality.S)
                        id = RollUnownedPickupIdOfExactQuality(
                            rm, rollPlayer, allAlivePlayers, table,
                            PickupObject.ItemQuality.A, REROLLS, takenIds);

                    if (id <= 0) return false;

                    // The id is reserved before spawning, so it stays blocked for the other
                    // pedestal even if this spawn fails.
                    takenIds.Add(id);
                    return SpawnConfiguredPedestal(pedestalPrefab, room, cell, id);
                }
                catch { return false; }
            }
            // "Alive players" must be consistent; if this list is wrong, "unowned" is meaningless.
            private static PlayerController[] GetAlivePlayers()
            {
                try
                {
                    var all = GameManager.Instance?.AllPlayers;
                    if (all == null || all.Length == 0) return null;

                    var list = new List<PlayerController>(2);
                    for (int i = 0; i < all.Length; i++)
                    {
                        var p = all[i];
                        if (!p) continue;
                        // Players without a health component are left out rather than counted as
                        // alive.
                        if (p.healthHaver == null) continue;
                        if (!p.healthHaver.IsAlive) continue;
                        list.Add(p);
                    }
                    return (list.Count > 0) ? list.ToArray() : null;
                }
                catch { return null; }
            }

            // Central "one contract" validator for content
            private static bool IsOpenFloorCellInRoom(DungeonData data, RoomHandler room, IntVector2 c)
            {
                try
                {
                    // The bounds check must come first so the indexer below is never given an
                    // out-of-range cell.
                    if (!data.CheckInBoundsAndValid(c)) return false;
                    var cd = data[c];
                    if (cd == null) return false;
                    // A cell belonging to a different room is rejected even when it is open floor.
                    if (cd.parentRoom != room) return false;

                    // Open floor only.
                    if (cd.type != CellType.FLOOR) return false;
                    // SpawnConfiguredPedestal sets this flag, so a later pedestal aimed at a
                    // reserved cell fails here.
                    if (cd.isOccupied) return false;

                    return true;
                }
                catch { return false; }
            }

            private static bool SpawnConfiguredPedestal(RewardPedestal pedestalPrefab, RoomHandler room, IntVector2 cell, int itemId)
            {
                try
                {
                    // Spawn failure returns false, so the caller's spawnedAny stays false for this
                    // pedestal.
                    var spawned = RewardPedestal.Spawn(pedestalPrefab, cell, room);
                    if (!spawned) return false;

                    // behave like a "reward pedestal"
                    spawned.SpawnsTertiarySet = false;
                    spawned.OffsetTertiarySet = false;
                    spawned.IsBossRewardPedestal = true;

                    // Configure the actual contents
                    spawned.contents = PickupObjectDatabase.GetById(itemId);
                    spawned.MimicGuid = null;
                    // The contents and the cleared MimicGuid are set before ForceConfiguration so
                    // it configures the pedestal with this item.
                    spawned.ForceConfiguration();

                    // Optional but nice: stamp occupancy so nothing else spawns on top
                    try
                    {
                        var data = GameManager.Instance.Dungeon.data;
                        // Reserves a 2x2 block: cell (20,23) marks (20,23), (21,23), (20,24) and
                        // (21,24), which is why pedestals sit at x+0, x+2 and x+4 without
                        // overlapping; a failure here still returns true.
                        data[cell].isOccupied = true;
                        data[cell + IntVector2.Right].isOccupied = true;
                        data[cell + IntVector2.Up].isOccupied = true;
                        data[cell + IntVector2.One].isOccupied = true;
                    }
                    catch { }

                    return true;
                }
                catch { return false; }
            }

            // Roll until we get an UNOWNED pickup id of desired quality (bounded attempts).
            // Returns RAW ItemDB/GunDB id.
            private static int RollUnownedPickupIdOfExactQuality(
                RewardManager rm,
                PlayerController rollPlayer,
                PlayerController[] allAlivePlayers,
                GenericLootTable table,
                PickupObject.ItemQuality q,
                int rerolls,
                HashSet<int> reservedIds)
            {
                if (rm == null || rollPlayer == null || allAlivePlayers == null || allAlivePlayers.Length == 0 || table == null)
                    return -1;

                // A negative rerolls value is clamped, so there is always at least one attempt.
                int attempts = Mathf.Max(0, rerolls) + 1;

                for (int i = 0; i < attempts; i++)
                {
                    GameObject go = null;

                    try
                    {
                        // The returned pickup can differ from the requested quality, hence the
                        // exact check that follows.
                        go = rm.GetItemForPlayer(
                            rollPlayer,
                            table,
                            q,
                            null,
                            false,
                            null,
                            false,
                            null,
                            false,
                            RewardManager.RewardSource.UNSPECIFIED
                        );
                    }
                    catch
                    {
                        go = null;
                    }

                    if (!go) continue;

                    PickupObject pk = null;
                    try { pk = go.GetComponent<PickupObject>(); } catch { pk = null; }
                    if (pk == null) continue;

                    // quality must match exactly what we asked for
                    if (pk.quality != q) continue;

                    // RAW id for pedestals is PickupObject.PickupObjectId
                    int id = -1;
                    try { id = pk.PickupObjectId; } catch { id = -1; }
                    if (id <= 0) continue;
                    // Ids already taken by another pedestal in this call count as misses and use
                    // up an attempt.
                    if (reservedIds != null && reservedIds.Contains(id)) continue;

                    // UNOWNED gate
                    if (AnyPlayerOwnsPickupId(allAlivePlayers, id)) continue;

                    return id;
                }

                // -1 means every attempt missed; callers test for id <= 0.
                return -1;
            }

            // Ownership gate
            private static bool AnyPlayerOwnsPickupId(PlayerController[] players, int id)
            {
                // Returns true as soon as one player owns the id; invalid ids count as unowned.
                if (players == null || id <= 0) return false;
                for (int i = 0; i < players.Length; i++)
                {
                    var p = players[i];
                    if (!p) continue;
                    if (PlayerOwnsPickupId(p, id)) return true;
                }
                return false;
            }

            private static bool PlayerOwnsPickupId(PlayerController p, int id)
            {
                // Each check has its own try, so an exception in one still lets the remaining
                // checks run.
                if (!p || id <= 0) return false;

                // passives
                try { if (p.HasPassiveItem(id)) return true; } catch { }

                // actives
                try { if (p.HasActiveItem(id)) return true; } catch { }

                // guns
                try { if (p.HasGun(id)) return true; } catch { }

                return false;
            }

            // Bias reward tier
            private static PickupObject.ItemQuality SAB()
            {
                // 25% S, 50% A, 25% B
                float x = UnityEngine.Random.value;
                // Thresholds split [0,1): for example 0.1 gives S, 0.5 gives A and 0.9 gives B.
                if (x < 0.25f) return PickupObject.ItemQuality.S;
                if (x < 0.75f) return PickupObject.ItemQuality.A;
                return PickupObject.ItemQuality.B;
            }
            private static PickupObject.ItemQuality ABC()
            {
                // 25% A, 50% B, 25% C
                float x = UnityEngine.Random.value;
                // Same split one tier lower: 0.1 gives A, 0.5 gives B and 0.9 gives C.
                if (x < 0.25f) return PickupObject.ItemQuality.A;
                if (x < 0.75f) return PickupObject.ItemQuality.B;
                return PickupObject.ItemQuality.C;
            }
        }
    }
}
