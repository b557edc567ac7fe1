/*
 * Scales the offers of the Vampire and Synergrace NPCs by the loop count through two parallel
 * pipelines of the same shape. For each NPC, a postfix on PlayMakerFSM.Start finds the NPC's
 * "Dungeon FSM" by object name and registers its int variable named npcNumber1 in a static
 * dictionary keyed by the FsmInt instance. A prefix on the FsmInt.Value setter then rewrites
 * writes to a registered variable while the best active player is in a room containing that NPC.
 * The stored value becomes an anchored base times 1 + per-loop rate × loops, rounded up.
 * Per-variable state lasts until the clear methods run, and the patches and room scans swallow
 * exceptions so the game's own set still goes through.
 */
using System;
using System.Collections.Generic;
using Dungeonator;
using HutongGames.PlayMaker;
using UnityEngine;
using HarmonyLib;
using LoopTheGungeon.Core;

namespace LoopTheGungeon.Patches
{
    /// <summary>
    /// Holds per-variable state for the Vampire offer; every member is static, so state is shared
    /// across all Vampire FSMs until ClearVampireOfferState runs.
    /// </summary>
    internal static class VampireOfferState
    {
        /// <summary>
        /// Base is the raw offer anchored from the first candidate value seen, and HasBase says
        /// whether it is set; the Last* fields and NextLogRealtime serve only the debug log
        /// throttle.
        /// </summary>
        internal sealed class VarState
        {
            public int Base;
            public bool HasBase;
            public int LastDesired;
            public int LastLoops;
            public float LastMult;
            public float NextLogRealtime;
        }

        /// <summary>
        /// Keyed by FsmInt reference, so each spawned Vampire's variable gets its own entry;
        /// entries are added by the Start postfix and removed only by a full clear.
        /// </summary>
        private readonly static Dictionary<FsmInt, VarState> _vars = new Dictionary<FsmInt, VarState>(32);

        internal static void ClearVampireOfferState()
        {
            // After a clear no variable is tracked until a Vampire FSM's Start registers one
            // again, and scaling then waits for a candidate raw value to anchor a new base.
            try { _vars.Clear(); } catch { }
        }

        internal static bool TryGet(FsmInt v, out VarState st) => _vars.TryGetValue(v, out st);

        /// <summary>
        /// Registering a variable twice keeps its existing state, including any anchored base.
        /// </summary>
        internal static VarState GetOrCreate(FsmInt v)
        {
            if (!_vars.TryGetValue(v, out var st))
            {
                st = new VarState();
                _vars[v] = st;
            }
            return st;
        }

        /// <summary>
        /// Exact, case-sensitive match on the variable name.
        /// </summary>
        internal static bool LooksLikeVampireVarName(string name)
            => string.Equals(name, "npcNumber1", StringComparison.Ordinal);

