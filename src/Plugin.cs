/*
 * Entry point for the BepInEx plugin. Awake builds the save and scene handlers, subscribes them
 * and other components to scene loads and post-dungeon-generation events, loads stored config and
 * any pending resume, and applies Harmony patches. Work that needs a started GameManager (Gunfig,
 * content init, console commands) waits until the GMStart callback. Each step has its own
 * try/catch, so one failure is logged and later steps still run. OnDestroy undoes the
 * subscriptions and resets global state as far as it can, and the static helpers let other code
 * run coroutines on this MonoBehaviour.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using BepInEx;
using Dungeonator;
using Alexandria.DungeonAPI;
using HarmonyLib;
using LoopTheGungeon.Config;
using LoopTheGungeon.Console;
using LoopTheGungeon.Content;
using LoopTheGungeon.Core;
using LoopTheGungeon.Util;
using LoopTheGungeon.Visuals;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LoopTheGungeon
{
    /// <summary>
    /// BepInEx loads these plugins before this one and will not load this one if any of them is
    /// missing.
    /// </summary>
    [BepInDependency("etgmodding.etg.mtgapi", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("alexandria.etgmod.alexandria", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("pretzel.etg.gunfig", BepInDependency.DependencyFlags.HardDependency)]
    [BepInPlugin("welvolix.etg.loopthegungeon", "Loop The Gungeon", "1.1.5")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// These constants repeat the literals in the BepInPlugin attribute and must be kept in
        /// step with them by hand. GUID is also the Harmony ID.
        /// </summary>
        public const string GUID = "welvolix.etg.loopthegungeon";
        public const string NAME = "Loop The Gungeon";
        public const string VERSION = "1.1.5";

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only when it still points to this object. The
        /// static coroutine helpers do nothing while it is null.
        /// </summary>
        public static Plugin Instance;
        public static Harmony HarmonyInstance;
        public static int GlobalLoopOffset = -1;

        /// <summary>
        /// Static, unlike the instance flags below, so console commands are registered once per
        /// process even if a second plugin object runs GMStart.
        /// </summary>
        static bool _commandsRegistered = false;

        bool _patched = false;
        bool _hooksInstalled = false;

        SceneHandler _sceneHandler;
        SaveHandler _saveHandler;

        private void Awake()
        {
            // Reset on every Awake, so any value left over in the static field is discarded.
            GlobalLoopOffset = -1;

            Instance = this;
            _saveHandler = new SaveHandler();
            // SceneHandler takes the save handler, so it is created second. Both must exist before
            // InstallHooksOnce, which builds a delegate from _sceneHandler.OnSceneLoaded.
            _sceneHandler = new SceneHandler(_saveHandler);

            try { InstallHooksOnce(); }
            catch (Exception ex) { Logger.LogError("[" + NAME + "] Hook install failed: " + ex); }

            try
            {
                DataStorage.Init();
                // Runs only if DataStorage.Init did not throw, because both calls share one try
                // block.
                _saveHandler.TryRestorePendingResumeFromDisk();
            }
            catch (Exception ex) { Logger.LogError("[" + NAME + "] Config init failed: " + ex); }

            try { TryApplyHarmonyPatches(); }
            catch (Exception ex) { Logger.LogError("[" + NAME + "] Harmony patching failed: " + ex); }
        }

        private void InstallHooksOnce()
        {
            if (_hooksInstalled) return;
            // The flag is set before subscribing, so a failed subscription is logged rather than
            // retried. OnDestroy still removes all of the subscriptions.
            _hooksInstalled = true;

            try { SceneManager.sceneLoaded += _sceneHandler.OnSceneLoaded; }
            catch (Exception ex) { Logger.LogError("[" + NAME + "] sceneLoaded hook failed: " + ex); }

            try { DungeonHooks.OnPostDungeonGeneration += LoopManager.OnPostDungeonGeneration; }
            catch (Exception ex) { Logger.LogError("[" + NAME + "] OnPostDungeonGeneration LoopManager hook failed: " + ex); }

            try { DungeonHooks.OnPostDungeonGeneration += ForgeHandler.OnPostDungeonGeneration; }
            catch (Exception ex) { Logger.LogError("[" + NAME + "] OnPostDungeonGeneration ForgeHandler hook failed: " + ex); }

            try { DungeonHooks.OnPostDungeonGeneration += MasteryShrine.OnPostDungeonGeneration; }
            catch (Exception ex) { Logger.LogError("[" + NAME + "] OnPostDungeonGeneration MasteryShrine hook failed: " + ex); }
        }

        public void Start()
        {
            // GMStart is deferred until the GameManager is ready.
            ETGModMainBehaviour.WaitForGameManagerStart(GMStart);
        }

        void GMStart(GameManager g)
        {
            // A null GameManager skips all session setup, including command registration.
            if (g == null) return;

            // Make sure a single global driver can refresh enemies/shops even when
            // no level generation happens.
            try { ScalingRefresh.EnsureDriver(); } catch { }

            try { GunfigManager.Init(); }
            catch (Exception ex) { Logger.LogError("[" + NAME + "] Gunfig init failed: " + ex); }

            try { LoopTheGungeon.Content.MasterRoundHell.Init(); }
            catch (Exception ex) { Logger.LogError("[" + NAME + "] MasterRoundHell.Init failed: " + ex); }

            IntroWave.LogIntro("Loop The Gungeon started LOoOoping!");

            // Allow the once-per-session reset notice only for genuine fresh starts.
            if (!LoopManager.IsResumeFlow())
                LoopManager.ResetNoticeEmitted = false;

            // The guard is set before registering, so a registration that throws is not attempted
            // again.
            if (!_commandsRegistered)
            {
                _commandsRegistered = true;
                try { ConsoleCommands.RegisterCommands(); }
                catch (Exception ex) { Logger.LogError($"[{NAME}] RegisterDebugCommands failed: {ex}"); }

                try
                {
                    // Console input under the "loop" group is routed to HandleDevCommand.
                    ETGModConsole.Commands.AddGroup("loop", ConsoleCommands.HandleDevCommand);
                }
                catch (Exception ex) { Logger.LogError($"[{NAME}] AddGroup(loop) failed: {ex}"); }
            }
        }

        /// <summary>
        /// Harmony patches. Called from Awake. Guarded so we don't patch twice.
        /// </summary>
        void TryApplyHarmonyPatches()
        {
            // _patched becomes true only after the explicit patch and PatchAll both finish. If an
            // exception is thrown first, it stays false.
            if (_patched) return;

            try
            {
                HarmonyInstance = new Harmony(GUID);

                // Explicitly patch the character select loader.
                var method = typeof(GameManager).GetMethod(
                    "DelayedLoadCharacterSelect",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                if (method == null)
                {
                    // A missing method is only logged, and PatchAll below still runs.
                    Logger.LogError("[Loop The Gungeon] Patch FAIL: GameManager.DelayedLoadCharacterSelect not found.");
                }
                else
                {
                    // LoopManager.SaveAndQuitBoundary runs as a prefix before every call to
                    // DelayedLoadCharacterSelect.
                    HarmonyInstance.Patch(
                        method,
                        prefix: new HarmonyMethod(typeof(LoopManager), "SaveAndQuitBoundary")
                    );
                }

                // Patch everything else the assembly has declared.
                HarmonyInstance.PatchAll(Assembly.GetExecutingAssembly());

                Logger.LogInfo("Harmony patching OK.");
                _patched = true;
            }
            catch (Exception ex)
            {
                Logger.LogError($"[{NAME}] Harmony patching FAILED: {ex}");
            }
        }

        /// <summary>
        /// Coroutines are stopped first, then event subscriptions are removed, then global caches
        /// and visuals are reset. Each cleanup call swallows its own exceptions, so one failure
        /// does not stop the rest.
        /// </summary>
        private void OnDestroy()
        {
            try { _saveHandler?.StopCoroutines(); } catch { }
            try { _sceneHandler?.StopCoroutines(); } catch { }

            // Remove hooks/events
            if (_hooksInstalled)
            {
                // Each removal mirrors a subscription made in InstallHooksOnce. The flag keeps a
                // second OnDestroy from unsubscribing again.
                _hooksInstalled = false;

                if (_sceneHandler != null)
                    SceneManager.sceneLoaded -= _sceneHandler.OnSceneLoaded;

                DungeonHooks.OnPostDungeonGeneration -= LoopManager.OnPostDungeonGeneration;
                DungeonHooks.OnPostDungeonGeneration -= ForgeHandler.OnPostDungeonGeneration;
                DungeonHooks.OnPostDungeonGeneration -= MasteryShrine.OnPostDungeonGeneration;
            }

            // This check keeps a newer plugin object that is already in Instance from being
            // cleared.
            if (Instance == this) Instance = null;

            // Best-effort cleanup for heavy global side effects
            try { ProjectileSpeedScaler.RestoreBaselineNow(); } catch { }
            try { ButtonSpritesOverride.ClearRuntimeCaches(destroyUnityObjects: true); } catch { }
            try
            {
                LoopManager.ResetMasteryShrineRuntime();
                ShrineSpritesOverride.TryResetMasteryShrineVisuals();
                ShrineSpritesOverride.ClearRuntimeCaches(destroyUnityObjects: true);
            }
            catch { }
        }

        /// <summary>
        /// The reference is set to null only when there is a live Instance. If Instance is null, c
        /// keeps its value.
        /// </summary>
        internal static void StopAndNull(ref Coroutine c)
        {
            if (c != null && Instance != null)
            {
                try { Instance.StopCoroutine(c); } catch { }
                c = null;
            }
        }

        /// <summary>
        /// Returns null when there is no plugin object or StartCoroutine throws, so callers must
        /// handle a null Coroutine.
        /// </summary>
        internal static Coroutine StartGlobalCoroutine(IEnumerator e)
        {
            if (Instance == null) return null;
            try { return Instance.StartCoroutine(e); }
            catch { return null; }
        }

        internal void ClearResumeAnnouncement()
        {
            try { _saveHandler?.ClearResumeAnnouncement(); } catch { }
        }

        internal void ArmResumeAnnouncementIfNeeded()
        {
            try { _saveHandler?.ArmResumeAnnouncementIfNeeded(); } catch { }
        }

        /// <summary>
        /// Any exception from SaveHandler is treated as "do not suppress".
        /// </summary>
        public static bool ShouldSuppressResumeArming()
        {
            try { return SaveHandler.ShouldSuppressResumeArming(); }
            catch { return false; }
        }
    }
}
