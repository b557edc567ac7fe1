/*
 * Postfixes the ModifiedPrice getter of the base shop items and of the library's custom shop
 * items. Each coin price is multiplied by 1 + per-loop rate × loop count. Both postfixes use last
 * priority, so they scale the price after earlier postfixes have adjusted it. With debug spam on,
 * each item logs a change once per distinct before/after/loop combination. This is tracked by a
 * marker component added to the item's GameObject, so repeated reads of the getter don't flood the
 * console.
 */
#nullable disable
using Alexandria.NPCAPI;
using HarmonyLib;
using LoopTheGungeon.Core;
using UnityEngine;
using static ShopItemController;

namespace LoopTheGungeon.Patches
{

    [HarmonyPatch(typeof(ShopItemController), "get_ModifiedPrice")]
    internal static class ShopItemControllerModifiedPriceScale
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(ShopItemController __instance, ref int __result)
        {
            // Free or negative prices are left alone, and so is every price at loop 0.
            if (__result <= 0) return;
            if (__instance == null) return;

            int loops = Mathf.Max(0, Plugin.GlobalLoopOffset);
            if (loops <= 0) return;

            // Only coin prices scale; other currencies keep their price.
            if (__instance.CurrencyType != ShopItemController.ShopCurrencyType.COINS) return;

            float perLoop = GunfigManager.GetShopPricingPerLoop();
            if (perLoop <= 0f) return;

            float mult = 1f + (perLoop * loops);
            if (mult <= 1.0f) return;

            int before = __result;
            // Ceiling after rounding to four places, with a floor of 1. A base of 15 at rate 0.05
            // with 2 loops gives ×1.1 and 16.5, which becomes 17.
            __result = Mathf.Max(1, Mathf.CeilToInt((float)System.Math.Round(before * mult, 4)));

            if (Scaling.DebugSpam && before != __result)
            {
                var go = __instance.gameObject;
                if (go != null)
                {
                    var marker = go.GetComponent<PriceLogMarker>();
                    if (marker == null) marker = go.AddComponent<PriceLogMarker>();

                    // Skips the log when this item already reported the same values. A change in
                    // loops or base price logs again.
                    if (marker.Logged && marker.LastBefore == before && marker.LastAfter == __result && marker.LastLoops == loops)
                    {
                        return;
                    }

                    marker.Logged = true;
                    marker.LastBefore = before;
                    marker.LastAfter = __result;
                    marker.LastLoops = loops;
                    ETGModConsole.Log($"<color=#48ff00>[LOOP]</color> <color=#FFFFFF>Shop price scaled: {before} -> {__result} (x{mult:0.###}, Loop {loops})</color>");
                }
            }
        }

        /// <summary>
        /// Per-GameObject record of the last price change that was logged.
        /// </summary>
        private sealed class PriceLogMarker : MonoBehaviour
        {
            public bool Logged;
            public int LastBefore;
            public int LastAfter;
            public int LastLoops;
        }
    }

    /// <summary>
    /// Applies the same scaling to the library's custom shop items, which use their own currency
    /// enum.
    /// </summary>
    [HarmonyPatch(typeof(CustomShopItemController), "get_ModifiedPrice")]
    internal static class CustomShopItemControllerModifiedPriceScale
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(CustomShopItemController __instance, ref int __result)
        {
            if (__instance == null) return;
            if (__result <= 0) return;

            int loops = Mathf.Max(0, Plugin.GlobalLoopOffset);
            if (loops <= 0) return;

            if (__instance.CurrencyType != Alexandria.NPCAPI.CustomShopItemController.ShopCurrencyType.COINS) return;

            float perLoop = GunfigManager.GetShopPricingPerLoop();
            if (perLoop <= 0f) return;

            float mult = 1f + (perLoop * loops);
            if (mult <= 1.0f) return;

            int before = __result;
            __result = Mathf.Max(1, Mathf.CeilToInt((float)System.Math.Round(before * mult, 4)));

            if (Scaling.DebugSpam && before != __result)
                LogOncePerItem(__instance, before, __result, loops, $"<color=#48ff00>[LOOP]</color> <color=#FFFFFF>Custom shop price scaled: {before} -> {__result} (x{mult:0.###}, Loop {loops})</color>");
        }

        /// <summary>
        /// Same once-per-values logging as the base shop patch. It is wrapped so that a failure
        /// never affects the returned price.
        /// </summary>
        private static void LogOncePerItem(CustomShopItemController inst, int before, int after, int loops, string msg)
        {
            try
            {
                var go = inst.gameObject;
                if (go == null) return;

                PriceLogMarker marker = go.GetComponent<PriceLogMarker>();
                if (marker == null) marker = go.AddComponent<PriceLogMarker>();

                if (marker.Logged && marker.LastBefore == before && marker.LastAfter == after && marker.LastLoops == loops)
                    return;

                marker.Logged = true;
                marker.LastBefore = before;
                marker.LastAfter = after;
                marker.LastLoops = loops;

                ETGModConsole.Log(msg);
            }
            catch
            {
            }
        }

        /// <summary>
        /// A separate nested type, so its markers are independent of the base shop patch's markers
        /// on the same GameObject.
        /// </summary>
        private sealed class PriceLogMarker : MonoBehaviour
        {
            public bool Logged;
            public int LastBefore;
            public int LastAfter;
            public int LastLoops;
        }
    }
}
