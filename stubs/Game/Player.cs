// Stand-in for the game (Enter the Gungeon): players, their stats, consumables and input, and the
// health of every actor. Plain data; the few rules kept are the ones the plugin's jobs show through
// (damage and death, healing, stat modifiers applied by RecalculateStats, item lists).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Dungeonator;
using InControl;
using UnityEngine;

public enum PlayableCharacters { Pilot, Convict, Robot, Soldier, Guide, CoopCultist, Bullet, Eevee, Gunslinger }

public enum PlayerInputState { AllInput, OnlyMovement, NoMovement, NoInput }

public class GameActor : BraveBehaviour
{
    public Vector2 CenterPosition => transform.position.XY();
    public Vector2 Velocity;
    public bool IsFalling;
    public RoomHandler CurrentRoom;
    public string ActorName = "";

    public virtual string GetActorName() => ActorName;
}

public class PlayerController : GameActor
{
    public int PlayerIDX;
    public bool IsPrimaryPlayer = true;
    public PlayableCharacters characterIdentity = PlayableCharacters.Pilot;
    public OverridableBool ImmuneToPits = new OverridableBool(false);
    public PlayerConsumables carriedConsumables = new PlayerConsumables();
    public PlayerStats stats;
    public List<PassiveItem> passiveItems = new List<PassiveItem>();
    public List<PlayerItem> activeItems = new List<PlayerItem>();
    public List<Gun> guns = new List<Gun>();
    public List<StatModifier> ownerlessStatModifiers = new List<StatModifier>();
    public int Blanks = 2;
    public bool IsVisible = true;
    public bool IsOnFire;
    public float CurrentPoisonMeterValue, CurrentFireMeterValue, CurrentDrainMeterValue;
    public Color baseFlatColorOverride = new Color(0, 0, 0, 0);
    public bool FollowerRenderersVisible = true;
    public event Action OnEnteredCombat;

    bool m_handlingQueuedAnimation;
    float? m_overrideGunAngle;
    readonly HashSet<string> _inputOverrides = new HashSet<string>();

    /// <summary>Input the host or a test feeds in: movement this frame.</summary>
    public Vector2 MoveInput;
    public int InputFramesHandled { get; private set; }

    public Gun CurrentGun => guns.FirstOrDefault();
    public PlayerInputState CurrentInputState { get; set; } = PlayerInputState.AllInput;
    public bool IsInputOverridden => _inputOverrides.Count > 0;

