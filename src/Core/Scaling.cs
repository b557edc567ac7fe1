/*
 * Turns the current loop count and the per-loop config values into enemy and boss difficulty
 * multipliers. Per-loop values are read from GunfigManager, treated as 0 while that config is not
 * loaded, and clamped to finite non-negative numbers. Enemy HP follows a floor-aware curve. Each
 * loop has a band running from the previous loop's final-floor value to the current one, a floor's
 * position picks a point in that band, and the result is divided by that floor's vanilla
 * multiplier. Boss HP compounds per loop, while speeds, projectile speed and extra spawns grow
 * linearly. Every getter returns its neutral value (1, or 0 for additive values) at loop 0 and
 * when the arithmetic produces NaN, infinity or a non-positive result.
 */
using UnityEngine;
using LoopTheGungeon.Config;

namespace LoopTheGungeon.Core
{
    public static class Scaling
    {
        /// <summary>
        /// Per-floor vanilla HP multipliers; GetHpMultiplier divides by these so the game's own
        /// floor scaling is not applied twice.
        /// </summary>
        private const float KEEP_HP = 1.0f;
        private const float PROPER_HP = 1.3f;
        private const float OUBLIETTE_HP = 1.3333f;
        private const float MINES_HP = 1.6f;
        private const float ABBEY_HP = 1.6666f;
        private const float HOLLOW_HP = 1.85f;
        private const float FORGE_HP = 2.1f;

