/*
 * Registers a "loop_status" console command and prints the current loop scaling state to the mod
 * console. PrintLoopStatus checks the loop count and the Past flag first, then prefers a run
 * snapshot from RunSummary. If there is none, PrintLoopScalingSummary builds a LoopScalingView
 * from Scaling and GunfigManager values and renders three colored rows through StatusLines.
 * HandleDevCommand sets Plugin.GlobalLoopOffset to an absolute loop, clears resume state and
 * forces a scaling refresh. At loop 0 it also tears down the mastery shrine state, and it prints
 * the same summary at the end.
 */
using System;
using Dungeonator;
using LoopTheGungeon.Core;
using UnityEngine;
using Loop = LoopTheGungeon.Core.Scaling;


namespace LoopTheGungeon.Console
{
    public static class ConsoleCommands
    {
        /// <summary>
        /// Set on the first RegisterCommands call, so later calls return before adding the command
        /// a second time.
        /// </summary>
        private static bool _registered;

        /// <summary>
        /// Hex colors that go into rich-text color tags and, through StatusLines, are parsed into
        /// Unity colors.
        /// </summary>
        private const string ColorOk = "#48ff00";
        private const string ColorNormal = "#FFFFFF";
        private const string ColorWarn = "#FFA500";
        private const string ColorBad = "#FF0000";
        private const string ColorMuted = "#AAAAAA";
        private const string ColorExtreme = "#f55656";
        private const string ColorHeader = "#00ffb3";

        internal static void RegisterCommands()
        {
            if (_registered) return;
            // The flag is set before Add runs, so a throwing Add still blocks a retry.
            _registered = true;

            // The handler ignores its arguments. Any exception from the status print is caught and
            // shown as a red line instead of reaching the console.
            Add("loop_status", _ =>
            {
                try
                {
                    PrintLoopStatus();
                }
                catch (Exception ex)
                {
                    Log($"[LOOP STATUS] Failed: {ex.Message}", ColorBad);
                }
            }, "Shows current loop scaling summary.");
        }

        // ---------------------------------------------------------
        // Registration Helper
        // ---------------------------------------------------------
        private static void Add(string name, Action<string[]> handler, string description)
        {
            ETGModConsole.Commands.AddUnit(name, handler);
            // A description is stored only when it is non-empty. It is keyed by command name, so
            // adding the same name again replaces it.
            if (!string.IsNullOrEmpty(description))
                ETGModConsole.CommandDescriptions[name] = description;

        }

		// ---------------------------------------------------------
		// Logging Helper
		// ---------------------------------------------------------
		public static void Log(string text, string color = ColorNormal)
		{
			// Without a color argument the text is wrapped in a white tag.
			ETGModConsole.Log($"<color={color}>{text}</color>");
		}

		/// <summary>
		/// Holds each scaling value as a percentage above baseline, so a multiplier of 1.25 is
		/// shown as 25.
		/// </summary>
		private struct LoopScalingView
		{
			public int Loops;
			public float BossHpBonusPct;
			public float BossAtkBonusPct;
			public float BossMoveBonusPct;
			public float BossProjBonusPct;
			public float HpBonusPct;
			public float ProjBonusPct;
			public float AtkBonusPct;
			public float MoveBonusPct;
			public int ExtraEnemiesPerWave;
			public float ShopBonusPct;
			public float SpecialBonusPct;
		}

		private static LoopScalingView BuildScalingView()
		{
			// Read once, so every per-loop field below is multiplied by the same count.
			var loops = Loop.Loops;

			// Multiplier fields convert as (m - 1) * 100, so 1.5 becomes 50. Boss projectile, shop
			// and special values are a per-loop rate times loops times 100, so 0.05 at 3 loops
			// becomes 15. ProjBonusPct has no loop factor.
			return new LoopScalingView
			{
				Loops = loops,

				BossHpBonusPct = (Loop.BossHpMultiplier - 1f) * 100f,
				BossAtkBonusPct = (Loop.BossAttackSpeedMult - 1f) * 100f,
				BossMoveBonusPct = (Loop.BossMoveSpeedMult - 1f) * 100f,
				BossProjBonusPct = Loop.BossProjPerLoop * loops * 100f,

				HpBonusPct = (Loop.HpGrowthMult - 1f) * 100f,
				AtkBonusPct = (Loop.AttackSpeedMult - 1f) * 100f,
				MoveBonusPct = (Loop.MoveSpeedMult - 1f) * 100f,
				ProjBonusPct = Loop.ProjAdd * 100f,
				ExtraEnemiesPerWave = Loop.ExtraEnemiesPerWave,

				ShopBonusPct = GunfigManager.GetShopPricingPerLoop() * loops * 100f,
				SpecialBonusPct = GunfigManager.GetSpecialPricingPerLoop() * loops * 100f,
			};
		}

