/*
 * Covers start-up and shutdown: on a client the plugin writes its config file and per-language
 * translation files and patches the game so players get ScaleBody, while a dedicated server does
 * neither and destroying the Plugin removes the patches. The remaining tests check how config
 * values bound height and switch the shape sliders off, and how translation files are read, fall
 * back and are extended without losing the user's edits.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ValheimPlayerScaling.Tests
{
    public class PluginTests : GameTest
    {
        [Fact]
        public void LoadOnClientWritesConfigAndTranslationsAndPatchesTheGame()
        {
            Load();

            string cfg = File.ReadAllText(Path.Combine(ConfigFolder, "ValheimPlayerScaling.cfg"));
            Assert.Contains("AlturaMinima = 0.85", cfg);
            Assert.Contains("AlturaMaxima = 1.15", cfg);
            Assert.Contains("PesoEMusculos = true", cfg);
            foreach (string lang in new[] { "English", "Portuguese_Brazilian", "Spanish" })
                Assert.True(File.Exists(Path.Combine(ConfigFolder, "translations", lang + ".txt")), lang);
            Assert.NotNull(Player.SpawnLocal().GetComponent<ScaleBody>());
        }

        [Fact]
        public void DedicatedServerStaysInactive()
        {
            // The server command line keeps the plugin from writing any config or adding ScaleBody
            // to players.
            Engine.CommandLine = new[] { "valheim_server", "-nographics" };
            Load();

            Assert.False(Directory.Exists(ConfigFolder));
            Assert.Null(Player.SpawnLocal().GetComponent<ScaleBody>());
        }

        [Fact]
        public void UnloadRemovesThePatches()
        {
            GameObject manager = Load();
            // Destroying the Plugin component and letting one frame pass undoes the patches, so a
            // newly spawned player gets no ScaleBody.
            Object.Destroy(manager.GetComponent<Plugin>());
            Engine.Step(1);

            Assert.Null(Player.SpawnLocal().GetComponent<ScaleBody>());
        }

        [Fact]
        public void ConfigBoundsHeightAndSwitchesShapeOff()
        {
            Directory.CreateDirectory(ConfigFolder);
            // The configured minimum 0.2 is raised to 0.5, the maximum 1.3 is kept, and the stored
            // 1.45 is clamped to 1.3, which also becomes the height slider's maximum.
            File.WriteAllText(Path.Combine(ConfigFolder, "ValheimPlayerScaling.cfg"),
                "[Geral]\nAlturaMinima = 0.2\nAlturaMaxima = 1.3\nPesoEMusculos = false\n");
            Load();
            Player p = Player.SpawnLocal();
            ScaleValues.SetPlayerData(p, "1|1.45|0.5|0");
            PlayerCustomizaton pc = OpenScreen(p);
            Engine.Step(40);

            Assert.Equal(0.5f, Plugin.CfgMinHeight.Value);
            Assert.Equal(1.3f, Visual(p).localScale.y, 4);
            // With PesoEMusculos false no BodyShaper is added and the weight and muscle rows are
            // hidden.
            Assert.Null(p.GetComponent<BodyShaper>());
            Assert.Equal(1.3f, SliderOf(pc, 0).maxValue, 4);
            Assert.False(Panel(pc).Find("Row_1").gameObject.activeSelf);
            Assert.False(Panel(pc).Find("Row_2").gameObject.activeSelf);
            // The panel height is recomputed for a single visible row: the fixed terms of the sum
            // plus the reset button's own height.
            Assert.Equal(60f + 34f + 8f + Panel(pc).Find("ResetButton").GetComponent<RectTransform>().rect.height + 14f,
                Panel(pc).GetComponent<RectTransform>().rect.height, 3);
        }

        [Fact]
        public void PanelSpeaksTheGamesLanguageFromTheEditableFiles()
        {
            Load();
            string folder = Path.Combine(ConfigFolder, "translations");
            // The empty height value and the line without an equals sign are both ignored, so
            // title comes from the file while height and reset fall back to the built-in Spanish
            // texts.
            File.WriteAllText(Path.Combine(folder, "Spanish.txt"), "title = Mi cuerpo\nheight =\nno equals sign here\n");
            File.WriteAllText(Path.Combine(folder, "German.txt"), "title = Körper\nreset = Standard\n");
            PlayerCustomizaton pc = OpenScreen(Player.SpawnLocal());

            Localization.instance.SetLanguage("Spanish");
            Engine.Step(2);
            Assert.Equal(new[] { "Mi cuerpo", "Altura", "100%" }, Texts(Panel(pc)).Take(3));
            Assert.Equal("Restablecer", Texts(Panel(pc).Find("ResetButton")).Single());

            // Keys absent from the German file fall back to English, as Row_1 showing Weight
            // proves.
            Localization.instance.SetLanguage("German");
            Engine.Step(2);
            Assert.Equal("Körper", Texts(Panel(pc))[0]);
            Assert.Equal("Standard", Texts(Panel(pc).Find("ResetButton")).Single());
            Assert.Equal("Weight", Texts(Panel(pc).Find("Row_1"))[0]);
        }

        [Fact]
        public void TranslationFilesKeepTheUsersTextsAndOnlyAppendMissingKeys()
        {
            string folder = Path.Combine(ConfigFolder, "translations");
            Directory.CreateDirectory(folder);
            // The user's title line is kept exactly once, and the commented height line does not
            // count as a key, so height and reset are appended with their defaults.
            File.WriteAllText(Path.Combine(folder, "English.txt"), "# mine\ntitle = My body\n# height = commented");
            Load();

            string[] lines = File.ReadAllLines(Path.Combine(folder, "English.txt"));
            Assert.Contains("title = My body", lines);
            Assert.Single(lines, l => l.StartsWith("title"));
            Assert.Contains("height = Height", lines);
            Assert.Contains("reset = Default", lines);

            // Portuguese_European resolves to Portuguese texts, and an unknown key comes back
            // unchanged.
            Localization.instance.SetLanguage("Portuguese_European");
            Assert.Equal("Corpo", Loc.T("title"));
            Assert.Equal("unknown_key", Loc.T("unknown_key"));
        }
    }
}
