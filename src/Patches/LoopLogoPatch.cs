/*
 * Adds an animated eight-frame emblem to the main menu's GUI when the menu initializes and keeps
 * it in step with the title card. The postfix creates one named GameObject under the dfGUIManager
 * holding a texture sprite, a frame animator and a fade sync. On later calls it finds that object
 * by name and rebinds the existing components to the current title card instead of building
 * another. The animator steps through textures in Update on unscaled time. The fade sync copies
 * the title card's visibility and combined ancestor opacity onto the sprite in LateUpdate.
 */
using Alexandria.ItemAPI;
using Dungeonator;
using HarmonyLib;
using LoopTheGungeon.Core;
using LoopTheGungeon.Util;
using LoopTheGungeon.Visuals;
using UnityEngine;

namespace LoopTheGungeon.Patches
{
    [HarmonyPatch(typeof(MainMenuFoyerController), "InitializeMainMenu")]
    internal static class LoopLogoPatch
    {
        /// <summary>
        /// Lookup key for GameObject.Find. It must stay unique, because it is what stops repeated
        /// menu initializations from stacking copies.
        /// </summary>
        private const string ROOT_NAME = "LoopTheGungeon_LogoRoot";

        [HarmonyPostfix]
        static void Postfix(MainMenuFoyerController __instance)
        {
            // Every failure is swallowed, so a problem with the logo does not interrupt menu
            // setup.
            try
            {
                if (!__instance) return;

                dfGUIManager guiManager = __instance.GetComponentInChildren<dfGUIManager>(true);
                if (!guiManager) return;

                dfControl titleCard = __instance.TitleCard;
                if (!titleCard) return;

                var existing = GameObject.Find(ROOT_NAME);
                if (!existing)
                {
                    GameObject go = new GameObject(ROOT_NAME);
                    // worldPositionStays is false, so the local transform set below is kept.
                    // Matching the layer puts the object on the same layer as the GUI manager.
                    go.transform.SetParent(guiManager.transform, false);
                    go.layer = guiManager.gameObject.layer;

                    var sprite = go.AddComponent<dfTextureSprite>();
                    sprite.IsVisible = true;
                    sprite.IsInteractive = false;
                    sprite.IsLocalized = false;

                    sprite.Anchor = dfAnchorStyle.Bottom | dfAnchorStyle.Right;
                    sprite.Pivot = dfPivotPoint.MiddleCenter;

                    sprite.Size = new Vector2(40.5f, 40.5f);
                    sprite.Position = new Vector3(2.75f, 67.5f, 0f);
                    sprite.zindex = 500;

                    // Shows the first frame immediately if its texture loaded, before the
                    // animator's first Update.
                    Texture2D first = ModTextures.TitleScreen.Looper1Tex;
                    if (first) sprite.Texture = first;

                    // The object is new here, so this always adds the component. Target must be
                    // assigned before SetFrames, because SetFrames pushes the first non-null frame
                    // to Target.
                    var anim = go.GetComponent<LoopLogoAnimator>();
                    if (!anim) anim = go.AddComponent<LoopLogoAnimator>();

                    anim.Target = sprite;
                    anim.SetFrames(
                        ModTextures.TitleScreen.Looper1Tex,
                        ModTextures.TitleScreen.Looper2Tex,
                        ModTextures.TitleScreen.Looper3Tex,
                        ModTextures.TitleScreen.Looper4Tex,
                        ModTextures.TitleScreen.Looper5Tex,
                        ModTextures.TitleScreen.Looper6Tex,
                        ModTextures.TitleScreen.Looper7Tex,
                        ModTextures.TitleScreen.Looper8Tex
                    );
                    anim.Fps = 8f;
                    anim.UseUnscaledTime = true;

                    var sync = go.AddComponent<LoopLogoFadeSync>();
                    sync.Source = titleCard;
                    sync.Target = sprite;

                    return;
                }

                // Reuse path: the object survived from an earlier initialization, so only the
                // references to the current title card and the sprite are refreshed.
                var anim2 = existing.GetComponent<LoopLogoAnimator>();
                if (anim2) anim2.Target = existing.GetComponent<dfTextureSprite>();

                var sync2 = existing.GetComponent<LoopLogoFadeSync>();
                if (sync2)
                {
                    sync2.Source = titleCard;
                    sync2.Target = existing.GetComponent<dfTextureSprite>();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Cycles the sprite through its frames at Fps and skips null entries. Missing textures
        /// therefore shorten the loop rather than blank the sprite.
        /// </summary>
        private sealed class LoopLogoAnimator : MonoBehaviour
        {
            public dfTextureSprite Target;
            public float Fps = 8f;
            public bool UseUnscaledTime = true;

            private Texture2D[] _frames;
            private int _frameCount;
            private int _idx;
            /// <summary>
            /// Seconds accumulated since the last frame change.
            /// </summary>
            private float _accum;

            public void SetFrames(params Texture2D[] frames)
            {
                _frames = frames;
                _frameCount = 0;
                _idx = 0;
                _accum = 0f;

                if (_frames == null) return;
                for (int i = 0; i < _frames.Length; i++)
                {
                    if (_frames[i] != null) _frameCount++;
                }
                // The first frame is shown here only if Target was already set when SetFrames was
                // called.
                if (Target && _frames.Length > 0)
                {
                    int firstIdx;
                    Texture2D first = GetNextNonNullFrame(-1, out firstIdx);
                    if (first)
                    {
                        _idx = firstIdx;
                        Target.Texture = first;
                    }
                }
            }

            private void Update()
            {
                if (!Target || _frames == null || _frames.Length == 0) return;
                try
                {
                    // While the sprite is hidden, no time accumulates, so the animation resumes
                    // where it stopped.
                    if (!Target.IsVisible) return;
                }
                catch
                {
                }

                // Fps is floored at 0.1, which avoids division by zero and negative frame
                // durations.
                float fps = Mathf.Max(0.1f, Fps);
                float dt = UseUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
                _accum += dt;

                float frameDur = 1f / fps;
                if (_accum < frameDur) return;

                // Catches up several frames after a long hitch. At 8 fps frameDur is 0.125, so an
                // _accum of 0.3 advances 2 frames and leaves 0.05.
                int advance = Mathf.FloorToInt(_accum / frameDur);
                _accum -= advance * frameDur;

                for (int i = 0; i < advance; i++)
                {
                    int nextIdx;
                    Texture2D frame = GetNextNonNullFrame(_idx, out nextIdx);
                    // If every frame is null, it stops without changing the texture.
                    if (!frame) return;
                    _idx = nextIdx;
                }

                try
                {
                    Target.Texture = _frames[_idx];
                }
                catch
                {
                }
            }

            /// <summary>
            /// Searches circularly, starting at the slot after startIndex (or at 0 when startIndex
            /// is negative), and returns the first non-null frame with nextIndex set to its slot.
            /// With no frames it returns null and index 0. With 8 frames, a startIndex of 7 wraps
            /// the search to slot 0.
            /// </summary>
            private Texture2D GetNextNonNullFrame(int startIndex, out int nextIndex)
            {
                nextIndex = 0;
                if (_frames == null || _frames.Length == 0) return null;

                int n = _frames.Length;
                int start = (startIndex < 0) ? 0 : ((startIndex + 1) % n);

                for (int offset = 0; offset < n; offset++)
                {
                    int candidate = (start + offset) % n;
                    var f = _frames[candidate];
                    if (f != null)
                    {
                        nextIndex = candidate;
                        return f;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Each frame, mirrors the title card's visibility and fade onto the logo sprite.
        /// </summary>
        private sealed class LoopLogoFadeSync : MonoBehaviour
        {
            public dfControl Source;
            public dfTextureSprite Target;

            private void LateUpdate()
            {
                if (!Source || !Target) return;

                try
                {
                    Target.IsVisible = Source.IsVisible;
                }
                catch
                {
                }

                float eff = GetEffectiveOpacity(Source);
                try
                {
                    Target.Opacity = eff;
                }
                catch
                {
                }
                try
                {
                    var c = Target.Color;
                    // Also writes the opacity into the color's alpha byte. For example, an eff of
                    // 0.5 rounds to 128.
                    c.a = (byte)Mathf.RoundToInt(eff * 255f);
                    Target.Color = c;
                }
                catch
                {
                }
            }

            /// <summary>
            /// Multiplies the clamped Opacity of the control and of every dfControl on its
            /// transform parents, so a fading parent fades the logo too. For example, 0.5 on the
            /// card and 0.5 on its parent give 0.25.
            /// </summary>
            private static float GetEffectiveOpacity(dfControl c)
            {
                float mult = 1f;
                Transform t = c.transform;
                while (t != null)
                {
                    var comp = t.GetComponent<dfControl>();
                    if (comp != null)
                    {
                        try { mult *= Mathf.Clamp01(comp.Opacity); }
                        catch { }
                    }
                    t = t.parent;
                }
                return Mathf.Clamp01(mult);
            }
        }
    }
}
