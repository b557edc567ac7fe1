/*
 * Reshapes Dragun boss loot in two ways. A prefix on LootEngine.SpawnItem catches the Obsidian
 * Shell (id 350) when a killed DraGunRoomPlaceable is in the scene. In a rainbow run the shell
 * spawns at most once or not at all. Otherwise its first spawn is swapped for one rerolled gun or
 * item per living player, and the shell is re-spawned through a guarded nested call when
 * ShouldSpawnShell allows. A postfix on AdvancedDraGunDeathController.OnBossDeath starts a
 * coroutine that waits for DraGunKilled and then places an unlocked S- or A-quality chest near
 * each living player. Static per-event flags limit each path to one run until ResetRuntime clears
 * them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Dungeonator;
using LoopTheGungeon.Core;
using UnityEngine;

namespace LoopTheGungeon.Patches
{
    /// <summary>
    /// All state is static, so it is shared by both patches and every player; within this class
    /// only ResetRuntime clears it.
    /// </summary>
    public static class DragunLootPatch
    {
        // =========================================================
        // Obsidian Shell (BTCKTP reward replacement)
        // =========================================================
        private const int OBSIDIAN_SHELL_ID = 350;

        /// <summary>
        /// Set once the shell has been let through in this event; after that, rainbow-run shell
        /// spawns are suppressed and normal runs do no second re-spawn.
        /// </summary>
        private static bool _didAllowObsidianShellThisEvent = false;
        /// <summary>
        /// True only while the nested SpawnItem call that re-spawns the shell is running, so the
        /// prefix lets that one call reach the original method instead of handling it again.
        /// </summary>
        private static bool _didAllowObsidianShellPassThrough = false;
        /// <summary>
        /// Set on the first non-rainbow shell interception; later shell spawns before a reset
        /// return null and spawn nothing.
        /// </summary>
        private static bool _didReplaceObsidianThisEvent = false;

        // =========================================================
        // Advanced Dragun (Fort Unity) reroll pipeline
        // =========================================================
        private const float GunChance = 0.40f; // 40% Gun / 60% Item
        private const float BChance = 0.20f;  // 20 B / 60 A / 20 S (before filtering)
        private const float AChance = 0.60f;

        /// <summary>
        /// Reroll budget per player: up to 30 tries that skip anything any player owns, then up to
        /// 10 that accept owned pickups, for at most 40 table rolls.
        /// </summary>
        private const int AttemptsRequireNonOwned = 30;
        private const int AttemptsAllowOwned = 10;

        /// <summary>
        /// Keeps OnBossDeath from starting more than one chest coroutine until ResetRuntime runs.
        /// </summary>
        private static bool _didSpawnAdvancedChestThisEvent = false;

        // Offsets so drops visibly "fan out"
        private static readonly UnityEngine.Vector2[] _dropOffsets = new UnityEngine.Vector2[]
        {
            UnityEngine.Vector2.zero,
            new UnityEngine.Vector2(1.25f, 0f),
            new UnityEngine.Vector2(-1.25f, 0f),
            new UnityEngine.Vector2(0f, 1f),
        };

        // =========================================================
        // Public runtime reset
        // =========================================================
        public static void ResetRuntime()
        {
            // Re-arms both patches; without this, a flag left true sends later shell spawns into
            // the suppression branches and stops any further advanced chest coroutine from
            // starting.
            _didAllowObsidianShellThisEvent = false;
            _didAllowObsidianShellPassThrough = false;
            _didReplaceObsidianThisEvent = false;
            _didSpawnAdvancedChestThisEvent = false;
        }

        // =========================================================
        // Shared helpers
        // =========================================================
        private static bool IsDragunRewardContext()
        {
            try
            {
                // Takes whatever DraGunRoomPlaceable is in the scene, so the context is true only
                // once its DraGunKilled is set; a scene without one, or a lookup that throws,
                // counts as no Dragun reward.
                DraGunRoomPlaceable boss = UnityEngine.Object.FindObjectOfType<DraGunRoomPlaceable>();
                return boss != null && boss.DraGunKilled;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsObsidianShellPrefab(GameObject go)
        {
            if (!go) return false;
            try
            {
                // Only an object whose PickupObject component has id 350 matches; a destroyed
                // object or one without the component is not the shell.
                PickupObject p = go.GetComponent<PickupObject>();
                return p != null && p.PickupObjectId == OBSIDIAN_SHELL_ID;
            }
            catch
            {
                return false;
            }
        }

        // -----------------------------
        // BTCKTP completion (persistent)
        // -----------------------------
        private static bool TryGetBTCKTPFlag(out bool complete)
        {
            // The return value says whether the flag could be read at all; complete carries the
            // flag only when it returns true and is false otherwise.
            complete = false;
            try
            {
                if (!GameStatsManager.HasInstance) return false;
                GameStatsManager s = GameStatsManager.Instance;
                if (s == null) return false;

                complete = s.GetFlag(GungeonFlags.BLACKSMITH_BULLET_COMPLETE);
                return true;
            }
            catch
            {
                complete = false;
                return false;
            }
        }

        // -----------------------------
        // Shell ownership logic
        // -----------------------------
        private static bool ShouldSpawnShell()
        {
            bool btcktpComplete;
            // When the persistent flag is readable it alone decides: the shell spawns only while
            // BTCKTP is not complete, whoever holds one.
            if (TryGetBTCKTPFlag(out btcktpComplete))
                return !btcktpComplete;

            try
            {
                // Used only when stats are unavailable: spawn only if no player already owns the
                // shell, and if even that throws, default to spawning it.
                return !AnyPlayerOwns(OBSIDIAN_SHELL_ID);
            }
            catch
            {
                return true;
            }
        }

        // -----------------------------
        // Ownership helpers (co-op safe)
        // -----------------------------
        private static bool AnyPlayerOwns(int pickupId)
        {
            try
            {
                // The RewardManager check is tried first; only if it throws does the per-player
                // HasPickupID loop run, and a failure there reports not owned.
                return RewardManager.AnyPlayerHasItem(pickupId);
            }
            catch
            {
                // Fallback: check each player directly
                try
                {
                    GameManager gm = GameManager.Instance;
                    if (gm == null || gm.AllPlayers == null) return false;

                    for (int i = 0; i < gm.AllPlayers.Length; i++)
                    {
                        PlayerController p = gm.AllPlayers[i];
                        if (!p) continue;
                        if (p.HasPickupID(pickupId)) return true;
                    }
                }
                catch { }

                return false;
            }
        }

        // -----------------------------
        // Advanced Dragun: quality + reroll logic
        // -----------------------------
        private static PickupObject.ItemQuality RollQuality()
        {
            // One uniform roll picks the tier by cumulative thresholds: r below 0.20 gives B,
            // below 0.80 gives A, anything else S; for example r = 0.5 gives A and r = 0.85 gives
            // S.
            float r = UnityEngine.Random.value;

            if (r < BChance) return PickupObject.ItemQuality.B;
            if (r < (BChance + AChance)) return PickupObject.ItemQuality.A;
            return PickupObject.ItemQuality.S;
        }

        /// <summary>
        /// Each attempt rolls a fresh quality and a fresh gun-or-item choice, asks the chosen table
        /// and falls back to the other table when it returns null, so a tier empty in one table can
        /// still yield a pickup from the other.
        /// </summary>
        private static bool TryRollFromTables(RewardManager rm, PlayerController p, int attempts, bool requireNonOwned, out GameObject prefabOut)
        {
            prefabOut = null;

            for (int i = 0; i < attempts; i++)
            {
                PickupObject.ItemQuality q = RollQuality();
                bool pickGun = UnityEngine.Random.value < GunChance;

                GameObject gameObj = null;
                try
                {
                    if (!pickGun)
                        gameObj = rm.GetItemForPlayer(p, rm.ItemsLootTable, q, null, false, null, false, null, false, RewardManager.RewardSource.UNSPECIFIED)
                            ?? rm.GetItemForPlayer(p, rm.GunsLootTable, q, null, false, null, false, null, false, RewardManager.RewardSource.UNSPECIFIED);
                    else
                        gameObj = rm.GetItemForPlayer(p, rm.GunsLootTable, q, null, false, null, false, null, false, RewardManager.RewardSource.UNSPECIFIED)
                            ?? rm.GetItemForPlayer(p, rm.ItemsLootTable, q, null, false, null, false, null, false, RewardManager.RewardSource.UNSPECIFIED);
                }
                catch
                {
                    gameObj = null;
                }

                if (!gameObj) continue;

                PickupObject pickup = null;
                try { pickup = gameObj.GetComponent<PickupObject>(); }
                catch { pickup = null; }
                if (!pickup) continue;

                int id = pickup.PickupObjectId;

                // A non-positive id and the shell itself are always rejected, so the replacement
                // is never the shell it replaces; every rejection uses up one attempt.
                if (id <= 0) continue;
                if (id == OBSIDIAN_SHELL_ID) continue;

                // Ownership is checked across all players, so in co-op a pickup held by the
                // partner is skipped as well.
                if (requireNonOwned && AnyPlayerOwns(id)) continue;

                prefabOut = gameObj;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Prefers pickups nobody owns, then relaxes to owned ones; returns null only if all 40
        /// attempts fail, and that player then gets no drop.
        /// </summary>
        private static GameObject RollDragunRewardPrefab(RewardManager rm, PlayerController p)
        {
            GameObject chosen;
            if (TryRollFromTables(rm, p, AttemptsRequireNonOwned, true, out chosen)) return chosen;
            if (TryRollFromTables(rm, p, AttemptsAllowOwned, false, out chosen)) return chosen;

            return null;
        }

        // -----------------------------
        // Replacement logic:
        // - Each alive player gets ONE random drop (fan-out offsets to avoid stacking)
        // -----------------------------
        private static void SpawnReplacementReward(Vector2 pos)
        {
            GameManager gm = GameManager.Instance;
            if (!gm) return;

            RewardManager rm = gm.RewardManager;
            if (!rm) return;

            PlayerController[] players = gm.AllPlayers;
            if (players == null || players.Length == 0) return;

            // Each ALIVE player gets ONE drop
            for (int i = 0; i < players.Length; i++)
            {
                PlayerController p = players[i];
                if (!p) continue;

                // Only alive players get loot
                try
                {
                    // Players whose healthHaver is missing, dead or throws on access are skipped
                    // and get nothing.
                    if (p.healthHaver == null || !p.healthHaver.IsAlive)
                        continue;
                }
                catch
                {
                    continue;
                }

                GameObject prefab = RollDragunRewardPrefab(rm, p);
                if (!prefab) continue;

                // The offset comes from the player's array index, not from how many drops were
                // made, so a skipped player leaves its slot empty; indexes 0 to 3 use the fixed
                // fan, and any higher index gets a random point within 0.75 units.
                Vector2 dropPos = pos + ((i < _dropOffsets.Length)
                    ? _dropOffsets[i]
                    : (UnityEngine.Random.insideUnitCircle * 0.75f));

                // This call passes through the SpawnItem prefix too, but the rolled prefab is
                // never the shell, so it spawns normally.
                LootEngine.SpawnItem(prefab, dropPos.ToVector3ZUp(0f), Vector2.zero, 0f, true, true, false);
                LootEngine.DoDefaultItemPoof(dropPos, false, false);
            }
        }

        // =========================================================
        // Advanced Dragun (Fort Unity)
        // =========================================================
        private static IEnumerator SpawnAdvancedDragunChestCR()
        {
            // Wait for the boss encounter to truly end instead of assuming DeathHandler timing
            // We wait for DraGunKilled to become true
            float timeout = 20f;
            // Polls once per frame for up to 20 seconds of BraveTime.DeltaTime until a
            // DraGunRoomPlaceable reports DraGunKilled; on timeout the coroutine ends without
            // chests.
            float t = 0f;

            DraGunRoomPlaceable placeable = null;

            while (t < timeout)
            {
                placeable = UnityEngine.Object.FindObjectOfType<DraGunRoomPlaceable>();
                if (placeable != null && placeable.DraGunKilled) break;

                t += BraveTime.DeltaTime;
                yield return null;
            }

            if (placeable == null || !placeable.DraGunKilled)
                yield break;

            GameManager gm = GameManager.Instance;
            if (gm == null || gm.AllPlayers == null || gm.AllPlayers.Length == 0)
                yield break;

            // The first living player supplies the room, and every chest goes into that one room
            // even if other players stand elsewhere.
            PlayerController reference = null;
            for (int i = 0; i < gm.AllPlayers.Length; i++)
            {
                PlayerController p = gm.AllPlayers[i];
                if (!p) continue;
                if (p.healthHaver != null && p.healthHaver.IsAlive)
                {
                    reference = p;
                    break;
                }
            }

            if (!reference) yield break;

            RoomHandler room = reference.CurrentRoom;
            // Falls back to the room under the player's centre position when CurrentRoom is null.
            if (room == null)
                room = reference.CenterPosition.GetAbsoluteRoom();
            if (room == null)
                yield break;

            // Shared across players so that two players near the same spot do not get chests on
            // the same cell.
            HashSet<IntVector2> usedAbsCells = new HashSet<IntVector2>();

            for (int i = 0; i < gm.AllPlayers.Length; i++)
            {
                PlayerController p = gm.AllPlayers[i];
                if (!p) continue;
                if (p.healthHaver == null || !p.healthHaver.IsAlive)
                    continue;

                SpawnSOrAChestNearPlayerUnique(room, p, p.CenterPosition, usedAbsCells);
            }
        }

        private static void SpawnSOrAChestNearPlayerUnique(RoomHandler room, PlayerController p, Vector2 playerPos, HashSet<IntVector2> usedAbsCells)
        {
            try
            {
                GameManager gm = GameManager.Instance;
                RewardManager rm = gm != null ? gm.RewardManager : null;
                if (rm == null || room == null || !p) return;

                // Midpoint of the room's height in absolute cells; for base y 10 and height 40 it
                // is 30, and a player at y 35 is pulled down to an ideal y of 29, so the search
                // starts below the midpoint.
                float roomPlayableTopY = room.area.basePosition.y + (room.area.dimensions.y * 0.5f);

                Vector2 ideal = playerPos;
                if (ideal.y > roomPlayableTopY - 1f)
                    ideal = new Vector2(ideal.x, roomPlayableTopY - 1f);

                IntVector2 rewardSize = (IntVector2.One * 4);

                // NegOne means either no location was found or the best location was already taken
                // by another player; in both cases this player gets no chest.
                IntVector2 bestAbs = FindUnusedBestRewardCell(room, rewardSize, ideal, usedAbsCells);
                if (bestAbs == IntVector2.NegOne)
                    return;

                usedAbsCells.Add(bestAbs);

                // The chest spawner is given room-relative coordinates, so the absolute cell is
                // shifted by the room's base position.
                IntVector2 localRoomCoords = bestAbs - room.area.basePosition;

                // Guns are chosen when the roll exceeds 0.60, so about 40% of chests draw from the
                // gun table and the rest from the item table.
                bool pickGuns = UnityEngine.Random.value > AChance;
                GenericLootTable table = pickGuns ? rm.GunsLootTable : rm.ItemsLootTable;

                int forcedPickupId = -1;
                PickupObject.ItemQuality chestQuality = PickupObject.ItemQuality.S;

                // Tries S first and drops to A only if no unowned S pickup turns up in six draws;
                // the chest's quality follows whichever tier is used, and if A also fails the
                // chest is still an A chest with no forced content.
                forcedPickupId = RollUnownedPickupIdOfExactQuality(rm, p, table, PickupObject.ItemQuality.S, 5);

                if (forcedPickupId <= 0)
                {
                    chestQuality = PickupObject.ItemQuality.A;
                    forcedPickupId = RollUnownedPickupIdOfExactQuality(rm, p, table, PickupObject.ItemQuality.A, 5);
                }

                Chest chest = rm.GenerationSpawnRewardChestAt(localRoomCoords, room, chestQuality, -1f);
                if (!chest) return;

                if (forcedPickupId > 0)
                {
                    try
                    {
                        if (chest.forceContentIds != null)
                        {
                            // Replaces any preset content with the single rolled id, so the chest
                            // yields a pickup this player was checked not to own.
                            chest.forceContentIds.Clear();
                            chest.forceContentIds.Add(forcedPickupId);
                        }
                    }
                    catch { }
                }

                // A zero mimic chance and an unlocked chest mean it needs no key; the lock sprite
                // is hidden to match.
                chest.overrideMimicChance = 0f;
                chest.IsLocked = false;
                if (chest.LockAnimator != null)
                    chest.LockAnimator.renderer.enabled = false;

                LootEngine.DoDefaultItemPoof(chest.transform.position.XY(), false, false);
            }
            catch { }
        }

        // Uses RewardManager's own filtering logic so it consistently behaves like vanilla rolls.
        // (Prevents "requested S but got B" for normal chance chests.)
        private static int RollUnownedPickupIdOfExactQuality(RewardManager rm, PlayerController p, GenericLootTable table, PickupObject.ItemQuality q, int rerolls)
        {
            // Returns -1 for missing inputs; callers treat any non-positive result as no pickup.
            if (rm == null || !p || table == null) return -1;

            // rerolls counts extra draws: 5 gives 6 attempts, and a negative value still gives
            // one.
            int attempts = Mathf.Max(0, rerolls) + 1;
            for (int i = 0; i < attempts; i++)
            {
                GameObject go = null;
                try
                {
                    go = rm.GetItemForPlayer(
                        p,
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

                PickupObject pickup = null;
                try { pickup = go.GetComponent<PickupObject>(); }
                catch { pickup = null; }

                if (pickup == null) continue;
                // Candidates whose quality differs from the requested tier are discarded, so an S
                // request never settles for a lower-quality result.
                if (pickup.quality != q) continue;

                int id = -1;
                try { id = pickup.PickupObjectId; }
                catch { id = -1; }

                if (id <= 0) continue;
                // Ownership here covers this player only, unlike the all-player check used for the
                // regular Dragun drop.
                if (PlayerOwnsPickupId(p, id)) continue;

                return id;
            }

            return -1;
        }

        private static bool PlayerOwnsPickupId(PlayerController p, int id)
        {
            if (!p || id <= 0) return false;

            // Each check has its own try, so a throw in one still lets the others run; an id held
            // as a passive, an active or a gun counts.
            try { if (p.HasPassiveItem(id)) return true; } catch { }
            try { if (p.HasActiveItem(id)) return true; } catch { }
            try { if (p.HasGun(id)) return true; } catch { }

            return false;
        }

        private static IntVector2 FindUnusedBestRewardCell(RoomHandler room, IntVector2 rewardSize, Vector2 idealPoint, HashSet<IntVector2> usedAbsCells)
        {
            try
            {
                // Only the single best location is considered; if it is already in usedAbsCells,
                // no next-best cell is searched.
                IntVector2 center = room.GetBestRewardLocation(rewardSize, idealPoint, true);
                if (center != IntVector2.NegOne && !usedAbsCells.Contains(center))
                    return center;
            }
            catch { }

            return IntVector2.NegOne;
        }

        // =========================================================
        // Harmony: Pass-Through Drop Replacement
        // =========================================================
        [HarmonyLib.HarmonyPatch(typeof(LootEngine), nameof(LootEngine.SpawnItem),
            new Type[] { typeof(GameObject), typeof(Vector3), typeof(Vector2), typeof(float), typeof(bool), typeof(bool), typeof(bool) })]
        private static class LootEngineSpawnItemPatch
        {
            [HarmonyLib.HarmonyPrefix]
            private static bool Prefix(GameObject item, Vector3 spawnPosition, ref DebrisObject __result)
            {
                try
                {
                    // Anything other than the shell, a shell outside a killed-Dragun scene, or the
                    // guarded nested re-spawn runs the original method untouched.
                    if (!IsObsidianShellPrefab(item)) return true;
                    if (!IsDragunRewardContext()) return true;
                    if (_didAllowObsidianShellPassThrough) return true;

                    // Rainbow runs get no replacement rewards; the shell is either blocked or
                    // allowed at most once per event.
                    bool rainbow = (GameStatsManager.HasInstance && GameStatsManager.Instance != null && GameStatsManager.Instance.IsRainbowRun);
                    bool spawnShell = ShouldSpawnShell();

                    if (rainbow)
                    {
                        if (!spawnShell)
                        {
                            // Returning false with a null result skips the original spawn
                            // entirely.
                            __result = null;
                            return false;
                        }

                        if (_didAllowObsidianShellThisEvent)
                        {
                            __result = null;
                            return false;
                        }

                        _didAllowObsidianShellThisEvent = true;
                        return true;
                    }

                    // Only the first non-rainbow shell spawn per event triggers replacements;
                    // repeats are swallowed so rewards are not granted twice.
                    if (_didReplaceObsidianThisEvent)
                    {
                        __result = null;
                        return false;
                    }
                    _didReplaceObsidianThisEvent = true;

                    Vector2 pos = spawnPosition.XY();
                    // A zero spawn position is treated as unset and replaced by the primary
                    // player's centre.
                    if (pos == Vector2.zero && GameManager.Instance != null && GameManager.Instance.PrimaryPlayer)
                        pos = GameManager.Instance.PrimaryPlayer.CenterPosition;

                    // Replacement rewards are spawned first, and the shell may then be added back
                    // next to them.
                    SpawnReplacementReward(pos);

                    if (spawnShell && !_didAllowObsidianShellThisEvent)
                    {
                        _didAllowObsidianShellThisEvent = true;

                        try
                        {
                            // The pass-through flag makes the nested SpawnItem call skip this
                            // prefix; finally clears it even if spawning throws, so later shell
                            // spawns are intercepted again.
                            _didAllowObsidianShellPassThrough = true;
                            LootEngine.SpawnItem(item, pos.ToVector3ZUp(0f), Vector2.zero, 0f, true, true, false);
                        }
                        finally
                        {
                            _didAllowObsidianShellPassThrough = false;
                        }
                    }

                    // The intercepted shell spawn itself never happens, and the caller receives
                    // null.
                    __result = null;
                    return false;
                }
                catch
                {
                    // Any exception falls back to the original spawn.
                    return true;
                }
            }
        }

        // =========================================================
        // Harmony: Advanced Dragun chest timing (after death visuals)
        // =========================================================
        [HarmonyLib.HarmonyPatch(typeof(AdvancedDraGunDeathController), "OnBossDeath")]
        private static class AdvancedDragunOnBossDeathPatch
        {
            [HarmonyLib.HarmonyPostfix]
            private static void Postfix(AdvancedDraGunDeathController __instance)
            {
                try
                {
                    if (!__instance) return;
                    // Set before the coroutine starts, so repeated OnBossDeath calls start at most
                    // one coroutine per event.
                    if (_didSpawnAdvancedChestThisEvent) return;
                    _didSpawnAdvancedChestThisEvent = true;

                    // A static class cannot host a coroutine, so it runs on the GameManager
                    // instance.
                    if (GameManager.Instance != null)
                        GameManager.Instance.StartCoroutine(SpawnAdvancedDragunChestCR());
                }
                catch { }
            }
        }
    }
}
