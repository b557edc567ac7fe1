/*
 * Adds extra enemies to combat waves: once per room for the opening wave, and for each
 * reinforcement wave whose placed objects are passed in, skipping reward and boss rooms. Both
 * entry points filter eligible enemies, turn the configured extra count into a multiplier,
 * snapshot the room's enemy instance IDs and per-type currency values, and then spawn extras
 * chosen by a weighted pick that favours types not yet copied. After spawning, any enemy whose ID
 * was not in the snapshot gets a marker component and a currency value drawn from what its type
 * was seen to carry. Static state holds the run key, the rooms whose opening wave is already
 * scaled, and one room and index recorded between BeginReinforcement and EndReinforcement.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Dungeonator;
using UnityEngine;
using LoopTheGungeon.Core;

namespace LoopTheGungeon.Util
{
    public static class SpawnCountScaler
    {
        /// <summary>
        /// Only one reinforcement pairing is held at a time; a second BeginReinforcement overwrites
        /// the first, whatever room it names.
        /// </summary>
        private static RoomHandler _reinforceRoom;
        private static int _reinforceIndex = -1;
        private static bool _reinforceActive;

        /// <summary>
        /// Factor applied to a candidate's weight each time it is picked, so repeats of one type
        /// grow less likely within a wave.
        /// </summary>
        private const float REPEAT_WEIGHT_MULTIPLIER = 0.5f;

        /// <summary>
        /// Records which room and wave index are currently reinforcing, so TryGetReinforcementIndex
        /// can answer for that room until the matching EndReinforcement.
        /// </summary>
        public static void BeginReinforcement(RoomHandler room, int index)
        {
            _reinforceRoom = room;
            _reinforceIndex = index;
            _reinforceActive = true;
        }

        public static void EndReinforcement(RoomHandler room, int index)
        {
            // Clears only when both the room reference and the index match the recorded pair, so
            // ending an older wave cannot wipe a newer one that replaced it.
            if (!_reinforceActive) return;
            if (!ReferenceEquals(_reinforceRoom, room) || _reinforceIndex != index) return;

            _reinforceRoom = null;
            _reinforceIndex = -1;
            _reinforceActive = false;
        }

        /// <summary>
        /// Gives the recorded index only for the same room object; on any mismatch, or when no wave
        /// is active, index stays -1 and the result is false.
        /// </summary>
        public static bool TryGetReinforcementIndex(RoomHandler room, out int index)
        {
            index = -1;
            if (!_reinforceActive) return false;
            if (!ReferenceEquals(_reinforceRoom, room)) return false;
            index = _reinforceIndex;
            return index >= 0;
        }

        /// <summary>
        /// Resets the reinforcement pairing, the set of scaled rooms and the run key; the next
        /// EnsureRun then compares against a fresh key and starts clean.
        /// </summary>
        public static void ClearAllState()
        {
            try
            {
                _reinforceRoom = null;
                _reinforceIndex = -1;
                _reinforceActive = false;

                _initialScaledRoomKeys.Clear();
                _runKey = "";
            }
            catch { }
        }

        /// <summary>
        /// Key of the run the scaled-room set belongs to; EnsureRun empties the set whenever the
        /// key stops matching the current run GUID.
        /// </summary>
        private static string _runKey = "";
        /// <summary>
        /// RoomKey values of rooms whose opening wave was already scaled in this run, so
        /// TryScaleInitialEnemiesOnce acts at most once per room.
        /// </summary>
        private static readonly HashSet<int> _initialScaledRoomKeys = new HashSet<int>();

        /// <summary>
        /// Reference to RoomHandler's private difficulty modifier field, read and written by
        /// reference so SpawnEnemiesWithVariety can scale it for one spawn pass and put it back.
        /// </summary>
        private static readonly AccessTools.FieldRef<RoomHandler, float> _activeDiffRef =
            AccessTools.FieldRefAccess<RoomHandler, float>("m_activeDifficultyModifier");

        // Prevent these enemy GUIDs from ever being DUPLICATED by our wave scaling.
        // (They are still allowed to spawn naturally; we just don't copy them.)
        private static readonly HashSet<string> GuidBlacklist = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "88f037c3f93b4362a040a87b30770407",
            "22fc2c2c45fb47cf9fb5f7b043a70122",
            "475c20c1fd474dfbad54954e7cba29c1",
            "a38e9dca103c4e4fa4bf478cf9a2f2de",
            "3f2026dc3712490289c4658a2ba4a24b",
            "33b212b856b74ff09252bf4f2e8b8c57",
            "f155fd2759764f4a9217db29dd21b7eb",
            "df4e9fedb8764b5a876517431ca67b86",
            "1f290ea06a4c416cabc52d6b3cf47266",
            "c4cf0620f71c4678bb8d77929fd4feff",
            "249db525a9464e5282d02162c88e0357"
        };

        /// <summary>
        /// Attached by RestoreDropsForNewEnemies to each new extra, with the room key and wave
        /// index (-1 for the opening wave); its presence is what IsExtraEnemy tests.
        /// </summary>
        public sealed class LoopExtraEnemyMarker : MonoBehaviour
        {
            public int RoomKey;
            public int ReinforcementIndex = -1;
        }

        /// <summary>
        /// The Unity null check makes destroyed actors count as not extra, and any exception from
        /// the component lookup also yields false.
        /// </summary>
        public static bool IsExtraEnemy(AIActor ai)
        {
            if (!ai) return false;
            try
            {
                return ai.GetComponent<LoopExtraEnemyMarker>() != null;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Call before reading _initialScaledRoomKeys so rooms scaled in an earlier run are not
        /// treated as done; a null run GUID is compared as an empty string.
        /// </summary>
        private static void EnsureRun()
        {
            string runKey = LoopManager.GetOrCreateRunGuid() ?? "";
            if (!string.Equals(_runKey, runKey, StringComparison.Ordinal))
            {
                _runKey = runKey;
                _initialScaledRoomKeys.Clear();
            }
        }

        /// <summary>
        /// Any exception while reading the room category falls through to true, so a room whose
        /// category cannot be read is still scaled.
        /// </summary>
        public static bool ShouldScaleCountsHere(RoomHandler room)
        {
            if (room == null) return false;

            try
            {
                // Avoid reward and boss rooms.
                if (room.area.PrototypeRoomCategory == PrototypeDungeonRoom.RoomCategory.REWARD ||
                    room.area.PrototypeRoomCategory == PrototypeDungeonRoom.RoomCategory.BOSS)
                    return false;
            }
            catch { }

            return true;
        }

        /// <summary>
        /// Keeps actors that are worth shooting at, are not bosses and whose GUID is not
        /// blacklisted, returning their GameObjects; a null list gives an empty list, and an actor
        /// that throws is skipped.
        /// </summary>
        private static List<GameObject> FilterEligible(List<AIActor> src)
        {
            var enemyObjects = new List<GameObject>(src?.Count ?? 0);
            if (src == null) return enemyObjects;

            for (int i = 0; i < src.Count; i++)
            {
                var ai = src[i];
                if (!ai) continue;

                try
                {
                    if (!ai.IsWorthShootingAt) continue;

                    if (ai.healthHaver != null && ai.healthHaver.IsBoss) continue;

                    string guid = null;
                    try { guid = ai.EnemyGuid; } catch { guid = null; }
                    if (!string.IsNullOrEmpty(guid) && GuidBlacklist.Contains(guid)) continue;

                    GameObject go = ai.gameObject;
                    if (go) enemyObjects.Add(go);
                }
                catch { }
            }

            return enemyObjects;
        }

        /// <summary>
        /// Instance IDs of every active enemy in the room at this moment; RestoreDropsForNewEnemies
        /// treats any ID missing from this set as a new extra.
        /// </summary>
        private static HashSet<int> SnapshotEnemyIds(RoomHandler room)
        {
            var set = new HashSet<int>();
            if (room == null) return set;

            List<AIActor> active = null;
            try { active = room.GetActiveEnemies(RoomHandler.ActiveEnemyType.All); }
            catch { active = null; }
            if (active == null) return set;

            for (int i = 0; i < active.Count; i++)
            {
                AIActor ai = active[i];
                if (!ai) continue;
                try { set.Add(ai.GetInstanceID()); }
                catch { }
            }

            return set;
        }

        /// <summary>
        /// Every currency value seen for one enemy type, zeros included, so an extra's draw matches
        /// how often each value occurred.
        /// </summary>
        private sealed class EnemyCurrencyProfile
        {
            public string Guid;
            public readonly List<int> AssignedValues = new List<int>();
        }

        /// <summary>
        /// SelectedCount counts picks, not successful spawns: a pick whose cell search or spawn
        /// fails still counts and still lowers Weight.
        /// </summary>
        private sealed class EnemySpawnCandidate
        {
            public AIActor Actor;
            public string Guid;
            public int SelectedCount;
            public float Weight = 1f;
        }

        private sealed class SpawnResult
        {
            public int SpawnedCount;
            public readonly List<EnemySpawnCandidate> Candidates = new List<EnemySpawnCandidate>();
        }

        /// <summary>
        /// Groups enemies by GUID, ignoring case, and records each one's assigned currency, using 0
        /// when it cannot drop currency or the read throws; enemies without a GUID are left out.
        /// </summary>
        private static Dictionary<string, EnemyCurrencyProfile> SnapshotCurrencyProfiles(List<AIActor> enemies)
        {
            var map = new Dictionary<string, EnemyCurrencyProfile>(StringComparer.OrdinalIgnoreCase);
            if (enemies == null) return map;

            for (int i = 0; i < enemies.Count; i++)
            {
                AIActor ai = enemies[i];
                if (!ai) continue;

                string guid = null;
                try { guid = ai.EnemyGuid; }
                catch { guid = null; }

                if (string.IsNullOrEmpty(guid)) continue;

                EnemyCurrencyProfile profile;
                if (!map.TryGetValue(guid, out profile))
                {
                    profile = new EnemyCurrencyProfile { Guid = guid };
                    map.Add(guid, profile);
                }

                int assigned = 0;
                try
                {
                    if (ai.CanDropCurrency)
                        assigned = Mathf.Max(0, ai.AssignedCurrencyToDrop);
                }
                catch { assigned = 0; }

                // Keep the full observed multiset so extras from the same enemy type can
                // reproduce mixed values like 1 coin for one kin and 3 coins for another.
                profile.AssignedValues.Add(assigned);
            }

            return map;
        }

        /// <summary>
        /// Draws one entry from the extra's type profile, so with observed values 1, 1 and 3 an
        /// extra gets 1 with chance 2/3 and 3 with chance 1/3; no GUID or no profile gives 0.
        /// </summary>
        private static int SampleAssignedCurrency(Dictionary<string, EnemyCurrencyProfile> profiles, AIActor extra)
        {
            if (profiles == null || extra == null) return 0;

            string guid = null;
            try { guid = extra.EnemyGuid; }
            catch { guid = null; }

            if (string.IsNullOrEmpty(guid)) return 0;

            EnemyCurrencyProfile profile;
            if (!profiles.TryGetValue(guid, out profile)) return 0;

            if (profile.AssignedValues == null || profile.AssignedValues.Count == 0) return 0;

            int index = BraveRandom.GenerationRandomRange(0, profile.AssignedValues.Count);
            return Mathf.Max(0, profile.AssignedValues[index]);
        }

        /// <summary>
        /// Roulette pick over non-negative weights, skipping null entries; e.g. weights A=0.5, B=1
        /// give total 1.5, and a roll of 0.7 passes A (0.7 ≥ 0.5, leaving 0.2) and lands on B.
        /// </summary>
        private static EnemySpawnCandidate PickWeightedCandidate(List<EnemySpawnCandidate> candidates)
        {
            if (candidates == null || candidates.Count == 0) return null;

            float totalWeight = 0f;
            for (int i = 0; i < candidates.Count; i++)
            {
                var c = candidates[i];
                if (c == null || c.Actor == null) continue;
                totalWeight += Mathf.Max(0f, c.Weight);
            }

            // When every weight is zero the pick is uniform over the whole list, which can land on
            // an entry the weighted path would skip.
            if (totalWeight <= 0f) return candidates[UnityEngine.Random.Range(0, candidates.Count)];

            float roll = UnityEngine.Random.value * totalWeight;
            for (int i = 0; i < candidates.Count; i++)
            {
                var c = candidates[i];
                if (c == null || c.Actor == null) continue;
                float weight = Mathf.Max(0f, c.Weight);
                if (roll < weight) return c;
                roll -= weight;
            }

            // Float rounding can leave the roll at or just over the summed weights, so the last
            // usable candidate is returned instead of null.
            for (int i = candidates.Count - 1; i >= 0; i--)
            {
                if (candidates[i] != null && candidates[i].Actor != null)
                    return candidates[i];
            }

            return null;
        }

        /// <summary>
        /// Spawns floor(sourceCount × multiplier) − sourceCount extras from the distinct GUIDs
        /// among the sources, scaling the room's difficulty modifier for the duration; a multiplier
        /// of 1 or less spawns nothing.
        /// </summary>
        private static SpawnResult SpawnEnemiesWithVariety(RoomHandler room, float difficultyMultiplier, List<GameObject> sourceObjects)
        {
            var result = new SpawnResult();
            if (room == null || sourceObjects == null || sourceObjects.Count == 0) return result;
            if (difficultyMultiplier <= 1.0f) return result;

            float savedValue = 1f;
            bool savedOk = false;
            try
            {
                // The current modifier is saved first so the finally block can restore it; if
                // reading fails, nothing is restored.
                savedValue = _activeDiffRef(room);
                savedOk = true;
            }
            catch { savedOk = false; }

            try
            {
                // Set difficulty for this wave's spawn pass only.
                ref float diffRef = ref _activeDiffRef(room);
                diffRef = diffRef * difficultyMultiplier;

                var candidates = new List<EnemySpawnCandidate>();
                // Candidates are one per distinct GUID, so a wave of three of one type and one of
                // another gives two candidates, each starting at weight 1.
                var seenGuids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                for (int i = 0; i < sourceObjects.Count; i++)
                {
                    var obj = sourceObjects[i];
                    if (!obj) continue;

                    AIActor srcActor = null;
                    try { srcActor = obj.GetComponent<AIActor>(); }
                    catch { srcActor = null; }
                    if (!srcActor) continue;

                    string guid = null;
                    try { guid = srcActor.EnemyGuid; }
                    catch { guid = null; }
                    if (string.IsNullOrEmpty(guid)) continue;

                    if (seenGuids.Contains(guid)) continue;
                    seenGuids.Add(guid);

                    candidates.Add(new EnemySpawnCandidate
                    {
                        Actor = srcActor,
                        Guid = guid,
                        Weight = 1f
                    });
                }

                if (candidates.Count == 0) return result;

                result.Candidates.AddRange(candidates);
                // With 4 sources and a multiplier of 1.5 this gives floor(6) − 4 = 2 extras.
                int extraToSpawn = Mathf.FloorToInt(sourceObjects.Count * difficultyMultiplier) - sourceObjects.Count;
                // A fresh result is returned here, so the caller's log reports zero unique types
                // even though candidates were built.
                if (extraToSpawn <= 0) return new SpawnResult();

                int spawned = 0;
                for (int i = 0; i < extraToSpawn; i++)
                {
                    // A failed cell search or spawn uses up an iteration without retrying, so
                    // fewer than extraToSpawn extras can appear.
                    if (candidates.Count == 0) break;

                    EnemySpawnCandidate picked = PickWeightedCandidate(candidates);
                    if (picked == null || picked.Actor == null) continue;

                    AIActor enemyToDuplicate = picked.Actor;
                    picked.SelectedCount++;
                    // Each copy of the same enemy halves that enemy's remaining chance to be picked again.
                    picked.Weight *= REPEAT_WEIGHT_MULTIPLIER;

                    // Center of the rigidbody the source actor is targeting, used by the validator
                    // to keep extras at a distance from it.
                    IntVector2? targetCenter = null;
                    try
                    {
                        if (enemyToDuplicate.TargetRigidbody)
                            targetCenter = enemyToDuplicate.TargetRigidbody.UnitCenter.ToIntVector2();
                    }
                    catch { targetCenter = null; }

                    // Rejects a cell if any tile of the clearance footprint is a top wall or lies
                    // within 4 tiles (squared distance under 16) of the target center; an
                    // exception also rejects the cell.
                    CellValidator validator = (IntVector2 c) =>
                    {
                        try
                        {
                            for (int x = 0; x < enemyToDuplicate.Clearance.x; x++)
                            {
                                for (int y = 0; y < enemyToDuplicate.Clearance.y; y++)
                                {
                                    if (GameManager.Instance.Dungeon.data.isTopWall(c.x + x, c.y + y)) return false;
                                    if (targetCenter.HasValue &&
                                        IntVector2.DistanceSquared(targetCenter.Value, c.x + x, c.y + y) < 4 * 4)
                                        return false;
                                }
                            }
                        }
                        catch { return false; }
                        return true;
                    };

                    IntVector2? spot = room.GetRandomAvailableCell(
                        enemyToDuplicate.Clearance,
                        enemyToDuplicate.PathableTiles,
                        false,
                        validator
                    );

                    if (!spot.HasValue) continue;

                    AIActor ai = null;
                    try
                    {
                        // Spawns a fresh actor from the enemy database by GUID rather than copying
                        // the live source actor.
                        AIActor resource = EnemyDatabase.GetOrLoadByGuid(picked.Guid);
                        if (!resource) continue;

                        ai = AIActor.Spawn(
                            resource,
                            spot.Value,
                            room,
                            true,
                            AIActor.AwakenAnimationType.Default,
                            false
                        );
                    }
                    catch { ai = null; }

                    if (!ai) continue;
                    spawned++;

                    try
                    {
                        // The fall-in reinforcement entrance plays only when the best active
                        // player is in this room.
                        PlayerController p = GameManager.Instance.BestActivePlayer;
                        if (p && p.CurrentRoom == room)
                            ai.HandleReinforcementFallIntoRoom();
                    }
                    catch { }
                }

                result.SpawnedCount = spawned;
                return result;
            }
            finally
            {
                // Restore immediately so other logic in this room frame is unaffected
                if (savedOk)
                {
                    try
                    {
                        // Runs on every exit from the try, including the early returns, so the
                        // scaled modifier never outlasts this call when the save succeeded.
                        _activeDiffRef(room) = savedValue;
                    }
                    catch { /* ignore */ }
                }
            }
        }

        /// <summary>
        /// Totals for the debug log: how many new extras were found, how many got a positive
        /// currency value, and the sum of those values.
        /// </summary>
        private struct ExtraDropStats
        {
            public int NewExtras;
            public int AssignedCurrency;
            public int ExtrasWithCurrency;
        }

        // Restore the original enemies' rewards on every newly spawned extra, retaining
        // drop chances and drawing assigned values from the observed base-enemy multiset.
        private static ExtraDropStats RestoreDropsForNewEnemies(
            RoomHandler room,
            HashSet<int> before,
            int waveIndex,
            Dictionary<string, EnemyCurrencyProfile> currencyProfiles)
        {
            // Tags and assigns currency to every active enemy whose instance ID is absent from the
            // before snapshot; a null snapshot treats all active enemies as new.
            ExtraDropStats stats = new ExtraDropStats();
            if (room == null) return stats;

            List<AIActor> after = null;
            try { after = room.GetActiveEnemies(RoomHandler.ActiveEnemyType.All); }
            catch { after = null; }
            if (after == null) return stats;

            for (int i = 0; i < after.Count; i++)
            {
                AIActor ai = after[i];
                if (!ai) continue;

                int id;
                try { id = ai.GetInstanceID(); }
                catch { continue; }

                if (before != null && before.Contains(id)) continue;

                try
                {
                    // The marker is added only once, so an actor already tagged keeps its original
                    // room key and wave index.
                    if (ai.GetComponent<LoopExtraEnemyMarker>() == null)
                    {
                        LoopExtraEnemyMarker marker = ai.gameObject.AddComponent<LoopExtraEnemyMarker>();
                        marker.RoomKey = RoomKey(room);
                        marker.ReinforcementIndex = waveIndex;
                    }
                }
                catch { }

                stats.NewExtras++;

                bool canDrop = false;
                try { canDrop = ai.CanDropCurrency; }
                catch { canDrop = false; }

                // Extras that cannot drop currency are counted in NewExtras but keep whatever
                // currency value they already had.
                if (!canDrop) continue;

                int assigned = SampleAssignedCurrency(currencyProfiles, ai);
                try { ai.AssignedCurrencyToDrop = assigned; }
                catch { continue; }

                if (assigned > 0)
                {
                    stats.AssignedCurrency += assigned;
                    stats.ExtrasWithCurrency++;
                }
            }

            return stats;
        }

        /// <summary>
        /// The room is marked as scaled only when control reaches the end; early returns such as no
        /// enemies yet or too small a multiplier leave it open for a later call.
        /// </summary>
        public static void TryScaleInitialEnemiesOnce(RoomHandler room)
        {
            if (room == null) return;

            EnsureRun();
            if (!ShouldScaleCountsHere(room)) return;

            // Configured number of extras per wave; zero or less switches scaling off here.
            int extraAdd = Scaling.ExtraEnemiesPerWave;
            if (extraAdd <= 0) return;

            int roomKey = RoomKey(room);
            if (_initialScaledRoomKeys.Contains(roomKey)) return;

            List<AIActor> active = null;
            // Eligibility starts from RoomClear enemies, while SafeEnemyCount and the ID snapshot
            // use all active enemies.
            try { active = room.GetActiveEnemies(RoomHandler.ActiveEnemyType.RoomClear); }
            catch { active = null; }
            if (active == null || active.Count == 0) return;

            // Eligibility snapshot (known at this instant)
            var enemyObjects = FilterEligible(active);

            if (enemyObjects.Count == 0) return;

            // With 3 eligible enemies and 2 extras requested the multiplier is 5/3, so the spawn
            // pass adds floor(3 × 5/3) − 3 = 2, or 1 if float rounding falls just under 5.
            float mult = MultFromExtraCapped(enemyObjects.Count, extraAdd);
            if (mult <= 1.0001f) return;

            // The snapshots are taken before any spawning so the diff and the base count cover
            // only enemies present beforehand.
            var beforeIds = SnapshotEnemyIds(room);
            int originalCount = SafeEnemyCount(room);
            // Profiles come from every active RoomClear enemy, not only the eligible ones, so
            // blacklisted or boss types still add to their own type's values.
            var currencyProfiles = SnapshotCurrencyProfiles(active);

            SpawnResult spawnResult = SpawnEnemiesWithVariety(room, mult, enemyObjects);
            int actualSpawned = spawnResult.SpawnedCount;

            ExtraDropStats extraDropStats = new ExtraDropStats();
            if (actualSpawned > 0)
                extraDropStats = RestoreDropsForNewEnemies(room, beforeIds, -1, currencyProfiles);

            if (Scaling.DebugSpam)
            {
                ETGModConsole.Log(
                    "<color=#48ff00>[LOOP]</color> <color=#FFFFFF>"
                    + "Initial wave: "
                    + $"baseEnemies={originalCount}, "
                    + $"extraEnemies=+{actualSpawned}, "
                    + $"uniqueTypes={spawnResult.Candidates.Count}"
                    + "</color>"
                );
                ETGModConsole.Log(
                    "<color=#48ff00>[LOOP]</color> <color=#FFFFFF>"
                    + "Extra selection: " + BuildSelectionLog(spawnResult) + "</color>"
                );
                ETGModConsole.Log(
                    "<color=#48ff00>[LOOP]</color> <color=#FFFFFF>"
                    + "Extra droppers: "
                    + $"{extraDropStats.ExtrasWithCurrency}/{extraDropStats.NewExtras}, "
                    + $"TotalExtraCurrency={extraDropStats.AssignedCurrency}"
                    + "</color>"
                );
            }

            // Marked even when no extra actually spawned, so the opening wave of this room is not
            // attempted again in the same run.
            _initialScaledRoomKeys.Add(roomKey);
        }

        /// <summary>
        /// Scales a reinforcement wave from the objects just placed; unlike the opening wave, it
        /// keeps no per-room record and can act on every call.
        /// </summary>
        public static void TryScaleReinforcementFromPlacedObjects(RoomHandler room, int reinforcementIndex, List<GameObject> placed)
        {
            if (room == null || placed == null || placed.Count == 0) return;

            EnsureRun();
            if (!ShouldScaleCountsHere(room)) return;

            int extraAdd = Scaling.ExtraEnemiesPerWave;
            if (extraAdd <= 0) return;

            var placedAIs = new List<AIActor>(placed.Count);
            for (int i = 0; i < placed.Count; i++)
            {
                var go = placed[i];
                if (!go) continue;
                // Placed objects without an AIActor are dropped, and only the remaining actors
                // feed both eligibility and the currency profiles.
                var ai = go.GetComponent<AIActor>();
                if (ai) placedAIs.Add(ai);
            }
            if (placedAIs.Count == 0) return;

            var enemyObjects = FilterEligible(placedAIs);
            if (enemyObjects.Count == 0) return;
            float mult = MultFromExtraCapped(enemyObjects.Count, extraAdd);
            if (mult <= 1.0001f) return;

            var beforeIds = SnapshotEnemyIds(room);
            int originalCount = SafeEnemyCount(room);
            var currencyProfiles = SnapshotCurrencyProfiles(placedAIs);

            SpawnResult spawnResult = SpawnEnemiesWithVariety(room, mult, enemyObjects);
            int actualSpawned = spawnResult.SpawnedCount;

            ExtraDropStats extraDropStats = new ExtraDropStats();
            if (actualSpawned > 0)
                extraDropStats = RestoreDropsForNewEnemies(room, beforeIds, reinforcementIndex, currencyProfiles);

            if (Scaling.DebugSpam)
            {
                ETGModConsole.Log(
                    "<color=#48ff00>[LOOP]</color> <color=#FFFFFF>"
                    + "Reinforcement wave: "
                    + $"baseEnemies={originalCount}, "
                    + $"extraEnemies=+{actualSpawned}, "
                    + $"uniqueTypes={spawnResult.Candidates.Count}"
                    + "</color>"
                );
                ETGModConsole.Log(
                    "<color=#48ff00>[LOOP]</color> <color=#FFFFFF>"
                    + "Extra selection: " + BuildSelectionLog(spawnResult) + "</color>"
                );
                ETGModConsole.Log(
                    "<color=#48ff00>[LOOP]</color> <color=#FFFFFF>"
                    + "Extra droppers: "
                    + $"{extraDropStats.ExtrasWithCurrency}/{extraDropStats.NewExtras}, "
                    + $"TotalExtraCurrency={extraDropStats.AssignedCurrency}"
                    + "</color>"
                );
            }
        }

        /// <summary>
        /// Returns the multiplier that yields at most extraCap extras after flooring; e.g. base 4
        /// with cap 2 gives 1.5, and 4 × 1.5 = 6 floors to 2 extras, so it is returned as is.
        /// </summary>
        private static float MultFromExtraCapped(int baseCount, int extraCap)
        {
            baseCount = Mathf.Max(0, baseCount);
            extraCap = Mathf.Max(0, extraCap);
            // No base enemies or no extras requested gives 1, which callers treat as nothing to
            // do.
            if (baseCount <= 0 || extraCap <= 0) return 1f;

            // Enemy counts are floored; these epsilon nudges create exactly (or just under)
            // the requested number of extras, never above the intended cap.
            float mult = (baseCount + extraCap) / (float)baseCount;

            int extraActual = Mathf.FloorToInt(baseCount * mult) - baseCount;

            if (extraActual <= extraCap) return mult;

            // If rounding makes the floor land above the cap, the multiplier is lowered by the
            // overshoot plus a small epsilon per base enemy, never below 1.
            float reduce = (extraActual - extraCap + 0.001f) / baseCount;
            mult = Mathf.Max(1f, mult - reduce);

            extraActual = Mathf.FloorToInt(baseCount * mult) - baseCount;
            // A second, larger step of just over one enemy's worth is applied if the first
            // correction still overshoots.
            if (extraActual > extraCap)
                mult = Mathf.Max(1f, mult - (1.001f / baseCount));

            return mult;
        }

        /// <summary>
        /// Count of all active enemies, with 0 on a null list or an exception; used only for the
        /// debug log.
        /// </summary>
        private static int SafeEnemyCount(RoomHandler room)
        {
            try
            {
                List<AIActor> all = room.GetActiveEnemies(RoomHandler.ActiveEnemyType.All);
                return (all != null) ? all.Count : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Combines the area's base position and dimensions with the 17/31 multiply-add hash,
        /// wrapping on overflow; two areas with the same position and size give the same key.
        /// </summary>
        private static int RoomKey(RoomHandler room)
        {
            try
            {
                var a = room.area;
                unchecked
                {
                    int h = 17;
                    h = h * 31 + a.basePosition.x;
                    h = h * 31 + a.basePosition.y;
                    h = h * 31 + a.dimensions.x;
                    h = h * 31 + a.dimensions.y;
                    return h;
                }
            }
            catch { return room.GetHashCode(); }
        }

        /// <summary>
        /// Lists each candidate picked at least once as name followed by its pick count, using the
        /// GUID when the actor is gone, or "none" when nothing was picked.
        /// </summary>
        private static string BuildSelectionLog(SpawnResult result)
        {
            if (result == null || result.Candidates == null) return "none";

            var parts = new List<string>();
            for (int i = 0; i < result.Candidates.Count; i++)
            {
                var c = result.Candidates[i];
                if (c == null || c.SelectedCount <= 0) continue;
                string name = c.Actor != null ? c.Actor.GetActorName() : c.Guid;
                parts.Add($"{name} x{c.SelectedCount}");
            }

            return parts.Count > 0 ? string.Join(", ", parts.ToArray()) : "none";
        }
    }
}
