using HarmonyLib;
using LoopTheGungeon.Core;

namespace LoopTheGungeon.Enemies
{
    /// <summary>
    /// Counts boss kills for the run summary: each boss that dies outside the Breach is recorded
    /// under its EnemyGuid and display name.
    /// </summary>
    [HarmonyPatch(typeof(HealthHaver), "Die")]
    internal static class BossKillTracker
    {
        [HarmonyPostfix]
        private static void Postfix(HealthHaver __instance)
        {
            try
            {
                if (__instance == null || !__instance.IsBoss) return;
                var actor = __instance.aiActor;
                if (actor == null) return;
                if (!RunSummary.ShouldTrackBosses()) return;
                RunSummary.RecordBossKill(actor.EnemyGuid, actor.GetActorName());
            }
            catch { }
        }
    }

    /// <summary>
    /// Counts the Resourceful Rat's punchout as won, once per punchout controller.
    /// </summary>
    [HarmonyPatch(typeof(PunchoutController), "DoWinFade")]
    internal static class RatPunchoutWinTracker
    {
        [HarmonyPostfix]
        private static void Postfix(PunchoutController __instance)
        {
            try
            {
                if (__instance == null) return;
                if (!RunSummary.ShouldTrackBosses()) return;
                RunSummary.RecordRatPunchoutWin(__instance.GetInstanceID());
            }
            catch { }
        }
    }
}
