/*
 * Swaps the idle and talk clip visuals of a tk2d button animator for mod textures at runtime.
 * ApplyLoopButtonAnimator first gives the animator its own copy of its animation library. It then
 * gathers the unique (collection, spriteId) pairs each clip uses and appends one new sprite
 * definition per pair. Each new definition is a clone of its template whose image is blitted into
 * a runtime copy of the template's atlas, at the template's UV rectangle, and which is pointed at
 * a material using that copy. Finally the clip frames are rewritten to the new ids. Three static
 * LRU caches are shared by every call: created ids, materials and runtime atlases, and
 * ClearRuntimeCaches empties them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace LoopTheGungeon.Visuals
{
    public static class ButtonSpritesOverride
    {
        // /Capで必ず破棄（解像度違いや素材差し替えで増殖させない）
        private const int MaxCachedMaterials = 128;
        private const int MaxCachedAtlases = 16;
        private const int MaxCreatedIdMap = 512;

        /// <summary>
        /// Reads a property named spriteCollectionName by reflection, including non-public ones. If
        /// that is missing, empty or throws, it falls back to the Unity object name, and it returns
        /// "null" for a null or destroyed collection.
        /// </summary>
        private static string GetCollectionStableId(tk2dSpriteCollectionData c)
        {
            if (!c) return "null";

            try
            {
                // Only a property is looked up; a field of that name leaves p null and the object
                // name is used.
                var p = c.GetType().GetProperty("spriteCollectionName", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (p != null)
                {
                    var v = p.GetValue(c, null) as string;
                    if (!string.IsNullOrEmpty(v)) return v;
                }
            }
            catch { }

            return c.name ?? "null";
        }

        /// <summary>
        /// Eviction callback for _matCache. The truthiness check skips already destroyed materials,
        /// and any exception is swallowed.
        /// </summary>
        private static void DestroyMaterial(Material m)
        {
            try { if (m) UnityEngine.Object.Destroy(m); } catch { }
        }

        /// <summary>
        /// Eviction callback for _atlasCache. It destroys both the atlas texture and its material,
        /// and that same Material object is also held in _matCache.
        /// </summary>
        private static void DestroyRuntimeAtlas(RuntimeAtlas ra)
        {
            if (ra == null) return;
            try { if (ra.AtlasTex) UnityEngine.Object.Destroy(ra.AtlasTex); } catch { }
            try { if (ra.Mat) UnityEngine.Object.Destroy(ra.Mat); } catch { }
        }

        /// <summary>
        /// The id map has no eviction callback, so it is cleared with false. Clearing it does not
        /// remove definitions already appended to collections, so later calls append fresh ones.
        /// ButtonSpriteSetup.Applied flags already set stay set.
        /// </summary>
        public static void ClearRuntimeCaches(bool destroyUnityObjects)
        {
            _createdIds.Clear(false);
            _matCache.Clear(destroyUnityObjects);
            _atlasCache.Clear(destroyUnityObjects);
        }

        // key → マテリアル（最近使われた順で最大N個）
        private static readonly LruCache<MatKey, Material> _matCache = new LruCache<MatKey, Material>(MaxCachedMaterials, DestroyMaterial);

        // templateMat.mainTexture → atlas + material（最近使われた順で最大N個）
        private static readonly LruCache<AtlasKey, RuntimeAtlas> _atlasCache = new LruCache<AtlasKey, RuntimeAtlas>(MaxCachedAtlases, DestroyRuntimeAtlas);

        // (collection,name)→spriteId（既存定義への差し替え/追加を重複作成しない）
        private static readonly LruCache<CreatedKey, int> _createdIds = new LruCache<CreatedKey, int>(MaxCreatedIdMap, null);

        /// <summary>
        /// Identity of a created sprite definition: the stable collection id plus the generated
        /// sprite name, both compared ordinally. A null name is stored as empty.
        /// </summary>
        private readonly struct CreatedKey : IEquatable<CreatedKey>
        {
            public readonly string CollectionStable;
            public readonly string Name;

            public CreatedKey(tk2dSpriteCollectionData c, string name)
            {
                CollectionStable = GetCollectionStableId(c);
                Name = name ?? string.Empty;
            }

            public bool Equals(CreatedKey other)
                => string.Equals(CollectionStable, other.CollectionStable, StringComparison.Ordinal)
                && string.Equals(Name, other.Name, StringComparison.Ordinal);

            public override bool Equals(object obj)
                => obj is CreatedKey k && Equals(k);

            /// <summary>
            /// Standard 17/31 hash combination over the same two strings Equals compares; unchecked
            /// lets the multiplication wrap instead of throwing.
            /// </summary>
            public override int GetHashCode()
            {
                int h = 17;
                h = unchecked(h * 31 + StringComparer.Ordinal.GetHashCode(CollectionStable ?? ""));
                h = unchecked(h * 31 + StringComparer.Ordinal.GetHashCode(Name ?? ""));
                return h;
            }
        }

        /// <summary>
        /// Identifies a runtime atlas by shader name, atlas texture name and atlas size, not by
        /// object reference. Template materials that agree on all four share one runtime atlas.
        /// </summary>
        private readonly struct AtlasKey : IEquatable<AtlasKey>
        {
            public readonly string ShaderName;
            public readonly string BaseAtlasName;
            public readonly int BaseW;
            public readonly int BaseH;

            /// <summary>
            /// A null material, missing shader or non-Texture2D main texture yields empty strings
            /// and zero sizes rather than an exception.
            /// </summary>
            public AtlasKey(Material templateMat)
            {
                var baseAtlas = templateMat != null ? templateMat.mainTexture as Texture2D : null;
                ShaderName = (templateMat && templateMat.shader) ? (templateMat.shader.name ?? "") : "";
                BaseAtlasName = (baseAtlas ? (baseAtlas.name ?? "") : "");
                BaseW = baseAtlas ? baseAtlas.width : 0;
                BaseH = baseAtlas ? baseAtlas.height : 0;
            }

            public bool Equals(AtlasKey other)
                => BaseW == other.BaseW && BaseH == other.BaseH
                && string.Equals(ShaderName, other.ShaderName, StringComparison.Ordinal)
                && string.Equals(BaseAtlasName, other.BaseAtlasName, StringComparison.Ordinal);

            public override bool Equals(object obj)
                => obj is AtlasKey k && Equals(k);

            /// <summary>
            /// Hashes the same four members that Equals compares, so equal keys always hash
            /// equally.
            /// </summary>
            public override int GetHashCode()
            {
                int h = 17;
                h = unchecked(h * 31 + BaseW);
                h = unchecked(h * 31 + BaseH);
                h = unchecked(h * 31 + StringComparer.Ordinal.GetHashCode(ShaderName ?? ""));
                h = unchecked(h * 31 + StringComparer.Ordinal.GetHashCode(BaseAtlasName ?? ""));
                return h;
            }
        }

        /// <summary>
        /// Pairs a writable RGBA32 copy of a template atlas with a material that samples it; both
        /// are destroyed together on eviction.
        /// </summary>
        private sealed class RuntimeAtlas
        {
            // runtime atlasのTexture2D（RGBA32）
            public Texture2D AtlasTex;

            // atlasテクスチャ差し替え用の新Material
            public Material Mat;
        }

        /// <summary>
        /// Identifies a derived material by base shader name, base material name, and texture name
        /// and size. A texture rebuilt with the same name and size therefore maps to the same cache
        /// entry.
        /// </summary>
        private readonly struct MatKey : IEquatable<MatKey>
        {
            public readonly string ShaderName;
            public readonly string BaseMatName;
            public readonly string TexName;
            public readonly int TexW;
            public readonly int TexH;

            public MatKey(Material baseMat, Texture2D tex)
            {
                ShaderName = (baseMat && baseMat.shader) ? (baseMat.shader.name ?? "") : "";
                BaseMatName = (baseMat ? (baseMat.name ?? "") : "");
                TexName = (tex ? (tex.name ?? "") : "");
                TexW = tex ? tex.width : 0;
                TexH = tex ? tex.height : 0;
            }

            public bool Equals(MatKey other)
                => TexW == other.TexW && TexH == other.TexH
                && string.Equals(ShaderName, other.ShaderName, StringComparison.Ordinal)
                && string.Equals(BaseMatName, other.BaseMatName, StringComparison.Ordinal)
                && string.Equals(TexName, other.TexName, StringComparison.Ordinal);

            public override bool Equals(object obj)
                => obj is MatKey k && Equals(k);

            public override int GetHashCode()
            {
                int h = 17;
                h = unchecked(h * 31 + TexW);
                h = unchecked(h * 31 + TexH);
                h = unchecked(h * 31 + StringComparer.Ordinal.GetHashCode(ShaderName ?? ""));
                h = unchecked(h * 31 + StringComparer.Ordinal.GetHashCode(BaseMatName ?? ""));
                h = unchecked(h * 31 + StringComparer.Ordinal.GetHashCode(TexName ?? ""));
                return h;
            }
        }

        /// <summary>
        /// LRU map: the dictionary gives O(1) lookup of linked-list nodes, with the list head being
        /// most recently used and the tail being the next to evict.
        /// </summary>
        private sealed class LruCache<TKey, TValue>
        {
            private struct Entry
            {
                public TKey Key;
                public TValue Value;
            }

            private readonly int _cap;
            private readonly Dictionary<TKey, LinkedListNode<Entry>> _map;
            private readonly LinkedList<Entry> _lru;
            private readonly Action<TValue> _onEvict;

            public int Count => _map.Count;

            public LruCache(int capacity, Action<TValue> onEvict)
            {
                // Capacity is forced to at least 1, so Set always has room after eviction.
                _cap = Mathf.Max(1, capacity);
                _map = new Dictionary<TKey, LinkedListNode<Entry>>(_cap);
                _lru = new LinkedList<Entry>();
                _onEvict = onEvict;
            }

            /// <summary>
            /// A hit moves the node to the head so frequently used entries survive eviction; a miss
            /// returns default and leaves order unchanged.
            /// </summary>
            public bool TryGetValue(TKey key, out TValue value)
            {
                if (_map.TryGetValue(key, out var node))
                {
                    _lru.Remove(node);
                    _lru.AddFirst(node);
                    value = node.Value.Value;
                    return true;
                }
                value = default;
                return false;
            }

            /// <summary>
            /// Setting an existing key replaces its value in place and moves it to the head without
            /// calling onEvict on the old value.
            /// </summary>
            public void Set(TKey key, TValue value)
            {
                if (_map.TryGetValue(key, out var existing))
                {
                    existing.Value = new Entry { Key = key, Value = value };
                    _lru.Remove(existing);
                    _lru.AddFirst(existing);
                    return;
                }

                // Evicts from the tail until there is room. Example: cap 16 holding 16 entries
                // evicts one, then the insert brings it back to 16.
                while (_map.Count >= _cap)
                    EvictOne();

                var node = new LinkedListNode<Entry>(new Entry { Key = key, Value = value });
                _lru.AddFirst(node);
                _map[key] = node;
            }

            /// <summary>
            /// Removes the least recently used entry from both structures before invoking the
            /// callback, so a throwing callback cannot leave a stale map entry.
            /// </summary>
            private void EvictOne()
            {
                var last = _lru.Last;
                if (last == null) return;
                _lru.RemoveLast();
                _map.Remove(last.Value.Key);
                if (_onEvict != null)
                {
                    try { _onEvict(last.Value.Value); } catch { }
                }
            }

            /// <summary>
            /// With destroyValues true, every stored value goes through onEvict; otherwise values
            /// are only dropped from the cache.
            /// </summary>
            public void Clear(bool destroyValues)
            {
                if (destroyValues && _onEvict != null)
                {
                    foreach (var e in _lru)
                    {
                        try { _onEvict(e.Value); } catch { }
                    }
                }
                _map.Clear();
                _lru.Clear();
            }
        }

        // 差し替え済みインスタンスを識別するためのマーカー
        private sealed class InstancedTk2dMarker : MonoBehaviour { }

        // =========================================================
        // Animator（ボタン演出）
        // =========================================================

        public class ButtonSpriteSetup : MonoBehaviour
        {
            /// <summary>
            /// Set only after at least one clip was remapped; while true, ApplyLoopButtonAnimator
            /// returns false at once for this GameObject.
            /// </summary>
            public bool Applied;
        }

        // =========================================================
        // ★ Clip（見た目上のアニメ登録）
        // =========================================================

        private static tk2dSpriteAnimationClip FindClipByContains(tk2dSpriteAnimator animator, string token)
        {
            // Returns the first clip, in library order, whose name contains token ignoring case. A
            // null token becomes empty, which matches the first clip with a non-null name.
            if (animator == null || animator.Library == null || animator.Library.clips == null) return null;
            if (token == null) token = "";

            foreach (var c in animator.Library.clips)
            {
                if (c == null) continue;
                if (c.name != null && c.name.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
                    return c;
            }
            return null;
        }

        // =========================================================
        // ボタン用 Animator の差し替え
        // =========================================================
        public static bool ApplyLoopButtonAnimator(tk2dSpriteAnimator anim)
        {
            // Needs both the animator and its sprite; the later ForceBuild and collection
            // fallbacks use anim.Sprite.
            if (anim == null || anim.Sprite == null) return false;

            var marker = anim.GetComponent<ButtonSpriteSetup>();
            // The marker component is added even when the method later returns false. Applied then
            // stays false, so a later call tries again.
            if (marker == null) marker = anim.gameObject.AddComponent<ButtonSpriteSetup>();
            if (marker.Applied) return false;

            // ★Instance 単位で library を複製
            EnsureInstancedAnimatorLibraryOnly(anim);

            // 見た目（next / idle）だけ差し替え
            var clipTalk = FindClipByContains(anim, "button_hell_talk");
            var clipIdle = FindClipByContains(anim, "button_hell_idle");
            // Returns false when neither clip exists, but by this point the library has already
            // been duplicated for this instance.
            if (clipTalk == null && clipIdle == null) return false;

            bool any = false;

            // idle = 1 -> 1枚保証
            if (clipIdle != null)
            {
                // Every unique sprite in the idle clip gets the first talk texture, named
                // idle_001, idle_002 and so on.
                var uniqueIdle = GetUniqueKeysInClip(anim, clipIdle);
                var idleNewIds = AddLoopSequenceUsingKeys(uniqueIdle, _ => GetTalkTex(1), "button_hell_idle_");
                // AddLoopSequenceUsingKeys returns an empty list on any failure, so matching
                // counts mean every sprite was created. A clip with no resolvable frames gives 0
                // == 0 and still counts as applied.
                if (idleNewIds.Count == uniqueIdle.Count)
                {
                    RemapClipByKeys(anim, clipIdle, uniqueIdle, idleNewIds);
                    any = true;
                }
            }

            // next = 1,2,3
            if (clipTalk != null)
            {
                var uniqueTalk = GetUniqueKeysInClip(anim, clipTalk);
                // The i-th unique talk sprite gets talk texture i. With three unique sprites they
                // get textures 1..3; a fourth would get null, AddTexAsSpriteDef returns -1, and
                // the talk clip is left unchanged.
                var talkNewIds = AddLoopSequenceUsingKeys(uniqueTalk, idx => GetTalkTex(idx), "button_hell_talk_");
                if (talkNewIds.Count == uniqueTalk.Count)
                {
                    RemapClipByKeys(anim, clipTalk, uniqueTalk, talkNewIds);
                    any = true;
                }
            }

            if (any)
            {
                // Applied is set before the refresh, so an exception in the refresh still prevents
                // reprocessing.
                marker.Applied = true;
                try
                {
                    // ForceBuild rebuilds the sprite from its current definition, and
                    // UpdateAnimation(0f) re-evaluates the current frame so the remapped id shows
                    // without waiting for the next frame change.
                    anim.Sprite.ForceBuild();
                    ModTextures.Tk2dUpdateMaterialSafe(anim.Sprite);
                    anim.UpdateAnimation(0f);
                }
                catch { }

                // The log line is emitted only while Core.Scaling.DebugSpam is on.
                if (Core.Scaling.DebugSpam)
                    ETGModConsole.Log("<color=#48ff00>[LOOP]</color> <color=#FFFFFF>Button sprites applied.</color>", false);
            }

            return any;
        }

        // =========================================================
        // ★ Instance単位の library 複製（clip.name は絶対に変えない）
        // =========================================================
        private static void EnsureInstancedAnimatorLibraryOnly(tk2dSpriteAnimator anim)
        {
            if (anim == null) return;
            // The marker makes duplication happen at most once per GameObject, so repeated calls
            // never stack copies.
            if (anim.gameObject.GetComponent<InstancedTk2dMarker>() != null) return;

            if (anim.Library != null)
            {
                // The animator gets its own library object; other animators still referencing the
                // original library are not touched by the frame edits below.
                var newLib = UnityEngine.Object.Instantiate(anim.Library);
                newLib.name = anim.Library.name + "_LOOP_RUNTIME";

                if (newLib.clips != null)
                {
                    var oldClips = newLib.clips;
                    var newClips = new tk2dSpriteAnimationClip[oldClips.Length];

                    for (int i = 0; i < oldClips.Length; i++)
                    {
                        var c = oldClips[i];
                        if (c == null) { newClips[i] = null; continue; }

                        // CopyAllInstanceFields only shallow-clones arrays, so the clip's frames
                        // array would still hold the shared frame objects. Each frame is therefore
                        // copied one by one so that RemapClipByKeys edits only this instance.
                        var nc = new tk2dSpriteAnimationClip();
                        CopyAllInstanceFields(c, nc);
                        // The clip name is reassigned explicitly so FindClipByContains still finds
                        // the copied clips by their original names.
                        nc.name = c.name;

                        if (c.frames != null)
                        {
                            var oldFrames = c.frames;
                            var newFrames = new tk2dSpriteAnimationFrame[oldFrames.Length];

                            for (int f = 0; f < oldFrames.Length; f++)
                            {
                                var of = oldFrames[f];
                                if (of == null) { newFrames[f] = null; continue; }

                                var nf = new tk2dSpriteAnimationFrame();
                                CopyAllInstanceFields(of, nf);
                                newFrames[f] = nf;
                            }

                            nc.frames = newFrames;
                        }

                        newClips[i] = nc;
                    }

                    newLib.clips = newClips;
                }

                anim.Library = newLib;
            }

            // Added even when Library is null, which also stops later duplication attempts for
            // this GameObject.
            anim.gameObject.AddComponent<InstancedTk2dMarker>();
        }

        // =========================================================
        // 差し替え対象（使われているユニークな sprite だけ）
        // =========================================================
        private readonly struct Key : IEquatable<Key>
        {
            /// <summary>
            /// The collection is compared by reference, while the hash uses the instance id; a
            /// destroyed collection hashes with 0.
            /// </summary>
            public readonly tk2dSpriteCollectionData Col;
            public readonly int SpriteId;

            public Key(tk2dSpriteCollectionData col, int id)
            {
                Col = col;
                SpriteId = id;
            }

            public bool Equals(Key other)
                => ReferenceEquals(Col, other.Col) && SpriteId == other.SpriteId;

            public override bool Equals(object obj)
                => obj is Key k && Equals(k);

            public override int GetHashCode()
                => unchecked((17 * 31 + (Col ? Col.GetInstanceID() : 0)) * 31 + SpriteId);
        }

        /// <summary>
        /// Returns unique keys in order of first appearance, so frame ids 5, 6, 5, 7 give [5, 6,
        /// 7]. AddLoopSequenceUsingKeys relies on that order to pick texture i+1.
        /// </summary>
        private static List<Key> GetUniqueKeysInClip(tk2dSpriteAnimator anim, tk2dSpriteAnimationClip clip)
        {
            var list = new List<Key>();
            if (anim == null || clip == null || clip.frames == null) return list;

            var set = new HashSet<Key>();

            for (int i = 0; i < clip.frames.Length; i++)
            {
                var f = clip.frames[i];
                if (f == null) continue;

                // A frame without its own collection uses the animator sprite's collection;
                // RemapClipByKeys resolves it the same way so the keys match.
                var col = f.spriteCollection != null ? f.spriteCollection : anim.Sprite.Collection;
                if (col == null) continue;

                var key = new Key(col, f.spriteId);
                if (set.Add(key)) list.Add(key);
            }

            return list;
        }

        // =========================================================
        // clip を差し替え（フレームを書き換える）
        // =========================================================
        private static void RemapClipByKeys(
            tk2dSpriteAnimator anim,
            tk2dSpriteAnimationClip clip,
            List<Key> uniqueOld,
            List<int> newIds
        )
        {
            if (clip == null || clip.frames == null) return;
            if (uniqueOld == null || newIds == null) return;
            // Old keys and new ids pair by index, so lists of different lengths leave the clip
            // unchanged.
            if (uniqueOld.Count != newIds.Count) return;

            var map = new Dictionary<Key, int>(uniqueOld.Count);
            for (int i = 0; i < uniqueOld.Count; i++)
                map[uniqueOld[i]] = newIds[i];

            for (int i = 0; i < clip.frames.Length; i++)
            {
                var f = clip.frames[i];
                if (f == null) continue;

                var col = f.spriteCollection != null ? f.spriteCollection : anim.Sprite.Collection;
                if (col == null) continue;

                var key = new Key(col, f.spriteId);
                // Only spriteId changes; each new id indexes a definition appended to that same
                // collection, so the frame's collection stays valid.
                if (map.TryGetValue(key, out var newId))
                    f.spriteId = newId;
            }
        }

        // =========================================================
        // idx=1..3 の loop 版だけ足す（見た目専用）
        // =========================================================
        private static List<int> AddLoopSequenceUsingKeys(
            List<Key> uniqueOld,
            Func<int, Texture2D> getTex,
            string internalPrefix
        )
        {
            // All-or-nothing: any null collection or failed creation returns an empty list,
            // although definitions created before the failure stay appended and cached.
            var list = new List<int>(uniqueOld.Count);

            for (int i = 0; i < uniqueOld.Count; i++)
            {
                var k = uniqueOld[i];
                if (k.Col == null) return new List<int>();

                var tex = getTex(i + 1);
                // For example, prefix "button_hell_talk_" with i = 0 gives
                // "LOOP__button_hell_talk_001". The CreatedKey cache is keyed on this name.
                var name = $"LOOP__{internalPrefix}{(i + 1):000}";

                int newId = AddTexAsSpriteDef(k.Col, k.SpriteId, tex, name);
                if (newId < 0) return new List<int>();

                list.Add(newId);
            }

            return list;
        }

        /// <summary>
        /// Only indexes 1 to 3 have textures; any other index returns null, which makes sprite
        /// creation fail.
        /// </summary>
        private static Texture2D GetTalkTex(int idx1Based)
        {
            switch (idx1Based)
            {
                case 1: return ModTextures.LoopButton.Talk1Tex;
                case 2: return ModTextures.LoopButton.Talk2Tex;
                case 3: return ModTextures.LoopButton.Talk3Tex;
                default: return null;
            }
        }

        // =========================================================
        // tex（画像）を「既存の spriteId の定義」を雛形に spriteDef 追加
        // ★ Materialは spriteDef ごとにキャッシュ（key=baseMat+tex）
        // =========================================================
        private static int AddTexAsSpriteDef(
            tk2dSpriteCollectionData collection,
            int templateSpriteId,
            Texture2D tex,
            string name
        )
        {
            // A null or destroyed collection or texture yields -1, which the caller treats as
            // failure.
            if (!collection || !tex) return -1;

            var createdKey = new CreatedKey(collection, name);
            // A cached id for the same collection id and name is returned without appending
            // another definition, so several animators sharing a collection reuse one definition.
            if (_createdIds.TryGetValue(createdKey, out int cached) && cached >= 0)
                return cached;

            var defs = collection.spriteDefinitions;
            if (defs == null || defs.Length == 0) return -1;

            // The template index is clamped. In a 30-definition collection, id 40 uses definition
            // 29 and a negative id uses definition 0.
            var template = defs[Mathf.Clamp(templateSpriteId, 0, defs.Length - 1)];
            if (template == null) return -1;

            var newDef = CloneDefinition(template, tex, name);

            // The new id is the old length: 120 definitions give id 120 and an array of 121.
            // Array.Resize makes a new array, so it must be assigned back to the collection.
            int newId = defs.Length;
            Array.Resize(ref defs, newId + 1);
            defs[newId] = newDef;
            collection.spriteDefinitions = defs;

            _createdIds.Set(createdKey, newId);

            return newId;
        }

        // =========================================================
        // spriteDef clone + UV更新 + Material更新
        // =========================================================
        private static Material GetOrCreateMaterial(Material baseMat, Texture2D tex)
        {
            if (!baseMat || !tex) return null;

            var key = new MatKey(baseMat, tex);
            // A cached material that Unity has already destroyed fails the truthiness test and is
            // rebuilt, then stored again under the same key.
            if (_matCache.TryGetValue(key, out var cached) && cached) return cached;

            // The copy keeps the base material's shader and properties; only the main texture is
            // replaced.
            var newMat = new Material(baseMat);
            newMat.mainTexture = tex;
            newMat.hideFlags = HideFlags.DontSaveInEditor | HideFlags.DontSaveInBuild;

            // 作り過ぎ防止：Unity管理のみ（GC.Collectは呼ばない）
            _matCache.Set(key, newMat);
            return newMat;
        }

        /// <summary>
        /// Copies every writable instance field of src's runtime type into dst, assuming dst is
        /// compatible. GetFields on that type does not return private fields declared on base
        /// classes. Per-field failures, including a type mismatch in SetValue, are skipped
        /// silently.
        /// </summary>
        private static void CopyAllInstanceFields(object src, object dst)
        {
            if (src == null || dst == null) return;

            var t = src.GetType();
            var flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

            var fields = t.GetFields(flags);

            foreach (var f in fields)
            {
                try
                {
                    // Readonly fields are skipped, so dst keeps whatever its constructor set for
                    // them.
                    if (f.IsInitOnly) continue;

                    // 配列は浅いクローン
                    var v = f.GetValue(src);
                    // Arrays get a new array with the same elements, so replacing an element in
                    // dst leaves src unchanged while the element objects stay shared.
                    if (v != null && v.GetType().IsArray)
                        v = ((Array)v).Clone();

                    f.SetValue(dst, v);
                }
                catch { }
            }
        }

        // =========================================================
        // spriteDef ごとに UV から atlas の px領域を逆算して転写
        //  - newTex を templateMat の atlas と同解像度の runtime atlas の該当領域にblit
        //  - runtime atlasにのみ書く（物理テクスチャ本体は汚さない）
        // =========================================================
        private static bool TryGetTemplateUvRect(
            tk2dSpriteDefinition template,
            out float uMin, out float uMax, out float vMin, out float vMax
        )
        {
            // Outputs are zeroed first so every return path leaves them assigned.
            uMin = uMax = vMin = vMax = 0f;
            if (template == null) return false;

            var uvs = template.uvs;
            // Fewer than four UVs cannot describe the quad, so the caller skips the blit and keeps
            // the cloned UVs.
            if (uvs == null || uvs.Length < 4) return false;

            // tk2d は 4頂点分の UV を持つ（左上/右上/左下/右下 のはず）
            uMin = uMax = uvs[0].x;
            vMin = vMax = uvs[0].y;

            // Takes the bounding box of the first four UVs, so the result does not depend on
            // vertex order.
            for (int i = 1; i < 4; i++)
            {
                var p = uvs[i];
                if (p.x < uMin) uMin = p.x;
                if (p.x > uMax) uMax = p.x;
                if (p.y < vMin) vMin = p.y;
                if (p.y > vMax) vMax = p.y;
            }

            return true;
        }

        private static void UvRectToPixelRect(
            Texture2D atlas,
            float uMin, float uMax, float vMin, float vMax,
            out int x, out int y, out int w, out int h
        )
        {
            // 0..atlasW, 0..atlasH にマップ
            int aw = atlas.width;
            int ah = atlas.height;

            // Floor of the minimum and ceiling of the maximum cover partially touched pixels. On a
            // 256-wide atlas, u 0.1..0.2 gives x0 = 25 and x1 = 52.
            int x0 = Mathf.FloorToInt(uMin * aw);
            int x1 = Mathf.CeilToInt(uMax * aw);
            int y0 = Mathf.FloorToInt(vMin * ah);
            int y1 = Mathf.CeilToInt(vMax * ah);

            // Clamping keeps the rectangle inside the atlas with at least one pixel. Continuing
            // the example, w = 52 - 25 = 27. Rows count from the bottom, as in both UV space and
            // SetPixels32.
            x = Mathf.Clamp(x0, 0, aw - 1);
            y = Mathf.Clamp(y0, 0, ah - 1);
            w = Mathf.Clamp(x1 - x, 1, aw - x);
            h = Mathf.Clamp(y1 - y, 1, ah - y);
        }

        /// <summary>
        /// Nearest-neighbour resampling of the whole source into a dstW by dstH block. The source
        /// must be readable for GetPixels32.
        /// </summary>
        private static void BlitScaled(Texture2D src, Texture2D dst, int dstX, int dstY, int dstW, int dstH)
        {
            if (!src || !dst) return;

            // src → runtime atlas の領域へスケール転写（領域=spriteサイズ）
            // ※速度優先のnearest
            var sPix = src.GetPixels32();
            int sw = src.width, sh = src.height;

            var outPix = new Color32[dstW * dstH];

            for (int oy = 0; oy < dstH; oy++)
            {
                for (int ox = 0; ox < dstW; ox++)
                {
                    // Integer division floors the source coordinate. Mapping a 32-wide source onto
                    // 27 pixels, ox = 26 gives 26 * 32 / 27 = 30.
                    int sx = (ox * sw) / dstW;
                    int sy = (oy * sh) / dstH;

                    // Guards against out-of-range source coordinates before indexing.
                    if (sx < 0) sx = 0; else if (sx >= sw) sx = sw - 1;
                    if (sy < 0) sy = 0; else if (sy >= sh) sy = sh - 1;

                    // Both buffers are row-major starting at the bottom row, matching Unity's
                    // pixel order.
                    outPix[oy * dstW + ox] = sPix[sy * sw + sx];
                }
            }

            // This only writes CPU-side pixels; the caller must Apply for the GPU texture to
            // change.
            dst.SetPixels32(dstX, dstY, dstW, dstH, outPix);
        }

        private static RuntimeAtlas GetOrCreateRuntimeAtlas(Material templateMat)
        {
            if (!templateMat) return null;

            var baseAtlas = templateMat.mainTexture as Texture2D;
            // Templates whose main texture is missing or not a Texture2D get no runtime atlas, and
            // the cloned definition keeps the template's look.
            if (!baseAtlas) return null;

            var key = new AtlasKey(templateMat);

            // A cached atlas is reused only while its texture is still alive; otherwise a new one
            // is built and replaces the entry.
            if (_atlasCache.TryGetValue(key, out var cached)
                && cached != null
                && cached.AtlasTex)
            {
                return cached;
            }

            // ★PNG(baseAtlas) のサイズに完全一致させて作り直す（崩れ防止）
            var atlasTex = new Texture2D(baseAtlas.width, baseAtlas.height, TextureFormat.RGBA32, false, false);
            // Point filtering and clamping avoid blending with neighbouring sprites in the atlas.
            atlasTex.filterMode = FilterMode.Point;
            atlasTex.wrapMode = TextureWrapMode.Clamp;
            atlasTex.name = baseAtlas.name + "_LOOP_RUNTIME_ATLAS";
            atlasTex.hideFlags = HideFlags.DontSaveInEditor | HideFlags.DontSaveInBuild;

            try
            {
                atlasTex.SetPixels32(baseAtlas.GetPixels32());
            }
            catch
            {
                // まれに readable でないものがあるならここでフォールバック（黒埋め）
                var pix = new Color32[atlasTex.width * atlasTex.height];
                atlasTex.SetPixels32(pix);
            }

            // Uploads the copied pixels once before any sprite is blitted into the atlas.
            atlasTex.Apply(false, false); // updateMipmaps=false は変えない

            // The atlas material is created through GetOrCreateMaterial, so it is also stored in
            // _matCache under the template material and atlas key.
            var ra = new RuntimeAtlas
            {
                AtlasTex = atlasTex,
                Mat = GetOrCreateMaterial(templateMat, atlasTex)
            };

            _atlasCache.Set(key, ra);
            return ra;
        }

        private static tk2dSpriteDefinition CloneDefinition(
            tk2dSpriteDefinition template,
            Texture2D newTex,
            string name
        )
        {
            if (template == null || newTex == null) return null;

            var dst = new tk2dSpriteDefinition();
            CopyAllInstanceFields(template, dst); // ★いったん全コピー（materialInst含む）

            // The generated name replaces the copied template name; everything else, including UVs
            // and materialInst, still matches the template at this point.
            dst.name = name ?? string.Empty;

            // ------------------------------------------
            // Atlas方式：画像＝atlas貼り付け（readableで apply）
            // 既存の見た目をさらに変えない：references の atlas を使わない
            // ------------------------------------------
            var templMat = template.materialInst;
            var ra = GetOrCreateRuntimeAtlas(templMat);

            if (ra != null && ra.AtlasTex != null)
            {
                // UV から atlas 内の px領域を逆算
                if (TryGetTemplateUvRect(template,
                    out float uMin, out float uMax, out float vMin, out float vMax))
                {
                    int x, y, w, h;
                    UvRectToPixelRect(ra.AtlasTex, uMin, uMax, vMin, vMax, out x, out y, out w, out h);

                    // newTex → atlas の該当領域へ転写
                    BlitScaled(newTex, ra.AtlasTex, x, y, w, h);
                    // Applied after every blit so each new sprite is visible on the GPU
                    // immediately; this uploads the whole atlas each time.
                    ra.AtlasTex.Apply(false, false);
                }
            }

            // ★マテリアルも atlas 用に差し替える
            if (templMat != null && ra != null && ra.AtlasTex != null)
            {
                dst.materialInst = GetOrCreateMaterial(templMat, ra.AtlasTex);
            }

            return dst;
        }
    }
}