        /// <summary>
        /// Per-floor weights from 0 to 1 for the lerp in GetLoopFloorMultiplier: 0 picks the
        /// previous loop's final value, 1 picks the current loop's.
        /// </summary>
        private const float CASTLE_POSITION = 0.00f;
        private const float GUNGEON_POSITION = 0.272727250f;
        private const float OUBLIETTE_POSITION = 0.30300003f;
        private const float MINES_POSITION = 0.545454600f;
        private const float ABBEY_POSITION = 0.606000070f;
        private const float HOLLOW_POSITION = 0.772727400f;
        private const float FORGE_POSITION = 1.00f;
        #region Helpers
        /// <summary>
        /// NaN or infinity becomes the fallback and negatives become 0, so -0.2 yields 0 and 0.35
        /// passes through.
        /// </summary>
        private static float GetNonNeg(float value, float fallback)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) return fallback;
            return Mathf.Max(0f, value);
        }
        #endregion

        #region Debug
        public static bool DebugSpam => DataStorage.DebugMode;
        #endregion

        #region State
        // Global progression counter (we use it as "loop number")
        public static int Loops => Mathf.Max(0, Plugin.GlobalLoopOffset);

        /// <summary>
        /// This and the following per-loop getters return 0 while the config object is null, which
        /// makes every multiplier built from them neutral.
        /// </summary>
        public static float BossHpPerLoop
        {
            get
            {
                if (GunfigManager.gunfig == null)
                    return 0f;

                return GetNonNeg(GunfigManager.GetBossHpPerLoop(), 0f);
            }
        }

        public static float BossAtkPerLoop
        {
            get
            {
                if (GunfigManager.gunfig == null)
                    return 0f;

                return GetNonNeg(GunfigManager.GetBossAtkSpeedPerLoop(), 0f);
            }
        }

        public static float BossMovePerLoop
        {
            get
            {
                if (GunfigManager.gunfig == null)
                    return 0f;

                return GetNonNeg(GunfigManager.GetBossMoveSpeedPerLoop(), 0f);
            }
        }

        public static float BossProjPerLoop
        {
            get
            {
                if (GunfigManager.gunfig == null)
                    return 0f;

                return GetNonNeg(GunfigManager.GetBossProjSpeedPerLoop(), 0f);
            }
        }

        public static float EnemyHpPerLoop
        {
            get
            {
                if (GunfigManager.gunfig == null)
                    return 0f;

                return GetNonNeg(GunfigManager.GetEnemyHpPerLoop(), 0f);
            }
        }

        public static float EnemyAtkPerLoop
        {
            get
            {
                if (GunfigManager.gunfig == null)
                    return 0f;

                return GetNonNeg(GunfigManager.GetEnemyAtkSpeedPerLoop(), 0f);
            }
        }

        public static float EnemyMovePerLoop
        {
            get
            {
                if (GunfigManager.gunfig == null)
                    return 0f;

                return GetNonNeg(GunfigManager.GetEnemyMoveSpeedPerLoop(), 0f);
            }
        }

        public static float EnemyProjPerLoop
        {
            get
            {
                if (GunfigManager.gunfig == null)
                    return 0f;

                return GetNonNeg(GunfigManager.GetEnemyProjSpeedPerLoop(), 0f);
            }
        }

        /// <summary>
        /// Integer counterpart of the getters above; negative config values are clamped to 0.
        /// </summary>
        public static int ExtraEnemiesPerLoop
        {
            get
            {
                if (GunfigManager.gunfig == null)
                    return 0;

                return Mathf.Max(0, GunfigManager.GetExtraEnemiesPerLoop());
            }
        }
        #endregion

        #region Public API (Enemy multipliers)
        /// <summary>
        /// Plain compound growth with no per-floor adjustment; a 0.25 step over 2 loops gives 1.25²
        /// = 1.5625.
        /// </summary>
        public static float HpGrowthMult
        {
            get
            {
                int loops = Loops;
                if (loops <= 0) return 1f;

                float result = Mathf.Pow(1f + EnemyHpPerLoop, loops);
                if (float.IsNaN(result) || float.IsInfinity(result) || result <= 0f)
                    return 1f;

                return result;
            }
        }
        #endregion

        #region End Pipeline HP Helpers
        /// <summary>
        /// Final-floor target at the end of the previous loop: FORGE_HP × (1 + h)^(loops − 1). With
        /// h = 0.2, loop 1 gives 2.1 and loop 2 gives 2.52. At loop 0 it returns FORGE_HP
        /// unchanged.
        /// </summary>
        private static float GetPreviousFinalMultiplier(float hpPerLoop)
        {
            int loops = Loops;
            if (loops <= 0)
                return FORGE_HP;

            float accumulatedGrowth = Mathf.Pow(1f + hpPerLoop, loops - 1);
            if (float.IsNaN(accumulatedGrowth) || float.IsInfinity(accumulatedGrowth) || accumulatedGrowth <= 0f)
                accumulatedGrowth = 1f;

            float final = FORGE_HP * accumulatedGrowth;
            if (float.IsNaN(final) || float.IsInfinity(final) || final <= 0f)
                return FORGE_HP;

            return final;
        }

        /// <summary>
        /// One more step of growth past the previous final; with h = 0.2 at loop 1, 2.1 × 1.2 =
        /// 2.52. A bad product falls back to the previous final rather than to FORGE_HP.
        /// </summary>
        private static float GetCurrentFinalMultiplier(float hpPerLoop)
        {
            float previousFinal = GetPreviousFinalMultiplier(hpPerLoop);

            float continuationStep = 1f + hpPerLoop;
            if (float.IsNaN(continuationStep) || float.IsInfinity(continuationStep) || continuationStep <= 0f)
                continuationStep = 1f;

            float final = previousFinal * continuationStep;
            if (float.IsNaN(final) || float.IsInfinity(final) || final <= 0f)
                return previousFinal;

            return final;
        }

        /// <summary>
        /// Unlisted tilesets get the Mines values, placing them mid-band.
        /// </summary>
        private static void GetFloorData(
            GlobalDungeonData.ValidTilesets tileset,
            out float normalizedPosition,
            out float vanillaHpMultiplier)
        {
            switch (tileset)
            {
                case GlobalDungeonData.ValidTilesets.CASTLEGEON:
                    normalizedPosition = CASTLE_POSITION;
                    vanillaHpMultiplier = KEEP_HP;
                    return;

                case GlobalDungeonData.ValidTilesets.GUNGEON:
                    normalizedPosition = GUNGEON_POSITION;
                    vanillaHpMultiplier = PROPER_HP;
                    return;

                case GlobalDungeonData.ValidTilesets.SEWERGEON:
                    normalizedPosition = OUBLIETTE_POSITION;
                    vanillaHpMultiplier = OUBLIETTE_HP;
                    return;

                case GlobalDungeonData.ValidTilesets.MINEGEON:
                    normalizedPosition = MINES_POSITION;
                    vanillaHpMultiplier = MINES_HP;
                    return;

                case GlobalDungeonData.ValidTilesets.CATHEDRALGEON:
                    normalizedPosition = ABBEY_POSITION;
                    vanillaHpMultiplier = ABBEY_HP;
                    return;

                // The RATGEON tileset shares the CATACOMBGEON position and multiplier.
                case GlobalDungeonData.ValidTilesets.CATACOMBGEON:
                case GlobalDungeonData.ValidTilesets.RATGEON:
                    normalizedPosition = HOLLOW_POSITION;
                    vanillaHpMultiplier = HOLLOW_HP;
                    return;

                case GlobalDungeonData.ValidTilesets.FORGEGEON:
                // HELLGEON is treated exactly like the Forge: top of the band and the highest
                // vanilla divisor.
                case GlobalDungeonData.ValidTilesets.HELLGEON:
                    normalizedPosition = FORGE_POSITION;
                    vanillaHpMultiplier = FORGE_HP;
                    return;

                default:
                    normalizedPosition = MINES_POSITION;
                    vanillaHpMultiplier = MINES_HP;
                    return;
            }
        }

        /// <summary>
        /// Interpolates inside the loop's band. With h = 0.2 at loop 1 the band is 2.1 to 2.52; a
        /// floor at position 0.5454546 gets 2.1 + 0.42 × 0.5454546 ≈ 2.329.
        /// </summary>
        private static float GetLoopFloorMultiplier(float normalizedPosition, float hpPerLoop)
        {
            float finalLowerBound = GetPreviousFinalMultiplier(hpPerLoop);
            float finalUpperBound = GetCurrentFinalMultiplier(hpPerLoop);

            float scaledPosition = Mathf.Clamp01(normalizedPosition);

            return Mathf.Lerp(finalLowerBound, finalUpperBound, scaledPosition);
        }
        #endregion

        /// <summary>
        /// Example with h = 0.2 at loop 1: the first floor gets 2.1 / 1.0 = 2.1, the Forge gets
        /// 2.52 / 2.1 = 1.2, and the Mines get 2.329 / 1.6 ≈ 1.456. Every floor of a looped run
        /// therefore starts at or above last loop's final-floor strength. Without a loaded dungeon
        /// or tileset data the result is 1.
        /// </summary>
        private static float GetHpMultiplier(float hpPerLoop)
        {
            if (Loops <= 0) return 1f;
            if (hpPerLoop <= 0f) return 1f;

            GameManager gm = GameManager.Instance;
            if (gm == null || gm.Dungeon == null || gm.Dungeon.tileIndices == null)
                return 1f;

            float normalizedPosition;
            float vanillaHpMultiplier;
            GetFloorData(gm.Dungeon.tileIndices.tilesetId, out normalizedPosition, out vanillaHpMultiplier);

            // Guards the division below against a zero or near-zero divisor.
            if (vanillaHpMultiplier <= 0.0001f)
                return 1f;

            float targetFloorMultiplier = GetLoopFloorMultiplier(normalizedPosition, hpPerLoop);

            float result = targetFloorMultiplier / vanillaHpMultiplier;

            if (float.IsNaN(result) || float.IsInfinity(result) || result <= 0f)
                return 1f;

            return result;
        }

        /// <summary>
        /// Uses the enemy per-loop step; bosses use BossHpMultiplier instead.
        /// </summary>
        public static float HpMultiplier
        {
            get { return GetHpMultiplier(EnemyHpPerLoop); }
        }

        /// <summary>
        /// HP multiplier for bosses: compound growth of the boss-specific
        /// per-loop config value over the current loop count.
        /// </summary>
        public static float BossHpMultiplier
        {
            get
            {
                int loops = Loops;
                if (loops <= 0) return 1f;

                float hpStep = BossHpPerLoop;
                if (hpStep <= 0f) return 1f;

                // Unlike the enemy curve, floor and vanilla multipliers are ignored here; a 0.1
                // step over 3 loops gives 1.1³ = 1.331.
                float result = Mathf.Pow(1f + hpStep, loops);

                if (float.IsNaN(result) || float.IsInfinity(result) || result <= 0f)
                    return 1f;

                return result;
            }
        }
        /// <summary>
        /// Additive, not a multiplier, so its neutral value is 0. The boss step is used while a
        /// boss context is active; for example, 3 loops × 0.5 gives 1.5.
        /// </summary>
        public static float ProjAdd
        {
            get
            {
                int n = Loops;
                if (n <= 0) return 0f;

                bool isBossFight = Util.BossContext.IsBossContextActive();
                float projPerLoop = isBossFight ? BossProjPerLoop : EnemyProjPerLoop;

                float result = n * projPerLoop;
                if (float.IsNaN(result) || float.IsInfinity(result) || result < 0f)
                    return 0f;

                return result;
            }
        }

        /// <summary>
        /// This and the next three speed getters grow linearly as 1 + loops × step; 4 loops at 0.05
        /// gives 1.2.
        /// </summary>
        public static float BossAttackSpeedMult
        {
            get
            {
                int n = Loops;
                if (n <= 0) return 1f;

                float result = 1f + n * BossAtkPerLoop;
                if (float.IsNaN(result) || float.IsInfinity(result) || result <= 0f)
                    return 1f;

                return result;
            }
        }

        public static float BossMoveSpeedMult
        {
            get
            {
                int n = Loops;
                if (n <= 0) return 1f;

                float result = 1f + n * BossMovePerLoop;
                if (float.IsNaN(result) || float.IsInfinity(result) || result <= 0f)
                    return 1f;

                return result;
            }
        }

        /// <summary>
        /// Enemy counterpart of BossAttackSpeedMult, built from the enemy step.
        /// </summary>
        public static float AttackSpeedMult
        {
            get
            {
                int n = Loops;
                if (n <= 0) return 1f;

                float result = 1f + n * EnemyAtkPerLoop;
                if (float.IsNaN(result) || float.IsInfinity(result) || result <= 0f)
                    return 1f;

                return result;
            }
        }

        /// <summary>
        /// Enemy counterpart of BossMoveSpeedMult.
        /// </summary>
        public static float MoveSpeedMult
        {
            get
            {
                int n = Loops;
                if (n <= 0) return 1f;

                float result = 1f + n * EnemyMovePerLoop;
                if (float.IsNaN(result) || float.IsInfinity(result) || result <= 0f)
                    return 1f;

                return result;
            }
        }

        // Extra enemies to spawn per wave in the current loop
        public static int ExtraEnemiesPerWave
        {
            get
            {
                int n = Loops;
                if (n <= 0) return 0;

                // Linear in loops; 3 loops with 2 per loop adds 6.
                return n * ExtraEnemiesPerLoop;
            }
        }
    }
}
