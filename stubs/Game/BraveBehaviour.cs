// Stand-in for the game (Enter the Gungeon): the behaviour base class, the interactable interface,
// the small value types and the extension methods the game's code base offers. Plain data: members
// hold and return values; nothing is drawn.
using System;
using System.Collections.Generic;
using Dungeonator;
using UnityEngine;

public class BraveBehaviour : MonoBehaviour
{
    public HealthHaver healthHaver => GetComponent<HealthHaver>();
    public AIActor aiActor => GetComponent<AIActor>();
    public tk2dBaseSprite sprite => GetComponent<tk2dBaseSprite>();
    public tk2dSpriteAnimator spriteAnimator => GetComponent<tk2dSpriteAnimator>();
    public SpeculativeRigidbody specRigidbody => GetComponent<SpeculativeRigidbody>();
    public AIAnimator aiAnimator => GetComponent<AIAnimator>();
    public AIShooter aiShooter => GetComponent<AIShooter>();
    public AIBulletBank bulletBank => GetComponent<AIBulletBank>();
    public BehaviorSpeculator behaviorSpeculator => GetComponent<BehaviorSpeculator>();
    public TalkDoerLite talkDoer => GetComponent<TalkDoerLite>();
    public EncounterTrackable encounterTrackable => GetComponent<EncounterTrackable>();
    public Renderer renderer => GetComponent<Renderer>();

    public virtual void OnDestroy() { }
}

public class DungeonPlaceableBehaviour : BraveBehaviour
{
    public RoomHandler GetAbsoluteParentRoom() => transform.position.GetAbsoluteRoom();
}

public interface IPlayerInteractable
{
    float GetDistanceToPoint(Vector2 point);
    void OnEnteredRange(PlayerController interactor);
    void OnExitRange(PlayerController interactor);
    void Interact(PlayerController interactor);
    string GetAnimationState(PlayerController interactor, out bool shouldBeFlipped);
    float GetOverrideMaxDistance();
}

public struct IntVector2
{
    public int x, y;
    public IntVector2(int x, int y) { this.x = x; this.y = y; }
    public static IntVector2 Zero => new IntVector2(0, 0);
    public static IntVector2 One => new IntVector2(1, 1);
    public static IntVector2 NegOne => new IntVector2(-1, -1);
    public static IntVector2 Right => new IntVector2(1, 0);
    public static IntVector2 Up => new IntVector2(0, 1);
    public Vector2 ToVector2() => new Vector2(x, y);
    public Vector3 ToVector3() => new Vector3(x, y, 0f);
    public static int DistanceSquared(IntVector2 a, IntVector2 b) => DistanceSquared(a, b.x, b.y);
    public static int DistanceSquared(IntVector2 a, int bx, int by) => (a.x - bx) * (a.x - bx) + (a.y - by) * (a.y - by);
    public static IntVector2 operator +(IntVector2 a, IntVector2 b) => new IntVector2(a.x + b.x, a.y + b.y);
    public static IntVector2 operator -(IntVector2 a, IntVector2 b) => new IntVector2(a.x - b.x, a.y - b.y);
    public static IntVector2 operator *(IntVector2 a, int s) => new IntVector2(a.x * s, a.y * s);
    public static bool operator ==(IntVector2 a, IntVector2 b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(IntVector2 a, IntVector2 b) => !(a == b);
    public override bool Equals(object o) => o is IntVector2 v && v == this;
    public override int GetHashCode() => x * 397 ^ y;
    public override string ToString() => $"({x}, {y})";
}

public enum VectorConversions { Round, Floor, Ceil }

public static class BraveExtensions
{
    public static Vector2 XY(this Vector3 v) => new Vector2(v.x, v.y);
    public static Vector3 WithZ(this Vector3 v, float z) => new Vector3(v.x, v.y, z);
    public static Vector3 ToVector3ZUp(this Vector2 v, float z = 0f) => new Vector3(v.x, v.y, z);
    public static Vector3 ToVector3ZisY(this Vector2 v, float offset = 0f) => new Vector3(v.x, v.y, v.y + offset);
    public static Vector3 ToVector3ZisY(this Vector3 v, float offset = 0f) => new Vector3(v.x, v.y, v.y + offset);
    public static Color WithAlpha(this Color c, float a) => new Color(c.r, c.g, c.b, a);
    public static IntVector2 ToIntVector2(this Vector2 v, VectorConversions c = VectorConversions.Floor) =>
        c == VectorConversions.Round ? new IntVector2(Mathf.RoundToInt(v.x), Mathf.RoundToInt(v.y))
        : c == VectorConversions.Ceil ? new IntVector2(Mathf.CeilToInt(v.x), Mathf.CeilToInt(v.y))
        : new IntVector2(Mathf.FloorToInt(v.x), Mathf.FloorToInt(v.y));
    public static IntVector2 IntXY(this Vector3 v, VectorConversions c = VectorConversions.Floor) => v.XY().ToIntVector2(c);
    public static Vector2 PositionVector2(this Component c) => c.transform.position.XY();
    public static RoomHandler GetAbsoluteRoom(this Vector2 v) => GameManager.Instance?.Dungeon?.GetRoomFromPosition(v.ToIntVector2());
    public static RoomHandler GetAbsoluteRoom(this Vector3 v) => v.XY().GetAbsoluteRoom();
    public static T GetOrAddComponent<T>(this GameObject go) where T : Component => go.GetComponent<T>() ?? go.AddComponent<T>();
    public static void SetLayerRecursively(this GameObject go, int layer)
    {
        go.layer = layer;
        foreach (Transform child in go.transform) child.gameObject.SetLayerRecursively(layer);
    }
}

public static class BraveTime
{
    public static float DeltaTime => Time.deltaTime;
}

public static class BraveMathCollege
{
    public static Vector2 ClosestPointOnRectangle(Vector2 point, Vector2 origin, Vector2 dimensions) =>
        new Vector2(Mathf.Clamp(point.x, origin.x, origin.x + dimensions.x), Mathf.Clamp(point.y, origin.y, origin.y + dimensions.y));
}

public static class BraveRandom
{
    /// <summary>
    /// This stub draws from Unity's shared random. The game draws dungeon generation numbers from
    /// its own separately seeded generator.
    /// </summary>
    public static int GenerationRandomRange(int min, int max) => UnityEngine.Random.Range(min, max);
    public static float GenerationRandomRange(float min, float max) => UnityEngine.Random.Range(min, max);
}

/// <summary>A bool that is true while any key holds an override.</summary>
public class OverridableBool
{
    readonly bool _base;
    readonly HashSet<string> _overrides = new HashSet<string>();
    public OverridableBool(bool baseValue) { _base = baseValue; }
    public bool Value => _base || _overrides.Count > 0;
    public void SetOverride(string key, bool value, float? duration = null)
    {
        // The duration is ignored, so an override lasts until it is set to false again. The game's
        // OverridableBool can let a timed override lapse on its own.
        if (value) _overrides.Add(key); else _overrides.Remove(key);
    }
    public bool HasOverride(string key) => _overrides.Contains(key);
}
