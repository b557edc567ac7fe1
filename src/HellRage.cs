/*
 * Gives a player a temporary damage boost on entering combat, scaled by rage stacks read from a
 * marker component, with a tint and smoke particles while it lasts. Init subscribes to the owner's
 * OnEnteredCombat. The handler sets the multiplier and tint, refills the timer and starts RageCR
 * on the owner if it is not already running. RageCR adds the modifier, counts down while fading
 * the tint, then calls CleanupBuff to remove it. PlayActivationFx plays a separate one-off burst
 * and fading tint that gives way to an active rage. Static helpers read stacks and reset them for
 * every player.
 */
using System;
using System.Collections;
using UnityEngine;

public static class HellRage
{
    public class HellRageOnCombat : MonoBehaviour
    {
        private PlayerController _owner;
        /// <summary>
        /// Each combat entry sets the remaining time back to this full value rather than adding to
        /// it, so repeated entries extend the rage without stacking.
        /// </summary>
        private float RAGE_DURATION = 6.0f; // How long the rage lasts
        private Action _enteredCombatHandler;
        /// <summary>
        /// Both coroutines run on the owner, not on this component. Null means not running. A
        /// non-null _rageCo also makes ActivationFxCR stop early.
        /// </summary>
        private Coroutine _activationCo;
        private Coroutine _rageCo;

        // Buff tracking
        private StatModifier _damageMod;
        /// <summary>
        /// Set by OnEnteredCombat, counted down by RageCR and zeroed by CleanupBuff. RageCR keeps
        /// looping while it is above zero.
        /// </summary>
        private float _rageTimeLeft;
        /// <summary>
        /// Guards the modifier so it is added at most once per rage; CleanupBuff clears it.
        /// </summary>
        private bool _buffActive;

        // Dynamic colour and modifier variables
        private float _currentDamageMultiplier = 1.5f;
        /// <summary>
        /// The multiplier above is only read when RageCR builds the modifier. The colour is read
        /// every frame by both coroutines.
        /// </summary>
        private Color _currentFlatColor = new Color(0.5f, 0f, 0f, 0.75f);

        public void Init(PlayerController owner)
        {
            _owner = owner;
            // The delegate is cached so the same instance can be unsubscribed later.
            // CleanupSubscriptions nulls it, so it is recreated here if needed.
            if (_enteredCombatHandler == null) _enteredCombatHandler = OnEnteredCombat;
            if (_owner != null)
            {
                // Removing before adding keeps repeated Init calls from subscribing the handler
                // twice.
                _owner.OnEnteredCombat -= _enteredCombatHandler;
                _owner.OnEnteredCombat += _enteredCombatHandler;
            }
        }

        private void OnDestroy()
        {
            // The coroutines run on the owner, so they are stopped there before the cleanup.
            if (_owner != null && _rageCo != null) _owner.StopCoroutine(_rageCo);
            if (_owner != null && _activationCo != null) _owner.StopCoroutine(_activationCo);
            // CleanupBuff runs while _owner is still set, because CleanupSubscriptions then nulls
            // it.
            CleanupBuff(_owner);
            CleanupSubscriptions();
        }

        private void CleanupSubscriptions()
        {
            if (_owner != null && _enteredCombatHandler != null) _owner.OnEnteredCombat -= _enteredCombatHandler;
            _enteredCombatHandler = null;
            _owner = null;
        }

        private void OnEnteredCombat()
        {
            if (_owner == null) return;

            int rageStacks = GetRageStacks(_owner);
            // Without stacks the rage does not start. Nothing changes, including the timer.
            if (rageStacks <= 0) return;

            // Scale damage and dynamically change deep red to lighter reddish/purple
            _currentDamageMultiplier = 1f + (0.5f * rageStacks);

            // The multiplier above is 1 + 0.5 per stack. For example, 1 stack gives 1.5x, 3 give
            // 2.5x with red, and 4 give 3.0x with purple.
            if (rageStacks > 3)
            {
                _currentFlatColor = new Color(0.388f, 0.067f, 0.729f, 0.75f); // Reddish-Purple (RGB(99, 17, 186))
            }
            else
            {
                _currentFlatColor = new Color(0.5f, 0f, 0f, 0.75f); // Original deep red (#800000 = RGB(128, 0, 0))
            }

            _rageTimeLeft = RAGE_DURATION;
            // When the coroutine is already running, only the refilled timer takes effect.
            if (_rageCo == null) _rageCo = _owner.StartCoroutine(RageCR(_owner));
        }

