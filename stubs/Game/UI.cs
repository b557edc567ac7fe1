// Stand-in for the game (Enter the Gungeon): text boxes, the conversation UI, the camera and
// pixelator, sound, sparks, shrines, talkers, the speedrun timer and the resource loaders. Plain
// data: text shown is kept (and printed), answers come from the host or a test.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Dungeonator;
using UnityEngine;

public static class TextBoxManager
{
    public enum BoxSlideOrientation { NO_ADJUSTMENT, FORCE_LEFT, FORCE_RIGHT }

    static readonly Dictionary<Transform, string> _boxes = new Dictionary<Transform, string>();

    /// <summary>Every text shown, in order.</summary>
    public static readonly List<string> Shown = new List<string>();

    public static void ShowTextBox(Vector3 worldPosition, Transform parent, float duration, string text, string audioTag = "", bool instant = true, BoxSlideOrientation slideOrientation = BoxSlideOrientation.NO_ADJUSTMENT, bool showContinueText = false, bool useAlienLanguage = false)
        => Show(parent, text);

    public static void ShowStoneTablet(Vector3 worldPosition, Transform parent, float duration, string message, bool isUI = false, bool useCurrencyIcon = false)
        => Show(parent, message);

    static void Show(Transform parent, string text)
    {
        if (parent != null) _boxes[parent] = text;
        Shown.Add(text);
        Console.WriteLine("[TextBox] " + text);
    }

    public static bool HasTextBox(Transform parent) => parent != null && _boxes.ContainsKey(parent);
    public static string GetText(Transform parent) => parent != null && _boxes.TryGetValue(parent, out var t) ? t : null;
    public static void ClearTextBox(Transform parent) { if (parent != null) _boxes.Remove(parent); }
}

public class TalkResponse
{
    public string response;
}

public class TalkResult { }

public class TalkModule
{
    public string moduleID;
    public string[] stringKeys;
    public List<TalkResponse> responses;
    public List<TalkResult> moduleResultActions;
}

public class PlayerConversationBar
{
    public dfSprite portraitSprite;
}

public class GameUIRoot : MonoBehaviour
{
    static GameUIRoot _instance;
    public static GameUIRoot Instance => _instance ? _instance : null;

    public PlayerConversationBar ConversationBar = new PlayerConversationBar();
    public bool CoreUIHidden;
    public bool LowerPanelsVisible = true;
    public string LevelNameShown;
    public string[] OptionsShown;
    /// <summary>The option a player picks; the host or a test sets it while options show.</summary>
    public int? PendingResponse;

    void Awake()
    {
        _instance = this;
        var portrait = new GameObject("ConversationPortrait");
        portrait.transform.SetParent(transform, false);
        ConversationBar.portraitSprite = portrait.AddComponent<dfSprite>();
        ConversationBar.portraitSprite.Atlas = portrait.AddComponent<dfAtlas>();
    }

    public void DisplayPlayerConversationOptions(PlayerController interactingPlayer, TalkModule sourceModule, string overrideResponse1 = "", string overrideResponse2 = "")
    {
        var options = new List<string>();
        if (sourceModule != null) options.AddRange(sourceModule.responses.Select(r => ETGMod.Databases.Strings.Core.Get(r.response)));
        else { options.Add(overrideResponse1); options.Add(overrideResponse2); }
        OptionsShown = options.ToArray();
        PendingResponse = null;
        Console.WriteLine("[Options] " + string.Join(" | ", OptionsShown));
    }

    public bool GetPlayerConversationResponse(out int responseIndex)
    {
        responseIndex = PendingResponse ?? -1;
        if (OptionsShown == null || PendingResponse == null) return false;
        OptionsShown = null;
        PendingResponse = null;
        return true;
    }

    public void ToggleLowerPanels(bool targetVisible, bool permanent = false, string source = "") => LowerPanelsVisible = targetVisible;
    public void HideCoreUI(string reason = "") => CoreUIHidden = true;
    public void ShowCoreUI(string reason = "") => CoreUIHidden = false;

    public void ShowLevelName(string name)
    {
        LevelNameShown = name;
        Console.WriteLine("[Floor] " + name);
    }
}

public class Pixelator : MonoBehaviour
{
    static Pixelator _instance;
    public static Pixelator Instance => _instance ? _instance : null;

    public bool DoOcclusionLayer = true;
    public bool DoRenderGBuffer = true;
    public Camera AdditionalPreBGCamera;
    public Camera AdditionalBGCamera;
    public Action AdditionalCoreStackRenderPass;
    public float FadeAmount;
    public float Letterbox;

