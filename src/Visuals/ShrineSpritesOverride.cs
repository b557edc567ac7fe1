/*
 * Reskins the mastery shrine's statue and pedestal. It appends sprite definitions built from mod
 * textures to the sprites' own tk2d collections and switches the sprites to them. Apply picks one
 * texture per part from the spent flag and the legend check. SwapSpriteSingle turns that texture
 * into a definition index through AddTexAsSpriteDef, which clones the shown definition, gives it a
 * material copy for the texture and scales its quad to the texture's pixel size. Two bounded LRU
 * caches are shared: one maps collection and definition name to an index, the other maps base
 * material and texture to a material copy. Separately, UI icons are added once to a button sprite
 * collection and to the conversation portrait atlas.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace LoopTheGungeon.Visuals
{
    public static class ShrineSpritesOverride
    {
        /// <summary>
        /// Keyed by the base material's and texture's instance IDs. Every material this cache
        /// evicts is passed to DestroyMaterial. The constants it uses are compile-time values, so
        /// declaring them below these initializers is fine.
        /// </summary>
        private static readonly LruCache<MatKey, Material> _matCache =
            new LruCache<MatKey, Material>(MaxCachedMaterials, m => DestroyMaterial(m));

        /// <summary>
        /// Maps collection name plus definition name to the appended index. Ints own nothing, so no
        /// eviction callback is given.
        /// </summary>
        private static readonly LruCache<CreatedKey, int> _createdIds =
            new LruCache<CreatedKey, int>(MaxCreatedIdMap, null);

        private const int MaxCachedMaterials = 64;
        private const int MaxCreatedIdMap = 128;
        /// <summary>
        /// Tier number passed to HasMasteryTitleReached to decide between the legend and normal
        /// art.
        /// </summary>
        private const int LEAD_LEGEND_TIER = 25;
        /// <summary>
        /// Definition names are matched ordinally when looking for earlier definitions, so a
        /// renamed constant makes a fresh definition alongside the old one.
        /// </summary>
        private const string INTERNAL_STATUE_PRE = "LOOP_STATUE_PRE";
        private const string INTERNAL_STATUE_SPENT = "LOOP_STATUE_SPENT";
        private const string INTERNAL_STATUE_LEGEND_PRE = "LOOP_STATUE_LEGEND_PRE";
        private const string INTERNAL_STATUE_LEGEND_SPENT = "LOOP_STATUE_LEGEND_SPENT";
        private const string INTERNAL_PEDESTAL_NORMAL = "LOOP_PEDESTAL_NORMAL";
        private const string INTERNAL_PEDESTAL_LEGEND = "LOOP_PEDESTAL_LEGEND";
        /// <summary>
        /// Each flag is set only after all of its installs ran without throwing. An early return or
        /// an exception leaves it false, so a later call retries.
        /// </summary>
        private static bool _tabletIconsInstalled;
        private static bool _portraitAtlasIconsInstalled;

        public static void ClearIds()
        {
            // Only forgets indices. The definitions stay in their collections and
            // AddTexAsSpriteDef finds them again by name.
            _createdIds.Clear(destroyValues: false);
        }

        public static void ClearRuntimeCaches(bool destroyUnityObjects)
        {
            _createdIds.Clear(destroyValues: false);
            // With destroyUnityObjects, every cached material copy is destroyed. A definition
            // found later by name whose material is gone gets a new copy.
            _matCache.Clear(destroyValues: destroyUnityObjects);
        }

        public static void TryResetMasteryShrineVisuals()
        {
            try
            {
                // isPre is passed as Apply's spent flag, so the spent art shows when no alive
                // player can use the shrine. Only the first shrine FindObjectOfType returns is
                // updated, and all exceptions are ignored.
                bool isPre = !Content.MasteryShrineInteractable.AnyAlivePlayerCanUseShrine();
                Content.MasteryShrineInteractable shrine =
                    UnityEngine.Object.FindObjectOfType<Content.MasteryShrineInteractable>();
                if (shrine != null)
                    Apply(shrine.gameObject, isPre);
            }
            catch {}
        }

        private static bool IsLeadLegendUnlocked()
        {
            try {
                // Any exception counts as not reached, so the normal art is used.
                return Core.RunSummary.HasMasteryTitleReached(LEAD_LEGEND_TIER);
            }
            catch {
                return false;
            }
        }

        /// <summary>
        /// Returns spriteCollectionName when it is set, otherwise the object name. Missing or
        /// destroyed collections give "null". Two collection objects with the same name therefore
        /// share cache entries.
        /// </summary>
        private static string GetCollectionStableId(tk2dSpriteCollectionData c)
        {
            if (!c) return "null";
            if (!string.IsNullOrEmpty(c.spriteCollectionName)) return c.spriteCollectionName;
            return c.name ?? "null";
        }

        private static void DestroySafe(UnityEngine.Object o)
        {
            try
            {
                // Unity's overloaded null check also treats destroyed objects as null.
                if (o != null) UnityEngine.Object.Destroy(o);
            }
            catch {}
        }

        private static void DestroyMaterial(Material m)
        {
            DestroySafe(m);
        }

        /// <summary>
        /// A cached copy is reused only while it is still alive. A destroyed one fails the Unity
        /// truth test and is replaced by Set, which overwrites the key without running the eviction
        /// callback. Null inputs return null.
        /// </summary>
        private static Material GetOrCreateMaterial(Material baseMat, Texture2D tex)
        {
            if (!baseMat || !tex) return null;
            MatKey key = new MatKey(baseMat, tex);
            Material cached;
            if (_matCache.TryGetValue(key, out cached) && cached)
                return cached;
            Material runtimeMat = new Material(baseMat);
            runtimeMat.mainTexture = tex;
            // Keeps the runtime material out of saved scenes and builds.
            runtimeMat.hideFlags = HideFlags.DontSaveInEditor | HideFlags.DontSaveInBuild;
            _matCache.Set(key, runtimeMat);
            return runtimeMat;
        }

        /// <summary>
        /// Returns true if at least one part was swapped, and false for a missing root or any
        /// exception. Example: legend reached and spent false gives StatueLegendPreTex under
        /// LOOP_STATUE_LEGEND_PRE plus the legend pedestal.
        /// </summary>
        public static bool Apply(GameObject shrineRoot, bool spent)
        {
            try
            {
                if (!shrineRoot) return false;
                bool changed = false;
                bool leadLegend = IsLeadLegendUnlocked();
                // Transform.Find with a plain name searches only the root's direct children.
                tk2dBaseSprite statue = FindSpriteOnChild(shrineRoot.transform, "ShrineStatue");
                if (statue)
                {
                    Texture2D statueTex = null;
                    string statueInternalKey = null;
                    if (leadLegend)
                    {
                        if (spent)
                        {
                            statueTex = ModTextures.MasteryShrine.StatueLegendSpentTex;
                            statueInternalKey = INTERNAL_STATUE_LEGEND_SPENT;
                        }
                        else
                        {
                            statueTex = ModTextures.MasteryShrine.StatueLegendPreTex;
                            statueInternalKey = INTERNAL_STATUE_LEGEND_PRE;
                        }
                    }
                    else if (spent)
                    {
                        statueTex = ModTextures.MasteryShrine.StatueSpentTex;
                        statueInternalKey = INTERNAL_STATUE_SPENT;
                    }
                    else
                    {
                        statueTex = ModTextures.MasteryShrine.StatuePreTex;
                        statueInternalKey = INTERNAL_STATUE_PRE;
                    }
                    // Combined with |= so a failed statue swap doesn't hide a successful pedestal
                    // swap.
                    changed |= SwapSpriteSingle(statue, statueTex, statueInternalKey);
                }
                tk2dBaseSprite shrineBase = FindSpriteOnChild(shrineRoot.transform, "shrine_Base");
                if (shrineBase)
                {
                    // The pedestal depends only on the legend check, never on spent.
                    Texture2D pedTex = leadLegend
                        ? ModTextures.MasteryShrine.PedestalLegendTex
                        : ModTextures.MasteryShrine.PedestalNormalTex;
                    string pedKey = leadLegend ? INTERNAL_PEDESTAL_LEGEND : INTERNAL_PEDESTAL_NORMAL;
                    changed |= SwapSpriteSingle(shrineBase, pedTex, pedKey);
                }
                return changed;
            }
            catch { return false; }
        }

        private static tk2dBaseSprite FindSpriteOnChild(Transform root, string childName)
        {
            try
            {
                if (!root) return null;
                Transform t = root.Find(childName);
                if (!t) return null;
                return t.GetComponent<tk2dBaseSprite>();
            }
            catch { return null; }
        }

        /// <summary>
        /// The template is the definition currently shown, which may be one added by an earlier
        /// swap. An out-of-range id falls back to definition 0.
        /// </summary>
        private static bool SwapSpriteSingle(tk2dBaseSprite spr, Texture2D tex, string internalName)
        {
            try
            {
                if (!spr || !tex) return false;
                var col = spr.Collection;
                if (!col || col.spriteDefinitions == null) return false;
                int templateSpriteId = spr.spriteId;
                if (templateSpriteId < 0 || templateSpriteId >= col.spriteDefinitions.Length)
                    templateSpriteId = 0;
                int createdId = AddTexAsSpriteDef(col, templateSpriteId, tex, internalName);
                if (createdId < 0) return false;
                // SetSprite points the sprite at the new index, and ForceBuild rebuilds its mesh
                // before the material is refreshed.
                spr.SetSprite(col, createdId);
                spr.ForceBuild();
                ModTextures.Tk2dUpdateMaterialSafe(spr);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Three stages: a cache hit, a name scan of the collection, then appending a clone.
        /// Returns -1 for a missing collection or texture, for a collection with no definitions, or
        /// on an exception. A worldHeight of zero or less keeps the pixel-ratio size.
        /// </summary>
        public static int AddTexAsSpriteDef(tk2dSpriteCollectionData collection, int templateSpriteId, Texture2D tex, string name, float worldHeight = -1f)
        {
            CreatedKey key = new CreatedKey(collection, name);
            if (_createdIds.TryGetValue(key, out int cachedId) && cachedId >= 0)
                return cachedId;
            try
            {
                if (!collection || !tex) return -1;
                var defs = collection.spriteDefinitions;
                // An empty collection offers no template to clone, so nothing is created.
                if (defs == null || defs.Length == 0) return -1;
                // Looking up the name first means a call after eviction or ClearIds reuses the
                // earlier definition instead of appending a duplicate; one whose material was
                // destroyed with the caches gets a new one from its shared material.
                try
                {
                    var existing = collection.spriteDefinitions;
                    if (existing != null)
                    {
                        for (int i = 0; i < existing.Length; i++)
                        {
                            var d = existing[i];
                            if (d != null && string.Equals(d.name, name, StringComparison.Ordinal))
                            {
                                if (!d.materialInst)
                                    d.materialInst = GetOrCreateMaterial(d.material, tex);
                                _createdIds.Set(new CreatedKey(collection, name), i);
                                return i;
                            }
                        }
                    }
                }
                catch {}
                // The template index is clamped. Example: templateSpriteId 7 in a collection of 5
                // definitions clones definition 4.
                var baseDef = defs[Mathf.Clamp(templateSpriteId, 0, defs.Length - 1)];
                if (baseDef == null) return -1;
                var newDef = CloneDefinition(baseDef, tex, name);
                // The quad is first scaled to the new texture's pixel size, then overridden by an
                // explicit world height when one is given.
                ResizeDefByPixelRatio(newDef, baseDef, tex);
                if (worldHeight > 0f)
                    ResizeDefinitionToWorldHeight(newDef, tex, worldHeight);
                int newIndex = defs.Length;
                // Array.Resize allocates a new array, so it must be assigned back to the
                // collection or the new definition would not be visible.
                Array.Resize(ref defs, newIndex + 1);
                defs[newIndex] = newDef;
                collection.spriteDefinitions = defs;
                _createdIds.Set(key, newIndex);
                return newIndex;
            }
            catch { return -1; }
        }

        /// <summary>
        /// Builds a definition from scratch with no template: a quad centred on the origin, sized
        /// from pixelsPerUnit. The scale is folded into the name, so one texture at two scales
        /// yields two definitions. Example: name "x" at 16 gives "x__ppu16000". Unlike
        /// AddTexAsSpriteDef, its name scan does not restore a destroyed material.
        /// </summary>
        public static int AddBadgeSpriteDef(tk2dSpriteCollectionData collection, Material baseMat, Texture2D tex, string name, float pixelsPerUnit = 16f)
        {
            if (!collection || !tex || !baseMat) return -1;
            int quantized = Mathf.RoundToInt(pixelsPerUnit * 1000f);
            string badgeName = string.Format("{0}__ppu{1}", name, quantized);
            CreatedKey key = new CreatedKey(collection, badgeName);
            if (_createdIds.TryGetValue(key, out int cachedId) && cachedId >= 0)
                return cachedId;
            var defs = collection.spriteDefinitions;
            if (defs != null)
            {
                for (int i = 0; i < defs.Length; i++)
                {
                    var d = defs[i];
                    if (d != null && string.Equals(d.name, badgeName, StringComparison.Ordinal))
                    {
                        _createdIds.Set(key, i);
                        return i;
                    }
                }
            }
            try
            {
                var def = new tk2dSpriteDefinition();
                def.name = badgeName;
                def.materialInst = GetOrCreateMaterial(baseMat, tex);
                // UV order matches position0..3: bottom-left, bottom-right, top-left, top-right.
                def.uvs = new Vector2[]
                {
                    new Vector2(0f, 0f), new Vector2(1f, 0f),
                    new Vector2(0f, 1f), new Vector2(1f, 1f)
                };
                // The local ppu holds 1/pixelsPerUnit, with 0.0625 used for non-positive scales.
                // Example: a 32x16 texture at 16 gives a 2x1 quad with corners at ±1, ±0.5.
                float ppu = pixelsPerUnit <= 0.0001f ? 0.0625f : (1f / pixelsPerUnit);
                float w = tex.width * ppu;
                float h = tex.height * ppu;
                float halfW = w * 0.5f;
                float halfH = h * 0.5f;
                def.position0 = new Vector3(-halfW, -halfH, 0f);
                def.position1 = new Vector3( halfW, -halfH, 0f);
                def.position2 = new Vector3(-halfW,  halfH, 0f);
                def.position3 = new Vector3( halfW,  halfH, 0f);
                def.texelSize = new Vector2(ppu, ppu);
                // A collection without a definitions array throws here and the catch returns -1.
                int newIndex = collection.spriteDefinitions.Length;
                Array.Resize(ref collection.spriteDefinitions, newIndex + 1);
                collection.spriteDefinitions[newIndex] = def;
                _createdIds.Set(key, newIndex);
                return newIndex;
            }
            catch { return -1; }
        }

        /// <summary>
        /// Copies every writable field of the template, then renames it and maps the whole new
        /// texture. The material copy is keyed on the template's materialInst and the new texture.
        /// A template without materialInst yields a clone without one.
        /// </summary>
        private static tk2dSpriteDefinition CloneDefinition(tk2dSpriteDefinition template, Texture2D newTex, string name)
        {
            var d = new tk2dSpriteDefinition();
            CopyAllInstanceFields(template, d);
            d.name = name;
            if (d.materialInst != null)
                d.materialInst = GetOrCreateMaterial(d.materialInst, newTex);
            SetFullUvsIfPresent(d);
            return d;
        }

        /// <summary>
        /// Reflective shallow copy. Array values are cloned so later UV edits don't alter the
        /// template, but reference elements inside arrays stay shared. Readonly fields are skipped
        /// and per-field failures are ignored.
        /// </summary>
        private static void CopyAllInstanceFields(object src, object dst)
        {
            if (src == null || dst == null) return;
            Type t = src.GetType();
            const BindingFlags FLAGS = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (var f in t.GetFields(FLAGS))
            {
                try
                {
                    if (f.IsInitOnly) continue;
                    object val = f.GetValue(src);
                    if (val != null && val.GetType().IsArray)
                        val = ((Array)val).Clone();
                    f.SetValue(dst, val);
                }
                catch {}
            }
        }

        private static void SetFullUvsIfPresent(tk2dSpriteDefinition def)
        {
            // Definitions with fewer than four UVs are left untouched.
            if (def == null || def.uvs == null || def.uvs.Length < 4) return;
            def.uvs[0] = new Vector2(0f, 0f);
            def.uvs[1] = new Vector2(1f, 0f);
            def.uvs[2] = new Vector2(0f, 1f);
            def.uvs[3] = new Vector2(1f, 1f);
        }

        /// <summary>
        /// Keeps the texture's aspect ratio and centres the quad on the origin. Only the positions
        /// change, not texelSize. Example: a 32x64 texture at worldHeight 2 gives width 1, with
        /// corners at ±0.5, ±1.
        /// </summary>
        private static void ResizeDefinitionToWorldHeight(tk2dSpriteDefinition def, Texture2D tex, float worldHeight)
        {
            if (def == null || tex == null) return;
            if (tex.width <= 0 || tex.height <= 0) return;
            float aspect = (float)tex.width / tex.height;
            float w = worldHeight * aspect;
            float h = worldHeight;
            float halfW = w * 0.5f;
            float halfH = h * 0.5f;
            Vector3 p0 = new Vector3(-halfW, -halfH, 0f);
            Vector3 p1 = new Vector3( halfW, -halfH, 0f);
            Vector3 p2 = new Vector3(-halfW,  halfH, 0f);
            Vector3 p3 = new Vector3( halfW,  halfH, 0f);
            def.position0 = p0;
            def.position1 = p1;
            def.position2 = p2;
            def.position3 = p3;
        }

        /// <summary>
        /// Divides the template's edge lengths by its texelSize to get its pixel size, then scales
        /// each edge by the ratio of new to old pixels, so the world size per pixel stays the same.
        /// Example: 2x1 edges with texel 0.0625 are 32x16 px, and a 48x16 texture gets width 3. It
        /// does nothing for degenerate templates.
        /// </summary>
        private static void ResizeDefByPixelRatio(tk2dSpriteDefinition def, tk2dSpriteDefinition template, Texture2D newTex)
        {
            if (def == null || template == null || newTex == null) return;
            if (newTex.width <= 0 || newTex.height <= 0) return;
            Vector3 p0 = template.position0;
            Vector3 p1 = template.position1;
            Vector3 p2 = template.position2;
            Vector3 dx = p1 - p0;
            Vector3 dy = p2 - p0;
            float worldW = dx.magnitude;
            float worldH = dy.magnitude;
            if (worldW <= 0.0001f || worldH <= 0.0001f) return;
            Vector2 texel = template.texelSize;
            if (texel.x <= 0.000001f || texel.y <= 0.000001f) return;
            float pxW = worldW / texel.x;
            float pxH = worldH / texel.y;
            if (pxW <= 1f || pxH <= 1f) return;
            float scaleX = newTex.width / pxW;
            float scaleY = newTex.height / pxH;
            // Scaling the template's edge vectors rather than the axes keeps any rotation or flip
            // the template had.
            Vector3 unitDx = dx * scaleX;
            Vector3 unitDy = dy * scaleY;
            // The midpoint of the bottom edge stays fixed, so a taller texture grows upward from
            // it.
            Vector3 center = (p0 + p1) * 0.5f;
            def.position0 = center - 0.5f * unitDx;
            def.position1 = center + 0.5f * unitDx;
            def.position2 = def.position0 + unitDy;
            def.position3 = def.position1 + unitDy;
        }

        /// <summary>
        /// The two installs are independent, and each keeps its own once-only flag.
        /// </summary>
        internal static void TryInstallUiIcons()
        {
            TryInstallTabletIcons();
            TryInstallConversationAtlasIcons();
        }

        internal static void TryInstallTabletIcons()
        {
            if (_tabletIconsInstalled) return;
            try
            {
                // Icons go into whatever collection the ControllerButtonSprite resource's sprite
                // uses. Without that collection the method returns early and the flag stays false.
                var buttonObj = ResourceCache.Acquire("ControllerButtonSprite") as GameObject;
                var baseSprite = buttonObj ? buttonObj.GetComponent<tk2dBaseSprite>() : null;
                var col = baseSprite ? baseSprite.Collection : null;
                if (col == null) return;
                EnsureSpriteInCollection(col, ModTextures.UI.HellRoundTex, "loop_hell_round");
                EnsureSpriteInCollection(col, ModTextures.UI.CoolnessTex, "loop_coolness");
                EnsureSpriteInCollection(col, ModTextures.UI.CurseTex, "loop_curse");
                EnsureSpriteInCollection(col, ModTextures.UI.GlassTex, "loop_glass");
                EnsureSpriteInCollection(col, ModTextures.UI.RageTex, "loop_rage");
                _tabletIconsInstalled = true;
            }
            catch {}
        }

        internal static void TryInstallConversationAtlasIcons()
        {
            if (_portraitAtlasIconsInstalled) return;
            try
            {
                var gui = GameUIRoot.Instance;
                // Returns without setting the flag while the UI or its portrait atlas isn't ready,
                // so calling again later can still install.
                if (gui == null || gui.ConversationBar == null) return;
                var sprite = gui.ConversationBar.portraitSprite;
                if (sprite == null || sprite.Atlas == null) return;
                EnsureSpriteInAtlas(sprite.Atlas, ModTextures.UI.HellRoundBoxTex, "loop_hell_round_box");
                _portraitAtlasIconsInstalled = true;
            }
            catch {}
        }

        private static void EnsureSpriteInCollection(tk2dSpriteCollectionData col, Texture2D tex, string name)
        {
            if (col == null || tex == null || string.IsNullOrEmpty(name)) return;
            var defs = col.spriteDefinitions;
            if (defs != null)
            {
                for (int i = 0; i < defs.Length; i++)
                {
                    // Exact name match, so an icon already present is never added twice.
                    if (defs[i] != null && defs[i].name == name) return;
                }
            }
            Alexandria.ItemAPI.SpriteBuilder.AddSpriteToCollection(tex, col, name);
        }

        private static void EnsureSpriteInAtlas(dfAtlas atlas, Texture2D tex, string name)
        {
            if (atlas == null || tex == null || string.IsNullOrEmpty(name)) return;
            // If the indexer lookup throws, the icon is added anyway.
            try { if (atlas[name] != null) return; } catch {}
            try { Alexandria.CharacterAPI.ToolsCharApi.AddNewItemToAtlas(atlas, tex, name); } catch {}
        }

        /// <summary>
        /// Value key built from strings rather than object references, with ordinal comparison. A
        /// null name is stored as empty.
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
            public bool Equals(CreatedKey other) =>
                string.Equals(CollectionStable, other.CollectionStable, StringComparison.Ordinal) &&
                string.Equals(Name, other.Name, StringComparison.Ordinal);
            public override bool Equals(object obj) => obj is CreatedKey other && Equals(other);
            public override int GetHashCode() =>
                (unchecked(17 * 31) + StringComparer.Ordinal.GetHashCode(CollectionStable ?? "")) * 31 +
                StringComparer.Ordinal.GetHashCode(Name ?? "");
        }

        /// <summary>
        /// Missing objects give ID 0. In the hash, * binds tighter than ^.
        /// </summary>
        private readonly struct MatKey : IEquatable<MatKey>
        {
            public readonly int BaseMatId;
            public readonly int TexId;
            public MatKey(Material baseMat, Texture2D tex)
            {
                BaseMatId = baseMat ? baseMat.GetInstanceID() : 0;
                TexId = tex ? tex.GetInstanceID() : 0;
            }
            public bool Equals(MatKey other) => BaseMatId == other.BaseMatId && TexId == other.TexId;
            public override bool Equals(object obj) => obj is MatKey other && Equals(other);
            public override int GetHashCode() => BaseMatId * 397 ^ TexId;
        }

        /// <summary>
        /// A dictionary gives O(1) lookup of the linked-list nodes. The front of the list is the
        /// most recently used entry, the back the next to be evicted, and capacity is at least 1.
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
                _cap = Mathf.Max(1, capacity);
                _map = new Dictionary<TKey, LinkedListNode<Entry>>(_cap);
                _lru = new LinkedList<Entry>();
                _onEvict = onEvict;
            }
            public bool TryGetValue(TKey key, out TValue value)
            {
                if (_map.TryGetValue(key, out var node))
                {
                    // A hit moves the node to the front, marking it most recently used.
                    _lru.Remove(node);
                    _lru.AddFirst(node);
                    value = node.Value.Value;
                    return true;
                }
                value = default;
                return false;
            }
            public void Set(TKey key, TValue value)
            {
                // Overwriting an existing key drops the old value without calling the eviction
                // callback.
                if (_map.TryGetValue(key, out var existing))
                {
                    // Entry is a struct, so the node gets a whole new Entry rather than an edited
                    // one.
                    existing.Value = new Entry { Key = key, Value = value };
                    _lru.Remove(existing);
                    _lru.AddFirst(existing);
                    return;
                }
                // Evicts from the back until there is room. Example: at capacity 64 with 64
                // entries, a new key removes the least recently used one first.
                while (_map.Count >= _cap)
                    EvictOne();
                var newNode = new LinkedListNode<Entry>(new Entry { Key = key, Value = value });
                _lru.AddFirst(newNode);
                _map[key] = newNode;
            }
            private void EvictOne()
            {
                var last = _lru.Last;
                if (last == null) return;
                // The entry leaves both structures before the callback runs, so a throwing
                // callback leaves the cache consistent.
                _lru.RemoveLast();
                _map.Remove(last.Value.Key);
                if (_onEvict != null)
                {
                    try { _onEvict(last.Value.Value); }
                    catch {}
                }
            }
            public void Clear(bool destroyValues)
            {
                // Runs the callback on every value only when asked and when a callback exists. For
                // the index cache the flag has no effect.
                if (destroyValues && _onEvict != null)
                {
                    foreach (var e in _lru)
                    {
                        try { _onEvict(e.Value); }
                        catch {}
                    }
                }
                _map.Clear();
                _lru.Clear();
            }
        }
    }
}
