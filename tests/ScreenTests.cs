/*
 * Checks the mod's on-screen work by reading the game objects it leaves behind: the animated title
 * logo, the reskinned loop button on the Forge, the Mastery Shrine's statue, pedestal, badges and
 * text icons, and the console's coloured scaling rows and bobbing intro. Time is advanced with
 * Simulation.Step or TestGame.Frames, and state is compared before and after. Each test restores
 * what it changes, such as timeScale, the loop, held items and created menus, in a finally block.
 */
using System.Collections.Generic;
using System.Linq;
using LoopTheGungeon.Content;
using LoopTheGungeon.Visuals;
using SGUI;
using UnityEngine;
using Xunit;

namespace LoopTheGungeon.Tests
{
    /// <summary>On-screen jobs (J37-J40), read from the state the stand-ins are left in.</summary>
    public class ScreenTests
    {
        public ScreenTests() { TestGame.Start(); }

        /// <summary>
        /// DefName is the name of a sprite definition looked up by id in a collection. Shown is the
        /// name of the definition a sprite currently draws.
        /// </summary>
        static string DefName(tk2dSpriteCollectionData col, int id) => col.spriteDefinitions[id].name;
        static string Shown(tk2dBaseSprite s) => s.GetCurrentSpriteDef().name;

        [Fact]
        public void TitleLogo_CyclesEightFramesOnUnscaledTime_AndFollowsTheTitleCard()
        {
            var menuObj = new GameObject("MainMenuFoyerController");
            var menu = menuObj.AddComponent<MainMenuFoyerController>();
            GameObject menu2Obj = null;
            float scale = Time.timeScale;
            try
            {
                menu.InitializeMainMenu();
                var root = GameObject.Find("LoopTheGungeon_LogoRoot");
                Assert.NotNull(root);
                // The logo root is made a child of the menu's dfGUIManager, found among inactive
                // children too.
                Assert.Same(menuObj.GetComponentInChildren<dfGUIManager>(true).transform, root.transform.parent);
                var logo = root.GetComponent<dfTextureSprite>();
                var frames = new Texture[]
                {
                    ModTextures.TitleScreen.Looper1Tex, ModTextures.TitleScreen.Looper2Tex, ModTextures.TitleScreen.Looper3Tex, ModTextures.TitleScreen.Looper4Tex,
                    ModTextures.TitleScreen.Looper5Tex, ModTextures.TitleScreen.Looper6Tex, ModTextures.TitleScreen.Looper7Tex, ModTextures.TitleScreen.Looper8Tex,
                };
                // The eight frame textures must be distinct, or the sequence check below could
                // pass on repeated textures.
                Assert.Equal(8, frames.Distinct().Count());
                Assert.Same(frames[0], logo.Texture);

                // With the game paused the logo still runs, on unscaled time, at 8 frames a second.
                Time.timeScale = 0f;
                var seen = new List<Texture>();
                // Each 0.125 s step at 8 frames a second moves the logo one frame, even with
                // timeScale 0. Nine steps from frame 0 give frames 1 to 7, then wrap to 0 and 1,
                // which is Skip(1) followed by Take(2).
                for (int i = 0; i < 9; i++) { Simulation.Step(0.125f); seen.Add(logo.Texture); }
                Assert.Equal(frames.Skip(1).Concat(frames.Take(2)), seen);

                // The logo takes the card's visibility and opacity at the end of the frame, and
                // stays on its frame while hidden.
                menu.TitleCard.IsVisible = false;
                menu.TitleCard.Opacity = 0.5f;
                // This step still advances the logo from frame 1 to frame 2 as it hides. After
                // that it stays on frame 2 for a full second.
                Simulation.Step(0.125f);
                Assert.False(logo.IsVisible);
                Assert.Same(frames[2], logo.Texture);
                TestGame.Seconds(1f);
                Assert.Same(frames[2], logo.Texture);
                Assert.Equal(0.5f, logo.Opacity);
                // Opacity 0.5 becomes alpha 128, since 0.5 × 255 = 127.5 rounds up.
                Assert.Equal(128, logo.Color.a);

                menu.TitleCard.IsVisible = true;
                TestGame.Frames(1);
                Assert.True(logo.IsVisible);

                // A later menu init keeps the one logo and binds it to the new title card.
                var menu2 = new GameObject("MainMenuFoyerController").AddComponent<MainMenuFoyerController>();
                menu2Obj = menu2.gameObject;
                menu2.InitializeMainMenu();
                menu2.TitleCard.IsVisible = false;
                TestGame.Frames(1);
                // A second init leaves still one logo sprite. Hiding only the new menu's card
                // hides the logo, so the logo now follows that card.
                Assert.Single(Object.FindObjectsOfType<dfTextureSprite>(), s => s.name == "LoopTheGungeon_LogoRoot");
                Assert.False(logo.IsVisible);
            }
            finally
            {
                Time.timeScale = scale;
                Object.Destroy(menuObj);
                // menu2Obj stays null if the second menu was never made, so the check avoids
                // destroying a missing object.
                if (menu2Obj) Object.Destroy(menu2Obj);
                TestGame.Frames(1);
            }
        }

