/*
 * Two Harmony patches. PastDetectionPatch runs before GameManager.LoadCustomLevel and records
 * scene names starting with "fs_" in PastTransitionState. LordOfTheJammedPatch deals with the
 * Super Reaper along two paths. After each SuperReaperController's Start, it destroys that reaper
 * if the config banishes it. ApplyLive handles a live config change: when banished it removes a
 * reaper already on the floor, and otherwise it spawns one if the player's curse is at least 10.
 * For spawning, the prefab is searched for among loaded objects at most once and the result is
 * kept in static fields.
 */
using HarmonyLib;
using UnityEngine;
using System;
using LoopTheGungeon.Core;

namespace LoopTheGungeon.Patches
{
    [HarmonyPatch(typeof(GameManager), nameof(GameManager.LoadCustomLevel))]
    public static class PastDetectionPatch
    {
        [HarmonyPrefix]
        public static void Prefix(string custom)
        {
            // A null or empty scene name is ignored, so StartsWith is never called on null.
            if (string.IsNullOrEmpty(custom)) return;
            // Custom scenes ('fs_') are always classified as intended Past.
            if (!custom.StartsWith("fs_", StringComparison.OrdinalIgnoreCase)) return;
            // The prefix returns void, so the level load always goes ahead; this only stores the
            // flag and the target scene name for whatever reads PastTransitionState.
            LoopTheGungeon.Util.PastTransitionState.GoingToPast = true;
            LoopTheGungeon.Util.PastTransitionState.TargetScene = custom;
        }
    }

    /// <summary>
    /// Destroys the Super Reaper when it is banished in the config. On a live re-enable,
    /// spawns one near the player if the curse already meets the vanilla threshold.
    /// </summary>
    [HarmonyPatch(typeof(SuperReaperController), "Start")]
    public static class LordOfTheJammedPatch
    {
        // Curse value at which vanilla spawns the reaper.
        private const float VanillaCurseThreshold = 10f;

        /// <summary>
        /// Static cache shared by every spawn attempt; it stays null if the one search found
        /// nothing.
        /// </summary>
        private static GameObject _cachedPrefab;
        /// <summary>
        /// Set by the first lookup; once true with an empty cache, later lookups return null
        /// without searching again for as long as these statics live.
        /// </summary>
        private static bool _prefabAttempted;
        private static bool _loggedMissingPrefabOnce;

        [HarmonyPostfix]
        public static void Postfix(SuperReaperController __instance)
        {
            // Runs after vanilla Start for every reaper instance; whether it is destroyed depends
            // only on the config value at that moment.
            ApplyToInstance(__instance);
        }

        public static void ApplyLive()
        {
            try
            {
                if (IsDisabled())
                {
                    // Remove vanilla if a reaper is already on the floor (live sweep).
                    SuperReaperController existing = UnityEngine.Object.FindObjectOfType<SuperReaperController>();
                    if (existing != null)
                    {
                        UnityEngine.Object.Destroy(existing.gameObject);
                        if (Scaling.DebugSpam) ETGModConsole.Log("<color=#f55656>[LOOP]</color> <color=#FFFFFF>Lord of the Jammed banished, for now.</color>");
                    }
                    return;
                }

                // Live enable: spawn if the curse meets the vanilla threshold.
                ForceSpawnIfEligible();
            }
            catch
            {
            }
        }

        private static bool IsDisabled()
        {
            try
            {
                // No loaded config, a different option value, or any exception while reading
                // counts as not banished, so the reaper stays.
                return GunfigManager.gunfig != null && GunfigManager.gunfig.Value("Banish Lord of the Jammed") == "Yeah";
            }
            catch
            {
                return false;
            }
        }

        private static void ApplyToInstance(SuperReaperController inst)
        {
            try
            {
                if (inst == null) return;
                if (!IsDisabled()) return;

                UnityEngine.Object.Destroy(inst.gameObject);
            }
            catch
            {
            }
        }

        private static void ForceSpawnIfEligible()
        {
            try
            {
                GameManager gm = GameManager.Instance;
                // Never spawns in the Foyer or when no GameManager exists.
                if (gm == null || gm.IsFoyer) return;

                // Spawning stops here if a reaper already exists, so live re-enabling never adds a
                // second one.
                if (UnityEngine.Object.FindObjectOfType<SuperReaperController>() != null) return;

                PlayerController player = gm.PrimaryPlayer;
                if (player == null || player.stats == null) return;

                float curse = 0f;
                // A failed stat read gives 0, which is below the threshold and so cancels the
                // spawn.
                try { curse = player.stats.GetStatValue(PlayerStats.StatType.Curse); }
                catch { curse = 0f; }

                // Example: curse 9.5 returns here; curse 10 or above goes on to spawn.
                if (curse < VanillaCurseThreshold) return;

                GameObject superReaperPrefab = GetSuperReaperPrefabCached();
                // A missing prefab leaves spawning to the game's own logic.
                if (superReaperPrefab == null) return;

                // The spawn point is the player's centre shifted 2 units along x.
                Vector3 pos = player.CenterPosition.ToVector3ZisY();
                pos.x += 2;

                GameObject superReaper = UnityEngine.Object.Instantiate<GameObject>(superReaperPrefab, pos, Quaternion.identity);
                if (superReaper != null)
                {
                    // Instantiate keeps the prefab's active state, so the copy is forced active in
                    // case the prefab was stored inactive.
                    try { superReaper.SetActive(true); } catch { }
                }

                if (Scaling.DebugSpam) ETGModConsole.Log("<color=#f55656>[LOOP]</color> <color=#FFFFFF>Lord of the Jammed beckoned.</color>");
            }
            catch
            {
            }
        }

        private static GameObject GetSuperReaperPrefabCached()
        {
            if (_cachedPrefab != null) return _cachedPrefab;
            if (_prefabAttempted) return null;
            _prefabAttempted = true;

            _cachedPrefab = FindLoadedSuperReaperPrefab();

            if (_cachedPrefab == null && !_loggedMissingPrefabOnce && Scaling.DebugSpam)
            {
                _loggedMissingPrefabOnce = true;
                ETGModConsole.Log("<color=#AAAAAA>[LOOP]</color> <color=#FFFFFF>LOTJ live-enable: no loaded SuperReaper prefab found; vanilla will spawn it normally when it can.</color>");
            }

            return _cachedPrefab;
        }

        /// <summary>
        /// Find the boss prefab without Resources.Load.
        /// Resources.FindObjectsOfTypeAll returns loaded UnityEngine.Object instances,
        /// including prefabs in memory that are not scene instances.
        /// </summary>
        private static GameObject FindLoadedSuperReaperPrefab()
        {
            try
            {
                SuperReaperController[] all = Resources.FindObjectsOfTypeAll<SuperReaperController>();
                if (all == null || all.Length == 0) return null;

                for (int i = 0; i < all.Length; i++)
                {
                    SuperReaperController ctrl = all[i];
                    if (ctrl == null) continue;
                    GameObject go = ctrl.gameObject;
                    if (go == null) continue;
                    // Prefab assets held in memory have no valid scene, while placed instances
                    // belong to a loaded scene; the first controller without a scene is taken as
                    // the prefab.
                    if (!go.scene.IsValid())
                    {
                        return go;
                    }
                }
            }
            catch
            {
            }

            return null;
        }
    }
}