    void Awake()
    {
        stats = gameObject.GetOrAddComponent<PlayerStats>();
        gameObject.GetOrAddComponent<HealthHaver>();
        gameObject.GetOrAddComponent<tk2dSprite>();
        gameObject.GetOrAddComponent<SpeculativeRigidbody>();
        DontDestroyOnLoad(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        HandlePlayerInput();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void HandlePlayerInput()
    {
        InputFramesHandled++;
        // Movement here comes only from the MoveInput field; the game reads the player's
        // BraveInput actions instead.
        if (!IsInputOverridden && CurrentInputState != PlayerInputState.NoInput && CurrentInputState != PlayerInputState.NoMovement && healthHaver && healthHaver.IsAlive)
        {
            Velocity = MoveInput;
            transform.position += (MoveInput * Time.deltaTime).ToVector3ZUp();
        }
        else Velocity = Vector2.zero;
    }

    public void SetInputOverride(string reason) => _inputOverrides.Add(reason);
    public void ClearInputOverride(string reason) => _inputOverrides.Remove(reason);
    public void ClearAllInputOverrides() => _inputOverrides.Clear();

    IPlayerInteractable m_lastInteractionTarget;

    /// <summary>The player presses interact, as the game's interaction check does: the nearest
    /// interactable of the player's room within its range comes in range (OnEnteredRange, the
    /// previous one OnExitRange), then is interacted with.</summary>
    public void PressInteract()
    {
        IPlayerInteractable nearest = null;
        float best = float.MaxValue;
        foreach (var ix in CurrentRoom?.interactableObjects ?? new List<IPlayerInteractable>())
        {
            float d = ix.GetDistanceToPoint(CenterPosition), max = ix.GetOverrideMaxDistance();
            if (d <= (max > 0f ? max : 1.5f) && d < best) { best = d; nearest = ix; }
        }
        if (m_lastInteractionTarget is Component c && !c) m_lastInteractionTarget = null;
        if (nearest != m_lastInteractionTarget)
        {
            m_lastInteractionTarget?.OnExitRange(this);
            nearest?.OnEnteredRange(this);
            m_lastInteractionTarget = nearest;
        }
        nearest?.Interact(this);
    }

    public void ForceFall() => IsFalling = true;

    /// <summary>The game's death of a player: with Clone (311) the player is revived without it and
    /// the run restarts from the first floor; otherwise, once every player is dead, the run ends and
    /// the game returns to the Breach.</summary>
    internal void OnDied()
    {
        var gm = GameManager.Instance;
        if (HasPassiveItem(311))
        {
            RemovePassiveItem(311);
            healthHaver.Revive();
            gm.SetNextLevelIndex(1);
            gm.DelayedLoadNextLevel(1f);
            return;
        }
        if (gm.AllPlayers.All(p => !p.healthHaver.IsAlive)) gm.DelayedLoadCharacterSelect(1f);
    }
    public void ToggleFollowerRenderers(bool visible) => FollowerRenderersVisible = visible;

    /// <summary>The game raises this when a room's enemies wake for the player.</summary>
    public void EnteredCombat() => OnEnteredCombat?.Invoke();

    public bool HasPassiveItem(int pickupId) => passiveItems.Any(p => p && p.PickupObjectId == pickupId);
    public bool HasActiveItem(int pickupId) => activeItems.Any(p => p && p.PickupObjectId == pickupId);
    public bool HasGun(int pickupId) => guns.Any(g => g && g.PickupObjectId == pickupId);
    public bool HasPickupID(int pickupId) => HasPassiveItem(pickupId) || HasActiveItem(pickupId) || HasGun(pickupId);

    public bool RemovePassiveItem(int pickupId)
    {
        var item = passiveItems.FirstOrDefault(p => p && p.PickupObjectId == pickupId);
        if (item == null) return false;
        passiveItems.Remove(item);
        item.OnRemovedFromPlayer(this);
        stats.RecalculateStats(this);
        return true;
    }

    public void AcquirePassiveItemPrefabDirectly(PassiveItem item)
    {
        var copy = UnityEngine.Object.Instantiate(item.gameObject).GetComponent<PassiveItem>();
        copy.Pickup(this);
    }

    /// <summary>
    /// Empty in this stub; the game's PlayEffectOnActor spawns the effect on the actor.
    /// </summary>
    public void PlayEffectOnActor(GameObject effect, Vector3 offset, bool attached = true, bool alreadyMiddleCenter = false, bool useHitbox = false) { }
}

public class PlayerConsumables
{
    public int Currency;
    public int KeyBullets = 1;
    public int ResourcefulRatKeys;
}

public class StatModifier
{
    public enum ModifyMethod { ADDITIVE, MULTIPLICATIVE }
    public PlayerStats.StatType statToBoost;
    public ModifyMethod modifyType;
    public float amount;
}

public class PlayerStats : MonoBehaviour
{
    public enum StatType { MovementSpeed, RateOfFire, Accuracy, Health, Coolness, AdditionalGunCapacity, AdditionalItemCapacity, AmmoCapacityMultiplier, ReloadSpeed, AdditionalShotPiercing, KnockbackMultiplier, GlobalPriceMultiplier, Curse, PlayerBulletScale, AdditionalClipCapacityMultiplier, AdditionalShotBounces, AdditionalBlanksPerFloor, ShadowBulletChance, ThrownGunDamage, DodgeRollDamage, Damage }

    static readonly Dictionary<StatType, float> Base = new Dictionary<StatType, float>
    {
        { StatType.Health, 3f }, { StatType.Damage, 1f }, { StatType.MovementSpeed, 7f }, { StatType.RateOfFire, 1f },
        { StatType.ReloadSpeed, 1f }, { StatType.GlobalPriceMultiplier, 1f },
    };

    readonly Dictionary<StatType, float> _values = new Dictionary<StatType, float>();
    float m_magnificence;
    float m_floorMagnificence;

    public float GetStatValue(StatType stat) => _values.TryGetValue(stat, out var v) ? v : Base.TryGetValue(stat, out var b) ? b : 0f;

    /// <summary>Recomputes each stat from its base, the items' modifiers and the player's ownerless modifiers.</summary>
    public void RecalculateStats(PlayerController owner, bool force = false, bool recursive = false)
    {
        _values.Clear();
        var mods = owner.ownerlessStatModifiers.Concat(owner.passiveItems.Where(p => p).SelectMany(p => p.passiveStatModifiers ?? new StatModifier[0])).ToList();
        foreach (StatType stat in Enum.GetValues(typeof(StatType)))
        {
            float v = Base.TryGetValue(stat, out var b) ? b : 0f;
            foreach (var m in mods.Where(m => m.statToBoost == stat && m.modifyType == StatModifier.ModifyMethod.ADDITIVE)) v += m.amount;
            foreach (var m in mods.Where(m => m.statToBoost == stat && m.modifyType == StatModifier.ModifyMethod.MULTIPLICATIVE)) v *= m.amount;
            _values[stat] = v;
        }
        var hh = owner.healthHaver;
        if (hh && owner.characterIdentity != PlayableCharacters.Robot) hh.SetHealthMaximum(_values[StatType.Health]);
    }
}

public enum CoreDamageTypes { None = 0, Fire = 2, Poison = 4, Electric = 8 }

public enum DamageCategory { Normal, DamageOverTime, Environment, Collision, Unstoppable }

public class HealthHaver : BraveBehaviour
{
    public delegate void OnDamagedEvent(float resultValue, float maxValue, CoreDamageTypes damageTypes, DamageCategory damageCategory, Vector2 damageDirection);
    public event OnDamagedEvent OnDamaged;
    public event Action<Vector2> OnPreDeath;

    float maximumHealth = 3f;
    float currentHealth = 3f;
    float m_bossDpsCap = -1f;
    public bool IsBoss;
    public bool IsSubboss;
    public bool healthIsNumberOfHits;
    public bool IsVulnerable = true;
    public float Armor;
    public bool IsDead { get; private set; }

    public bool IsAlive => !IsDead && currentHealth > 0f;

    public float GetMaxHealth() => maximumHealth;
    public float GetCurrentHealth() => currentHealth;
    public float GetCurrentHealthPercentage() => maximumHealth > 0f ? currentHealth / maximumHealth : 0f;
    public void ForceSetCurrentHealth(float h) => currentHealth = h;
    public void Revive() { IsDead = false; currentHealth = maximumHealth; }

    /// <summary>Sets the boss's damage-per-second cap (negative: uncapped), as the game's boss setup does.</summary>
    public void SetBossDpsCap(float cap) => m_bossDpsCap = cap;
    public float BossDpsCap => m_bossDpsCap;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHealthMaximum(float targetValue, float? amountOfHealthToGain = null, bool keepHealthPercentage = false)
    {
        float pct = GetCurrentHealthPercentage();
        maximumHealth = targetValue;
        if (keepHealthPercentage) currentHealth = targetValue * pct;
        else if (amountOfHealthToGain.HasValue) currentHealth += amountOfHealthToGain.Value;
        currentHealth = Mathf.Min(currentHealth, maximumHealth);
    }

    public void ApplyHealing(float healing)
    {
        if (IsDead) return;
        currentHealth = Mathf.Min(maximumHealth, currentHealth + healing);
    }

    public void ApplyDamage(float damage, Vector2 direction, string sourceName, CoreDamageTypes damageTypes = CoreDamageTypes.None, DamageCategory damageCategory = DamageCategory.Normal)
    {
        if (IsDead || !IsVulnerable) return;
        if (Armor > 0f && GetComponent<PlayerController>() != null) Armor -= 1f;
        else currentHealth -= damage;
        OnDamaged?.Invoke(currentHealth, maximumHealth, damageTypes, damageCategory, direction);
        if (currentHealth <= 0f) { currentHealth = 0f; Die(direction); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Die(Vector2 finalDamageDirection)
    {
        OnPreDeath?.Invoke(finalDamageDirection);
        IsDead = true;
        currentHealth = 0f;
        if (aiActor != null) aiActor.OnDeath();
        else GetComponent<PlayerController>()?.OnDied();
    }
}

public static class Vibration
{
    public enum Time { Quick, Normal, Slow }
    public enum Strength { Light, Medium, Strong }
}

public class GungeonActions : PlayerActionSet
{
    public PlayerAction ShootAction = new PlayerAction();
    public PlayerAction InteractAction = new PlayerAction();
    public PlayerTwoAxisAction Aim = new PlayerTwoAxisAction();
}

public class BraveInput
{
    static readonly Dictionary<int, BraveInput> _instances = new Dictionary<int, BraveInput>();
    public static float SustainedVibration;

    public GungeonActions ActiveActions = new GungeonActions();
    public bool KeyboardAndMouse;

    public static BraveInput GetInstanceForPlayer(int id)
    {
        if (!_instances.TryGetValue(id, out var i)) _instances[id] = i = new BraveInput();
        return i;
    }

    public bool IsKeyboardAndMouse(bool includeMouse = false) => KeyboardAndMouse;
    public static void DoSustainedScreenShakeVibration(float intensity) => SustainedVibration = intensity;
    /// <summary>
    /// Empty in this stub; the game's DoVibrationForAllPlayers vibrates each player's controller.
    /// </summary>
    public static void DoVibrationForAllPlayers(Vibration.Time time, Vibration.Strength strength) { }
}