        [Fact]
        public void LoopButton_SpawnsWithLoopDefinitionsOnIdleAndTalk_AppliedOncePerButton()
        {
            TestGame.SetLoop(0);
            TestGame.LoadFloor(5);
            var button = Object.FindObjectOfType<LoopButtonYesNoInteractable>();
            var anim = button.transform.Find("NPC_CryoButton").GetComponent<tk2dSpriteAnimator>();
            var col = anim.Sprite.Collection;
            // The prefab's own animation library, loaded from Resources, is compared with the
            // button's to show the prefab itself is left unchanged.
            var prefabLibrary = ((GameObject)Resources.Load("CryoHellButton")).GetComponentInChildren<tk2dSpriteAnimator>(true).Library;

            // The plugin reskins the button as it places it, on a copy of the library.
            Assert.True(anim.GetComponent<ButtonSpritesOverride.ButtonSpriteSetup>().Applied);
            Assert.NotSame(prefabLibrary, anim.Library);
            // Lists the definition names of a clip's frames, looked up in the button's collection.
            string[] Clip(tk2dSpriteAnimation lib, string name) => lib.GetClipByName(name).frames.Select(f => DefName(col, f.spriteId)).ToArray();
            Assert.Equal(new[] { "LOOP__button_hell_idle_001", "LOOP__button_hell_idle_002" }, Clip(anim.Library, "button_hell_idle"));
            Assert.Equal(new[] { "LOOP__button_hell_talk_001", "LOOP__button_hell_talk_002" }, Clip(anim.Library, "button_hell_talk"));
            // Only idle and talk are reskinned. Press keeps its original definition, and the
            // prefab's idle clip still uses the original names.
            Assert.Equal(new[] { "button_hell_press_001" }, Clip(anim.Library, "button_hell_press"));
            Assert.Equal(new[] { "button_hell_idle_001", "button_hell_idle_002" }, Clip(prefabLibrary, "button_hell_idle"));
            // The new definitions draw from a runtime copy of the atlas.
            var def = col.spriteDefinitions.First(d => d.name == "LOOP__button_hell_talk_001");
            var template = col.spriteDefinitions.First(d => d.name == "button_hell_talk_001");
            // The new definitions use a different texture from the template's, but one of the same
            // width.
            Assert.NotSame(template.materialInst.mainTexture, def.materialInst.mainTexture);
            Assert.Equal(template.materialInst.mainTexture.width, def.materialInst.mainTexture.width);
            // An image goes into its region as it is drawn, not turned on its side.
            Color32 red = new Color32(255, 0, 0, 255), blue = new Color32(0, 0, 255, 255);
            var image = new Texture2D(2, 1);
            image.SetPixels32(new[] { red, blue });
            var region = new Texture2D(4, 2);
            typeof(ButtonSpritesOverride).GetMethod("BlitScaled", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                .Invoke(null, new object[] { image, region, 0, 0, 4, 2 });
            // BlitScaled is private, so it is called through reflection. Drawing a 2×1 red-blue
            // image into a 4×2 region doubles each pixel across both rows, and GetPixels32 reads
            // row by row, giving red, red, blue, blue twice. The left-to-right order shows the
            // image is not transposed.
            Assert.Equal(new[] { red, red, blue, blue, red, red, blue, blue }, region.GetPixels32());

            // A second apply on the same animator returns false, so an animator is reskinned only
            // once.
            Assert.False(ButtonSpritesOverride.ApplyLoopButtonAnimator(anim));
            button.OnEnteredRange(TestGame.Player);
            Assert.Equal("LOOP__button_hell_idle_001", Shown(anim.Sprite));

            // The next Forge's button gets the same definitions; none are added again.
            int count = col.spriteDefinitions.Length;
            TestGame.LoadFloor(5);
            var anim2 = Object.FindObjectOfType<LoopButtonYesNoInteractable>().GetComponentInChildren<tk2dSpriteAnimator>();
            Assert.NotSame(anim, anim2);
            // A new Forge builds a new button, yet the collection's definition count is unchanged
            // and its talk clip uses the same names.
            Assert.Equal(count, col.spriteDefinitions.Length);
            Assert.Equal(Clip(anim.Library, "button_hell_talk"), Clip(anim2.Library, "button_hell_talk"));
        }

        [Fact]
        public void MasteryShrine_ShowsItsStatueAndPedestal_BadgesAndTextIcons()
        {
            var p = TestGame.Player;
            var round = (PassiveItem)PickupObjectDatabase.GetById(469);
            try
            {
                // Lets a pending start-of-run check of the Breach finish before the loop is set.
                TestGame.Seconds(1f);
                TestGame.SetLoop(1);
                TestGame.LoadFloor(1);
                var shrine = Object.FindObjectOfType<MasteryShrineInteractable>();
                var statue = shrine.transform.Find("ShrineStatue").GetComponent<tk2dBaseSprite>();
                var pedestal = shrine.transform.Find("shrine_Base").GetComponent<tk2dBaseSprite>();
                Assert.Equal("LOOP_STATUE_PRE", Shown(statue));
                Assert.Equal("LOOP_PEDESTAL_NORMAL", Shown(pedestal));
                // The renderer draws with the definition's own material instance, whose texture is
                // the mod's pre-use statue texture.
                Assert.Same(statue.GetCurrentSpriteDef().materialInst, statue.renderer.sharedMaterial);
                Assert.Same(ModTextures.MasteryShrine.StatuePreTex, statue.renderer.sharedMaterial.mainTexture);

                Assert.True(ShrineSpritesOverride.Apply(shrine.gameObject, true));
                Assert.Equal("LOOP_STATUE_SPENT", Shown(statue));
                Assert.Same(ModTextures.MasteryShrine.StatueSpentTex, statue.renderer.sharedMaterial.mainTexture);
                // After the caches are dropped with their materials (as the plugin's teardown does),
                // the art applied again draws with a live material.
                ShrineSpritesOverride.ClearRuntimeCaches(destroyUnityObjects: true);
                TestGame.Frames(1);
                Assert.True(ShrineSpritesOverride.Apply(shrine.gameObject, true));
                // Unity's bool operator is true only while the material is still alive, so this
                // shows the second apply rebuilt it.
                Assert.True(statue.renderer.sharedMaterial);
                Assert.Same(ModTextures.MasteryShrine.StatueSpentTex, statue.renderer.sharedMaterial.mainTexture);

                // A player with a master round comes near: the shrine is usable again, and the
                // six badges are built with the one held shown.
                p.AcquirePassiveItemPrefabDirectly(round);
                shrine.OnEnteredRange(p);
                Assert.Equal("LOOP_STATUE_PRE", Shown(statue));
                var holder = statue.transform.Find("LOOP_MR_BADGES");
                var badges = Enumerable.Range(0, 6).Select(i => holder.Find("MR_Badge_" + i).GetComponent<tk2dBaseSprite>()).ToArray();
                Assert.Equal(Enumerable.Range(0, 6).Select(i => "LOOP_MR_BADGE_" + i + "__ppu16000"), badges.Select(Shown));
                // Item 469 lights only badge 0. The other five badges are built but their
                // renderers stay off.
                Assert.Equal(new[] { true, false, false, false, false, false }, badges.Select(b => b.renderer.enabled));
                shrine.OnExitRange(p);
                Assert.DoesNotContain(badges, b => b.renderer.enabled);

                // Icons for the shrine's text: sprites in the button collection and a box in the
                // portrait atlas.
                var icons = ((GameObject)ResourceCache.Acquire("ControllerButtonSprite")).GetComponent<tk2dBaseSprite>().Collection;
                foreach (var name in new[] { "loop_hell_round", "loop_coolness", "loop_curse", "loop_glass", "loop_rage" })
                    Assert.Single(icons.spriteDefinitions, d => d.name == name);
                Assert.NotNull(GameUIRoot.Instance.ConversationBar.portraitSprite.Atlas["loop_hell_round_box"]);
            }
            finally
            {
                p.RemovePassiveItem(469);
                TestGame.SetLoop(0);
            }
        }

        [Fact]
        public void Console_ScalingSummaryRowsHaveColouredPipes_AndTheIntroWaves()
        {
            // The first child of the console GUI is the output group. Rows printed by this test
            // are found after the saved child count.
            var output = (SGroup)ETGModConsole.Instance.GUI[0];
            int before = output.Children.Count;
            try
            {
                TestGame.SetLoop(1);
                var rows = output.Children.Skip(before).OfType<SGroup>().ToList();
                Assert.Equal(new[] { "[BOSSES]", "[ENEMIES]", "[ECONOMY]" }, rows.Select(r => ((SLabel)r[0]).Text));
                var colours = new[] { "#f55656", "#FFA500", "#48ff00" };
                for (int i = 0; i < 3; i++)
                {
                    ColorUtility.TryParseHtmlString(colours[i], out var accent);
                    var labels = rows[i].Children.OfType<SLabel>().Skip(1).ToList();
                    Assert.Equal(accent, rows[i][0].Foreground);
                    // Pipe counts per row are 4, 5 and 3. Pipes take the row's colour and the
                    // other labels are white; exact Color equality works because both sides come
                    // from the same parse.
                    Assert.Equal(new[] { 4, 5, 3 }[i], labels.Count(l => l.Text == "|"));
                    Assert.All(labels, l => Assert.Equal(l.Text == "|" ? accent : Color.white, l.Foreground));
                }
                Assert.Contains(rows[0].Children.OfType<SLabel>(), l => l.Text == "HP=+20%");
            }
            finally
            {
                TestGame.SetLoop(0);
            }

            // The intro printed at start: one label per character, each bobbing on its own.
            var intro = output.Children.OfType<SGroup>().Single(g => string.Concat(g.Children.OfType<SLabel>().Select(l => l.Text)) == "LoopTheGungeonstartedLOoOoping!");
            var glyphs = intro.Children.OfType<SLabel>().ToList();
            Assert.Equal(31, glyphs.Count);
            var first = glyphs.Select(l => l.Position).ToList();
            TestGame.Frames(1);
            var second = glyphs.Select(l => l.Position).ToList();
            for (int i = 0; i < glyphs.Count; i++)
            {
                Assert.Equal(first[i].x, second[i].x);
                // After one frame every glyph keeps its x position but changes its y. Its x values
                // stay in ascending order, so the bob is only vertical.
                Assert.NotEqual(first[i].y, second[i].y);
            }
            Assert.True(second.Select(v => v.x).SequenceEqual(second.Select(v => v.x).OrderBy(x => x)));
        }
    }
}
