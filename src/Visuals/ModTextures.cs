/*
 * Supplies the mod's pixel-art textures on demand, decoding each PNG either from a loose file
 * beside the plugin or from a resource embedded in the assembly. Every nested property calls
 * LoadPng, which tries the loose file first only when PreferLooseFiles is set and a plugin folder
 * was found, then falls back to the embedded copy. Both paths share one case-insensitive cache
 * keyed by folder, file name and filter mode, so repeated property reads reuse a single Texture2D
 * until its source changes or the cache is cleared. Tk2dUpdateMaterialSafe is a separate helper
 * that invokes a sprite's UpdateMaterial through a cached reflected delegate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace LoopTheGungeon.Visuals
{
    internal static class ModTextures
    {
        // Shrine art: PNGs under Resources/MasteryShrine.
        internal static class MasteryShrine
        {
            /// <summary>
            /// Each property runs LoadPng on every read rather than storing a field, so the cache
            /// in LoadPng is what keeps repeated reads cheap, and a null result is retried on the
            /// next read.
            /// </summary>
            public static Texture2D StatuePreTex => LoadPng("Resources/MasteryShrine", "statue_pre.png", FilterMode.Point);
            public static Texture2D StatueSpentTex => LoadPng("Resources/MasteryShrine", "statue_spent.png", FilterMode.Point);
            public static Texture2D StatueLegendPreTex => LoadPng("Resources/MasteryShrine", "statue_legend_pre.png", FilterMode.Point);
            public static Texture2D StatueLegendSpentTex => LoadPng("Resources/MasteryShrine", "statue_legend_spent.png", FilterMode.Point);
            public static Texture2D PedestalNormalTex => LoadPng("Resources/MasteryShrine", "pedestal_normal.png", FilterMode.Point);
            public static Texture2D PedestalLegendTex => LoadPng("Resources/MasteryShrine", "pedestal_legend.png", FilterMode.Point);

            public static Texture2D Mr1LitTex => LoadPng("Resources/MasteryShrine", "mastery_badge_1.png", FilterMode.Point);
            public static Texture2D Mr2LitTex => LoadPng("Resources/MasteryShrine", "mastery_badge_2.png", FilterMode.Point);
            public static Texture2D Mr3LitTex => LoadPng("Resources/MasteryShrine", "mastery_badge_3.png", FilterMode.Point);
            public static Texture2D Mr4LitTex => LoadPng("Resources/MasteryShrine", "mastery_badge_4.png", FilterMode.Point);
            public static Texture2D Mr5LitTex => LoadPng("Resources/MasteryShrine", "mastery_badge_5.png", FilterMode.Point);
            public static Texture2D Mr6LitTex => LoadPng("Resources/MasteryShrine", "mastery_badge_6.png", FilterMode.Point);
            /// <summary>
            /// The legend badge keeps the same folder and filter as the six numbered badges and
            /// differs only in its file name, so it gets its own cache entry.
            /// </summary>
            public static Texture2D Mr6LitLegendTex => LoadPng("Resources/MasteryShrine", "mastery_badge_6_legend.png", FilterMode.Point);
        }

        // Loop button talk frames.
        internal static class LoopButton
        {
            /// <summary>
            /// These three frames are separate textures with separate cache entries, and a failed
            /// load of one frame does not affect the others.
            /// </summary>
            public static Texture2D Talk1Tex => LoadPng("Resources/LoopButton", "loop_button_talk_1.png", FilterMode.Point);
            public static Texture2D Talk2Tex => LoadPng("Resources/LoopButton", "loop_button_talk_2.png", FilterMode.Point);
            public static Texture2D Talk3Tex => LoadPng("Resources/LoopButton", "loop_button_talk_3.png", FilterMode.Point);
        }

        // Title screen logo frames: PNGs under Resources/TitleScreen.
        internal static class TitleScreen
        {
            public static Texture2D Looper1Tex => LoadPng("Resources/TitleScreen", "looper_1.png", FilterMode.Point);
            public static Texture2D Looper2Tex => LoadPng("Resources/TitleScreen", "looper_2.png", FilterMode.Point);
            public static Texture2D Looper3Tex => LoadPng("Resources/TitleScreen", "looper_3.png", FilterMode.Point);
            public static Texture2D Looper4Tex => LoadPng("Resources/TitleScreen", "looper_4.png", FilterMode.Point);
            public static Texture2D Looper5Tex => LoadPng("Resources/TitleScreen", "looper_5.png", FilterMode.Point);
            public static Texture2D Looper6Tex => LoadPng("Resources/TitleScreen", "looper_6.png", FilterMode.Point);
            public static Texture2D Looper7Tex => LoadPng("Resources/TitleScreen", "looper_7.png", FilterMode.Point);
            public static Texture2D Looper8Tex => LoadPng("Resources/TitleScreen", "looper_8.png", FilterMode.Point);
        }

        // In-run UI icons.
        internal static class UI
        {
            /// <summary>
            /// With FilterMode.Point, the cache key for this icon is
            /// "Resources/UI/coolness_icon.png|f=0".
            /// </summary>
            public static Texture2D CoolnessTex => LoadPng("Resources/UI", "coolness_icon.png", FilterMode.Point);
            public static Texture2D GlassTex => LoadPng("Resources/UI", "glass_icon.png", FilterMode.Point);
            public static Texture2D CurseTex => LoadPng("Resources/UI", "curse_icon.png", FilterMode.Point);
            public static Texture2D RageTex => LoadPng("Resources/UI", "rage_icon.png", FilterMode.Point);
            public static Texture2D HellRoundTex => LoadPng("Resources/UI", "hell_round_icon.png", FilterMode.Point);
            public static Texture2D HellRoundBoxTex => LoadPng("Resources/UI", "hell_round_box_icon.png", FilterMode.Point);
        }

        /// <summary>
        /// When true, read PNGs from the plugin folder first; when false, use the embedded resource copy.
        /// Distributions should keep this false.
        /// </summary>
        public static bool PreferLooseFiles = false;

        /// <summary>
        /// This is resolved once when the class is first used. An empty string disables the
        /// loose-file path in LoadPng entirely.
        /// </summary>
        private static readonly string PluginDir = ResolvePluginDir();

        /// <summary>
        /// Case-insensitive keys mean "Resources/UI" and "resources/ui" share one entry. Both load
        /// paths write under the same key, so an entry holds either a loose or an embedded texture,
        /// never both.
        /// </summary>
        private static readonly Dictionary<string, CacheEntry> _cache = new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);

        private static string ResolvePluginDir()
        {
            try
            {
                string loc = null;
                // The plugin's own reported location is tried first, and any exception from it is
                // swallowed so the assembly-location fallback still runs.
                try { loc = Plugin.Instance?.Info?.Location; } catch { }
                if (string.IsNullOrEmpty(loc))
                    loc = Assembly.GetExecutingAssembly().Location;
                // The directory of the DLL is returned, or an empty string when no location is
                // known.
                return string.IsNullOrEmpty(loc) ? string.Empty : Path.GetDirectoryName(loc);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Loads a PNG: optional loose file (dev) then embedded resource.
        /// </summary>
        private static Texture2D LoadPng(string folderUnderPluginDir, string fileName, FilterMode filter)
        {
            if (string.IsNullOrEmpty(fileName)) return null;
            // The filter mode is part of the key, so the same file requested with two filters
            // yields two distinct textures.
            string cacheKey = $"{folderUnderPluginDir}/{fileName}|f={(int)filter}";

            if (PreferLooseFiles && !string.IsNullOrEmpty(PluginDir))
            {
                // The forward-slash folder is converted to the OS separator, so "Resources/UI"
                // becomes a subfolder path under the plugin directory.
                string fromDisk = Path.Combine(PluginDir, folderUnderPluginDir.Replace('/', Path.DirectorySeparatorChar), fileName);
                var loose = TryLoadLoosePngCached(cacheKey, fromDisk, filter);
                if (loose != null) return loose;
            }

            // This is reached when loose files are off, when no plugin folder is known, or when
            // the loose load returned null for a missing or undecodable file or any exception.
            return TryLoadEmbeddedPngCached(cacheKey, folderUnderPluginDir, fileName, filter);
        }

        /// <summary>
        /// A cached loose texture is reused only while the file's last-write time matches the
        /// stored ticks, so editing a PNG on disk makes the next read decode it again.
        /// </summary>
        private static Texture2D TryLoadLoosePngCached(string cacheKey, string fullPath, FilterMode filter)
        {
            try
            {
                if (string.IsNullOrEmpty(fullPath) || !File.Exists(fullPath))
                    return null;

                long ticks = File.GetLastWriteTimeUtc(fullPath).Ticks;
                // An entry stored by the embedded path has ticks of 0 and will not match a real
                // file time, so switching to loose files replaces it.
                if (_cache.TryGetValue(cacheKey, out var ce) && ce != null && ce.Tex != null && ce.LooseLastWriteUtcTicks == ticks)
                    return ce.Tex;

                byte[] data = File.ReadAllBytes(fullPath);
                // The 2x2 size is a placeholder, because LoadImage resizes the texture to the
                // PNG's dimensions.
                var tex = new Texture2D(2, 2, TextureFormat.ARGB32, false);
                if (!tex.LoadImage(data))
                {
                    UnityEngine.Object.Destroy(tex);
                    return null;
                }

                tex.filterMode = filter;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.hideFlags = HideFlags.DontSaveInEditor | HideFlags.DontSaveInBuild;

                // The previous texture for this key is destroyed, so a reference obtained earlier
                // becomes invalid after the source changes.
                if (ce != null && ce.Tex != null)
                    UnityEngine.Object.Destroy(ce.Tex);

                _cache[cacheKey] = new CacheEntry { Tex = tex, LooseLastWriteUtcTicks = ticks };
                return tex;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A cached entry counts as embedded only when its ticks are 0. Any loose entry is decoded
        /// again from the assembly and its texture is destroyed.
        /// </summary>
        private static Texture2D TryLoadEmbeddedPngCached(string cacheKey, string folderUnderRoot, string fileName, FilterMode filter)
        {
            try
            {
                if (_cache.TryGetValue(cacheKey, out var ce) && ce != null && ce.Tex != null && ce.LooseLastWriteUtcTicks == 0)
                    return ce.Tex;

                // For "Resources/UI" and "coolness_icon.png" the resulting resource name is
                // "LoopTheGungeon.Resources.UI.coolness_icon.png".
                string folderDot = folderUnderRoot.Replace('/', '.').Replace('\\', '.');
                string name = "LoopTheGungeon." + folderDot + "." + fileName;

                var asm = Assembly.GetExecutingAssembly();
                using (Stream stream = asm.GetManifestResourceStream(name))
                {
                    if (stream == null)
                    {
                        // When the resource name does not match, every embedded resource name is
                        // written to the mod console so the expected name can be compared against
                        // them.
                        foreach (var n in asm.GetManifestResourceNames())
                            ETGModConsole.Log(n, false);
                        return null;
                    }

                    byte[] data = new byte[stream.Length];
                    stream.Read(data, 0, data.Length);

                    var tex = new Texture2D(2, 2, TextureFormat.ARGB32, false);
                    if (!tex.LoadImage(data))
                    {
                        UnityEngine.Object.Destroy(tex);
                        return null;
                    }

                    tex.filterMode = filter;
                    tex.wrapMode = TextureWrapMode.Clamp;
                    tex.hideFlags = HideFlags.DontSaveInEditor | HideFlags.DontSaveInBuild;

                    if (ce != null && ce.Tex != null)
                        UnityEngine.Object.Destroy(ce.Tex);

                    // Ticks of 0 mark this entry as embedded, which is the value the check at the
                    // top of this method looks for.
                    _cache[cacheKey] = new CacheEntry { Tex = tex, LooseLastWriteUtcTicks = 0 };
                    return tex;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Removes cached PNG instances. With <paramref name="destroyUnityObjects"/>, destroys textures owned here
        /// so the next load always decodes again.
        /// Call after toggling <see cref="PreferLooseFiles"/> at runtime.
        /// </summary>
        public static void ClearAllCachedTextures(bool destroyUnityObjects)
        {
            // Without destroying, the textures stay alive in Unity and only the cache forgets
            // them. Callers holding a reference can keep using it.
            if (destroyUnityObjects)
            {
                foreach (var kvp in _cache)
                {
                    try
                    {
                        if (kvp.Value?.Tex != null)
                            UnityEngine.Object.Destroy(kvp.Value.Tex);
                    }
                    catch
                    {
                    }
                }
            }

            // After clearing, the next property read decodes its PNG again from whichever source
            // LoadPng selects.
            _cache.Clear();
        }

        /// <summary>
        /// This stays null until the first successful lookup, and it is shared by all calls
        /// afterwards.
        /// </summary>
        private static Action<tk2dBaseSprite> _tk2dUpdateMaterial;

        public static void Tk2dUpdateMaterialSafe(tk2dBaseSprite spr)
        {
            if (spr == null)
                return;
            try
            {
                if (_tk2dUpdateMaterial == null)
                {
                    MethodInfo mi = typeof(tk2dBaseSprite).GetMethod("UpdateMaterial", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    // When the method is not found, nothing is cached, so the reflection lookup is
                    // repeated on every call.
                    if (mi == null)
                        return;
                    // A null target with an instance method creates an open delegate whose single
                    // argument becomes the instance. This requires UpdateMaterial to take no
                    // parameters and return void, otherwise the cast or creation throws and is
                    // swallowed below.
                    _tk2dUpdateMaterial = (Action<tk2dBaseSprite>)Delegate.CreateDelegate(typeof(Action<tk2dBaseSprite>), null, mi);
                }

                // Any exception from the sprite's own UpdateMaterial is also swallowed, leaving
                // the sprite as it was.
                _tk2dUpdateMaterial(spr);
            }
            catch
            {
            }
        }

        private sealed class CacheEntry
        {
            public Texture2D Tex;
            /// <summary>
            /// This is 0 for an embedded texture, and otherwise the loose file's UTC last-write
            /// ticks at the time it was decoded.
            /// </summary>
            public long LooseLastWriteUtcTicks;
        }
    }
}
