// Stand-in for the game (Enter the Gungeon): enemies, their behaviours, shooters and bullets, the
// enemy database and the global enemy bullet speed. Plain data: values are held and returned; the
// timers count down as the game's do.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Dungeonator;
using UnityEngine;

/// <summary>
/// AIActor joins StaticReferenceManager.AllEnemies on Start and leaves it, and its ParentRoom, on
/// destroy or death; Spawn copies a prefab, activates it, places it and registers it with the room.
/// Becoming a Black Phantom sets max HP to max × 1.5 + 5, and unbecoming inverts it, so 10 goes to
/// 20 and back to 10; the IsBlackPhantom guard keeps repeats from stacking. BehaviorSpeculator
/// initialises its attack behaviours on Start and each frame counts their timers down by the frame
/// time to zero, the cooldown scaled by CooldownScale. EnemyDatabase finds prefabs by GUID ignoring
/// case, giving null when absent.
/// </summary>
public class AIActor : GameActor
{
    public enum AwakenAnimationType { Default, Awaken, Spawn }

    public string EnemyGuid = "";
    public PlayerController CompanionOwner;
    public bool IsBlackPhantom { get; private set; }
    public float MovementSpeed = 2f;
    public bool CanDropCurrency = true;
    public int AssignedCurrencyToDrop;
    public bool IsWorthShootingAt = true;
    public IntVector2 Clearance = IntVector2.One;
    public CellTypes PathableTiles = CellTypes.FLOOR;
    public SpeculativeRigidbody TargetRigidbody;
    public RoomHandler ParentRoom;
    public bool HasFallenIntoRoom;