    void Awake() => _instance = this;
    public void FadeToBlack(float duration, bool reverse = false, float holdTime = 0f) => FadeAmount = reverse ? 0f : 1f;
    public void LerpToLetterbox(float target, float duration) => Letterbox = target;
}

public class CameraController : MonoBehaviour
{
    public Camera Camera;
    public Vector2 OverridePosition;
    public bool ManualControl;
    public Vector2 MinVisiblePoint => new Vector2(-100f, -100f);
    public Vector2 MaxVisiblePoint => new Vector2(1000f, 1000f);

    void Awake() { Camera = gameObject.GetOrAddComponent<Camera>(); }
    public void SetManualControl(bool manualControl, bool shouldLerp = true) => ManualControl = manualControl;
    public Vector3 DoFrameScreenShake(float magnitude, float speed, Vector2 direction, Vector3 lastShakeAmount, float? overrideRandom = null) => Vector3.zero;
    public void ClearFrameScreenShake(Vector3 lastShakeAmount) { }
}

public class AkGameObj : MonoBehaviour { }

public enum AkActionOnEventType { AkActionOnEventType_Stop, AkActionOnEventType_Pause, AkActionOnEventType_Resume }
public enum AkCurveInterpolation { AkCurveInterpolation_Log3, AkCurveInterpolation_Linear }

public static class AkSoundEngine
{
    public static readonly List<string> Posted = new List<string>();
    /// <summary>
    /// Always returns 1 and plays nothing, while Wwise's PostEvent returns 0 for an event it cannot
    /// post.
    /// </summary>
    public static uint PostEvent(string eventName, GameObject gameObject) { Posted.Add(eventName); return 1u; }
    public static int ExecuteActionOnEvent(string eventName, AkActionOnEventType actionType, GameObject gameObject, int transitionDuration, AkCurveInterpolation fadeCurve)
    {
        Posted.Add(actionType + ":" + eventName);
        return 1;
    }
}

public static class SpriteOutlineManager
{
    public static void AddOutlineToSprite(tk2dBaseSprite targetSprite, Color outlineColor) { }
    public static void RemoveOutlineFromSprite(tk2dBaseSprite targetSprite, bool deparent = false) { }
}

public static class GlobalSparksDoer
{
    public enum SparksType { SPARKS_ADDITIVE_DEFAULT, BLACK_PHANTOM_SMOKE, FLOATY_CHAFF }
    public static void DoRandomParticleBurst(int num, Vector3 minPosition, Vector3 maxPosition, Vector3 direction, float angleVariance, float magnitudeVariance, float? startSize = null, float? startLifetime = null, Color? startColor = null, SparksType systemType = SparksType.SPARKS_ADDITIVE_DEFAULT) { }
}

public static class Exploder
{
    public static void DoDistortionWave(Vector2 center, float distortionIntensity, float distortionRadius, float maxRadius, float duration) { }
}

public class TalkDoerLite : DungeonPlaceableBehaviour { }

public class AdvancedShrineController : DungeonPlaceableBehaviour, IPlayerInteractable
{
    public Transform talkPoint;
    public bool IsLegendaryHeroShrine;

    /// <summary>The Keep's hero shrine as the floor places it: its object "Shrine_Hero", the talk point,
    /// base and statue sprites, a body, and an interactable of its room.</summary>
    internal static AdvancedShrineController CreateHeroShrine(RoomHandler room)
    {
        var go = new GameObject("Shrine_Hero");
        go.transform.SetParent(room.hierarchyParent, false);
        go.transform.position = (room.area.Center + new Vector2(0f, 3f)).ToVector3ZUp();
        var collection = ResourceCache.ShrineCollection;
        var shrine = go.AddComponent<AdvancedShrineController>();
        var body = go.AddComponent<tk2dSprite>();
        body.SetSprite(collection, 0);
        var rb = go.AddComponent<SpeculativeRigidbody>();
        rb.UnitDimensions = new Vector2(2f, 1f);
        var talk = new GameObject("talkpoint");
        talk.transform.SetParent(go.transform, false);
        talk.transform.localPosition = new Vector3(1f, 2f, 0f);
        shrine.talkPoint = talk.transform;
        foreach (var (name, id) in new[] { ("shrine_Base", 0), ("ShrineStatue", 1) })
        {
            var child = new GameObject(name);
            child.transform.SetParent(go.transform, false);
            child.AddComponent<tk2dSprite>().SetSprite(collection, id);
        }
        room.RegisterInteractable(shrine);
        return shrine;
    }

