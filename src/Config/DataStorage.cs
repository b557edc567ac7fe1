using System;
using System.IO;
using UnityEngine;

namespace LoopTheGungeon.Config
{
    /// <summary>
    /// Manages persistent storage for mod data outside the game files.
    /// Resumable runs are stored in the global ETGMod resources folder, not beside the DLL.
    /// </summary>
    public static class DataStorage
    {
        private static readonly string DataPath = Path.Combine(ETGMod.ResourcesDirectory, "data.loopthegungeon.json");
        /// <summary>
        /// Sibling of the data file in the same folder, so the final rename stays within one
        /// directory.
        /// </summary>
        private static readonly string TempPath = DataPath + ".tmp";
        /// <summary>
        /// Serializes Load and Save; Load calls Save only after releasing it.
        /// </summary>
        private static readonly object _ioLock = new object();

        [Serializable]
        public class Data
        {
            public bool DebugMode = false;
            public int SavedLoopOffset = 0;
            public bool ResumePending = false;
            public string ResumeRunGuid = string.Empty;
            public string ResumeOfferedMasteries = string.Empty;
            public string ResumeRunSummary = string.Empty;
        }

        public static Data DataStore = new Data();
        /// <summary>
        /// The cached flag behind DebugMode. Save copies it into DataStore.DebugMode, so setting
        /// DataStore.DebugMode directly is overwritten on the next save.
        /// </summary>
        private static bool _debugMode = false;

        /// <summary>
        /// Cheap read of the cached debug flag. Safe on each tick.
        /// </summary>
        public static bool DebugMode
        {
            get
            {
                try { return _debugMode; }
                catch { return false; }
            }
        }

        public static void Init()
        {
            Load();
        }

        /// <summary>
        /// A missing or blank file yields defaults, which are then written out.
        /// </summary>
        public static void Load()
        {
            bool needsPersist = false;
            try
            {
                lock (_ioLock)
                {
                    if (!File.Exists(DataPath))
                    {
                        DataStore = new Data();
                        needsPersist = true;
                    }
                    else
                    {
                        string json = File.ReadAllText(DataPath);
                        if (string.IsNullOrEmpty(json) || json.Trim().Length == 0)
                        {
                            DataStore = new Data();
                            needsPersist = true;
                        }
                        else
                        {
                            DataStore = JsonUtility.FromJson<Data>(json) ?? new Data();
                        }
                    }

                    // Replaces null resume strings with empty ones, so readers never see null.
                    Normalize();
                    _debugMode = DataStore.DebugMode;
                }

                if (needsPersist)
                {
                    Save();
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[Loop The Gungeon] Failed to load persistent data: {e}");
                // The fallback is in memory only; this path does not save, so the unreadable file
                // stays on disk until the next Save.
                DataStore = new Data();
                Normalize();
                _debugMode = DataStore.DebugMode;
            }
        }

        /// <summary>
        /// Lightweight re-read of just the DebugMode flag from disk, for callers that
        /// need to react to out-of-band changes to data.loopthegungeon.json (for instance
        /// another mod or the user editing the file directly). A missing or empty file
        /// is ignored; on any read failure the cached value is left in place.
        /// </summary>
        public static void ReloadDebugMode()
        {
            try
            {
                if (!File.Exists(DataPath))
                    return;

                string json = File.ReadAllText(DataPath);
                if (string.IsNullOrEmpty(json) || json.Trim().Length == 0)
                    return;

                // A null parse leaves the cached flag as it was.
                Data parsed = JsonUtility.FromJson<Data>(json);
                if (parsed == null)
                    return;

                _debugMode = parsed.DebugMode;
            }
            catch (Exception e)
            {
                Debug.LogError($"[Loop The Gungeon] Failed to reload debug mode: {e}");
            }
        }

        public static void Save()
        {
            try
            {
                lock (_ioLock)
                {
                    if (DataStore == null)
                        DataStore = new Data();

                    Normalize();
                    // The cached flag wins over whatever DataStore.DebugMode holds.
                    DataStore.DebugMode = _debugMode;
                    string json = JsonUtility.ToJson(DataStore, true);

                    // Write to a sibling temp file first, then rename it over the real
                    // file, so an interrupted write does not leave a torn or empty file.
                    File.WriteAllText(TempPath, json);
                    ReplaceAtomic(TempPath, DataPath);
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[Loop The Gungeon] Failed to save persistent data: {e}");
                try
                {
                    // Removes a leftover temp file so it is not mistaken for current data.
                    if (File.Exists(TempPath))
                    {
                        File.Delete(TempPath);
                    }
                }
                catch { /* cleanup best-effort */ }
            }
        }

        /// <summary>
        /// Dump any in-progress run state. Safe to call on any tick.
        /// </summary>
        public static void ClearResume()
        {
            // Resets only the resume fields and keeps DebugMode. Save reports its own failures.
            try
            {
                if (DataStore == null)
                    DataStore = new Data();

                DataStore.ResumePending = false;
                DataStore.SavedLoopOffset = 0;
                DataStore.ResumeRunGuid = string.Empty;
                DataStore.ResumeOfferedMasteries = string.Empty;
                DataStore.ResumeRunSummary = string.Empty;
                Save();
            }
            catch (Exception e)
            {
                Debug.LogError($"[Loop The Gungeon] Failed to clear resume data: {e}");
            }
        }

        private static void Normalize()
        {
            if (DataStore == null)
                DataStore = new Data();

            if (DataStore.ResumeRunGuid == null)
                DataStore.ResumeRunGuid = string.Empty;
            if (DataStore.ResumeOfferedMasteries == null)
                DataStore.ResumeOfferedMasteries = string.Empty;
            if (DataStore.ResumeRunSummary == null)
                DataStore.ResumeRunSummary = string.Empty;
        }

        /// <summary>
        /// Uses File.Replace when the destination exists. Otherwise, or if Replace throws, it
        /// deletes and moves, and between those two steps only the temp file holds the data.
        /// </summary>
        private static void ReplaceAtomic(string tempPath, string destinationPath)
        {
            if (File.Exists(destinationPath))
            {
                try
                {
                    File.Replace(tempPath, destinationPath, null);
                    return;
                }
                catch
                {
                    // Fall through to delete+move for older runtimes/filesystems.
                }
            }

            // Checked again because Replace may have thrown before the destination was touched.
            if (File.Exists(destinationPath))
                File.Delete(destinationPath);
            File.Move(tempPath, destinationPath);
        }
    }
}