		/// <summary>
		/// Each stat is gated on its per-loop rate, not on the computed bonus, so a positive rate
		/// with a multiplier still at 1 shows "+0%". F0 rounds to whole percents.
		/// </summary>
		private static string BossStatus(LoopScalingView v)
		{
			var hp = Loop.BossHpPerLoop > 0f ? $"HP=+{v.BossHpBonusPct:F0}%" : "HP=unscaled";
			var atk = Loop.BossAtkPerLoop > 0f ? $"AtkSpeed=+{v.BossAtkBonusPct:F0}%" : "AtkSpeed=unscaled";
			var move = Loop.BossMovePerLoop > 0f ? $"MoveSpeed=+{v.BossMoveBonusPct:F0}%" : "MoveSpeed=unscaled";
			var proj = Loop.BossProjPerLoop > 0f ? $"ProjSpeed=+{v.BossProjBonusPct:F0}%" : "ProjSpeed=unscaled";

			// The trailing pipe gives each row a closing separator drawn in the pipe color.
			return $"{hp} | {atk} | {move} | {proj} |";
		}

		private static string EnemyStatus(LoopScalingView v)
		{
			var hp = Loop.EnemyHpPerLoop > 0f ? $"HP=+{v.HpBonusPct:F0}%" : "HP=unscaled";
			var atk = Loop.EnemyAtkPerLoop > 0f ? $"AtkSpeed=+{v.AtkBonusPct:F0}%" : "AtkSpeed=unscaled";
			var move = Loop.EnemyMovePerLoop > 0f ? $"MoveSpeed=+{v.MoveBonusPct:F0}%" : "MoveSpeed=unscaled";
			var proj = Loop.EnemyProjPerLoop > 0f ? $"ProjSpeed=+{v.ProjBonusPct:F0}%" : "ProjSpeed=unscaled";
			// This field is tested directly on the view's count rather than on a rate, so zero or
			// a negative count shows "unscaled".
			var extra = v.ExtraEnemiesPerWave <= 0 ? "ExtraEnemies=unscaled" : $"ExtraEnemies=+{v.ExtraEnemiesPerWave} per wave";

			return $"{hp} | {atk} | {move} | {proj} | {extra} |";
		}

		/// <summary>
		/// These fields test the computed percentage, so zero loops, a zero rate or a negative rate
		/// all show "unscaled". Sell payouts reuse the shop percentage.
		/// </summary>
		private static string EconomyStatus(LoopScalingView v)
		{
			var shop = v.ShopBonusPct > 0f ? $"ShopPrices=+{v.ShopBonusPct:F0}%" : "ShopPrices=unscaled";
			var special = v.SpecialBonusPct > 0f ? $"SpecialPrices=+{v.SpecialBonusPct:F0}%" : "SpecialPrices=unscaled";
			var sell = v.ShopBonusPct > 0f ? $"SellPayouts=+{v.ShopBonusPct:F0}%" : "SellPayouts=unscaled";

			return $"{shop} | {special} | {sell} |";
		}

		// Compact, unified loop-status summary.
		public static void PrintLoopScalingSummary(string tag)
		{
			// The view is built once, so all three rows show values from the same moment.
			var view = BuildScalingView();

			// Each row sits in its own block, so StatusLines adds one small spacer before it.
			// Because isLastInBlock keeps its false default, a GapHeight spacer follows every row.
			StatusLines.BeginBlock();
			StatusLines.LogWithColoredPipes("[BOSSES]", ColorExtreme, BossStatus(view), ColorNormal, ColorExtreme);
			StatusLines.EndBlock();

			StatusLines.BeginBlock();
			StatusLines.LogWithColoredPipes("[ENEMIES]", ColorWarn, EnemyStatus(view), ColorNormal, ColorWarn);
			StatusLines.EndBlock();

			StatusLines.BeginBlock();
			StatusLines.LogWithColoredPipes("[ECONOMY]", ColorOk, EconomyStatus(view), ColorNormal, ColorOk);
			StatusLines.EndBlock();
		}

        // ---------------------------------------------------------
        // Command Implementations
        // ---------------------------------------------------------

        internal static void PrintLoopStatus()
        {
            var loopCount = Loop.Loops;
            // With zero or negative loops, only a single flavor line is printed and no scaling
            // rows.
            if (loopCount <= 0)
            {
                ETGModConsole.Log("<color=#00ffb3>[LOOP STATUS]</color> <color=#FFFFFF>The loop is still out there.</color>");
                return;
            }

            // In the Past the loop scaling does not apply.
            if (Util.PastTransitionState.InPast)
            {
                ETGModConsole.Log("<color=#f55656>[LOOP STATUS]</color> <color=#FFFFFF>You are in the Past: looping doesn't exist yet.</color>");
                return;
            }

			// Print the live stats snapshot, if one is available.
			try
			{
				// An empty snapshot or an exception falls through to the scaling rows alone.
				var snapshot = RunSummary.GetSnapshot(loopCount);
				if (!string.IsNullOrEmpty(snapshot))
				{
					// When a snapshot is printed, it replaces the scaling rows instead of adding
					// to them.
					RunSummary.PrintSnapshotSummary(snapshot, loopCount, "LOOP STATUS");
					return;
				}
			}
			catch { }
			PrintLoopScalingSummary("LOOP STATUS");
        }