    /// <summary>The max HP Black Phantoms get over the base, as the game's jammed enemies do.</summary>
    public const float BlackPhantomHealthMultiplier = 1.5f;
    /// <summary>The flat max HP Black Phantoms get on top of the multiplier.</summary>
    public const float BlackPhantomHealthFlatBonus = 5f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        StaticReferenceManager.AllEnemies.Add(this);
    }

    public override void OnDestroy()
    {
        StaticReferenceManager.AllEnemies.Remove(this);
        ParentRoom?.DeregisterEnemy(this);
    }

    internal void OnDeath()
    {
        StaticReferenceManager.AllEnemies.Remove(this);
        ParentRoom?.DeregisterEnemy(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BecomeBlackPhantom()
    {
        if (IsBlackPhantom) return;
        IsBlackPhantom = true;
        healthHaver.SetHealthMaximum(healthHaver.GetMaxHealth() * BlackPhantomHealthMultiplier + BlackPhantomHealthFlatBonus, null, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnbecomeBlackPhantom()
    {
        if (!IsBlackPhantom) return;
        IsBlackPhantom = false;
        healthHaver.SetHealthMaximum((healthHaver.GetMaxHealth() - BlackPhantomHealthFlatBonus) / BlackPhantomHealthMultiplier, null, true);
    }

    public void HandleReinforcementFallIntoRoom() => HasFallenIntoRoom = true;

    /// <summary>Creates an enemy from its prefab at a cell of the room and registers it there at once.</summary>
    public static AIActor Spawn(AIActor prefab, IntVector2 position, RoomHandler source, bool correctForWalls = false, AwakenAnimationType awakenAnimType = AwakenAnimationType.Default, bool autoEngage = true)
    {
        var go = UnityEngine.Object.Instantiate(prefab.gameObject);
        go.SetActive(true);
        var actor = go.GetComponent<AIActor>();
        actor.transform.position = position.ToVector3();
        source?.RegisterEnemy(actor);
        return actor;
    }
}

public class CompanionController : BraveBehaviour { }

public class BehaviorSpeculator : BraveBehaviour
{
    public float CooldownScale = 1f;
    public List<BehaviorBase> AttackBehaviors = new List<BehaviorBase>();

    /// <summary>Sets up its behaviours for its actor, as the game's speculator does at start.</summary>
    void Start()
    {
        foreach (var b in AttackBehaviors) b.Init(gameObject, aiActor);
    }

    void Update()
    {
        foreach (var b in AttackBehaviors) b.Upkeep();
    }
}

public abstract class BehaviorBase
{
    protected AIActor m_aiActor;
    protected float m_deltaTime;

    public virtual void Init(GameObject gameObject, AIActor aiActor)
    {
        m_aiActor = aiActor;
    }

    public virtual void Upkeep()
    {
        m_deltaTime = Time.deltaTime;
    }
}

public abstract class AttackBehaviorBase : BehaviorBase { }

public class BasicAttackBehavior : AttackBehaviorBase
{
    public float Cooldown = 1f;
    protected float m_cooldownTimer;

    public override void Upkeep()
    {
        base.Upkeep();
        float scale = m_aiActor && m_aiActor.behaviorSpeculator ? m_aiActor.behaviorSpeculator.CooldownScale : 1f;
        m_cooldownTimer = Mathf.Max(0f, m_cooldownTimer - m_deltaTime * scale);
    }
}

public enum WeaponType { AIShooterProjectile, BulletScript, BeamWeapon }

public class ShootGunBehavior : BasicAttackBehavior
{
    public WeaponType WeaponType = WeaponType.AIShooterProjectile;
    public bool RespectReload = true;
    float m_reloadTimer;
    float m_prefireLaserTimer;
    float m_nextShotTimer;

    public float ReloadTimer { get => m_reloadTimer; set => m_reloadTimer = value; }
    public float NextShotTimer { get => m_nextShotTimer; set => m_nextShotTimer = value; }
    public float PrefireLaserTimer { get => m_prefireLaserTimer; set => m_prefireLaserTimer = value; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Upkeep()
    {
        base.Upkeep();
        m_reloadTimer = Mathf.Max(0f, m_reloadTimer - m_deltaTime);
        m_prefireLaserTimer = Mathf.Max(0f, m_prefireLaserTimer - m_deltaTime);
        m_nextShotTimer = Mathf.Max(0f, m_nextShotTimer - m_deltaTime);
    }
}

public class AIShooter : BraveBehaviour
{
    public float AimTimeScale = 1f;
    public Gun CurrentGun;
    BulletScriptSource m_cachedBraveBulletSource;

    public BulletScriptSource BulletSource { get => m_cachedBraveBulletSource; set => m_cachedBraveBulletSource = value; }
}

public class AIBulletBank : BraveBehaviour, Brave.BulletScript.IBulletManager
{
    public float TimeScale = 1f;
}

public class BulletScriptSource : BraveBehaviour
{
    public Brave.BulletScript.Bullet RootBullet;

    /// <summary>Runs its bullet script one frame.</summary>
    void Update()
    {
        if (RootBullet != null && !RootBullet.IsEnded) RootBullet.FrameUpdate();
    }
}

public class AIAnimator : BraveBehaviour { }

namespace Brave.BulletScript
{
    public interface IBulletManager { }

    /// <summary>A bullet script: each FrameUpdate advances its clock by the frame's time times TimeScale.</summary>
    public class Bullet
    {
        public IBulletManager BulletManager;
        public float TimeScale = 1f;
        public bool IsEnded;
        public float Tick;

        /// <summary>The TimeScale seen inside the last FrameUpdate.</summary>
        public float LastFrameTimeScale;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FrameUpdate()
        {
            LastFrameTimeScale = TimeScale;
            Tick += TimeScale;
        }
    }
}

public class Projectile : BraveBehaviour
{
    public static float BaseEnemyBulletSpeedMultiplier { get; set; } = 1f;
    public static int GlobalDepthResets;
    public static void ResetGlobalProjectileDepth() => GlobalDepthResets++;
}

public class BasicBeamController : BraveBehaviour
{
    public static void ResetGlobalBeamHeight() { }
}

public static class StaticReferenceManager
{
    public static List<AIActor> AllEnemies = new List<AIActor>();
}

public static class EnemyDatabase
{
    static readonly Dictionary<string, AIActor> _prefabs = new Dictionary<string, AIActor>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Host side: the enemy prefab for a GUID.</summary>
    public static void Register(AIActor prefab) => _prefabs[prefab.EnemyGuid] = prefab;
    public static AIActor GetOrLoadByGuid(string guid) => guid != null && _prefabs.TryGetValue(guid, out var a) ? a : null;
}
