/*
 * Keeps per-run counters in static fields and prints them as colored console lines. The counters
 * cover masteries earned per slot, boss kills, clone triggers, Rat punchout wins, mastery offer
 * and title state, and the longest captured session time. Most methods that record or read
 * counters call EnsureRun first, which wipes everything when LoopManager reports a new run GUID,
 * so counts never carry across runs. PrintEndOfRunSummary prints the live counters, while
 * GetSnapshot flattens them into a pipe-delimited string that TryParseSnapshot reads back for
 * PrintSnapshotSummary and RestoreSnapshot. For printing, each boss key is resolved to a group
 * name and then to a category through two lookup tables built in the static constructor.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using LoopTheGungeon.Enemies;

namespace LoopTheGungeon.Core
{
    /// <summary>
    /// Collects run statistics across the current Loop and prints a summary:
    /// 1) At loop end (loop.reached &gt;= 1)
    /// 2) When the player dies/returns into the Foyer (only if loop.reached &gt;= 1)
    /// </summary>
    public static class RunSummary
    {
        // Boss Categorization Enum
        private enum BossCategory
        {
            /// <summary>
            /// Members appear in the same sequence as the order array in
            /// PrintBossesByCategoryFromBossMap, but printing follows that array and not these enum
            /// values. Custom collects any group found in neither lookup table.
            /// </summary>
            Keep, Oubliette, Gungeon, Abbey, Mines, RatLair, Hollow,
            RGDepartment, Forge, BulletHell, Secret, Mini, Past, Custom
        }

        // Summary State Tracking
        private static string _runKey = "";
        /// <summary>
        /// RecordBossKill sets one flag for each of the two Trigger Twins keys. A Trigger Twins
        /// kill is counted only once both flags are true, and both then go back to false.
        /// </summary>
        private static bool _twinsSmileyDead = false;
        private static bool _twinsShadesDead = false;
        private static int _ratPunchoutWins = 0;
        /// <summary>
        /// Instance ids of punchout controllers that have already reported a win, so a repeat
        /// report from the same controller is not counted twice. Id 0 bypasses this set entirely.
        /// </summary>
        private static readonly HashSet<int> _ratPunchoutWinControllerIds = new HashSet<int>();
        /// <summary>
        /// Once the id set reaches this size, RecordRatPunchoutWin empties it, which bounds its
        /// size but lets an id seen before the clear count again.
        /// </summary>
        private const int MaxPunchoutControllers = 128;

        // Mastery offer and title tracking
        private static int _runMasteryOffersUsed = 0;
        /// <summary>
        /// Highest milestone recorded this run; RecordMasteryTitleReached replaces it only with a
        /// strictly larger value.
        /// </summary>
        private static int _runMasteryTitleMilestone = 0;
        /// <summary>
        /// Title that goes with the milestone, stored with brace tokens already stripped by
        /// StripTabletTokens.
        /// </summary>
        private static string _runMasteryTitleName = string.Empty;

        /// <summary>
        /// Non-vanilla boss keys seen by RecordBossKill, compared case-insensitively.
        /// </summary>
        private static readonly HashSet<string> _customBossKeySet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Set by ArmPendingEndOfRunSummary and consumed by PrintPendingEndOfRunSummaryIfAny, which
        /// resets it before printing.
        /// </summary>
        private static bool _pendingEndSummary = false;
        /// <summary>
        /// Loop number to report when the pending summary is printed; never negative.
        /// </summary>
        private static int _pendingLoopReached = 0;

        /// <summary>
        /// One counter per mastery slot, indexed by position in LoopManager.MASTER_ROUND_IDS.
        /// EnsureMasteryArraySize swaps in a fresh zeroed array whenever MR_COUNT changes, so a
        /// resize drops earlier counts.
        /// </summary>
        private static int[] _masteryEarnedByMrIndex = new int[0];

        /// <summary>
        /// Number of clone triggers this run, raised only by RecordCloneTrigger and set directly by
        /// RestoreSnapshot.
        /// </summary>
        private static int _cloneTriggers = 0;

        /// <summary>
        /// Kill counts keyed by the raw key passed to RecordBossKill, except that Trigger Twins are
        /// stored under "Trigger Twins". The comparer ignores case, so keys that differ only in
        /// case share one count.
        /// </summary>
        private static readonly Dictionary<string, int> _bossKills = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Display name stored for each kill key the first time it is recorded. The snapshot does
        /// not carry these names, so after RestoreSnapshot this map is empty and printing falls
        /// back to the keys themselves.
        /// </summary>
        private static readonly Dictionary<string, string> _bossFirstSeenName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Largest time-played reading captured this run, in seconds. It only rises until
        /// ClearRuntime or RestoreSnapshot sets it again.
        /// </summary>
        private static double _bestSessionSeconds = 0;

        /// <summary>
        /// Names for mastery slots 0 to 5; MrSlotName uses "Mastery N" for any index past the end
        /// of this array.
        /// </summary>
        private static readonly string[] DefaultMrSlotNames = new string[]
        {
            "The Keep", "The Gungeon", "The Mines", "The Hollow",
            "The Forge", "Bullet Hell"
        };

        /// <summary>
        /// Maps a group name to the category it is printed under; lookups ignore case.
        /// </summary>
        private static readonly Dictionary<string, BossCategory> BossGroupToCategory;
        /// <summary>
        /// Maps a hex boss key to a group name that BossGroupToCategory knows; lookups ignore case.
        /// </summary>
        private static readonly Dictionary<string, string> BossGuidToGroup;

        // ---------------------------------------------------------------
        // Boss mapping dictionaries
        // ---------------------------------------------------------------
        static RunSummary()
        {
            // These group names are the exact labels printed in the boss lines. Dictionary.Add
            // throws on a duplicate key, which would fail the static initialization and with it
            // every use of this class.
            BossGroupToCategory = new Dictionary<string, BossCategory>(StringComparer.OrdinalIgnoreCase);
            BossGroupToCategory.Add("Bullet King", BossCategory.Keep);
            BossGroupToCategory.Add("Gatling Gull", BossCategory.Keep);
            BossGroupToCategory.Add("Trigger Twins", BossCategory.Keep);
            BossGroupToCategory.Add("Blobulord", BossCategory.Oubliette);
            BossGroupToCategory.Add("Ammoconda", BossCategory.Gungeon);
            BossGroupToCategory.Add("Beholster", BossCategory.Gungeon);
            BossGroupToCategory.Add("Gorgun", BossCategory.Gungeon);
            BossGroupToCategory.Add("Old King", BossCategory.Abbey);
            BossGroupToCategory.Add("Cannonbalrog", BossCategory.Mines);
            BossGroupToCategory.Add("Mine Flayer", BossCategory.Mines);
            BossGroupToCategory.Add("Treadnaught", BossCategory.Mines);
            BossGroupToCategory.Add("Resourceful Rat", BossCategory.RatLair);
            BossGroupToCategory.Add("High Priest", BossCategory.Hollow);
            BossGroupToCategory.Add("Kill Pillars", BossCategory.Hollow);
            BossGroupToCategory.Add("Wallmonger", BossCategory.Hollow);
            BossGroupToCategory.Add("Agunim (Helicopter)", BossCategory.RGDepartment);
            BossGroupToCategory.Add("High Dragun", BossCategory.Forge);
            BossGroupToCategory.Add("Advanced Dragun", BossCategory.Forge);
            BossGroupToCategory.Add("Lich", BossCategory.BulletHell);
            BossGroupToCategory.Add("Blockner", BossCategory.Secret);
            BossGroupToCategory.Add("Door Lord", BossCategory.Secret);
            BossGroupToCategory.Add("Fuselier", BossCategory.Mini);
            BossGroupToCategory.Add("Shadow Magician", BossCategory.Mini);
            BossGroupToCategory.Add("Black Stache", BossCategory.Past);
            BossGroupToCategory.Add("Dr. Wolf's Monster", BossCategory.Past);
            BossGroupToCategory.Add("HS Absolution", BossCategory.Past);
            BossGroupToCategory.Add("Interdimensional Horror", BossCategory.Past);
            BossGroupToCategory.Add("The Last Human", BossCategory.Past);
            BossGroupToCategory.Add("Agunim (Magician)", BossCategory.Past);
            BossGroupToCategory.Add("Cannon", BossCategory.Past);
            BossGroupToCategory.Add("Glitched Lich", BossCategory.Past);

            // NormalizeBossGroupNameFromKeyOrName resolves keys through this table, and
            // IsVanillaBossKey uses it to mark keys as vanilla. Trigger Twins and Blockner each
            // have two keys here, so kills under either key merge into one printed entry.
            // "Glitched Lich" has a category but no key in this table; its kills arrive under the
            // plain key "glitched_lich" instead.
            BossGuidToGroup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            BossGuidToGroup.Add("ffca09398635467da3b1f4a54bcfda80", "Bullet King");
            BossGuidToGroup.Add("ec6b674e0acd4553b47ee94493d66422", "Gatling Gull");
            BossGuidToGroup.Add("ea40fcc863d34b0088f490f4e57f8913", "Trigger Twins");
            BossGuidToGroup.Add("c00390483f394a849c36143eb878998f", "Trigger Twins");
            BossGuidToGroup.Add("1b5810fafbec445d89921a4efb4e42b7", "Blobulord");
            BossGuidToGroup.Add("da797878d215453abba824ff902e21b4", "Ammoconda");
            BossGuidToGroup.Add("4b992de5b4274168a8878ef9bf7ea36b", "Beholster");
            BossGuidToGroup.Add("c367f00240a64d5d9f3c26484dc35833", "Gorgun");
            BossGuidToGroup.Add("5729c8b5ffa7415bb3d01205663a33ef", "Old King");
            BossGuidToGroup.Add("5e0af7f7d9de4755a68d2fd3bbc15df4", "Cannonbalrog");
            BossGuidToGroup.Add("8b0dd96e2fe74ec7bebc1bc689c0008a", "Mine Flayer");
            BossGuidToGroup.Add("fa76c8cfdf1c4a88b55173666b4bc7fb", "Treadnaught");
            BossGuidToGroup.Add("4d164ba3f62648809a4a82c90fc22cae", "Resourceful Rat");
            BossGuidToGroup.Add("6c43fddfd401456c916089fdd1c99b1c", "High Priest");
            BossGuidToGroup.Add("3f11bbbc439c4086a180eb0fb9990cb4", "Kill Pillars");
            BossGuidToGroup.Add("f3b04a067a65492f8b279130323b41f0", "Wallmonger");
            BossGuidToGroup.Add("41ee1c8538e8474a82a74c4aff99c712", "Agunim (Helicopter)");
            BossGuidToGroup.Add("465da2bb086a4a88a803f79fe3a27677", "High Dragun");
            BossGuidToGroup.Add("05b8afe0b6cc4fffa9dc6036fa24c8ec", "Advanced Dragun");
            BossGuidToGroup.Add("7c5d5f09911e49b78ae644d2b50ff3bf", "Lich");
            BossGuidToGroup.Add("bb73eeeb9e584fbeaf35877ec176de28", "Blockner");
            BossGuidToGroup.Add("edc61b105ddd4ce18302b82efdc47178", "Blockner");
            BossGuidToGroup.Add("9189f46c47564ed588b9108965f975c9", "Door Lord");
            BossGuidToGroup.Add("db97e486ef02425280129e1e27c33118", "Shadow Magician");
            BossGuidToGroup.Add("39de9bd6a863451a97906d949c103538", "Fuselier");
            BossGuidToGroup.Add("8b913eea3d174184be1af362d441910d", "Black Stache");
            BossGuidToGroup.Add("8d441ad4e9924d91b6070d5b3438d066", "Dr. Wolf's Monster");
            BossGuidToGroup.Add("b98b10fca77d469e80fb45f3c5badec5", "HS Absolution");
            BossGuidToGroup.Add("dc3cd41623d447aeba77c77c99598426", "Interdimensional Horror");
            BossGuidToGroup.Add("880bbe4ce1014740ba6b4e2ea521e49d", "The Last Human");
            BossGuidToGroup.Add("2ccaa1b7ae10457396a1796decda9cf6", "Agunim (Magician)");
            BossGuidToGroup.Add("39dca963ae2b4688b016089d926308ab", "Cannon");
        }

        // ---------------------------------------------------------------
        // Internal & Runtime Utilities
        // ---------------------------------------------------------------
        private static void EnsureRun()
        {
            // When LoopManager's run GUID differs from the last one seen, every counter is cleared
            // before the caller reads or writes anything, so the first call in a new run starts
            // from zero. The comparison is ordinal, so GUIDs that differ only in case count as
            // different runs.
            string id = LoopManager.GetOrCreateRunGuid();
            if (!string.Equals(_runKey, id, StringComparison.Ordinal))
            {
                _runKey = id;
                ClearRuntime();
            }
        }

        /// <summary>
        /// Resets all counters, the pending summary and the twins flags, resizing the mastery array
        /// first so the cleared array matches the current MR_COUNT. EnsureRun calls it on a run
        /// change and RestoreSnapshot calls it before loading values; it leaves _runKey as it is.
        /// </summary>
        public static void ClearRuntime()
        {
            EnsureMasteryArraySize();
            if (_masteryEarnedByMrIndex != null) Array.Clear(_masteryEarnedByMrIndex, 0, _masteryEarnedByMrIndex.Length);
            _cloneTriggers = 0;
            _bossKills.Clear();
            _bossFirstSeenName.Clear();
            _bestSessionSeconds = 0;
            _runMasteryOffersUsed = 0;
            _runMasteryTitleMilestone = 0;
            _runMasteryTitleName = string.Empty;
            _ratPunchoutWins = 0;
            _ratPunchoutWinControllerIds.Clear();
            _customBossKeySet.Clear();

            _pendingEndSummary = false;
            _pendingLoopReached = 0;
            _twinsSmileyDead = false;
            _twinsShadesDead = false;
        }

        /// <summary>
        /// Stores a summary to print later instead of printing now. A negative loop is stored as 0,
        /// for which PrintEndOfRunSummary prints nothing. Calling this again overwrites the stored
        /// loop number.
        /// </summary>
        public static void ArmPendingEndOfRunSummary(int loopReached)
        {
            EnsureRun();
            _pendingEndSummary = true;
            _pendingLoopReached = Mathf.Max(0, loopReached);
        }

        /// <summary>
        /// EnsureRun runs first, so a summary armed under an earlier run GUID reads as absent once
        /// the GUID has changed.
        /// </summary>
        public static bool HasPendingEndOfRunSummary()
        {
            EnsureRun();
            return _pendingEndSummary;
        }

        /// <summary>
        /// The flag and loop are cleared before printing, so each arming prints at most once even
        /// if another hook calls this again.
        /// </summary>
        public static void PrintPendingEndOfRunSummaryIfAny()
        {
            if (!HasPendingEndOfRunSummary()) return;
            int loopToReport = _pendingLoopReached;
            _pendingEndSummary = false;
            _pendingLoopReached = 0;
            PrintEndOfRunSummary(loopToReport);
        }

        /// <summary>
        /// Skips EnsureRun; it only drops the pending flag and loop, whatever run they belong to.
        /// </summary>
        public static void ClearPendingEndOfRunSummary()
        {
            _pendingEndSummary = false;
            _pendingLoopReached = 0;
        }

        /// <summary>
        /// Reads LoopManager.MR_COUNT on every access and clamps negative values to 0.
        /// </summary>
        private static int MrCount
        {
            get
            {
                return Mathf.Max(0, LoopManager.MR_COUNT);
            }
        }

        /// <summary>
        /// Checks the current slot count on every call and reallocates only on a length change or a
        /// null array. The new array starts at zero.
        /// </summary>
        private static void EnsureMasteryArraySize()
        {
            int n = MrCount;
            if (n <= 0) n = 0;
            if (_masteryEarnedByMrIndex == null || _masteryEarnedByMrIndex.Length != n)
            {
                _masteryEarnedByMrIndex = new int[n];
            }
        }

        /// <summary>
        /// Zero or negative stat values become 0; positive values pass through unchanged as
        /// seconds.
        /// </summary>
        private static double CoerceTimePlayedToSeconds(float timePlayedStat)
        {
            if (timePlayedStat <= 0f) return 0.0;
            return timePlayedStat;
        }

        /// <summary>
        /// Keeps a running maximum, so a smaller reading never lowers the stored time. For example,
        /// readings of 120 and then 90 leave 120.
        /// </summary>
        private static void CaptureTimeFromStat(float timePlayedStat)
        {
            double t = CoerceTimePlayedToSeconds(timePlayedStat);
            if (t > _bestSessionSeconds) _bestSessionSeconds = t;
        }

        /// <summary>
        /// When LoopManager asks to suppress run time, the frozen time-played value is captured if
        /// one exists, and the live stat is ignored. Without a frozen value, nothing is captured.
        /// Otherwise the session TIME_PLAYED stat is read, but only while GameStatsManager reports
        /// an active session. All exceptions are swallowed, so the record methods that call this
        /// are never interrupted by it.
        /// </summary>
        public static void CaptureSessionTimeNow()
        {
            try
            {
                if (LoopManager.ShouldSuppressRunSummaryTime())
                {
                    float frozen;
                    if (LoopManager.TryGetFrozenTimePlayed(out frozen))
                        CaptureTimeFromStat(frozen);
                    return;
                }

                if (GameStatsManager.Instance != null && GameStatsManager.Instance.IsInSession)
                {
                    CaptureTimeFromStat(GameStatsManager.Instance.GetSessionStatValue(TrackedStats.TIME_PLAYED));
                }
            }
            catch { }
        }

        /// <summary>
        /// Follows the same suppression rule as CaptureSessionTimeNow, but takes the stat value
        /// from the caller instead of reading GameStatsManager.
        /// </summary>
        public static void CaptureSessionTimeValue(float timePlayedStat)
        {
            try
            {
                if (LoopManager.ShouldSuppressRunSummaryTime())
                {
                    float frozen;
                    if (LoopManager.TryGetFrozenTimePlayed(out frozen))
                        CaptureTimeFromStat(frozen);
                    return;
                }

                CaptureTimeFromStat(timePlayedStat);
            }
            catch { }
        }

        /// <summary>
        /// The first field is total hours, so it can go past 23 and never wraps into days. For
        /// example, 3725.4 seconds prints "01:02:05", and 90000 seconds prints "25:00:00".
        /// </summary>
        private static string FormatBestSessionTime()
        {
            double secs = _bestSessionSeconds;
            if (secs < 0) secs = 0;
            var ts = TimeSpan.FromSeconds(secs);
            return string.Format("{0:00}:{1:00}:{2:00}", (int)ts.TotalHours, ts.Minutes, ts.Seconds);
        }

        // ---------------------------------------------------------------
        // Tracking API
        // ---------------------------------------------------------------
        public static void RecordCloneTrigger()
        {
            // Mathf.Max treats a negative stored count as 0 before adding one. The session time is
            // refreshed with each trigger.
            EnsureRun();
            _cloneTriggers = Mathf.Max(0, _cloneTriggers) + 1;
            CaptureSessionTimeNow();
        }

        public static void RecordMasteryEarned(int masteryId)
        {
            // The array is sized before the guards, so MR_COUNT 0 gives an empty array and the
            // call returns. The mastery id becomes a slot index through its position in
            // LoopManager.MASTER_ROUND_IDS. Ids that are zero or negative, missing from that list,
            // or past the array's length are ignored without capturing time.
            EnsureRun();
            EnsureMasteryArraySize();
            if (masteryId <= 0) return;
            if (_masteryEarnedByMrIndex == null || _masteryEarnedByMrIndex.Length == 0) return;

            int idx = IndexOfMasterRoundId(masteryId);
            if (idx < 0 || idx >= _masteryEarnedByMrIndex.Length) return;
            _masteryEarnedByMrIndex[idx] = Mathf.Max(0, _masteryEarnedByMrIndex[idx]) + 1;
            CaptureSessionTimeNow();
        }

        /// <summary>
        /// For example, index 2 gives "The Mines" and index 6 gives "Mastery 7".
        /// </summary>
        private static string MrSlotName(int idx)
        {
            if (idx >= 0 && idx < DefaultMrSlotNames.Length) return DefaultMrSlotNames[idx];
            return string.Format("Mastery {0}", idx + 1);
        }

        /// <summary>
        /// Sums the per-slot counts, treating negative entries as 0.
        /// </summary>
        private static int GetTotalMasteriesEarned()
        {
            EnsureRun();
            EnsureMasteryArraySize();
            int sum = 0;
            int[] arr = _masteryEarnedByMrIndex;
            if (arr == null) return 0;
            for (int i = 0; i < arr.Length; i++) sum += Mathf.Max(0, arr[i]);
            return Mathf.Max(0, sum);
        }

        /// <summary>
        /// The output format depends on the total. [0,0,0,0,0,0] gives "0". [0,1,0,0,0,0] gives "1
        /// (The Gungeon)". [1,0,2,0,0,0] gives "3 (The Keep: 1, The Mines: 2)". Zero slots are
        /// omitted, and entries follow slot order.
        /// </summary>
        private static string FormatMasteryEarnedBreakdown()
        {
            EnsureRun();
            EnsureMasteryArraySize();

            int[] arr = _masteryEarnedByMrIndex;
            if (arr == null || arr.Length == 0) return "0";

            int sum = 0;
            for (int i = 0; i < arr.Length; i++) sum += Mathf.Max(0, arr[i]);
            if (sum <= 0) return "0";
            if (sum == 1)
            {
                for (int i = 0; i < arr.Length; i++)
                {
                    if (arr[i] > 0) return "1 (" + MrSlotName(i) + ")";
                }
                return "1";
            }

            var parts = new List<string>(arr.Length);
            for (int i = 0; i < arr.Length; i++)
            {
                int v = Mathf.Max(0, arr[i]);
                if (v <= 0) continue;
                parts.Add(string.Format("{0}: {1}", MrSlotName(i), v));
            }
            return string.Format("{0} ({1})", sum, string.Join(", ", parts.ToArray()));
        }

        // ---------------------------------------------------------------
        // Unified Mastery Scanning
        // ---------------------------------------------------------------
        public static void CountCurrentMasterRounds(PlayerController p, out int[] counts)
        {
            // counts stays null when the player is missing or no master round ids are defined.
            // Otherwise it holds one zeroed entry per id, even when the passive item list cannot
            // be read. Each passive item counts toward the first slot whose id matches, and items
            // whose id read throws are skipped.
            counts = null;
            if (!p) return;

            int[] target = LoopManager.MASTER_ROUND_IDS;
            if (target == null || target.Length == 0) return;

            counts = new int[target.Length];
            List<PassiveItem> list = null;
            try { list = p.passiveItems; } catch { list = null; }
            if (list == null) return;

            for (int i = 0; i < list.Count; i++)
            {
                PassiveItem it = list[i];
                if (!it) continue;
                int id = -1;
                try { id = it.PickupObjectId; } catch { continue; }

                for (int m = 0; m < target.Length; m++)
                {
                    if (target[m] == id)
                    {
                        counts[m] += 1;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Adds each player's per-slot counts into one array, skipping missing players. Mathf.Min
        /// keeps the loop inside both arrays if their lengths differ. The result stays null when
        /// there is no GameManager, no player array, or no master round ids.
        /// </summary>
        public static void CountCurrentMasterRoundsAllPlayers(out int[] totalCounts)
        {
            totalCounts = null;
            GameManager gm = GameManager.Instance;
            if (gm == null || gm.AllPlayers == null) return;

            int[] target = LoopManager.MASTER_ROUND_IDS;
            if (target == null || target.Length == 0) return;

            totalCounts = new int[target.Length];

            for (int pi = 0; pi < gm.AllPlayers.Length; pi++)
            {
                var p = gm.AllPlayers[pi];
                if (!p) continue;

                int[] c;
                CountCurrentMasterRounds(p, out c);
                if (c != null)
                {
                    int len = Mathf.Min(totalCounts.Length, c.Length);
                    for (int i = 0; i < len; i++)
                    {
                        totalCounts[i] += Mathf.Max(0, c[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Returns false in the Foyer, when no dungeon is loaded, or if reading GameManager throws;
        /// otherwise returns true.
        /// </summary>
        public static bool ShouldTrackBosses()
        {
            try
            {
                GameManager gm = GameManager.Instance;
                if (gm == null) return false;
                if (gm.IsFoyer) return false;
                if (gm.Dungeon == null) return false;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// A null or empty key is ignored entirely, and no time is captured for it. Other keys take
        /// one of three paths: the Glitched Lich, the Trigger Twins pair, or an ordinary count.
        /// </summary>
        public static void RecordBossKill(string bossKey, string displayName)
        {
            EnsureRun();
            if (string.IsNullOrEmpty(bossKey))
            {
                return;
            }

            // The Glitched Lich count is set to 1 rather than incremented, so repeated kills in
            // one run still report one. Its key is kept in lower case, and
            // NormalizeBossGroupNameFromKeyOrName later maps it to "Glitched Lich" when printing
            // from a snapshot.
            if (bossKey.Equals("glitched_lich", StringComparison.OrdinalIgnoreCase))
            {
                _bossKills["glitched_lich"] = 1;
                if (!_bossFirstSeenName.ContainsKey("glitched_lich"))
                {
                    _bossFirstSeenName["glitched_lich"] = string.IsNullOrEmpty(displayName) ? "Glitched Lich" : displayName;
                }
                CaptureSessionTimeNow();
                return;
            }

            // Special Trigger Twins assessment: Only increments when both Smiley and Shades are dead!
            if (bossKey == "ea40fcc863d34b0088f490f4e57f8913" || bossKey == "c00390483f394a849c36143eb878998f")
            {
                // Each key only sets its own flag, so a second kill of the same twin before the
                // other changes nothing. For example, the Smiley key twice followed by the Shades
                // key yields one Trigger Twins kill.
                if (bossKey == "ea40fcc863d34b0088f490f4e57f8913") _twinsSmileyDead = true;
                if (bossKey == "c00390483f394a849c36143eb878998f") _twinsShadesDead = true;

                if (_twinsSmileyDead && _twinsShadesDead)
                {
                    int current;
                    if (_bossKills.TryGetValue("Trigger Twins", out current))
                        _bossKills["Trigger Twins"] = current + 1;
                    else
                        _bossKills["Trigger Twins"] = 1;

                    if (!_bossFirstSeenName.ContainsKey("Trigger Twins"))
                    {
                        _bossFirstSeenName["Trigger Twins"] = "Trigger Twins";
                    }

                    // Reset so the pair can be counted again
                    _twinsSmileyDead = false;
                    _twinsShadesDead = false;
                }
                CaptureSessionTimeNow();
                return;
            }

            // Keys that are neither in the GUID table nor one of the two special names are
            // remembered as custom; the set ignores case, so one key in different cases is added
            // only once.
            if (!IsVanillaBossKey(bossKey) && !_customBossKeySet.Contains(bossKey))
            {
                _customBossKeySet.Add(bossKey);
            }

            // Ordinary keys, vanilla or custom, are counted under the exact key string the caller
            // passed.
            int prevCount;
            if (_bossKills.TryGetValue(bossKey, out prevCount))
                _bossKills[bossKey] = prevCount + 1;
            else
                _bossKills[bossKey] = 1;

            // Track the very first name this key was seen with, so keys
            // can be printed as named entries instead of raw boss keys.
            if (!_bossFirstSeenName.ContainsKey(bossKey))
            {
                _bossFirstSeenName[bossKey] = string.IsNullOrEmpty(displayName) ? bossKey : displayName;
            }

            CaptureSessionTimeNow();
        }

        /// <summary>
        /// A controller id of 0 turns off de-duplication, so every such call counts a win. A
        /// nonzero id counts once, and later reports with that id are dropped until the id set is
        /// cleared.
        /// </summary>
        public static void RecordRatPunchoutWin(int controllerInstanceId = 0)
        {
            EnsureRun();
            if (controllerInstanceId != 0)
            {
                if (_ratPunchoutWinControllerIds.Contains(controllerInstanceId))
                    return;
                _ratPunchoutWinControllerIds.Add(controllerInstanceId);
            }

            _ratPunchoutWins = Mathf.Max(0, _ratPunchoutWins) + 1;

            // The set is emptied after the win is counted once it reaches MaxPunchoutControllers
            // entries, so every id recorded so far can count again later.
            if (_ratPunchoutWinControllerIds.Count >= MaxPunchoutControllers)
                _ratPunchoutWinControllerIds.Clear();

            CaptureSessionTimeNow();
        }

        /// <summary>
        /// Never returns null; a null field is read as an empty string.
        /// </summary>
        private static string GetRunMasteryTitleName()
        {
            EnsureRun();
            return _runMasteryTitleName ?? string.Empty;
        }

        /// <summary>
        /// Percent-encodes the text, which escapes characters such as '|' and '=' that would
        /// otherwise be read as snapshot delimiters. Returns an empty string if encoding throws.
        /// </summary>
        private static string Enc(string s) { try { return Uri.EscapeDataString(s ?? ""); } catch { return ""; } }
        /// <summary>
        /// Reverses Enc. If decoding throws, it returns the input unchanged, or an empty string for
        /// null.
        /// </summary>
        private static string Dec(string s) { try { return Uri.UnescapeDataString(s ?? ""); } catch { return s ?? ""; } }

        /// <summary>
        /// Zero and negative milestones are ignored, and only a strictly higher milestone replaces
        /// the stored one. For example, recording 10 and then 5 keeps 10 and its title, while 10
        /// and then 15 replaces both.
        /// </summary>
        public static void RecordMasteryTitleReached(int milestone, string title)
        {
            EnsureRun();
            milestone = Mathf.Max(0, milestone);
            if (milestone <= 0) return;
            if (milestone <= Mathf.Max(0, _runMasteryTitleMilestone)) return;

            _runMasteryTitleMilestone = milestone;
            _runMasteryTitleName = StripTabletTokens(title ?? string.Empty);
            CaptureSessionTimeNow();
        }

        /// <summary>
        /// Removes every brace-delimited token and trims the result. For example,
        /// "{wj}Gunslinger{w}" becomes "Gunslinger". An unmatched '{' is kept along with everything
        /// after it, so "Gun {slinger" stays as it is. Nesting is not tracked: "{a{b}c}" drops
        /// "{a{b}" and leaves "c}".
        /// </summary>
        private static string StripTabletTokens(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            try
            {
                char[] chars = s.ToCharArray();
                char[] outChars = new char[chars.Length];
                int outLen = 0;

                for (int i = 0; i < chars.Length; i++)
                {
                    char c = chars[i];
                    if (c == '{')
                    {
                        int j = i + 1;
                        for (; j < chars.Length && chars[j] != '}'; j++) { }
                        if (j < chars.Length && chars[j] == '}')
                        {
                            i = j;
                            continue;
                        }
                        else
                        {
                            outChars[outLen++] = c;
                        }
                    }
                    else
                    {
                        outChars[outLen++] = c;
                    }
                }

                return new string(outChars, 0, outLen).Trim();
            }
            catch
            {
                // If the scan throws, the method falls back to removing three fixed tokens and
                // every '!' character, then trims.
                return (s ?? string.Empty)
                    .Replace("{wj}", "")
                    .Replace("{wq}", "")
                    .Replace("{w}", "")
                    .Replace("!", "")
                    .Trim();
            }
        }

        /// <summary>
        /// Sets the flag to 1 rather than incrementing, so the offer count is only ever 0 or 1.
        /// </summary>
        public static void MarkMasteryOfferUsed()
        {
            EnsureRun();
            _runMasteryOffersUsed = 1;
            CaptureSessionTimeNow();
        }

        /// <summary>
        /// Returns the run's clone count, with any negative value reported as 0.
        /// </summary>
        public static int GetCloneTriggers()
        {
            EnsureRun();
            return Mathf.Max(0, _cloneTriggers);
        }

        // ---------------------------------------------------------------
        // Summary Console Printer
        // ---------------------------------------------------------------
        public static void PrintEndOfRunSummary(int loopReached)
        {
            // A loop of 0 or less prints nothing. Time is captured first, so the printed time
            // covers play up to this call. The lines print in a fixed order: header, loop scaling,
            // masteries, boss kills, then time. Any exception is swallowed, so a failed print
            // leaves the counters unchanged.
            try
            {
                if (loopReached <= 0) return;

                EnsureRun();
                CaptureSessionTimeNow();

                string violetHex = "#7838FF";
                ETGModConsole.Log(string.Format("<color=#00ffb3>[RUN SUMMARY] Loop {0} reached!</color>", loopReached), false);

                PrintLoopScalingSummaryWithOverride("RUN SUMMARY", loopReached);

                int totalEarned = GetTotalMasteriesEarned();
                string earnedBreakdown = FormatMasteryEarnedBreakdown();
                bool offeredAny = (_runMasteryOffersUsed >= 1);
                string currentMasteryTitle = GetRunMasteryTitleName();

                // Everything the mastery line shows comes from live counters: the slot breakdown,
                // the offer flag and the stored title.
                ETGModConsole.Log("<color=#FFD700>[MASTERIES]</color> <color=#FFFFFF>" + FormatMasteryEarnedLine(earnedBreakdown, offeredAny, currentMasteryTitle) + "</color>", false);

                PrintBossesByCategoryFromBossMap(violetHex, _bossKills, _bossFirstSeenName, _ratPunchoutWins);

                int clones = Mathf.Max(0, _cloneTriggers);
                string bt = FormatBestSessionTime();
                // The clone count appears only when at least one clone was triggered; otherwise
                // the line shows just the time.
                if (clones > 0)
                    ETGModConsole.Log($"<color=#00ffb3>[RUN TIME]</color> <color=#FFFFFF>Clones triggered: {clones} </color><color=#00ffb3>|</color><color=#FFFFFF> Time: " + bt + "</color>", false);
                else
                    ETGModConsole.Log("<color=#00ffb3>[RUN TIME]</color> <color=#FFFFFF>Time: " + bt + "</color>", false);
            }
            catch { }
        }

        /// <summary>
        /// Only these six milestones have numerals. Any other value returns an empty string, and
        /// the title is then printed without a rank.
        /// </summary>
        private static string RomanForMasteryMilestone(int milestone)
        {
            switch (Mathf.Max(0, milestone))
            {
                case 5: return "I";
                case 10: return "II";
                case 15: return "III";
                case 20: return "IV";
                case 25: return "V";
                case 50: return "X";
                default: return "";
            }
        }

        /// <summary>
        /// Milestone 15 with "{w}Gunslinger" gives "Mastery Title III: Gunslinger", while milestone
        /// 12 gives plain "Gunslinger". A title that is empty after stripping gives "", which
        /// callers print as "No Mastery Title".
        /// </summary>
        private static string FormatMasteryTitleWithRank(int milestone, string titleName)
        {
            string cleanTitle = StripTabletTokens(titleName ?? "");
            if (string.IsNullOrEmpty(cleanTitle)) return "";
            string roman = RomanForMasteryMilestone(milestone);
            if (string.IsNullOrEmpty(roman)) return cleanTitle;
            return "Mastery Title " + roman + ": " + cleanTitle;
        }

        /// <summary>
        /// The offer flag is checked before the title, so a run with a stored title but no offer
        /// still reads "No Masteries offered". The milestone comes from the live field, not from a
        /// parameter.
        /// </summary>
        private static string FormatMasteryEarnedLine(string earnedBreakdown, bool offeredAny, string masteryTitle)
        {
            string baseLine = "Total Masteries earned: " + earnedBreakdown;
            if (!offeredAny) return ColorizePipes(baseLine + " | No Masteries offered", "#FFD700");

            string titleStr = FormatMasteryTitleWithRank(Mathf.Max(0, _runMasteryTitleMilestone), masteryTitle);
            if (string.IsNullOrEmpty(titleStr)) return ColorizePipes(baseLine + " | No Mastery Title", "#FFD700");

            return ColorizePipes(baseLine + " | " + titleStr, "#FFD700");
        }

        /// <summary>
        /// Builds the same line as FormatMasteryEarnedLine, but takes the milestone from the
        /// snapshot instead of the live field.
        /// </summary>
        private static string FormatMasteryEarnedLineFromSnapshot(string earnedBreakdown, bool offeredAny, int milestone, string masteryTitle)
        {
            string baseLine = "Total Masteries earned: " + earnedBreakdown;
            if (!offeredAny) return ColorizePipes(baseLine + " | No Masteries offered", "#FFD700");

            string titleStr = FormatMasteryTitleWithRank(milestone, masteryTitle);
            if (string.IsNullOrEmpty(titleStr)) return ColorizePipes(baseLine + " | No Mastery Title", "#FFD700");

            return ColorizePipes(baseLine + " | " + titleStr, "#FFD700");
        }

        /// <summary>
        /// Only pipes with a space on both sides are colored. For example, "A | B" becomes "A
        /// &lt;color=#FFD700&gt;|&lt;/color&gt; B".
        /// </summary>
        private static string ColorizePipes(string s, string colorHex)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            if (string.IsNullOrEmpty(colorHex)) return s;
            return s.Replace(" | ", " <color=" + colorHex + ">|</color> ");
        }

        // ---------------------------------------------------------------
        // Snapshot Serialization Engine
        // ---------------------------------------------------------------
        public static bool HasAnyRunActivity()
        {
            // True when any mastery was earned, a clone was triggered, a boss was killed or a
            // punchout was won. Mastery offers, titles and captured time do not count as activity
            // on their own.
            EnsureRun();
            EnsureMasteryArraySize();

            int masterEarnedSum = 0;
            if (_masteryEarnedByMrIndex != null)
            {
                for (int i = 0; i < _masteryEarnedByMrIndex.Length; i++)
                    masterEarnedSum += Mathf.Max(0, _masteryEarnedByMrIndex[i]);
            }

            if (masterEarnedSum > 0) return true;
            if (_cloneTriggers > 0) return true;
            if (_bossKills.Count > 0) return true;
            if (_ratPunchoutWins > 0) return true;
            return false;
        }

        /// <summary>
        /// The snapshot format is rg=run guid, loop, clone count, e=per-slot mastery CSV, b=boss
        /// key=count pairs joined by ';', pw=punchout wins, t=whole seconds, mo=offer flag,
        /// mt=title milestone and mtt=encoded title. Example for loop 2: the text after the rg
        /// field reads "loop=2|clone=1|e=1,0,2,0,0,0|b=Trigger
        /// Twins=1|pw=0|t=3725|mo=1|mt=15|mtt=Gunslinger". Any exception returns an empty string,
        /// which TryParseSnapshot rejects.
        /// </summary>
        public static string GetSnapshot(int loopReached)
        {
            try
            {
                EnsureRun();
                CaptureSessionTimeNow();
                string rg = LoopManager.GetOrCreateRunGuid() ?? "";

                EnsureMasteryArraySize();
                // Stays "0" when the mastery array is empty or building the CSV throws.
                string eCsv = "0";
                try
                {
                    int[] arr = _masteryEarnedByMrIndex;
                    if (arr != null && arr.Length != 0)
                    {
                        string[] strs = new string[arr.Length];
                        for (int i = 0; i < arr.Length; i++) strs[i] = Mathf.Max(0, arr[i]).ToString();
                        eCsv = string.Join(",", strs);
                    }
                }
                catch { eCsv = "0"; }

                // Boss entries with an empty key or a count of zero or less are left out. Entries
                // follow the dictionary's enumeration order.
                var bossParts = new List<string>(_bossKills.Count);
                foreach (var kv in _bossKills)
                {
                    string k = kv.Key ?? "";
                    int v = Mathf.Max(0, kv.Value);
                    if (!string.IsNullOrEmpty(k) && v > 0)
                    {
                        bossParts.Add(string.Format("{0}={1}", k, v));
                    }
                }
                string bCsv = string.Join(";", bossParts.ToArray());

                // Casting to long drops the fractional seconds, so 3725.9 is written as 3725.
                long secs = (long)Math.Max(0.0, _bestSessionSeconds);
                int moRun = Mathf.Clamp(_runMasteryOffersUsed, 0, 1);
                int thrRun = Mathf.Max(0, _runMasteryTitleMilestone);
                string thrNameEnc = Enc(_runMasteryTitleName ?? "");

                return string.Format(
                    "rg={0}|loop={1}|clone={2}|e={3}|b={4}|pw={5}|t={6}|mo={7}|mt={8}|mtt={9}",
                    rg,
                    Mathf.Max(0, loopReached),
                    Mathf.Max(0, _cloneTriggers),
                    eCsv,
                    bCsv,
                    Mathf.Max(0, _ratPunchoutWins),
                    secs,
                    moRun,
                    thrRun,
                    thrNameEnc
                );
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Parsed form of a snapshot string. CustomBossOverflowKills is filled from a "cbo="
        /// segment when one is present.
        /// </summary>
        private struct SnapshotData
        {
            public string RunGuid;
            public int Loop;
            public int Clone;
            public int[] Earned;
            public int RatPunchoutWins;
            public Dictionary<string, int> Boss;
            public int CustomBossOverflowKills;
            public int MasteryOffersUsed;
            public int MasteryTitleMilestone;
            public string MasteryTitleName;
            public long TimeSeconds;
        }

        /// <summary>
        /// Starts from defaults that use fallbackLoop. It returns false only for empty input or an
        /// exception, so text with no recognized segment still parses into the defaults. Segments
        /// are split on '|'; unknown prefixes are ignored, and a repeated prefix overwrites the
        /// earlier value. A number that fails to parse becomes 0, so "loop=x" replaces the fallback
        /// loop with 0.
        /// </summary>
        private static bool TryParseSnapshot(string snap, int fallbackLoop, out SnapshotData s)
        {
            s = new SnapshotData
            {
                RunGuid = "",
                Loop = fallbackLoop,
                Boss = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase),
                Earned = null,
                MasteryOffersUsed = 0,
                MasteryTitleMilestone = 0,
                MasteryTitleName = ""
            };

            if (string.IsNullOrEmpty(snap)) return false;

            try
            {
                string[] parts = snap.Split(new char[] { '|' });
                for (int p = 0; p < parts.Length; p++)
                {
                    string seg = parts[p];
                    if (string.IsNullOrEmpty(seg)) continue;

                    if (seg.StartsWith("rg=", StringComparison.Ordinal))
                    {
                        s.RunGuid = seg.Substring(3) ?? "";
                        continue;
                    }

                    if (seg.StartsWith("loop=", StringComparison.Ordinal))
                    {
                        // int.TryParse writes 0 to its out argument on failure, so a malformed
                        // value becomes 0 rather than leaving the default in place.
                        int.TryParse(seg.Substring(5), out s.Loop);
                        continue;
                    }

                    if (seg.StartsWith("clone=", StringComparison.Ordinal))
                    {
                        int.TryParse(seg.Substring(6), out s.Clone);
                        continue;
                    }

                    if (seg.StartsWith("t=", StringComparison.Ordinal))
                    {
                        long.TryParse(seg.Substring(2), out s.TimeSeconds);
                        continue;
                    }

                    // Produces one entry per comma token, with unparseable or negative tokens set
                    // to 0. For example, "1,,2" gives [1,0,2].
                    if (seg.StartsWith("e=", StringComparison.Ordinal))
                    {
                        string csv = seg.Substring(2);
                        string[] toks = csv.Split(new char[] { ',' });
                        if (toks == null || toks.Length == 0) continue;

                        s.Earned = new int[toks.Length];
                        for (int i = 0; i < toks.Length; i++)
                        {
                            int.TryParse(toks[i], out s.Earned[i]);
                            if (s.Earned[i] < 0) s.Earned[i] = 0;
                        }
                        continue;
                    }

                    // Each ';' entry must split on '=' into exactly two parts, with a non-empty
                    // key and a positive count; anything else is skipped. A repeated key
                    // overwrites the earlier value. For example, "Lich=2;bad;X=0" keeps only Lich
                    // with 2.
                    if (seg.StartsWith("b=", StringComparison.Ordinal))
                    {
                        string bCsv = seg.Substring(2);
                        if (!string.IsNullOrEmpty(bCsv))
                        {
                            string[] bits = bCsv.Split(new char[] { ';' });
                            for (int i = 0; i < bits.Length; i++)
                            {
                                string item = bits[i];
                                if (string.IsNullOrEmpty(item)) continue;

                                string[] kv = item.Split(new char[] { '=' });
                                if (kv.Length != 2) continue;

                                string key = kv[0] ?? "";
                                int val;
                                if (string.IsNullOrEmpty(key)) continue;
                                if (!int.TryParse(kv[1], out val)) continue;
                                if (val <= 0) continue;

                                s.Boss[key] = val;
                            }
                        }
                        continue;
                    }

                    if (seg.StartsWith("pw=", StringComparison.Ordinal))
                    {
                        int.TryParse(seg.Substring(3), out s.RatPunchoutWins);
                        if (s.RatPunchoutWins < 0) s.RatPunchoutWins = 0;
                        continue;
                    }

                    if (seg.StartsWith("cbo=", StringComparison.Ordinal))
                    {
                        int.TryParse(seg.Substring(4), out s.CustomBossOverflowKills);
                        continue;
                    }

                    if (seg.StartsWith("mo=", StringComparison.Ordinal))
                    {
                        int.TryParse(seg.Substring(3), out s.MasteryOffersUsed);
                        continue;
                    }

                    if (seg.StartsWith("mt=", StringComparison.Ordinal))
                    {
                        int.TryParse(seg.Substring(3), out s.MasteryTitleMilestone);
                        if (s.MasteryTitleMilestone < 0) s.MasteryTitleMilestone = 0;
                        continue;
                    }

                    if (seg.StartsWith("mtt=", StringComparison.Ordinal))
                    {
                        string encoded = seg.Substring(4);
                        s.MasteryTitleName = Dec(encoded ?? "");
                        continue;
                    }
                }

                // Final clamps keep counts and time non-negative and hold the offer flag to 0 or
                // 1, whatever the text contained.
                if (s.Loop < 0) s.Loop = 0;
                if (s.RatPunchoutWins < 0) s.RatPunchoutWins = 0;
                if (s.Clone < 0) s.Clone = 0;
                if (s.TimeSeconds < 0) s.TimeSeconds = 0;
                s.MasteryOffersUsed = Mathf.Clamp(s.MasteryOffersUsed, 0, 1);

                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns true only when parsing succeeds and the loop is above 0; the fallback loop here
        /// is 0.
        /// </summary>
        public static bool TryGetLoopFromSnapshot(string snap, out int loop)
        {
            loop = 0;
            SnapshotData s;
            if (!TryParseSnapshot(snap, 0, out s)) return false;
            loop = s.Loop;
            return loop > 0;
        }

        /// <summary>
        /// Does nothing when parsing fails. A header tag of "LOOP STATUS", compared ignoring case,
        /// labels the line "Loop N:"; any other tag labels it "Record loop N:". The header also
        /// goes to the loop-scaling summary as its title.
        /// </summary>
        public static void PrintSnapshotSummary(string snap, int fallbackLoop, string headerTag = "RUN SUMMARY")
        {
            SnapshotData s;
            if (!TryParseSnapshot(snap, fallbackLoop, out s)) return;

            int loop = s.Loop;
            string violetHex = "#7838FF";
            string recordLine = string.Equals(headerTag, "LOOP STATUS", StringComparison.OrdinalIgnoreCase)
                ? string.Format("Loop {0}:", loop)
                : string.Format("Record loop {0}:", loop);

            ETGModConsole.Log("<color=#00ffb3>[" + headerTag + "]</color> <color=#00ffb3>" + recordLine + "</color>", false);
            PrintLoopScalingSummaryWithOverride(headerTag, loop);

            // Rebuilds the mastery breakdown in the same three formats as
            // FormatMasteryEarnedBreakdown, but from the snapshot's array; it stays "0" when the
            // array is missing, empty or sums to zero.
            int sum = 0;
            string earned = "0";
            try
            {
                if (s.Earned != null && s.Earned.Length != 0)
                {
                    int[] arr = s.Earned;
                    for (int i = 0; i < arr.Length; i++) sum += Mathf.Max(0, arr[i]);
                    sum = Mathf.Max(0, sum);

                    if (sum > 0)
                    {
                        if (sum == 1)
                        {
                            for (int i = 0; i < arr.Length; i++)
                            {
                                if (arr[i] > 0)
                                {
                                    earned = "1 (" + MrSlotName(i) + ")";
                                    break;
                                }
                            }
                        }
                        else
                        {
                            var parts = new List<string>(arr.Length);
                            for (int i = 0; i < arr.Length; i++)
                            {
                                if (arr[i] <= 0) continue;
                                parts.Add(string.Format("{0}: {1}", MrSlotName(i), Mathf.Max(0, arr[i])));
                            }
                            earned = string.Format("{0} ({1})", sum, string.Join(", ", parts.ToArray()));
                        }
                    }
                }
            }
            catch { }

            bool offeredAny = (Mathf.Clamp(s.MasteryOffersUsed, 0, 1) >= 1);
            string mn = s.MasteryTitleName ?? "";
            int mti = Mathf.Max(0, s.MasteryTitleMilestone);
            string masteriesLine = FormatMasteryEarnedLineFromSnapshot(earned, offeredAny, mti, mn);
            ETGModConsole.Log("<color=#FFD700>[MASTERIES]</color> <color=#FFFFFF>" + masteriesLine + "</color>", false);

            // No first-seen names are passed, so each entry's name is resolved from its key alone
            // by NormalizeBossGroupNameFromKeyOrName.
            PrintBossesByCategoryFromBossMap(violetHex, s.Boss, null, s.RatPunchoutWins);

            // Uses the same hours:minutes:seconds format as FormatBestSessionTime, with hours that
            // can exceed 23.
            TimeSpan ts = TimeSpan.FromSeconds((double)Math.Max(0L, s.TimeSeconds));
            string tt = string.Format("{0:00}:{1:00}:{2:00}", (int)ts.TotalHours, ts.Minutes, ts.Seconds);
            int clone = Mathf.Max(0, s.Clone);
            if (clone > 0)
                ETGModConsole.Log($"<color=#00ffb3>[RUN TIME]</color> <color=#FFFFFF>Clones triggered: {clone} </color><color=#00ffb3>|</color><color=#FFFFFF> Time: " + tt + "</color>", false);
            else
                ETGModConsole.Log("<color=#00ffb3>[RUN TIME]</color> <color=#FFFFFF>Time: " + tt + "</color>", false);
        }

        /// <summary>
        /// Temporarily sets Plugin.GlobalLoopOffset so the scaling summary reflects the requested
        /// loop, never below 0. The finally block restores the previous offset even if printing
        /// throws.
        /// </summary>
        private static void PrintLoopScalingSummaryWithOverride(string title, int loopOverride)
        {
            int prev = Plugin.GlobalLoopOffset;
            try
            {
                Plugin.GlobalLoopOffset = Mathf.Max(0, loopOverride);
                LoopTheGungeon.Console.ConsoleCommands.PrintLoopScalingSummary(title);
            }
            catch { }
            finally
            {
                Plugin.GlobalLoopOffset = prev;
            }
        }

        /// <summary>
        /// For example, with a stored milestone of 15, a check for 10 returns true and a check for
        /// 20 returns false. A milestone of 0 or less always returns true.
        /// </summary>
        public static bool HasMasteryTitleReached(int milestone)
        {
            EnsureRun();
            return Mathf.Max(0, _runMasteryTitleMilestone) >= Mathf.Max(0, milestone);
        }

        /// <summary>
        /// Restores state only when the given GUID ordinally matches the current run GUID.
        /// EnsureRun runs before ClearRuntime, so a run switch cannot wipe the restored values
        /// afterwards. If parsing fails, the current state stays as it is. ClearRuntime also drops
        /// any pending summary, the twins flags and the custom key set, none of which the snapshot
        /// carries.
        /// </summary>
        public static void RestoreSnapshot(string runGuid, string snap)
        {
            try
            {
                if (string.IsNullOrEmpty(runGuid)) return;
                if (!string.Equals(LoopManager.GetOrCreateRunGuid(), runGuid, StringComparison.Ordinal)) return;

                EnsureRun();

                SnapshotData s;
                if (!TryParseSnapshot(snap, Plugin.GlobalLoopOffset, out s)) return;

                ClearRuntime();

                _cloneTriggers = Mathf.Max(0, s.Clone);
                // The long seconds value widens to double; fractions were already dropped when the
                // snapshot was written.
                _bestSessionSeconds = Math.Max(0L, s.TimeSeconds);
                _runMasteryOffersUsed = Mathf.Clamp(s.MasteryOffersUsed, 0, 1);
                _runMasteryTitleMilestone = Mathf.Max(0, s.MasteryTitleMilestone);
                _runMasteryTitleName = s.MasteryTitleName ?? "";

                EnsureMasteryArraySize();
                if (_masteryEarnedByMrIndex != null) Array.Clear(_masteryEarnedByMrIndex, 0, _masteryEarnedByMrIndex.Length);

                if (s.Earned != null && _masteryEarnedByMrIndex != null)
                {
                    // Copies only up to the shorter of the two lengths. Extra snapshot slots are
                    // dropped, and missing ones stay 0.
                    int n = Mathf.Min(s.Earned.Length, _masteryEarnedByMrIndex.Length);
                    for (int i = 0; i < n; i++) _masteryEarnedByMrIndex[i] = Mathf.Max(0, s.Earned[i]);
                }

                if (s.Boss != null)
                {
                    foreach (var kv in s.Boss)
                    {
                        if (string.IsNullOrEmpty(kv.Key)) continue;
                        int v = Mathf.Max(0, kv.Value);
                        if (v <= 0) continue;
                        // Counts are loaded without display names, so the boss lines print names
                        // resolved from keys until new kills add names.
                        _bossKills[kv.Key] = v;
                    }
                }

                _ratPunchoutWins = Mathf.Max(0, s.RatPunchoutWins);
            }
            catch { }
        }

        // ---------------------------------------------------------------
        // Boss Categorization and Printing
        // ---------------------------------------------------------------
        private static BossCategory CategoryForGroupName(string groupName)
        {
            // Empty or unknown group names fall back to Secret. The printer checks table
            // membership first and assigns Custom itself, so that fallback only applies to names
            // it passes through as known.
            if (string.IsNullOrEmpty(groupName)) return BossCategory.Secret;
            BossCategory cat;
            if (BossGroupToCategory.TryGetValue(groupName, out cat)) return cat;
            return BossCategory.Secret;
        }

        /// <summary>
        /// Groups kill counts by category, then by resolved group name, prints the grand total, and
        /// then prints one line per non-empty category in a fixed order. An exception anywhere
        /// stops printing silently.
        /// </summary>
        private static void PrintBossesByCategoryFromBossMap(string colorHex,
                    Dictionary<string, int> bossKills,
                    Dictionary<string, string> bossFirstSeenName,
                    int ratPunchoutWins)
        {
            try
            {
                // With no kills at all, a single "No Bosses defeated" line replaces the total and
                // category lines.
                if (bossKills == null || bossKills.Count == 0)
                {
                    ETGModConsole.Log("<color=" + colorHex + ">[BOSS KILLS]</color> <color=#FFFFFF>No Bosses defeated</color>", false);
                    return;
                }

                Dictionary<BossCategory, Dictionary<string, int>> map =
                    new Dictionary<BossCategory, Dictionary<string, int>>();

                foreach (var kv in bossKills)
                {
                    int kills = Mathf.Max(0, kv.Value);
                    if (kills <= 0) continue;

                    string bossKey = kv.Key ?? "";
                    string seenName;
                    string displayName = (bossFirstSeenName != null && bossFirstSeenName.TryGetValue(bossKey, out seenName))
                                        ? (seenName ?? "")
                                        : bossKey;

                    // For example, a Trigger Twins key resolves through the GUID table to "Trigger
                    // Twins" and lands in Keep. A modded key recorded with the name "Big Boss"
                    // resolves to "Big Boss"; since that name is not in the category table, it
                    // goes to Custom.
                    string key = NormalizeBossGroupNameFromKeyOrName(bossKey, displayName);
                    BossCategory cat = (BossGroupToCategory.ContainsKey(key) || key.Equals("Trigger Twins", StringComparison.OrdinalIgnoreCase) || key.Equals("Glitched Lich", StringComparison.OrdinalIgnoreCase))
                                        ? CategoryForGroupName(key) : BossCategory.Custom;

                    Dictionary<string, int> catMap;
                    if (!map.TryGetValue(cat, out catMap)) { catMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase); map[cat] = catMap; }

                    int cur;
                    catMap.TryGetValue(key, out cur);
                    // Counts from different keys in one group add up, so two Blockner keys with
                    // one kill each print as "Blockner = 2".
                    catMap[key] = cur + kills;
                }

                // The total is the sum of all aggregated counts, so it equals the number of
                // positive kills across every key.
                int total = 0;
                foreach (var cm in map.Values)
                {
                    foreach (var kvKills in cm.Values)
                        total += Mathf.Max(0, kvKills);
                }

                ETGModConsole.Log($"<color={colorHex}>[BOSS KILLS]</color> <color=#FFFFFF>Total Bosses defeated = {total}</color>", false);

                BossCategory[] order = new BossCategory[]
                {
                    BossCategory.Keep, BossCategory.Oubliette, BossCategory.Gungeon, BossCategory.Abbey,
                    BossCategory.Mines, BossCategory.RatLair, BossCategory.Hollow, BossCategory.RGDepartment,
                    BossCategory.Forge, BossCategory.BulletHell, BossCategory.Secret, BossCategory.Mini,
                    BossCategory.Past, BossCategory.Custom
                };

                for (int oi = 0; oi < order.Length; oi++)
                {
                    BossCategory cat = order[oi];
                    Dictionary<string, int> catMap;
                    if (!map.TryGetValue(cat, out catMap) || catMap == null || catMap.Count == 0) continue;

                    var list = new List<KeyValuePair<string, int>>(catMap);
                    // Sorts by count, highest first, then by name ignoring case. For example,
                    // Ammoconda 1, Gorgun 3 and Beholster 1 print as "Gorgun = 3, Ammoconda = 1,
                    // Beholster = 1".
                    list.Sort(delegate (KeyValuePair<string, int> A, KeyValuePair<string, int> B)
                    {
                        int countCmp = B.Value.CompareTo(A.Value);
                        if (countCmp != 0) return countCmp;
                        return string.Compare(A.Key, B.Key, StringComparison.OrdinalIgnoreCase);
                    });

                    string title = CategoryTitleCompact(cat);
                    string bossLine = FormatBossLine(list, cat, ratPunchoutWins);
                    ETGModConsole.Log("<color=" + colorHex + ">[" + title + "]</color> <color=#FFFFFF>" + bossLine + "</color>", false);
                }
            }
            catch { }
        }

        /// <summary>
        /// Joins "name = count" pairs with commas. The punchout wins appear only inside the
        /// Resourceful Rat entry, so wins are printed only when the Rat has at least one recorded
        /// kill.
        /// </summary>
        private static string FormatBossLine(List<KeyValuePair<string, int>> list, BossCategory cat, int ratPunchoutWins)
        {
            if (list == null || list.Count == 0) return "";
            var parts = new string[list.Count];

            for (int i = 0; i < list.Count; i++)
            {
                string name = list[i].Key;
                int count = list[i].Value;

                if (cat == BossCategory.RatLair && name.Equals("Resourceful Rat", StringComparison.OrdinalIgnoreCase))
                {
                    int wins = Mathf.Max(0, ratPunchoutWins);
                    parts[i] = string.Format("{0} = {1} (Punchout wins = {2})", name, count, wins);
                    continue;
                }

                parts[i] = string.Format("{0} = {1}", name, count);
            }
            return string.Join(", ", parts);
        }

        /// <summary>
        /// Maps each category to the header label used in its console line; any value not listed
        /// falls back to "Bosses".
        /// </summary>
        private static string CategoryTitleCompact(BossCategory c)
        {
            switch (c)
            {
                case BossCategory.Keep: return "Keep of the Lead Lord";
                case BossCategory.Oubliette: return "Oubliette";
                case BossCategory.Gungeon: return "Gungeon Proper";
                case BossCategory.Abbey: return "Abbey of the True Gun";
                case BossCategory.Mines: return "Black Powder Mines";
                case BossCategory.RatLair: return "Rat's Lair";
                case BossCategory.Hollow: return "Hollow";
                case BossCategory.RGDepartment: return "R&G Dept.";
                case BossCategory.Forge: return "Forge";
                case BossCategory.BulletHell: return "Bullet Hell";
                case BossCategory.Secret: return "Secret";
                case BossCategory.Mini: return "Mini";
                case BossCategory.Past: return "Past";
                case BossCategory.Custom: return "Custom";
                default: return "Bosses";
            }
        }

        /// <summary>
        /// The trimmed key is looked up in the GUID table first. If it is not found, the trimmed
        /// display name is used, or the key when the display name is null. "shades" and "smiley" in
        /// any case map to "Trigger Twins". An empty result becomes "Boss".
        /// </summary>
        private static string NormalizeBossGroupNameFromKeyOrName(string bossKey, string displayName)
        {
            if (!string.IsNullOrEmpty(bossKey))
            {
                string k = bossKey.Trim();
                string group;
                if (BossGuidToGroup.TryGetValue(k, out group))
                    return group;
            }

            string raw = (displayName ?? bossKey ?? "Boss").Trim();
            string lower = raw.ToLowerInvariant();

            if (lower.Equals("shades", StringComparison.OrdinalIgnoreCase) || lower.Equals("smiley", StringComparison.OrdinalIgnoreCase))
                return "Trigger Twins";
            // The Glitched Lich's internal key, as a snapshot keeps it, names its group.
            if (lower.Equals("glitched_lich", StringComparison.OrdinalIgnoreCase))
                return "Glitched Lich";

            if (!string.IsNullOrEmpty(raw)) return raw;
            return "Boss";
        }

        /// <summary>
        /// A key is vanilla when it is in the GUID table after trimming, or when it equals "Trigger
        /// Twins" or "glitched_lich", ignoring case.
        /// </summary>
        private static bool IsVanillaBossKey(string bossKey)
        {
            if (string.IsNullOrEmpty(bossKey)) return false;
            string k = bossKey.Trim();
            if (BossGuidToGroup.ContainsKey(k)) return true;
            if (k.Equals("Trigger Twins", StringComparison.OrdinalIgnoreCase)) return true;
            if (k.Equals("glitched_lich", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Returns the index of the first matching id. It returns -1 when there is no match, the id
        /// array is null, or reading the array throws.
        /// </summary>
        private static int IndexOfMasterRoundId(int id)
        {
            try
            {
                int[] arr = LoopManager.MASTER_ROUND_IDS;
                if (arr == null) return -1;
                for (int i = 0; i < arr.Length; i++)
                {
                    if (arr[i] == id) return i;
                }
            }
            catch { }
            return -1;
        }
    }
}