    public float GetDistanceToPoint(Vector2 point) => Vector2.Distance(point, transform.position.XY());
    public void OnEnteredRange(PlayerController interactor) { }
    public void OnExitRange(PlayerController interactor) { }
    public void Interact(PlayerController interactor) { }
    public string GetAnimationState(PlayerController interactor, out bool shouldBeFlipped) { shouldBeFlipped = false; return string.Empty; }
    public float GetOverrideMaxDistance() => -1f;
}

public class SpeedrunTimer : MonoBehaviour
{
    public tk2dTextMesh tk2dTarget;

    void Awake()
    {
        if (tk2dTarget == null) tk2dTarget = gameObject.GetOrAddComponent<tk2dTextMesh>();
    }

    /// <summary>Writes the run's time each frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        float t = GameStatsManager.HasInstance ? GameStatsManager.Instance.GetSessionStatValue(TrackedStats.TIME_PLAYED) : 0f;
        tk2dTarget.text = TimeSpan.FromSeconds(t).ToString(@"hh\:mm\:ss\.ff");
    }
}

/// <summary>The game's loaders, over assets the host registers (UnityEngine.Resources).</summary>
public static class LoadHelper
{
    public static T LoadAssetFromAnywhere<T>(string path) where T : UnityEngine.Object => Resources.Load<T>(path);
}

public static class BraveResources
{
    public static UnityEngine.Object Load(string path, string extension = ".prefab") => Resources.Load(path);
}

public static class ResourceCache
{
    public static UnityEngine.Object Acquire(string resourceName) => Resources.Load(resourceName);

    static tk2dSpriteCollectionData _shrineCollection;
    /// <summary>The sprite collection of the game's shrines.</summary>
    internal static tk2dSpriteCollectionData ShrineCollection
    {
        get
        {
            if (_shrineCollection) return _shrineCollection;
            var go = new GameObject("ShrineCollection");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _shrineCollection = go.AddComponent<tk2dSpriteCollectionData>();
            _shrineCollection.spriteCollectionName = "EnvironmentCollection";
            var mat = new Material(Shader.Find("tk2d/BlendVertexColor")) { mainTexture = new Texture2D(64, 64) };
            _shrineCollection.spriteDefinitions = new[]
            {
                NewDefinition("shrine_hero_base_001", mat), NewDefinition("shrine_hero_statue_001", mat),
            };
            return _shrineCollection;
        }
    }

    internal static tk2dSpriteDefinition NewDefinition(string name, Material mat) => new tk2dSpriteDefinition
    {
        name = name,
        material = mat,
        materialInst = mat,
        uvs = new[] { new Vector2(0, 0), new Vector2(0.25f, 0), new Vector2(0, 0.25f), new Vector2(0.25f, 0.25f) },
        position0 = new Vector3(0, 0), position1 = new Vector3(1, 0), position2 = new Vector3(0, 1), position3 = new Vector3(1, 1),
        texelSize = new Vector2(1f / 16f, 1f / 16f),
        boundsDataCenter = new Vector3(0.5f, 0.5f), boundsDataExtents = new Vector3(1f, 1f),
        untrimmedBoundsDataCenter = new Vector3(0.5f, 0.5f), untrimmedBoundsDataExtents = new Vector3(1f, 1f),
    };
}

public class SpeculativeRigidbody : BraveBehaviour
{
    public delegate void OnTriggerDelegate(SpeculativeRigidbody specRigidbody, SpeculativeRigidbody sourceSpecRigidbody, CollisionData collisionData);
    public event OnTriggerDelegate OnTriggerCollision;

    public bool CollideWithTileMap = true;
    public bool CollideWithOthers = true;
    public List<PixelCollider> PixelColliders = new List<PixelCollider>();
    public Vector2 Velocity;
    public bool CapVelocity;
    public Vector2 UnitDimensions = Vector2.one;
    public bool Reinitialized { get; private set; }

    public Vector2 UnitBottomLeft => transform.position.XY();
    public Vector2 UnitCenter => UnitBottomLeft + UnitDimensions / 2f;

    public void Reinitialize() => Reinitialized = true;

    /// <summary>Raised as the physics does when another body overlaps this trigger.</summary>
    public void RaiseTriggerCollision(SpeculativeRigidbody other) => OnTriggerCollision?.Invoke(other, this, new CollisionData());
}

public enum CollisionLayer { PlayerCollider = 0, EnemyCollider = 2, Trigger = 16 }

public class PixelCollider
{
    public enum PixelColliderGeneration { Manual, Tk2dPolygon, BagelCollider }
    public PixelColliderGeneration ColliderGenerationMode;
    public CollisionLayer CollisionLayer;
    public bool IsTrigger;
    public int ManualWidth, ManualHeight, ManualOffsetX, ManualOffsetY;
}

public class CollisionData { }