        private IEnumerator RageCR(PlayerController player)
        {
            yield return new WaitForSeconds(0.5f); // Brief delay before damage kicks in

            // Apply damage modifier once
            if (!_buffActive)
            {
                _buffActive = true;
                _damageMod = new StatModifier
                {
                    amount = _currentDamageMultiplier,
                    modifyType = StatModifier.ModifyMethod.MULTIPLICATIVE,
                    statToBoost = PlayerStats.StatType.Damage
                };
                // The modifier only counts after RecalculateStats. The current gun is also
                // reloaded at once.
                player.ownerlessStatModifiers.Add(_damageMod);
                player.stats.RecalculateStats(player, false, false);
                if (player.CurrentGun != null) player.CurrentGun.ForceImmediateReload(false);
            }

            float particleCounter = 0f;
            while (_rageTimeLeft > 0f)
            {
                _rageTimeLeft -= BraveTime.DeltaTime;

                // Fade out glow smoothly for the last 1 second of rage duration
                float fadeFactor = (_rageTimeLeft <= 1f) ? (1f - _rageTimeLeft) : 0f;
                player.baseFlatColorOverride = _currentFlatColor.WithAlpha(Mathf.Lerp(_currentFlatColor.a, 0f, fadeFactor));

                // Respect shader quality toggles
                if (GameManager.Options.ShaderQuality != GameOptions.GenericHighMedLowOption.VERY_LOW &&
                    GameManager.Options.ShaderQuality != GameOptions.GenericHighMedLowOption.LOW &&
                    player && player.IsVisible && !player.IsFalling)
                {
                    // Fractional particles build up at 40 per second. At 60 fps each frame adds
                    // about 0.67, so a burst fires every second frame or so. The fraction is kept
                    // for the next frame.
                    particleCounter += BraveTime.DeltaTime * 40f;
                    if (particleCounter > 1f)
                    {
                        int particleCount = Mathf.FloorToInt(particleCounter);
                        particleCounter %= 1f;

                        GlobalSparksDoer.DoRandomParticleBurst(
                            particleCount,
                            player.sprite.WorldBottomLeft.ToVector3ZisY(0f),
                            player.sprite.WorldTopRight.ToVector3ZisY(0f),
                            Vector3.up,
                            90f,
                            0.5f,
                            null,
                            null,
                            null,
                            GlobalSparksDoer.SparksType.BLACK_PHANTOM_SMOKE
                        );
                    }
                }

                yield return null;
                // Leaves the loop when the player object is gone. CleanupBuff still resets the
                // fields.
                if (player == null) break;
            }

            CleanupBuff(player);
            _rageCo = null;
        }

        public void PlayActivationFx(float seconds = 3.0f, int burstCount = 40)
        {
            if (_owner == null) return;

            int rageStacks = GetRageStacks(_owner);
            if (rageStacks > 3)
            {
                _currentFlatColor = new Color(0.388f, 0.067f, 0.729f, 0.75f); // Reddish-Purple (RGB(99, 17, 186) · Alpha 0.75)
            }
            else
            {
                _currentFlatColor = new Color(0.5f, 0f, 0f, 0.75f); // Original deep red (#800000 · Alpha 0.75)
            }

            if (_activationCo != null) _owner.StopCoroutine(_activationCo);
            _activationCo = _owner.StartCoroutine(ActivationFxCR(_owner, seconds, burstCount));
        }

        private IEnumerator ActivationFxCR(PlayerController player, float seconds, int burstCount)
        {
            // Ends at once when the player is already destroyed.
            if (!player) yield break;

            // Any exception from the particle burst is swallowed, so the fade below still runs.
            try
            {
                if (GameManager.Options.ShaderQuality != GameOptions.GenericHighMedLowOption.VERY_LOW &&
                    GameManager.Options.ShaderQuality != GameOptions.GenericHighMedLowOption.LOW &&
                    player.IsVisible && !player.IsFalling && player.sprite != null)
                {
                    GlobalSparksDoer.DoRandomParticleBurst(
                        Mathf.Max(1, burstCount),
                        player.sprite.WorldBottomLeft.ToVector3ZisY(0f),
                        player.sprite.WorldTopRight.ToVector3ZisY(0f),
                        Vector3.up,
                        90f,
                        0.6f,
                        null,
                        null,
                        null,
                        GlobalSparksDoer.SparksType.BLACK_PHANTOM_SMOKE
                    );
                }
            }
            catch { }

            float t = 0f;
            // Enforces a minimum duration, so zero or negative seconds cannot divide by zero
            // below.
            float dur = Mathf.Max(0.05f, seconds);

            while (t < dur)
            {
                // A running rage takes over the tint, so this fade stops.
                if (!player || _rageCo != null) break;
                t += BraveTime.DeltaTime;
                // Alpha falls linearly. Halfway through dur, a = 0.5 and the tint alpha is 0.375.
                float a = 1f - Mathf.Clamp01(t / dur);
                player.baseFlatColorOverride = _currentFlatColor.WithAlpha(_currentFlatColor.a * a);
                yield return null;
            }

            if (player) player.baseFlatColorOverride = Color.clear;
            _activationCo = null;
        }

        /// <summary>
        /// Accepts a null player and still resets the fields. The modifier is only removed if it
        /// was applied.
        /// </summary>
        private void CleanupBuff(PlayerController player)
        {
            if (player != null)
            {
                player.baseFlatColorOverride = Color.clear;
                if (_buffActive && _damageMod != null)
                {
                    player.ownerlessStatModifiers.Remove(_damageMod);
                    player.stats.RecalculateStats(player, false, false);
                }
            }
            _damageMod = null;
            _buffActive = false;
            _rageTimeLeft = 0f;
        }
    }

    public static int GetRageStacks(PlayerController p)
    {
        if (!p) return 0;
        var marker = p.GetComponent<LoopTheGungeon.Content.MasteryShrineInteractable.ShrineRageMarker>();
        if (!marker) return 0;
        // Negative stack values count as zero.
        return Mathf.Max(0, marker.Stacks);
    }

    /// <summary>
    /// For each player, stacks are zeroed and the HellRageOnCombat component is destroyed. Its
    /// OnDestroy then removes the buff and subscription. Each step swallows its own exceptions.
    /// </summary>
    public static void ResetRageStacksForAllPlayers()
    {
        var gm = GameManager.Instance;
        var list = gm?.AllPlayers;
        if (list == null) return;

        for (int i = 0; i < list.Length; i++)
        {
            var p = list[i];
            if (!p) continue;

            try
            {
                var marker = p.GetComponent<LoopTheGungeon.Content.MasteryShrineInteractable.ShrineRageMarker>();
                if (marker != null) marker.Stacks = 0;
            }
            catch { }

            try
            {
                var combat = p.GetComponent<HellRage.HellRageOnCombat>();
                if (combat != null) UnityEngine.Object.Destroy(combat);
            }
            catch { }
        }
    }
}
