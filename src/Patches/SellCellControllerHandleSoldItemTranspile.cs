/*
 * Scales the money received for selling an item by the same per-loop multiplier used for shop
 * prices. HandleSoldItem is an iterator method, so the patch targets MoveNext on the nested type
 * whose name contains HandleSoldItem. The transpiler finds the first Mathf.Clamp(int,int,int) call
 * whose two preceding instructions load 0 and 200. It drops those constants and replaces the call
 * with ApplySellScaling, so the value that was clamped to 0–200 is instead scaled by the loop
 * count and left uncapped.
 */
#nullable disable
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using LoopTheGungeon.Core;
using UnityEngine;

namespace LoopTheGungeon.Patches
{
    [HarmonyPatch]
    internal static class SellCellControllerHandleSoldItemTranspile
    {
        [HarmonyTargetMethod]
        private static MethodBase TargetMethod()
        {
            Type iter = AccessTools.FirstInner(typeof(SellCellController), t =>
                t != null &&
                t.Name != null &&
                t.Name.Contains("HandleSoldItem")
            );

            if (iter == null)
            {
                ETGModConsole.Log($"<color=#f55656>[LOOP]</color> <color=#FFFFFF>Sell Creep transpiler: could not find iterator type for HandleSoldItem.</color>");
                return null;
            }

            var m = AccessTools.Method(iter, "MoveNext");
            if (m == null)
            {
                ETGModConsole.Log($"<color=#f55656>[LOOP]</color> <color=#FFFFFF>Sell Creep transpiler: could not find MoveNext on iterator type.</color>");
            }
            return m;
        }

        /// <summary>
        /// Returns 0 for zero or negative input. Returns raw unchanged at loop 0 or when the
        /// per-loop rate is not positive. Example: raw 50, rate 0.1 and 3 loops give mult 1.3,
        /// which yields 65.
        /// </summary>
        private static int ApplySellScaling(int raw)
        {
            if (raw <= 0) return 0;

            int loops = Mathf.Max(0, Plugin.GlobalLoopOffset);
            if (loops <= 0) return raw;

            float perLoop = GunfigManager.GetShopPricingPerLoop();
            if (perLoop <= 0f) return raw;

            float mult = 1f + (perLoop * loops);
            if (mult <= 1.0f) return raw;

            // Rounding to four decimals before CeilToInt stops float error such as 65.0000001 from
            // rounding up to 66.
            int after = Mathf.Max(0, Mathf.CeilToInt((float)Math.Round(raw * mult, 4)));
            if (Scaling.DebugSpam && after != raw)
            {
                ETGModConsole.Log($"<color=#48ff00>[LOOP]</color> <color=#FFFFFF>Sell price scaled: {raw} -> {after} (x{mult:0.###}, Loop {loops})</color>");
            }

            return after;
        }

        [HarmonyPriority(Priority.Last)]
        private static IEnumerable<CodeInstruction> Transpiler(MethodBase __originalMethod, IEnumerable<CodeInstruction> instructions)
        {
            // Matches the long ldc.i4 form and the short ldc.i4.0–8 forms. The value 200 is
            // outside the sbyte range of ldc.i4.s, so the long form covers it.
            bool IsLdcI4(CodeInstruction ci, int value)
            {
                if (ci.opcode == OpCodes.Ldc_I4 && ci.operand is int v) return v == value;
                if (value == 0 && ci.opcode == OpCodes.Ldc_I4_0) return true;
                if (value == 1 && ci.opcode == OpCodes.Ldc_I4_1) return true;
                if (value == 2 && ci.opcode == OpCodes.Ldc_I4_2) return true;
                if (value == 3 && ci.opcode == OpCodes.Ldc_I4_3) return true;
                if (value == 4 && ci.opcode == OpCodes.Ldc_I4_4) return true;
                if (value == 5 && ci.opcode == OpCodes.Ldc_I4_5) return true;
                if (value == 6 && ci.opcode == OpCodes.Ldc_I4_6) return true;
                if (value == 7 && ci.opcode == OpCodes.Ldc_I4_7) return true;
                if (value == 8 && ci.opcode == OpCodes.Ldc_I4_8) return true;
                return false;
            }

            var list = new List<CodeInstruction>(instructions);

            var clampMi = AccessTools.Method(typeof(Mathf), nameof(Mathf.Clamp), new Type[] { typeof(int), typeof(int), typeof(int) });
            var scaleMi = AccessTools.Method(typeof(SellCellControllerHandleSoldItemTranspile), nameof(ApplySellScaling));
            // If either method can't be resolved, the IL is returned unchanged.
            if (clampMi == null || scaleMi == null) return list;

            for (int i = 0; i < list.Count; i++)
            {
                var ci = list[i];
                if (!ci.Calls(clampMi)) continue;

                int idxMax = i - 1;
                int idxMin = i - 2;
                if (idxMin < 0 || idxMax < 0) continue;
                // Clamp's arguments are pushed as value, min, max, so min and max are the two
                // instructions just before the call.
                if (!IsLdcI4(list[idxMin], 0) || !IsLdcI4(list[idxMax], 200)) continue;

                // Max is removed first so that min's index stays valid. After both removals the
                // Clamp call sits at i - 2, and the one-argument scaling call there consumes the
                // raw value already on the stack.
                list.RemoveAt(idxMax);
                list.RemoveAt(idxMin);

                list[i - 2] = new CodeInstruction(OpCodes.Call, scaleMi);
                // Only the first matching clamp is rewritten.
                break;
            }

            return list;
        }
    }
}
