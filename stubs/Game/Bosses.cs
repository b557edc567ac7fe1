// Stand-in for the game (Enter the Gungeon): the bosses and scripted scenes the plugin patches: the
// Lich's intro and clockhair, the time tube credits, the Dragun's death, and the Lord of the Jammed.
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using Dungeonator;
using UnityEngine;

public class LichIntroDoer : BraveBehaviour
{
    /// <summary>The Lich fight starts when a player walks in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerWalkedIn(PlayerController player) { }
}

public class ClockhairController : BraveBehaviour
{
    public float ClockhairInDuration = 1.5f;
    public tk2dSpriteAnimator hourAnimator;
    public tk2dSpriteAnimator minuteAnimator;
    public tk2dSpriteAnimator secondAnimator;
    public float MotionType;

    public void SetMotionType(float motionType) => MotionType = motionType;
    public void UpdateDistortion(float distortion, float distortCenter, float distortRadius) { }
    public void UpdateDesat(bool desat, float amount) { }

    public IEnumerator WipeoutDistortionAndFade(float duration)
    {
        yield return new WaitForSeconds(duration);
    }
}

public class InfinilichDeathController : BraveBehaviour
{
    public Vector2 LastEyesTarget;

    /// <summary>After the Lich, the player aims the clockhair; the game runs what this returns.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator HandleClockhair(PlayerController interactor)
    {
        yield return null;
    }

    void UpdateEyes(Vector2 clockhairPosition, bool isInDanger) => LastEyesTarget = clockhairPosition;

    void Start() => healthHaver.OnPreDeath += OnBossDeath;

    /// <summary>The Lich dies: the clockhair follows, run by the Lich.</summary>
    void OnBossDeath(Vector2 finalDamageDirection) => StartCoroutine(HandleClockhair(GameManager.Instance.PrimaryPlayer));

    /// <summary>The Lich as Bullet Hell places it in its boss room: body, health, intro and death.</summary>
    internal static InfinilichDeathController CreateLich(RoomHandler room)
    {
        var go = new GameObject("Infinilich");
        go.transform.SetParent(room.hierarchyParent, false);
        go.transform.position = room.area.Center.ToVector3ZUp();
        go.AddComponent<tk2dSprite>().SetSprite(ResourceCache.ShrineCollection, 0);
        go.AddComponent<AIAnimator>();
        var hh = go.AddComponent<HealthHaver>();
        hh.IsBoss = true;
        hh.SetHealthMaximum(1000f);
        hh.ForceSetCurrentHealth(1000f);
        var actor = go.AddComponent<AIActor>();
        actor.EnemyGuid = "7c5d5f09911e49b78ae644d2b50ff3bf";
        actor.ActorName = "Lich";
        room.RegisterEnemy(actor);
        go.AddComponent<LichIntroDoer>();
        return go.AddComponent<InfinilichDeathController>();
    }
}

public class TimeTubeCreditsController
{
    public bool CleanedUp;
    public bool CorpseHandled;

    public IEnumerator HandleTimeTubeCredits(Vector2 decayCenter, bool skipCredits, GameObject timefallCorpse, int shotPlayerID, bool quickEndShatter = false)
    {
        var host = GameManager.Instance;
        host.StartCoroutine(HandleTimefallCorpse(timefallCorpse));
        for (int i = 0; i < 5; i++) yield return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator HandleTimefallCorpse(GameObject corpse)
    {
        yield return null;
        CorpseHandled = true;
    }

    public void CleanupLich() => CleanedUp = true;
    public void Cleanup() => CleanedUp = true;
}

public class SuperReaperController : BraveBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }
}

public class DraGunRoomPlaceable : DungeonPlaceableBehaviour
{
    public bool DraGunKilled;

    /// <summary>The Dragun has died: the room marks it killed and drops its reward, the Obsidian
    /// Shell Casing (350), where the Dragun fell.</summary>
    public void DraGunDied(Vector2 position)
    {
        DraGunKilled = true;
        LootEngine.SpawnItem(PickupObjectDatabase.GetById(350).gameObject, position.ToVector3ZUp(), Vector2.zero, 0f, true, true, false);
    }
}

public class AdvancedDraGunDeathController : BraveBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnBossDeath(Vector2 finalDamageDirection) { }
}

/// <summary>The Resourceful Rat's punchout fight.</summary>
public class PunchoutController : MonoBehaviour
{
    public bool Won;

    /// <summary>The player has won the fight.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoWinFade(bool skipDelay)
    {
        Won = true;
    }
}
