using HarmonyLib;

using LoopTheGungeon.Core;

namespace LoopTheGungeon.Patches
{
    /*
     * Observes other mod or vanilla permanent enemy health increases after loop scaling has applied to an actor.
     */
    [HarmonyPatch(typeof(HealthHaver), "SetHealthMaximum")]
    internal static class HealthHaverSetHealthMaximumPatch
    {
        /// <summary>
        /// Runs after every SetHealthMaximum call, from any caller, and passes the HealthHaver to
        /// HealthScaler.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(HealthHaver __instance)
        {
            HealthScaler.ObserveExternalMaximumChange(__instance);
        }
    }
}