        /// <summary>
        /// Scans every TalkDoerLite in the room on each call and matches object names by
        /// case-insensitive substring, so names carrying extra text around the match still count;
        /// null rooms, missing lists, destroyed components and exceptions all yield false.
        /// </summary>
        internal static bool RoomHasVampire(RoomHandler room)
        {
            try
            {
                if (room == null) return false;
                var talkDoers = room.GetComponentsAbsoluteInRoom<TalkDoerLite>();
                if (talkDoers == null) return false;

                for (int i = 0; i < talkDoers.Count; i++)
                {
                    TalkDoerLite t = talkDoers[i];
                    if (!t) continue;

                    string n = t.gameObject != null ? t.gameObject.name : null;
                    if (string.IsNullOrEmpty(n)) continue;

                    if (n.IndexOf("NPC_Vampire(Clone)", StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Only these exact values can anchor a base; any other value written before a base exists
        /// is left untouched.
        /// </summary>
        internal static bool LooksLikeRawVampireOffer(int v)
        {
            // Candidate offer values (base scale): 20, 24, 28, 30, 32
            switch (v)
            {
                case 20:
                case 24:
                case 28:
                case 30:
                case 32:
                    return true;
            }
            return false;
        }
    }


    /// <summary>
    /// This postfix runs on every PlayMakerFSM.Start, so it filters early: the FSM must be named
    /// "Dungeon FSM" and sit on an object whose name contains the Vampire clone name.
    /// </summary>
    [HarmonyPatch(typeof(PlayMakerFSM), "Start")]
    internal static class PlayMakerFSM_Start_RegisterVampireOfferVars
    {
        /// <summary>
        /// Lowest Harmony priority, so this runs after other patches' postfixes on the same method.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(PlayMakerFSM __instance)
        {
            try
            {
                if (__instance == null || __instance.Fsm == null) return;

                GameObject go = __instance.gameObject;
                if (!go) return;

                string fsmName = __instance.FsmName ?? string.Empty;
                if (!string.Equals(fsmName, "Dungeon FSM", StringComparison.Ordinal)) return;

                string goName = go.name ?? string.Empty;
                bool isVamp = goName.IndexOf("NPC_Vampire(Clone)", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!isVamp) return;

                // Null-safe walk of the FSM's int variables; only npcNumber1 is registered, and
                // that registration is what later lets the setter prefix act on it.
                var vars = __instance.Fsm.Variables;
                var ints = vars != null ? vars.IntVariables : null;
                if (ints == null) return;

                for (int i = 0; i < ints.Length; i++)
                {
                    var v = ints[i];
                    if (v == null) continue;
                    if (!VampireOfferState.LooksLikeVampireVarName(v.Name)) continue;

                    VampireOfferState.GetOrCreate(v);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Prefix on the FsmInt.Value setter; because value is taken by ref, assigning it changes what
    /// the setter stores.
    /// </summary>
    [HarmonyPatch(typeof(FsmInt), nameof(FsmInt.Value), MethodType.Setter)]
    internal static class FsmInt_SetValue_EnforceVampireOffer
    {
        /// <summary>
        /// Lowest priority, so among prefixes this one runs last and sees the value as left by any
        /// earlier prefixes.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(FsmInt __instance, ref int value)
        {
            try
            {
                if (__instance == null) return;

                // Only enforce on the Vampire variables we have tracked (npcNumber1).
                if (!VampireOfferState.TryGet(__instance, out var st)) return;

                // Room/type gate: only in rooms Vampire is present.
                var pc = GameManager.HasInstance ? GameManager.Instance.BestActivePlayer : null;
                // The gate uses the best active player's current room, not the FSM's own room, so
                // a tracked variable written while that player is elsewhere passes through
                // unchanged.
                var room = pc != null ? pc.CurrentRoom : null;
                if (room == null) return;

                if (!VampireOfferState.RoomHasVampire(room)) return;

                // Negative loop offsets are clamped to 0, and loop 0 leaves the value alone.
                int loops = Mathf.Max(0, Plugin.GlobalLoopOffset);
                if (loops <= 0) return;

                float per = GunfigManager.GetSpecialPricingPerLoop();
                if (per <= 0f) return;

                // For example, a per-loop rate of 0.1 at 3 loops gives mult 1.3; a zero or
                // negative rate has already returned above.
                float mult = 1f + (per * loops);
                if (mult <= 1f) return;

                int before = value;
                // Zero and negative writes pass through unscaled and do not touch the state.
                if (before <= 0) return;

                // Skip values that are already scaled; anchor the base only from a candidate raw offer value.
                if (st.HasBase)
                {
                    // A write that already equals the scaled base is left alone and not logged;
                    // base 20 at mult 1.3 gives 26, so a later write of 26 returns here.
                    int inferred = Mathf.Max(1, Mathf.CeilToInt((float)Math.Round(st.Base * mult, 4)));
                    if (before == inferred) return;
                }

                // A base is anchored once, from the first candidate value seen; later candidates
                // do not re-anchor it.
                if (!st.HasBase && VampireOfferState.LooksLikeRawVampireOffer(before))
                {
                    st.Base = before;
                    st.HasBase = true;
                }

                // Without an anchored base, non-candidate values pass through unchanged.
                if (!st.HasBase) return;

                // Math.Round to 4 places removes float error before rounding up, so base 20 at
                // mult 1.2 gives 24 rather than 25, and base 28 at mult 1.1 gives 30.8, so 31.
                int desired = Mathf.Max(1, Mathf.CeilToInt((float)Math.Round(st.Base * mult, 4)));

                // Once a base exists, every other positive write is replaced by the scaled base,
                // whatever raw value the game sent.
                if (before != desired)
                {
                    value = desired;
                }

                // Logging comes after the rewrite, so its early returns never affect the stored
                // value.
                if (Scaling.DebugSpam)
                {
                    // The Last* fields hold what was last logged rather than last applied, because
                    // they are updated only when a line is written.
                    bool changed = st.LastDesired != desired || st.LastLoops != loops || Mathf.Abs(st.LastMult - mult) > 0.0001f;
                    bool rewritten = before != desired;

                    if (!changed && !rewritten) return;

                    // Real time since startup keeps the one-second throttle per variable
                    // independent of game time scaling.
                    float now = Time.realtimeSinceStartup;
                    if (now < st.NextLogRealtime) return;
                    st.NextLogRealtime = now + 1.0f;

                    st.LastDesired = desired;
                    st.LastLoops = loops;
                    st.LastMult = mult;

                    ETGModConsole.Log($"<color=#48ff00>[LOOP]</color> <color=#FFFFFF>Vampire offer scaled: in={before}, base={st.Base} -> out={desired} (x{mult:0.###}, Loop {loops})</color>");
                }
            }
            catch { }
        }
    }
    /// <summary>
    /// Mirrors VampireOfferState for the Synergrace price, with its own dictionary, room check and
    /// candidate set.
    /// </summary>
    internal static class SynergracePriceState
    {
        internal sealed class VarState
        {
            public int Base;
            public bool HasBase;
            public int LastDesired;
            public int LastLoops;
            public float LastMult;
            public float NextLogRealtime;
        }

        /// <summary>
        /// Entries are keyed by FsmInt reference and live until ClearSynergracePriceState runs.
        /// </summary>
        private readonly static Dictionary<FsmInt, VarState> _vars = new Dictionary<FsmInt, VarState>(32);

        internal static void ClearSynergracePriceState()
        {
            try { _vars.Clear(); } catch { }
        }

        internal static bool TryGet(FsmInt v, out VarState st) => _vars.TryGetValue(v, out st);

        internal static VarState GetOrCreate(FsmInt v)
        {
            if (!_vars.TryGetValue(v, out var st))
            {
                st = new VarState();
                _vars[v] = st;
            }
            return st;
        }

        internal static bool LooksLikeSynergraceVarName(string name)
            => string.Equals(name, "npcNumber1", StringComparison.Ordinal);

        /// <summary>
        /// Same room scan as the Vampire check, matching the Synergrace clone name instead.
        /// </summary>
        internal static bool RoomHasSynergrace(RoomHandler room)
        {
            try
            {
                if (room == null) return false;
                var talkDoers = room.GetComponentsAbsoluteInRoom<TalkDoerLite>();
                if (talkDoers == null) return false;

                for (int i = 0; i < talkDoers.Count; i++)
                {
                    TalkDoerLite t = talkDoers[i];
                    if (!t) continue;

                    string n = t.gameObject != null ? t.gameObject.name : null;
                    if (string.IsNullOrEmpty(n)) continue;

                    if (n.IndexOf("NPC_Synergrace(Clone)", StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Only these exact values can anchor a Synergrace base; for example 40 at mult 1.1 gives
        /// 44 after the rounding step.
        /// </summary>
        internal static bool LooksLikeRawSynergracePrice(int v)
        {
            // Candidate base values from Synergrace raw constants: 40, 49, 57, 61, 65
            switch (v)
            {
                case 40:
                case 49:
                case 57:
                case 61:
                case 65:
                    return true;
            }
            return false;
        }
    }


    /// <summary>
    /// Same filtering as the Vampire registration, but for objects whose name contains the
    /// Synergrace clone name.
    /// </summary>
    [HarmonyPatch(typeof(PlayMakerFSM), "Start")]
    internal static class PlayMakerFSM_Start_RegisterSynergracePriceVars
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(PlayMakerFSM __instance)
        {
            try
            {
                if (__instance == null || __instance.Fsm == null) return;

                GameObject go = __instance.gameObject;
                if (!go) return;

                string fsmName = __instance.FsmName ?? string.Empty;
                if (!string.Equals(fsmName, "Dungeon FSM", StringComparison.Ordinal)) return;

                string goName = go.name ?? string.Empty;
                if (goName.IndexOf("NPC_Synergrace(Clone)", StringComparison.OrdinalIgnoreCase) < 0) return;

                FsmVariables vars = __instance.Fsm.Variables;
                FsmInt[] ints = vars != null ? vars.IntVariables : null;
                if (ints == null) return;

                for (int i = 0; i < ints.Length; i++)
                {
                    FsmInt v = ints[i];
                    if (v == null) continue;
                    if (!SynergracePriceState.LooksLikeSynergraceVarName(v.Name)) continue;

                    SynergracePriceState.GetOrCreate(v);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// A second, independent setter prefix; it acts only on variables in the Synergrace dictionary.
    /// </summary>
    [HarmonyPatch(typeof(FsmInt), nameof(FsmInt.Value), MethodType.Setter)]
    internal static class FsmInt_SetValue_EnforceSynergracePrice
    {
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(FsmInt __instance, ref int value)
        {
            try
            {
                if (__instance == null) return;

                // Only enforce on the Synergrace variables we have tracked (npcNumber1).
                if (!SynergracePriceState.TryGet(__instance, out SynergracePriceState.VarState st)) return;

                // Room/type gate: only in rooms Synergrace is present.
                PlayerController pc = GameManager.HasInstance ? GameManager.Instance.BestActivePlayer : null;
                RoomHandler room = pc != null ? pc.CurrentRoom : null;
                if (room == null) return;

                if (!SynergracePriceState.RoomHasSynergrace(room)) return;

                // Same multiplier as the Vampire path: for example, a 0.1 rate at 2 loops gives
                // 1.2.
                int loops = Mathf.Max(0, Plugin.GlobalLoopOffset);
                if (loops <= 0) return;

                float per = GunfigManager.GetSpecialPricingPerLoop();
                if (per <= 0f) return;

                float mult = 1f + (per * loops);
                if (mult <= 1f) return;

                int before = value;
                if (before <= 0) return;

                // Skip values that are already scaled; anchor the base only when this looks like a raw base value.
                if (st.HasBase)
                {
                    // An already-scaled write is skipped; base 49 at mult 1.1 gives 53.9 and so
                    // 54, so a write of 54 returns here.
                    int inferred = Mathf.Max(1, Mathf.CeilToInt((float)Math.Round(st.Base * mult, 4)));
                    if (before == inferred) return;
                }

                // The first candidate price seen becomes the base for the life of this state
                // entry.
                if (!st.HasBase && SynergracePriceState.LooksLikeRawSynergracePrice(before))
                {
                    st.Base = before;
                    st.HasBase = true;
                }

                if (!st.HasBase) return;

                // Base 65 at mult 1.2 is 78 once float error is rounded off, so 78 is stored.
                int desired = Mathf.Max(1, Mathf.CeilToInt((float)Math.Round(st.Base * mult, 4)));

                if (before != desired)
                {
                    value = desired;
                }

                if (Scaling.DebugSpam)
                {
                    bool changed = st.LastDesired != desired || st.LastLoops != loops || Mathf.Abs(st.LastMult - mult) > 0.0001f;
                    bool rewritten = before != desired;

                    if (!changed && !rewritten) return;

                    // At most one log line per variable per real second.
                    float now = Time.realtimeSinceStartup;
                    if (now < st.NextLogRealtime) return;
                    st.NextLogRealtime = now + 1.0f;

                    st.LastDesired = desired;
                    st.LastLoops = loops;
                    st.LastMult = mult;

                    ETGModConsole.Log($"<color=#48ff00>[LOOP]</color> <color=#FFFFFF>Synergrace price scaled: in={before}, base={st.Base} -> out={desired} (x{mult:0.###}, Loop {loops})</color>");
                }
            }
            catch { }
        }
    }

}
