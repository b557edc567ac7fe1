/*
 * Rewrites two kinds of NPC fees held in FsmInt variables named npcNumber1 so they grow with the
 * loop count. The Winchester path needs no registration: its setter prefix acts on any variable of
 * that name while the best active player is in a Winchester arcade room. It derives the base from
 * the current tileset and switches to the half-price base once a write equals it. The Gunsling
 * path works like the other NPC paths: a PlayMakerFSM.Start postfix records the variable of a
 * Gunsling King or Manservantes "Dungeon FSM" outside arcade rooms, and its setter prefix rescales
 * writes in rooms holding either NPC. Both keep per-variable state keyed by FsmInt reference until
 * their clear methods run.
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
    // ------------------------------------------------------------
    // NPC Wager/Fee (Winchester / Black Market / etc.)
    // ------------------------------------------------------------
    [HarmonyPatch(typeof(FsmInt), nameof(FsmInt.Value), MethodType.Setter)]
    internal static class WinchesterFeeState
    {
        /// <summary>
        /// Keyed by FsmInt reference; an entry is created on the first qualifying write and kept
        /// until ClearWinchesterFeeState.
        /// </summary>
        private readonly static Dictionary<FsmInt, FeeState> _stateByVar = new Dictionary<FsmInt, FeeState>(32);

        /// <summary>
        /// BlackMarket is sticky: once one write matches the half cost, later writes to that
        /// variable use the half base too, whatever value they carry.
        /// </summary>
        private sealed class FeeState
        {
            public bool BlackMarket;
            public int LastDesired;
            public int LastLoops;
            public float LastMult;
            public float NextLogRealtime;
        }

        /// <summary>
        /// Lowest priority, so it runs after other prefixes on the setter; value is taken by ref to
        /// replace what gets stored.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(FsmInt __instance, ref int value)
        {
            try
            {
                if (__instance == null) return;

                // Target variable name seen on Winchester chest interaction FSM
                if (!string.Equals(__instance.Name, "npcNumber1", StringComparison.Ordinal)) return;

                // Ignore resets / cleanup paths
                if (value <= 0) return;

                // Only when player is in the WinchesterArcade room
                PlayerController pc = GameManager.HasInstance ? GameManager.Instance.BestActivePlayer : null;
                // Winchester writes are gated on the arcade room flag alone, not on which object
                // owns the variable.
                var room = pc != null ? pc.CurrentRoom : null;
                if (room == null || !room.IsWinchesterArcadeRoom) return;

                int loops = Mathf.Max(0, Plugin.GlobalLoopOffset);
                if (loops <= 0) return;

                // GUNFIG: SpecialPricing_PerLoop is % per loop (10 => +10%/Loop)
                float per = GunfigManager.GetSpecialPricingPerLoop();
                if (per <= 0f) return;

                // With a rate of 0.1 at 2 loops, mult is 1.2, so a Keep fee of 25 becomes 30.
                float mult = 1f + (per * loops);
                if (mult <= 1f) return;

                // Determine base/default fee from current tileset (Winchester mapping)
                int tilesetBase = GetWinchesterBaseFeeForCurrentTileset();
                if (tilesetBase <= 0) return;

                // The state entry is made only after all gates pass, so writes outside the arcade
                // or at loop 0 leave no entry.
                if (!_stateByVar.TryGetValue(__instance, out var st))
                {
                    st = new FeeState();
                    _stateByVar[__instance] = st;
                }

                // Half of the tileset fee rounded up, so 25 gives 13 and 35 gives 18.
                int blackMarketCost = Mathf.CeilToInt(tilesetBase * 0.5f);

                // mark BM state if expected base is the BM half cost
                if (value == blackMarketCost) st.BlackMarket = true;

                // The incoming value only chooses between the two bases; the amount written is
                // derived from the tileset, so a raw fee and an already-scaled fee both end at the
                // same result.
                int baseFee = st.BlackMarket ? blackMarketCost : tilesetBase;

                // Example: base 25 at mult 1.1 gives 27.5, so 28; the half fee 13 gives 14.3, so
                // 15. Never below 1. Float error is rounded off first (25 x 1.2 gives 30.0000019).
                int desired = Mathf.Max(1, Mathf.CeilToInt((float)Math.Round(baseFee * mult, 4)));

                // Writing the desired value back leaves the write untouched; only the log decides
                // whether to report it.
                int before = value;
                if (before != desired)
                {
                    value = desired;
                }

                // Logging runs after the rewrite, so its early returns cannot undo it; it reports
                // at most once per real second per variable, and only when the result, loop count
                // or multiplier moved or a value was rewritten.
                if (Scaling.DebugSpam)
                {
                    bool changed = st.LastDesired != desired || st.LastLoops != loops || Mathf.Abs(st.LastMult - mult) > 0.0001f;
                    bool rewritten = before != desired;

                    if (!changed && !rewritten) return;

                    float now = Time.realtimeSinceStartup;
                    if (now < st.NextLogRealtime) return;
                    st.NextLogRealtime = now + 1.0f;

                    st.LastDesired = desired;
                    st.LastLoops = loops;
                    st.LastMult = mult;

                    ETGModConsole.Log(
                        $"<color=#48ff00>[LOOP]</color> " +
                        $"Winchester fee scaled: in={before}, base={baseFee} -> out={desired} " +
                        $"(x{mult:0.###}, Loop {loops}, tilesetBase {tilesetBase}, BlackMarket={st.BlackMarket})"
                    );
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the Winchester fee based on the *current tileset/Floor context*:
        ///   Keep: 25, Gungeon/Oubliette: 30, Abbey/Mines: 35, Hollow: 38, Forge: 40
        /// Black Market uses tileset cost * 0.5 (rounded up).
        /// </summary>
        private static int GetWinchesterBaseFeeForCurrentTileset()
        {
            try
            {
                // Without a dungeon the Keep fee is used, as it is for any unlisted tileset and
                // for any exception.
                var dungeon = GameManager.HasInstance ? GameManager.Instance.Dungeon : null;
                if (dungeon == null) return 25; // safe default

                // Reads the tileset of the loaded dungeon, so the fee follows the loaded floor
                // rather than the player's room.
                var t = dungeon.tileIndices.tilesetId;

                switch (t)
                {
                    case GlobalDungeonData.ValidTilesets.CASTLEGEON:
                        return 25;

                    case GlobalDungeonData.ValidTilesets.GUNGEON:
                    case GlobalDungeonData.ValidTilesets.SEWERGEON:
                        return 30;

                    case GlobalDungeonData.ValidTilesets.CATHEDRALGEON:
                    case GlobalDungeonData.ValidTilesets.MINEGEON:
                        return 35;

                    case GlobalDungeonData.ValidTilesets.CATACOMBGEON:
                        return 38;

                    case GlobalDungeonData.ValidTilesets.FORGEGEON:
                        return 40;

                    default:
                        return 25;
                }
            }
            catch { }

            return 25;
        }

        /// <summary>
        /// Clears the tracked fee state.
        /// </summary>
        internal static void ClearWinchesterFeeState()
        {
            // Resets the sticky black market flags and log throttles for every tracked variable.
            try { _stateByVar.Clear(); } catch { }
        }
    }

    /// <summary>
    /// Per-variable state for the Gunsling wager; unlike the Vampire and Synergrace paths, the base
    /// here is re-anchored on every write in the raw range.
    /// </summary>
    internal static class GunslingWagerState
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
        /// Filled by the Start postfix below and emptied only by ClearGunslingWagerState.
        /// </summary>
        private readonly static Dictionary<FsmInt, VarState> _vars = new Dictionary<FsmInt, VarState>(32);

        internal static void ClearGunslingWagerState()
        {
            try { _vars.Clear(); } catch { }
        }

        internal static bool TryGet(FsmInt v, out VarState st) => _vars.TryGetValue(v, out st);

        /// <summary>
        /// Registering a variable twice keeps its existing state.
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

        // Raw (unscaled) wagers are taken from the 18-22 range.
        internal static bool LooksLikeRawWager(int v) => v >= 18 && v <= 22;

        /// <summary>
        /// Null or empty names are rejected before the exact, case-sensitive comparison.
        /// </summary>
        internal static bool LooksLikeWagerVarName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            return name.Equals("npcNumber1");
        }

        /// <summary>
        /// Accepts a room holding either the Gunsling King or Manservantes, found by
        /// case-insensitive substring of TalkDoerLite object names; errors and missing data yield
        /// false.
        /// </summary>
        internal static bool RoomHasGunslingNpc(RoomHandler room)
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

                    if (n.IndexOf("NPC_GunslingKing(Clone)", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                    if (n.IndexOf("NPC_Manservantes(Clone)", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
            }
            catch { }

            return false;
        }
    }


    /// <summary>
    /// Registers only the "Dungeon FSM" of a Gunsling King or Manservantes object.
    /// </summary>
    [HarmonyPatch(typeof(PlayMakerFSM), "Start")]
    internal static class PlayMakerFSM_Start_RegisterGunslingWagerVars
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
                bool isGunsling = goName.IndexOf("NPC_GunslingKing(Clone)", StringComparison.OrdinalIgnoreCase) >= 0
                          || goName.IndexOf("NPC_Manservantes(Clone)", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!isGunsling) return;

                // The NPC's room is found through its TalkDoerLite; objects without one, or whose
                // room cannot be resolved, are not registered.
                TalkDoerLite talk = go.GetComponent<TalkDoerLite>();
                if (!talk) return;

                RoomHandler room = null;
                try { room = talk.GetAbsoluteParentRoom(); } catch { room = null; }
                if (room == null) return;

                // Gunsling NPCs inside a Winchester arcade room are not registered, so writes
                // there reach only the Winchester prefix.
                if (room.IsWinchesterArcadeRoom) return;

                FsmVariables vars = __instance.Fsm.Variables;
                FsmInt[] ints = vars != null ? vars.IntVariables : null;
                if (ints == null) return;

                for (int i = 0; i < ints.Length; i++)
                {
                    FsmInt v = ints[i];
                    if (v == null) continue;
                    if (!GunslingWagerState.LooksLikeWagerVarName(v.Name)) continue;

                    GunslingWagerState.GetOrCreate(v);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Third setter prefix on the same method; it acts only on variables registered in
    /// GunslingWagerState.
    /// </summary>
    [HarmonyPatch(typeof(FsmInt), nameof(FsmInt.Value), MethodType.Setter)]
    internal static class FsmInt_SetValue_EnforceGunslingWager
    {
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(FsmInt __instance, ref int value)
        {
            try
            {
                if (__instance == null) return;

                // Only enforce on the known wager storage variables.
                if (!GunslingWagerState.TryGet(__instance, out GunslingWagerState.VarState st)) return;

                // As in the other paths, the gate uses the best active player's current room,
                // checked for either NPC.
                PlayerController pc = GameManager.HasInstance ? GameManager.Instance.BestActivePlayer : null;
                RoomHandler room = pc != null ? pc.CurrentRoom : null;
                if (room == null) return;

                if (!GunslingWagerState.RoomHasGunslingNpc(room)) return;

                int loops = Mathf.Max(0, Plugin.GlobalLoopOffset);
                if (loops <= 0) return;

                float per = GunfigManager.GetSpecialPricingPerLoop();
                if (per <= 0f) return;

                float mult = 1f + (per * loops);
                if (mult <= 1f) return;

                int before = value;

                // Every write in 18–22 sets the base, even when one is already anchored, so the
                // latest raw wager seen wins.
                if (GunslingWagerState.LooksLikeRawWager(before))
                {
                    st.Base = before;
                    st.HasBase = true;
                }

                // Until a raw wager has been seen, other values pass through untouched.
                if (!st.HasBase) return;

                // For example, base 20 at mult 1.3 gives 26 after rounding off float error, and
                // base 18 at mult 1.5 gives 27.
                int desired = Mathf.Max(1, Mathf.CeilToInt((float)Math.Round(st.Base * mult, 4)));

                // A value already equal to the scaled base is stored as is.
                if (before != desired)
                {
                    value = desired;
                }

                if (Scaling.DebugSpam)
                {
                    bool changed = st.LastDesired != desired || st.LastLoops != loops || Mathf.Abs(st.LastMult - mult) > 0.0001f;
                    bool rewritten = before != desired;

                    if (!changed && !rewritten) return;

                    // Same one-second real-time throttle per variable as the other paths.
                    float now = Time.realtimeSinceStartup;
                    if (now < st.NextLogRealtime) return;
                    st.NextLogRealtime = now + 1.0f;

                    st.LastDesired = desired;
                    st.LastLoops = loops;
                    st.LastMult = mult;

                    ETGModConsole.Log($"<color=#48ff00>[LOOP]</color> <color=#FFFFFF>Gunsling King wager scaled: in={before}, base={st.Base} -> out={desired} (x{mult:0.###}, Loop {loops})</color>");
                }
            }
            catch { }
        }
    }
}
