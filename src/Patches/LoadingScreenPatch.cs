/*
 * Rewrites the foyer preloader's loading label after the preloader wakes. When the one-shot
 * LoadingScreenState flag is set, it clears the flag, plays the throbber animation in reverse and
 * shows a random loop message. Otherwise it shows a random tip on about one load in a hundred.
 * Both paths turn off localization so the label keeps the literal text.
 */
using Alexandria.ItemAPI;
using HarmonyLib;
using static LoopTheGungeon.Core.LoopManager;
using UnityEngine;

namespace LoopTheGungeon.Patches
{
    [HarmonyPatch(typeof(FoyerPreloader), "Awake")]
    internal static class LoadingScreenPatch
    {
        /// <summary>
        /// Picked with Random.Range, whose integer upper bound is exclusive, so every entry can
        /// appear.
        /// </summary>
        private static readonly string[] LoopMessages = new string[]
        {
            "Back you go...",
            "The Gungeon remembers...",
            "The loop continues...",
            "Reloading The Gungeon...",
            "Back to the beginning...",
            "Duct taping timeline...",
            "Back to the start...",
            "*Mods breaking*"
        };

        private static readonly string[] LoadingHints = new string[]
        {
    "Not every chest is a mimic, but it could be.",
    "Switching to your pistol is faster than reloading",
    "Dodge rolling solves more problems than you think",
    "Blanking early is better than blanking never",
    "Bello believes in impulse purchases."
};

        [HarmonyPostfix]
        static void Postfix(FoyerPreloader __instance)
        {
            if (!__instance) return;

            // The flag is cleared here, so only the next preloader Awake after it is set gets the
            // loop message.
            if (LoadingScreenState.UseCustomLoadScreenOnce)
            {
                LoadingScreenState.UseCustomLoadScreenOnce = false;

                TryReverseVanillaThrobber(__instance);
                __instance.LoadingLabel.Text = LoopMessages[UnityEngine.Random.Range(0, LoopMessages.Length)];
                __instance.LoadingLabel.IsLocalized = false;
                return;
            }

            if (!__instance.LoadingLabel) return;

            // Random.value lies in [0,1], so the tip replaces the default text on roughly 1% of
            // loads.
            if (UnityEngine.Random.value < 0.01 && LoadingHints != null && LoadingHints.Length > 0)
            {
                __instance.LoadingLabel.Text = LoadingHints[UnityEngine.Random.Range(0, LoadingHints.Length)];
                __instance.LoadingLabel.IsLocalized = false;
            }
        }

        /// <summary>
        /// Changes the throbber's sprite animation from auto-run to an endless reverse loop. Any
        /// exception, such as from a missing Throbber, is swallowed.
        /// </summary>
        private static void TryReverseVanillaThrobber(FoyerPreloader p)
        {
            try
            {
                if (!p) return;

                var anim = p.Throbber.GetComponent<dfSpriteAnimation>();
                if (!anim) return;

                anim.AutoRun = false;
                anim.LoopType = dfTweenLoopType.Loop;
                anim.PlayReverse();
            }
            catch
            {
            }
        }
    }
}