		// ---------------------------------------------------------
		// Dev command implementation
		// ---------------------------------------------------------
		// Sets the loop counter to an absolute value taken from the first argument.
		// A value of 0 resets to the loop beginning. The scaling summary is printed afterwards.
		internal static void HandleDevCommand(string[] args)
		{
			// Null or empty arguments print a muted notice and change nothing.
			if (args == null || args.Length < 1)
			{
				Log("Dev command - invalid arguments.", ColorMuted);
				return;
			}

			// A null first argument becomes empty and fails to parse. Non-integers such as "2.5"
			// and values outside int range are rejected the same way.
			if (!int.TryParse(args[0] ?? string.Empty, out var targetLoop))
			{
				Log("Dev command - invalid arguments.", ColorMuted);
				return;
			}

			// Negative values clamp to the loop start.
			if (targetLoop < 0) targetLoop = 0;

			// Captured before the write so the reset message can report the previous loop.
			var oldLoop = Plugin.GlobalLoopOffset;

			Plugin.GlobalLoopOffset = targetLoop;
			// Read back after the write, so the printed loop is whatever GlobalLoopOffset returns,
			// not the parsed argument.
			var newLoop = Plugin.GlobalLoopOffset;

			// Drop any pending-resume runtime state and on-disk marker.
			LoopTheGungeon.Core.LoopManager.ClearResumeRuntime();
			// The disk clear is wrapped so a failure there does not stop the remaining reset
			// steps.
			try { LoopTheGungeon.Core.LoopManager.ResumeDisk.TryClear(); } catch { }

			// Reset the once-per-region notice gate.
			LoopManager.ResetNoticeEmitted = false;

			// Refresh HP/speed scaling.
			try { Util.ScalingRefresh.RefreshAll(); } catch { }

            // Only a reset to exactly 0 clears the clone flag, the probe cache and the mastery
            // shrine.
            if (targetLoop == 0)
            {
                LoopManager.CloneInProgress = false;
                LoopManager.ResetMidgameProbeCache();
                // The whole shrine teardown shares one try. A failure partway skips the rest of
                // the teardown, but the reset message still prints.
                try
                {
                    LoopManager.ResetMasteryShrineRuntime();
                    LoopTheGungeon.Visuals.ShrineSpritesOverride.TryResetMasteryShrineVisuals();
                    LoopTheGungeon.Visuals.ShrineSpritesOverride.ClearIds();

                    // FindObjectOfType returns a single instance, so only one shrine is handled.
                    var existingShrine = UnityEngine.Object.FindObjectOfType<Content.MasteryShrineInteractable>();
                    if (existingShrine != null)
                    {
                        var shrineGo = existingShrine.gameObject;
                        RoomHandler shrineRoom = null;
                        // If the room lookup fails, shrineRoom stays null and every deregister and
                        // register step below is skipped.
                        try { shrineRoom = shrineGo.transform.position.GetAbsoluteRoom(); } catch { }
                        try { if (existingShrine.sprite) SpriteOutlineManager.RemoveOutlineFromSprite(existingShrine.sprite, false); } catch { }
                        try { if (shrineRoom != null) shrineRoom.DeregisterInteractable(existingShrine); } catch { }

                        // The AdvancedShrineController on the same object is re-enabled,
                        // deregistered and registered again, so the room holds it once.
                        var advController = shrineGo.GetComponent<AdvancedShrineController>();
                        if (advController != null)
                        {
                            advController.enabled = true;
                            try { if (shrineRoom != null) shrineRoom.DeregisterInteractable(advController); } catch { }
                            try { if (shrineRoom != null) shrineRoom.RegisterInteractable(advController); } catch { }
                        }

                        // Only the MasteryShrineInteractable component is destroyed, at the end of
                        // the frame. The game object and its advanced controller remain.
                        UnityEngine.Object.Destroy(existingShrine);
                    }
                }
                catch { }
                // This reset line is printed before the "Loop set to" line.
                ETGModConsole.Log($"<color={ColorExtreme}>[LOOP DEV] Loop reset (was Loop {oldLoop}).</color>");
            }
			ETGModConsole.Log($"<color={ColorExtreme}>[LOOP DEV] Loop set to {newLoop}:</color>");

			PrintLoopScalingSummary("LOOP DEV");
		}

    }
}
