/*
 * Checks the body-scaling panel that the plugin adds to the game's customization screen. The tests
 * cover its looks, which are copied from the game's frame, slider and title font. They also cover
 * where it sits beside the frame or below a tattoo panel, how slider moves become stored data and
 * a visible body change, the Default button, and how Cancel and Apply treat the data. Each test
 * loads the plugin, spawns a local player, opens the screen and steps frames before it checks
 * anything.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ValheimPlayerScaling.Tests
{
    public class PanelTests : GameTest
    {
        /// <summary>
        /// World corners come back as bottom-left, top-left, top-right, bottom-right, so corners 0
        /// and 2 give the min and max of the rect.
        /// </summary>
        private static Rect ScreenRect(Transform t)
        {
            Vector3[] c = new Vector3[4];
            ((RectTransform)t).GetWorldCorners(c);
            return Rect.MinMaxRect(c[0].x, c[0].y, c[2].x, c[2].y);
        }

        /// <summary>
        /// Counts live ZSFX objects and treats each as one played click. It is zero after the
        /// screen opens and one after a single Default click.
        /// </summary>
        private static int Clicks => Object.FindObjectsByType<ZSFX>(FindObjectsSortMode.None).Length;

        [Fact]
        public void ScreenGetsThePanelBuiltFromTheGamesOwnPartsBesideTheFrame()
        {
            Load();
            PlayerCustomizaton pc = OpenScreen(Player.SpawnLocal());
            Transform panel = Panel(pc);
            Image wood = pc.GetComponentsInChildren<Image>(true).First(i => i.name == "WoodPanel");
            Transform reset = panel.Find("ResetButton");

            Assert.Equal(wood.sprite, panel.GetComponent<Image>().sprite);
            // The panel's slider must have as many Images as the game's hair tone slider, meaning
            // its parts come from that slider.
            Assert.Equal(pc.m_hairTone.GetComponentsInChildren<Image>(true).Length, SliderOf(pc, 2).GetComponentsInChildren<Image>(true).Length);
            Assert.Equal(pc.GetComponentsInChildren<TMP_Text>(true).First(t => t.text == "Customize").font, panel.GetComponentInChildren<TMP_Text>().font);
            // Each row shows a name and a value: height as a percentage, weight and muscles as
            // plain numbers. Default is the reset button's label.
            Assert.Equal(new[] { "Body", "Height", "100%", "Weight", "0", "Muscles", "0", "Default" }, Texts(panel));
            // The reset button carries no gamepad hint and no Localize component, and any KeyHint
            // under it is inactive.
            Assert.Empty(reset.GetComponentsInChildren<UIGamePad>(true));
            Assert.Empty(reset.GetComponentsInChildren<Localize>(true));
            Assert.False(reset.Find("KeyHint").gameObject.activeSelf);
            Rect r = ScreenRect(panel), w = ScreenRect(wood.transform);
            // The panel's right edge sits 10 units left of the frame's left edge, and the tops of
            // the two line up.
            Assert.Equal(w.xMin - 10f, r.xMax, 2);
            Assert.Equal(w.yMax, r.yMax, 2);

            GameButton(pc, "Cancel").Click();
            Engine.Step(4);
            // Cancel closes the game's root panel, which holds the plugin panel, so the plugin
            // panel leaves the hierarchy.
            Assert.False(panel.gameObject.activeInHierarchy);
            pc.Show();
            Engine.Step(1);
            Assert.True(panel.gameObject.activeInHierarchy);
            pc.enabled = false;
            Engine.Step(4);
            // Disabling the screen component deactivates the panel itself, not only an ancestor.
            Assert.False(panel.gameObject.activeSelf);
            pc.enabled = true;
            Engine.Step(1);
            Assert.True(panel.gameObject.activeInHierarchy);
            // Reopening reuses the same panel object rather than building a second one.
            Assert.Same(panel, Panel(pc));
        }

        [Fact]
        public void PanelGoesUnderAShownTattooPanelWithinTheScreensMargins()
        {
            Load();
            PlayerCustomizaton pc = PlayerCustomizaton.Create(Player.SpawnLocal());
            // A panel with this name under the root panel stands in for another mod's tattoo
            // panel.
            RectTransform tattoo = (RectTransform)new GameObject("ValheimTattoos_Panel", typeof(RectTransform)).transform;
            tattoo.SetParent(pc.m_rootPanel.transform, false);
            tattoo.sizeDelta = new Vector2(300f, 200f);
            tattoo.anchoredPosition = new Vector2(-500f, 300f);
            pc.Show();
            Engine.Step(2);
            Rect t = ScreenRect(tattoo), r = ScreenRect(Panel(pc));
            Assert.Equal(t.xMin, r.xMin, 2);
            // The panel lines up with the tattoo panel's left edge and sits 10 units below its
            // bottom.
            Assert.Equal(t.yMin - 10f, r.yMax, 2);

            tattoo.anchoredPosition = new Vector2(-500f, -420f);
            Engine.Step(1);
            r = ScreenRect(Panel(pc));
            // With the tattoo panel moved near the bottom, the panel would not fit below it, and
            // its bottom edge is held at the 10-unit margin.
            Assert.Equal(10f, r.yMin, 2);
        }

        [Fact]
        public void SlidersStoreSnappedValuesPreviewThemAndShowTheirTexts()
        {
            Load();
            Player p = Player.SpawnLocal();
            PlayerCustomizaton pc = OpenScreen(p);
            Assert.Equal(0, Clicks);

            SliderOf(pc, 0).value = 1.15f;
            SliderOf(pc, 1).value = 0.256f;
            SliderOf(pc, 2).value = -0.3f;
            // The stored string starts with a field of 1, then the three slider values. 0.256 is
            // stored as 0.25, not as the nearest hundredth 0.26, so values are snapped to a step.
            Assert.Equal("1|1.15|0.25|-0.3", Data(p));
            Engine.Step(10);

            Assert.Equal(1.15f, Visual(p).localScale.y, 4);
            Assert.NotNull(p.GetComponent<BodyShaper>());
            // Index 1 is the row's value text: 1.15 shows as 115%, and 0.25 and -0.3 show as
            // signed hundredths, +25 and -30.
            Assert.Equal(new[] { "115%", "+25", "-30" }, Enumerable.Range(0, 3).Select(i => Texts(Panel(pc).Find("Row_" + i))[1]));
        }

        [Fact]
        public void DefaultButtonClicksAndResetsAll()
        {
            Load();
            Player p = Player.SpawnLocal();
            ScaleValues.SetPlayerData(p, "1|1.1|0.5|0.2");
            PlayerCustomizaton pc = OpenScreen(p);
            // A reset via Default plays one click, clears the stored data to an empty string,
            // moves the sliders back to 1, 0 and 0, and after some frames restores the body scale
            // and removes the BodyShaper.
            Panel(pc).Find("ResetButton").GetComponent<Button>().Click();

            Assert.Equal(1, Clicks);
            Assert.Equal("", Data(p));
            Assert.Equal(new[] { 1f, 0f, 0f }, Enumerable.Range(0, 3).Select(i => SliderOf(pc, i).value));
            Engine.Step(10);
            Assert.Equal(1f, Visual(p).localScale.y, 4);
            Assert.Null(p.GetComponent<BodyShaper>());
        }

        [Fact]
        public void WithNoGameButtonTheOwnDefaultButtonPlaysTheGamesClick()
        {
            Load();
            Player p = Player.SpawnLocal();
            ScaleValues.SetPlayerData(p, "1|1.1|0|0");
            PlayerCustomizaton pc = PlayerCustomizaton.Create(p);
            // Removes every Button on the screen, the game's Cancel and Apply included, before the
            // panel is built. The reset button must still appear with its Default label and still
            // play the click.
            foreach (Button b in pc.GetComponentsInChildren<Button>(true)) Object.DestroyImmediate(b);
            pc.Show();
            Engine.Step(2);
            Panel(pc).Find("ResetButton").GetComponent<Button>().Click();

            Assert.Equal(1, Clicks);
            Assert.Equal("", Data(p));
            Assert.Equal("Default", Texts(Panel(pc).Find("ResetButton")).Single());
        }

        [Fact]
        public void CancelRestoresTheOpeningDataAndApplyKeepsTheNewOne()
        {
            Load();
            Player p = Player.SpawnLocal();
            ScaleValues.SetPlayerData(p, "1|1.05|0|0");
            PlayerCustomizaton pc = OpenScreen(p);
            SliderOf(pc, 0).value = 1.1f;
            SliderOf(pc, 1).value = 0.5f;
            Engine.Step(10);
            // Cancel puts back the data held when the screen opened and undoes the previewed
            // scale.
            GameButton(pc, "Cancel").Click();
            Engine.Step(2);

            Assert.Equal("1|1.05|0|0", Data(p));
            Assert.Equal(1.05f, Visual(p).localScale.y, 4);
            Assert.Null(p.GetComponent<BodyShaper>());

            pc.Show();
            Engine.Step(2);
            SliderOf(pc, 0).value = 0.9f;
            GameButton(pc, "Apply").Click();
            Engine.Step(2);

            Assert.Equal("1|0.9|0|0", Data(p));
            // After Apply the player is no longer being edited, and the new height stays both in
            // the data and on the body.
            Assert.False(ScalePanel.IsEditing(p));
            Assert.Equal(0.9f, Visual(p).localScale.y, 4);
        }
    }
}
