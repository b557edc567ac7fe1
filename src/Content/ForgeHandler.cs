/*
 * Injects a loop button and a rift trigger into the Blacksmith room after dungeon generation, on
 * the Forge tileset only. ForgeHandler caches a button prefab, either from a direct asset load or
 * by scanning the base_forge prototype room, then finds the Blacksmith room. Unless that room
 * already holds one, it instantiates the button with its talk and animation components switched
 * off. It then builds a rift object carrying a trigger rigidbody and a LoopRiftController, and
 * ties both to a LoopButtonYesNoInteractable. The rift stays inert until Arm is called; then the
 * first player inside TriggerRadius falls, every player becomes invulnerable, and the loop
 * transition starts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Dungeonator;
using UnityEngine;
using Random = UnityEngine.Random;
using Alexandria.ItemAPI;
using LoopTheGungeon.Core;

namespace LoopTheGungeon.Content
{
    /// <summary>
    /// Static state here (prefab caches and their attempt flags) persists across floors, so a cache
    /// filled on one Forge visit is reused on later ones.
    /// </summary>
    public static class ForgeHandler
    {
        
        /// <summary>
        /// Entry point run after generation; every failure path logs (when DebugSpam is on) and
        /// returns, and any exception is caught and logged so generation itself is never
        /// interrupted.
        /// </summary>
        public static void OnPostDungeonGeneration()
        {
            try
            {
                var gm = GameManager.Instance;
                if (gm == null || gm.Dungeon == null) return;

                var d = gm.Dungeon;
                if (d == null) return;
                // Only the Forge floor gets the button; every other floor returns untouched.
                if (d.tileIndices.tilesetId != GlobalDungeonData.ValidTilesets.FORGEGEON) return;

                // `!` uses Unity's null check, which is true for a destroyed object as well as a
                // missing one; clearing the attempt flag here lets EnsureCachedButtonPrefab try
                // again instead of returning early on the stale flag.
                if (!_cachedButtonPrefab && _attemptedButtonCache)
                {
                    _cachedButtonPrefab = null;
                    _attemptedButtonCache = false;
                    if (Scaling.DebugSpam)
                        ETGModConsole.Log("<color=#48ff00>[LOOP]</color> <color=#FFFFFF>ForgeHandler: cached button prefab was Unity-null; re-caching.</color>");
                }

                EnsureCachedButtonPrefab();
                if (_cachedButtonPrefab == null)
                {
                    if (Scaling.DebugSpam)
                        ETGModConsole.Log("<color=#f55656>[LOOP]</color> <color=#FFFFFF>ForgeHandler: cache failed; cannot spawn button.</color>");
                    return;
                }

                var room = FindBlacksmithRoom(d);
                if (room == null)
                {
                    if (Scaling.DebugSpam)
                        ETGModConsole.Log("<color=#f55656>[LOOP]</color> <color=#FFFFFF>ForgeHandler: could not find Blacksmith room instance.</color>");
                    return;
                }

                // The name check prevents a second button when this runs again for the same room
                // instance.
                if (!RoomAlreadyHasInjectedButton(room)) SpawnIntoRoom(room);
            }
            catch (Exception e)
            {
                ETGModConsole.Log("<color=#f55656>[LOOP]</color> <color=#FFFFFF>ForgeHandler: exception: " + e.Message + "</color>");
            }
        }

        private static bool _attemptedButtonCache;
        private static GameObject _cachedButtonPrefab;
        private static bool _attemptedRiftVfxCache;
        private static GameObject _cachedSingularityPrefab;

        /// <summary>
        /// A single trigger box 40 by 20 whose offsets are minus half its width and height, so the
        /// box is centred on the rift's position.
        /// </summary>
        private static readonly PixelCollider[] RiftColliderTemplate = new PixelCollider[]
        {
            new PixelCollider {
                ColliderGenerationMode = PixelCollider.PixelColliderGeneration.Manual,
                CollisionLayer = (CollisionLayer)16,
                IsTrigger = true,
                ManualWidth = 40,
                ManualHeight = 20,
                ManualOffsetX = -20,
                ManualOffsetY = -10,
            },
        };

        /// <summary>
        /// Copies the template field by field so each rigidbody gets its own PixelCollider objects
        /// rather than sharing the static template instances.
        /// </summary>
        private static List<PixelCollider> BuildRiftColliders()
        {
            var list = new List<PixelCollider>(RiftColliderTemplate.Length);
            for (int i = 0; i < RiftColliderTemplate.Length; i++)
            {
                var t = RiftColliderTemplate[i];
                list.Add(new PixelCollider
                {
                    ColliderGenerationMode = t.ColliderGenerationMode,
                    CollisionLayer = t.CollisionLayer,
                    IsTrigger = t.IsTrigger,
                    ManualWidth = t.ManualWidth,
                    ManualHeight = t.ManualHeight,
                    ManualOffsetX = t.ManualOffsetX,
                    ManualOffsetY = t.ManualOffsetY,
                });
            }
            return list;
        }

        /// <summary>
        /// Runs at most once until the attempt flag is cleared; the flag is set before loading, so
        /// a failed load is not retried on every call.
        /// </summary>
        private static void EnsureCachedButtonPrefab()
        {
            if (_cachedButtonPrefab != null) return;
            if (_attemptedButtonCache) return;
            _attemptedButtonCache = true;

            try
            {
                // The first source is a direct asset load; the base_forge prototype scan below is
                // used only if this returns null.
                var direct = LoadHelper.LoadAssetFromAnywhere<GameObject>("CryoHellButton");
                if (direct != null)
                {
                    // The stored prefab is a copy made by InstantiateAndFakeprefab, not the loaded
                    // asset itself, and it is renamed so it can be told apart from the source.
                    _cachedButtonPrefab = direct.InstantiateAndFakeprefab();
                    _cachedButtonPrefab.name = "CryoHellButton_CACHEDPREFAB";
                    if (Scaling.DebugSpam)
                        ETGModConsole.Log("<color=#48ff00>[LOOP]</color> <color=#FFFFFF>Cached CryoHellButton via direct asset load.</color>");
                    return;
                }

                var forge = DungeonDatabase.GetOrLoadByName("base_forge");
                if (forge == null) return;

                var found = FindCryoHellButtonInDungeonPrototype(forge);
                if (found == null) return;

                _cachedButtonPrefab = found.InstantiateAndFakeprefab();
                _cachedButtonPrefab.name = "CryoHellButton_CACHEDPREFAB";
                if (Scaling.DebugSpam)
                    ETGModConsole.Log("<color=#48ff00>[LOOP]</color> <color=#FFFFFF>Cached CryoHellButton from prototype scan.</color>");
            }
            catch (Exception e)
            {
                ETGModConsole.Log("<color=#f55656>[LOOP]</color> <color=#FFFFFF>Cache exception: " + e.Message + "</color>");
            }
        }

        /// <summary>
        /// Same once-only pattern as the button cache. The prefab is the objectToSpawn of pickup id
        /// 155's SpawnObjectPlayerItem, and it stays null if either lookup fails.
        /// </summary>
        private static void EnsureCachedRiftVfx()
        {
            if (_cachedSingularityPrefab != null) return;
            if (_attemptedRiftVfxCache) return;
            _attemptedRiftVfxCache = true;

            try
            {
                var singularity = PickupObjectDatabase.GetById(155);
                if (singularity != null)
                {
                    var spawnItem = singularity.GetComponent<SpawnObjectPlayerItem>();
                    if (spawnItem != null)
                    {
                        _cachedSingularityPrefab = spawnItem.objectToSpawn;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Walks every flow node's exact-override room and stops at the first room named
        /// ButtonRoomName, case-insensitive. Only that room is searched, first its main placed
        /// objects, then each additional layer in order; finding nothing there returns null without
        /// checking later nodes.
        /// </summary>
        private static GameObject FindCryoHellButtonInDungeonPrototype(Dungeon forge)
        {
            try
            {
                var flows = forge.PatternSettings?.flows;
                if (flows == null) return null;

                foreach (var flow in flows)
                {
                    if (flow?.AllNodes == null) continue;
                    foreach (var node in flow.AllNodes)
                    {
                        var proto = node?.overrideExactRoom;
                        if (proto == null) continue;
                        var protoName = proto.name ?? "";
                        if (!protoName.Equals(ButtonRoomName, StringComparison.OrdinalIgnoreCase)) continue;

                        var go = ScanPlacedObjectList(proto.placedObjects);
                        if (go != null) return go;

                        var layers = proto.additionalObjectLayers;
                        if (layers == null) return null;
                        for (int li = 0; li < layers.Count; li++)
                        {
                            var layer = layers[li];
                            if (layer == null) continue;
                            go = ScanPlacedObjectList(layer.placedObjects);
                            if (go != null) return go;
                        }
                        return null;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Matches by case-insensitive prefix, so a placed object named ButtonPrefabName followed
        /// by any suffix still counts; entries without a nonenemyBehaviour are skipped.
        /// </summary>
        private static GameObject ScanPlacedObjectList(List<PrototypePlacedObjectData> list)
        {
            if (list == null) return null;
            for (int i = 0; i < list.Count; i++)
            {
                var p = list[i];
                if (p == null || p.nonenemyBehaviour == null) continue;
                var go = p.nonenemyBehaviour.gameObject;
                if (go && go.name.StartsWith(ButtonPrefabName, StringComparison.OrdinalIgnoreCase))
                    return go;
            }
            return null;
        }

        /// <summary>
        /// Returns the first room whose prototype name equals BlacksmithRoomName exactly,
        /// case-sensitive. Each room is checked inside its own try, so one room that throws does
        /// not stop the scan.
        /// </summary>
        private static RoomHandler FindBlacksmithRoom(Dungeon dungeon)
        {
            var rooms = dungeon?.data?.rooms;
            if (rooms == null) return null;
            for (int i = 0; i < rooms.Count; i++)
            {
                var room = rooms[i];
                if (room == null) continue;
                try
                {
                    if (room.area?.PrototypeRoomName == BlacksmithRoomName) return room;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Searches every descendant, inactive ones included, for objects named
        /// VFX_BlacksmithFloorHole and keeps the one closest to targetPosition. For example, holes
        /// 1.0 and 4.0 units away give the 1.0 one; no match gives null.
        /// </summary>
        private static Transform FindRiftVisual(Transform root, Vector2 targetPosition)
        {
            if (root == null) return null;

            Transform best = null;
            float bestDist = float.MaxValue;
            var all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                var t = all[i];
                if (t == null) continue;
                if (!string.Equals(t.name, "VFX_BlacksmithFloorHole", StringComparison.OrdinalIgnoreCase)) continue;
                float d = Vector2.Distance(t.position.XY(), targetPosition);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = t;
                }
            }
            return best;
        }

        private const string ButtonRoomName = "Room_EndTimes_Chamber";
        private const string ButtonPrefabName = "CryoHellButton";
        private const string BlacksmithRoomName = "Blacksmith_TestRoom";

        /// <summary>
        /// Looks only at direct children of hierarchyParent for a name containing the marker
        /// SpawnIntoRoom assigns. If hierarchyParent is null it reports false, and a button spawned
        /// without a parent is never detected.
        /// </summary>
        private static bool RoomAlreadyHasInjectedButton(RoomHandler room)
        {
            try
            {
                if (room.hierarchyParent == null) return false;
                for (int i = 0; i < room.hierarchyParent.childCount; i++)
                {
                    var child = room.hierarchyParent.GetChild(i);
                    if (child == null) continue;
                    if ((child.name ?? "").IndexOf("LoopTheGungeon_LoopButton", StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Depth-first search that tests root before its children and compares names exactly and
        /// case-sensitively.
        /// </summary>
        private static Transform FindChildRecursive(Transform root, string nameExact)
        {
            if (root == null) return null;
            if (root.name == nameExact) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                var hit = FindChildRecursive(root.GetChild(i), nameExact);
                if (hit != null) return hit;
            }
            return null;
        }

        private static void SpawnIntoRoom(RoomHandler room)
        {
            // Re-checks with Unity's null semantics, because the cached prefab may have been
            // destroyed since OnPostDungeonGeneration checked it; a single re-cache attempt is
            // made before giving up.
            if (!_cachedButtonPrefab)
            {
                _cachedButtonPrefab = null;
                _attemptedButtonCache = false;
                EnsureCachedButtonPrefab();
            }
            if (!_cachedButtonPrefab)
            {
                if (Scaling.DebugSpam)
                    ETGModConsole.Log("<color=#f55656>[LOOP]</color> <color=#FFFFFF>ForgeHandler: cached button prefab missing; abort spawn.</color>");
                return;
            }

            Vector2 center = room.area.Center;

            // Offsets are in world units from the room centre; a centre of (10, 10) puts the
            // button at (15, 14).
            Vector2 spawnPoint = center + new Vector2(5f, 4f);
            var go = GameObject.Instantiate(_cachedButtonPrefab);
            // This name is the marker RoomAlreadyHasInjectedButton searches for, so it must stay
            // in step with that check.
            go.name = "LoopTheGungeon_LoopButton";
            if (room.hierarchyParent != null) go.transform.parent = room.hierarchyParent;
            // Z is set to the Y coordinate, the same as the rift position below.
            go.transform.position = new Vector3(spawnPoint.x, spawnPoint.y, spawnPoint.y);
            go.SetActive(true);
            // The copied button's own dialogue and AI animation are switched off so only the
            // interactable added below handles it.
            DisableCryoButtonAIAnimatorAndTalker(go);

            Transform talkPointT = null;
            try
            {
                // Path lookup relative to the button; if that child is missing, TalkPoint stays
                // null for both the rift and the interactable.
                talkPointT = go.transform.Find("NPC_CryoButton/TalkPoint");
            }
            catch { }

            // Derived from the button position, so with the button at (15, 14) the rift centre is
            // (18.25, 11). The nearest existing floor hole to that point becomes the rift's
            // renderer.
            Vector2 riftCenter = spawnPoint + new Vector2(3.25f, -3f);

            MeshRenderer riftRenderer = null;
            try
            {
                if (room.hierarchyParent != null)
                {
                    var found = FindRiftVisual(room.hierarchyParent, riftCenter);
                    if (found != null)
                        riftRenderer = found.GetComponent<MeshRenderer>();
                }
            }
            catch { }

            var riftGo = new GameObject("LoopTheGungeon_Rift");
            if (room.hierarchyParent != null) riftGo.transform.parent = room.hierarchyParent;
            riftGo.transform.position = new Vector3(riftCenter.x, riftCenter.y, riftCenter.y);
            var rift = riftGo.AddComponent<LoopRiftController>();
            rift.ParentRoom = room;
            rift.TalkPoint = talkPointT;
            rift.RiftRenderer = riftRenderer;

            // Cache the singularity VFX prefab so the rift can spawn it when armed.
            EnsureCachedRiftVfx();
            rift.SingularityVFXPrefab = _cachedSingularityPrefab;

            var body = riftGo.AddComponent<SpeculativeRigidbody>();
            body.CollideWithTileMap = false;
            body.CollideWithOthers = true;
            // Colliders must be assigned before Reinitialize so the body builds from them;
            // BindBody then subscribes the rift to this body's trigger events.
            body.PixelColliders = BuildRiftColliders();
            body.Reinitialize();
            rift.BindBody(body);

            var yn = go.GetOrAddComponent<LoopButtonYesNoInteractable>();
            yn.ParentRoom = room;
            yn.TalkPoint = talkPointT;
            yn.Rift = rift;

            // Only in MasterRound payment mode: it uses the primary player, or the first entry of
            // AllPlayers if there is none, to work out the requested count. The has-requested flag
            // is set only when that count is above zero.
            if (GunfigManager.GetCurrentPaymentMode() == GunfigManager.PaymentMode.MasterRound)
            {
                var pc = GameManager.Instance?.PrimaryPlayer;
                if (pc == null)
                {
                    var all = GameManager.Instance?.AllPlayers;
                    if (all != null && all.Length > 0) pc = all[0];
                }
                int requested = ForgeLoopPayment.DetermineRequestedMasterRound(pc);
                yn.SetRequestedMasterRound(requested);
                if (requested > 0) yn.SetHasRequestedMasterRound(true);
            }

            // SendMessage calls any EnsureNpcAnimator method on the button's components;
            // DontRequireReceiver makes it a no-op when none exists.
            go.SendMessage("EnsureNpcAnimator", SendMessageOptions.DontRequireReceiver);
            // Registering with the room is what lets the room's interaction handling offer the
            // yes/no interactable to players.
            room.RegisterInteractable(yn);
            if (Scaling.DebugSpam)
                ETGModConsole.Log("<color=#48ff00>[LOOP]</color> <color=#FFFFFF>Spawned Loop Button & Loophole.</color>");
        }

        /// <summary>
        /// Includes inactive children, and each component type is handled in its own try so a
        /// failure with talkers still lets animators be disabled.
        /// </summary>
        private static void DisableCryoButtonAIAnimatorAndTalker(GameObject root)
        {
            if (!root) return;

            try
            {
                var talkDoers = root.GetComponentsInChildren<TalkDoerLite>(true);
                if (talkDoers != null)
                {
                    for (int i = 0; i < talkDoers.Length; i++)
                    {
                        if (talkDoers[i] != null)
                            talkDoers[i].enabled = false;
                    }
                }
            }
            catch { }

            try
            {
                var aiAnimators = root.GetComponentsInChildren<AIAnimator>(true);
                if (aiAnimators != null)
                {
                    for (int i = 0; i < aiAnimators.Length; i++)
                    {
                        if (aiAnimators[i] != null)
                            aiAnimators[i].enabled = false;
                    }
                }
            }
            catch { }
        }

    }

    /// <summary>
    /// Rift behaviour: inert until Arm, then fires once, on the first player whose trigger
    /// collision lands within TriggerRadius of its centre.
    /// </summary>
    public class LoopRiftController : BraveBehaviour
    {
        public RoomHandler ParentRoom;
        public Transform TalkPoint;
        public MeshRenderer RiftRenderer;
        public GameObject SingularityVFXPrefab;
        private GameObject _singularityVisual;
        private Material _riftMaterial;
        private GameObject _riftAudioEmitter;

        /// <summary>
        /// Creates a separate emitter at the rift renderer's position and posts four sound events
        /// on it, each guarded on its own so one failing event does not block the rest; without a
        /// renderer no audio is made.
        /// </summary>
        private void CreateRiftAudio()
        {
            if (RiftRenderer == null) return;

            _riftAudioEmitter = new GameObject("LoopTheGungeon_RiftAudio");
            _riftAudioEmitter.transform.position = RiftRenderer.transform.position;
            if (ParentRoom != null && ParentRoom.hierarchyParent != null) _riftAudioEmitter.transform.parent = ParentRoom.hierarchyParent;
            _riftAudioEmitter.AddComponent<AkGameObj>();

            try { AkSoundEngine.PostEvent("Play_OBJ_chestwarp_use_01", _riftAudioEmitter); } catch { }
            try { AkSoundEngine.PostEvent("Play_OBJ_charmhorn_use_01", _riftAudioEmitter); } catch { }
            try { AkSoundEngine.PostEvent("Play_OBJ_bossdoor_open_01", _riftAudioEmitter); } catch { }
            try { AkSoundEngine.PostEvent("Play_OBJ_cursepot_loop_01", _riftAudioEmitter); } catch { }
        }

        /// <summary>
        /// Resets _triggered so the rift can fire again after re-arming. Audio, material capture, a
        /// distortion wave and the black hole visual are set up in that order.
        /// </summary>
        public void Arm()
        {
            Armed = true;
            _triggered = false;

            CreateRiftAudio();
            LockRiftMaterial();
            try { Exploder.DoDistortionWave(transform.PositionVector2(), 0.4f, 0.15f, 10f, 0.4f); } catch { }
            CreateBlackHoleEffect();
            if (Scaling.DebugSpam)
                ETGModConsole.Log("<color=#48ff00>[LOOP]</color> <color=#FFFFFF>Rift armed.</color>");
        }

        /// <summary>
        /// The copy is kept inactive while its BlackHoleDoer is configured and its sprite hidden,
        /// and is activated only afterwards, so its startup sees these values.
        /// </summary>
        private void CreateBlackHoleEffect()
        {
            if (SingularityVFXPrefab == null) return;

            try
            {
                var go = UnityEngine.Object.Instantiate(SingularityVFXPrefab, transform.PositionVector2(), Quaternion.identity);
                go.SetActive(false);
                _singularityVisual = go;
                go.name = "LoopTheGungeon_BlackHoleVisual";

                var bh = go.GetComponent<BlackHoleDoer>();
                if (bh != null)
                {
                    // Pull on bullets, the player and debris with no damage and nothing destroyed.
                    // The very large coreDuration keeps the core running for all practical
                    // purposes.
                    bh.HasHellSynergy = false;
                    bh.affectsBullets = true;
                    bh.destroysBullets = false;
                    bh.affectsEnemies = false;
                    bh.damageToEnemiesPerSecond = 0f;
                    bh.affectsPlayer = true;
                    bh.damageToPlayerPerSecond = 0f;
                    bh.affectsDebris = true;
                    bh.destroysDebris = false;
                    bh.gravitationalForce = 10f;
                    bh.gravitationalForceActors = 0f;
                    bh.coreDuration = 999999f;
                }

                var sprite = go.GetComponent<tk2dSprite>();
                if (sprite != null && sprite.renderer != null)
                {
                    // Hide the held-item sprite.
                    sprite.renderer.enabled = false;
                }
                go.SetActive(true);
            }
            catch { }
        }

        /// <summary>
        /// Radius in world units, checked against the player's centre in ProcessTriggerFrame. At
        /// the default 3.0 a player 3.5 units away is ignored even though the collider reported
        /// contact.
        /// </summary>
        public float TriggerRadius = 3.0f;
        /// <summary>
        /// Parallel lists: _invulnPrev[i] holds the vulnerability state _invulnPlayers[i] had
        /// before the warp, so both must be added and cleared together.
        /// </summary>
        private readonly List<PlayerController> _invulnPlayers = new List<PlayerController>(2);
        private readonly List<bool> _invulnPrev = new List<bool>(2);

        /// <summary>
        /// Unsubscribes from any earlier body first, so rebinding never leaves the handler attached
        /// twice.
        /// </summary>
        public void BindBody(SpeculativeRigidbody body)
        {
            if (_body != null) _body.OnTriggerCollision -= ProcessTriggerFrame;
            _body = body;
            if (_body != null) _body.OnTriggerCollision += ProcessTriggerFrame;
        }

        /// <summary>
        /// Detaches the handler so the body no longer calls into this destroyed component.
        /// </summary>
        public override void OnDestroy()
        {
            try { if (_body != null) _body.OnTriggerCollision -= ProcessTriggerFrame; }
            catch { }
            _body = null;
            base.OnDestroy();
        }

        private SpeculativeRigidbody _body;

        public bool Armed;
        private bool _triggered;

        /// <summary>
        /// Captured once; reading Renderer.material in Unity gives this renderer its own material
        /// instance.
        /// </summary>
        private void LockRiftMaterial()
        {
            if (_riftMaterial != null) return;
            if (RiftRenderer == null) return;
            _riftMaterial = RiftRenderer.material;
        }

        /// <summary>
        /// Records each live player's previous vulnerability before removing it, so
        /// EndInvulnAllPlayers can restore that exact state rather than forcing vulnerability on.
        /// </summary>
        private void BeginInvulnAllPlayers()
        {
            _invulnPlayers.Clear();
            _invulnPrev.Clear();
            try
            {
                var gm = GameManager.Instance;
                if (gm == null || gm.AllPlayers == null) return;
                for (int i = 0; i < gm.AllPlayers.Length; i++)
                {
                    var p = gm.AllPlayers[i];
                    if (!p) continue;
                    bool prevIsVulnerable;
                    BeginTemporaryInvulnerability(p, out prevIsVulnerable);
                    _invulnPlayers.Add(p);
                    _invulnPrev.Add(prevIsVulnerable);
                }
            }
            catch { }
        }

        private void EndInvulnAllPlayers()
        {
            for (int i = 0; i < _invulnPlayers.Count; i++)
            {
                var p = _invulnPlayers[i];
                // If the lists ever differ in length, a missing entry falls back to restoring the
                // player as vulnerable.
                bool prev = i < _invulnPrev.Count ? _invulnPrev[i] : true;
                try { EndTemporaryInvulnerability(p, prev); }
                catch { }
            }
            _invulnPlayers.Clear();
            _invulnPrev.Clear();
        }

        private static void BeginTemporaryInvulnerability(PlayerController p, out bool prevIsVulnerable)
        {
            // Defaults to true so a missing player or HealthHaver restores as vulnerable later.
            prevIsVulnerable = true;
            if (!p) return;
            try
            {
                var hh = p.healthHaver != null ? p.healthHaver : p.GetComponent<HealthHaver>();
                if (hh == null) return;
                prevIsVulnerable = hh.IsVulnerable;
                // Disable incoming damage while we perform the warp transition.
                hh.IsVulnerable = false;

                // Also clear hazard states (helps avoid DOT immediately after removing invulnerability).
                try { p.IsOnFire = false; } catch { }
                // Each meter reset is guarded on its own so one failure does not skip the others.
                try { p.CurrentPoisonMeterValue = 0f; } catch { }
                try { p.CurrentFireMeterValue = 0f; } catch { }
                try { p.CurrentDrainMeterValue = 0f; } catch { }
            }
            catch { }
        }

        private static void EndTemporaryInvulnerability(PlayerController p, bool prevIsVulnerable)
        {
            if (!p) return;
            try
            {
                var hh = p.healthHaver != null ? p.healthHaver : p.GetComponent<HealthHaver>();
                if (hh == null) return;
                hh.IsVulnerable = prevIsVulnerable;
            }
            catch { }
        }

        /// <summary>
        /// Requires both Armed and not yet triggered. Setting _triggered and clearing Armed before
        /// starting the coroutine makes later trigger frames return at once, so only one fall
        /// sequence starts.
        /// </summary>
        public void ProcessTriggerFrame(SpeculativeRigidbody specRigidbody, SpeculativeRigidbody sourceSpecRigidbody, CollisionData collisionData)
        {
            if (!Armed || _triggered) return;

            // Only colliders belonging to a PlayerController count; projectiles, enemies and other
            // bodies are ignored.
            var p = specRigidbody != null ? specRigidbody.GetComponent<PlayerController>() : null;
            if (!p) return;

            Vector2 center = transform.PositionVector2();
            float dist = Vector2.Distance(p.CenterPosition, center);
            if (dist > TriggerRadius) return;

            _triggered = true;
            Armed = false;

            BeginInvulnAllPlayers();
            StartCoroutine(HandleFallAndLoop(p));
        }

        private IEnumerator HandleFallAndLoop(PlayerController enteredPlayer)
        {
            try
            {
                // Pit immunity is overridden under the LoopTheGungeon key before ForceFall, which
                // drops the player into the rift.
                enteredPlayer.ImmuneToPits.SetOverride("LoopTheGungeon", true);

                enteredPlayer.ForceFall();
                // The waits total half a second: the run timer freezes 0.2s after the fall, and
                // music stops and the transition starts 0.3s after that.
                yield return new WaitForSeconds(0.2f);
                LoopManager.FreezeRunTimerNow();
                yield return new WaitForSeconds(0.3f);
                try { AkSoundEngine.PostEvent("Stop_MUS_All", gameObject); } catch { }
                // The one-shot flag is set before the transition begins so the custom load screen
                // applies to this load.
                LoopManager.LoadingScreenState.UseCustomLoadScreenOnce = true;
                Util.TimeTubeTransition.StartLoopTimeTubeThenLoop(GameManager.Instance, 0f);
            }
            finally
            {
                // The finally restores every player's saved vulnerability once the coroutine
                // finishes, including when a step inside the try throws.
                EndInvulnAllPlayers();
            }
        }
    }
}
