using System;
using System.Reflection;
using HarmonyLib;
using LoopTheGungeon.Core;

namespace LoopTheGungeon.Patches
{
    [HarmonyPatch]
    public static class MidGameSaveWritePatch
    {
        /// <summary>
        /// Static, so the missing-target message is logged at most once per process.
        /// </summary>
        private static bool _loggedMissingTarget;

        /// <summary>
        /// Bind to SaveManager.Save&lt;MidGameSaveData&gt; specifically. The generic
        /// Save signature is (T obj, SaveType, int, uint, SaveSlot?); binding the
        /// concrete instantiation lets us capture the typed midgame data object.
        /// </summary>
        [HarmonyTargetMethod]
        public static MethodBase TargetMethod()
        {
            try
            {
                var save = AccessTools.Method(typeof(SaveManager), "Save");
                // AccessTools.Method finds a method by name only. The result must be the generic
                // definition before MakeGenericMethod can close it over MidGameSaveData.
                if (save == null || !save.IsGenericMethodDefinition)
                {
                    LogMissingOnce("SaveManager.Save<T> not found; midgame save arming disabled.");
                    return null;
                }
                return save.MakeGenericMethod(typeof(MidGameSaveData));
            }
            catch (Exception e)
            {
                LogMissingOnce("Failed to bind SaveManager.Save<MidGameSaveData>: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Harmony binds these parameters by name to the target Save parameters. __result is Save's
        /// return value.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(
            MidGameSaveData obj,
            SaveManager.SaveType saveType,
            int playTimeMin,
            uint versionNumber,
            SaveManager.SaveSlot? overrideSaveSlot,
            bool __result)
        {
            try
            {
                if (!__result) return;                                       // save failed
                if (saveType != SaveManager.MidGameSave) return;             // not mid-game type
                if (obj == null) return;

                // Vanilla save rejects invalid data; mirror that.
                try { if (!obj.IsValid()) return; } catch { return; }

                GameManager gm = GameManager.Instance;
                if (gm == null || gm.IsFoyer) return;                        // never resume the Foyer

                // Skip while a clone transition is already in progress.
                if (LoopManager.CloneInProgress) return;

                // Write a disk-only marker with the current loop count.
                int loops = UnityEngine.Mathf.Max(0, Plugin.GlobalLoopOffset);
                // Reached only after a successful, valid mid-game save outside the Foyer and
                // outside a clone transition.
                LoopManager.ResumeDisk.Mark(loops);
                if (Scaling.DebugSpam)
                {
                    string scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name ?? "";
                    ETGModConsole.Log("<color=#48ff00>[LOOP]</color> <color=#FFFFFF>Midgame Save: disk marker written (Loops=" + loops + ", (Scene=" + scene + ").</color>");
                }
            }
            catch
            {
                // Never let the loop-resume bookkeeping break vanilla save behavior.
            }
        }

        private static void LogMissingOnce(string msg)
        {
            if (_loggedMissingTarget) return;
            _loggedMissingTarget = true;
            ETGModConsole.Log("<color=#f55656>[LOOP]</color> <color=#FFFFFF>" + msg + "</color>");
        }
    }
}
