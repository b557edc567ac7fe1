/*
 * Filters known noisy Unity log lines out of the log source, but only while a flag is set. The
 * prefix on the Unity log callback drops any message that contains one of the listed substrings.
 * When the flag is off, every message passes through.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using UnityEngine;

namespace LoopTheGungeon.Patches
{
    internal static class UnityLogSpamSuppressor
    {
        /// <summary>
        /// False by default, so nothing is filtered until other code sets it.
        /// </summary>
        internal static bool SuppressTimeTubeSpam;

        private static readonly string[] UnitySpam = new[]
        {
            "Dimensions of color surface does not match dimensions of depth surface",
            "Returning valid boss",
            "Assigning FIREPLACE",
            "Assigning METADATA",
            "No prior injection",
            "Adding valid boss",
            "C <= boss quality",
            "B <= boss quality",
            "A <= boss quality",
            "S <= boss quality",
        };

        [HarmonyPatch(typeof(UnityLogSource), "OnUnityLogMessageReceived")]
        private static class Patch_UnityLogSource_OnUnityLogMessageReceived
        {
            private static bool Prefix(string message, string stackTrace, LogType type)
            {
                if (!SuppressTimeTubeSpam) return true;
                if (string.IsNullOrEmpty(message)) return true;

                for (int i = 0; i < UnitySpam.Length; i++)
                {
                    string sig = UnitySpam[i];
                    if (string.IsNullOrEmpty(sig)) continue;
                    // Ordinal, case-sensitive substring match. Returning false skips the original
                    // handler, so the message never reaches the log.
                    if (message.IndexOf(sig, StringComparison.Ordinal) >= 0)
                    {
                        return false;
                    }
                }
                return true;
            }
        }
    }
}
