/*
 * Base class for the plugin tests. The constructor gives each test its own temporary game folder,
 * makes it the working directory and clears the engine command line, the language and the cached
 * Loc language. Load then runs the plugin through the Chainloader and advances one frame, and
 * OpenScreen builds and shows a customization screen and advances three frames. The static helpers
 * find the panel, rows, sliders, texts, bones and stored data that the tests check. Dispose resets
 * the Engine and Chainloader statics and removes the folder, so tests must run one at a time, as
 * the assembly attribute requires.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ValheimPlayerScaling;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValheimPlayerScaling.Tests
{
    // Each test is a fresh game folder and scene; the plugin is loaded as the BepInEx loader does.
    public abstract class GameTest : IDisposable
    {
        protected const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        protected readonly string GameFolder = Path.Combine(Path.GetTempPath(), "vps-" + Guid.NewGuid().ToString("N"));

        protected GameTest()
        {
            Directory.CreateDirectory(GameFolder);
            // The working directory is process-wide, which is one reason test parallelization is
            // disabled for the assembly.
            Directory.SetCurrentDirectory(GameFolder);
            Engine.CommandLine = new string[0];
            Localization.instance.SetLanguage("English");
            // Nulls the static _loadedLang field of Loc so that a language cached by an earlier
            // test does not carry over.
            typeof(Loc).GetField("_loadedLang", Any).SetValue(null, null);
        }

        protected string ConfigFolder => Path.Combine(GameFolder, "BepInEx", "config", "ValheimPlayerScaling");

        protected GameObject Load(params Type[] more)
        {
            // Plugin is always loaded first, followed by any extra plugin types the test passes.
            GameObject manager = Chainloader.Load(new[] { typeof(Plugin) }.Concat(more).ToArray());
            Engine.Step(1);
            return manager;
        }

        /// <summary>
        /// Reads the protected m_visual field of Character by reflection and returns the transform
        /// whose localScale the tests check.
        /// </summary>
        protected static Transform Visual(Player p) => ((GameObject)typeof(Character).GetField("m_visual", Any).GetValue(p)).transform;

        protected static string Data(Player p) => ScaleValues.GetPlayerData(p);

        /// <summary>
        /// Returns an empty string when the player's ZDO holds nothing under ScaleValues.ZdoKey.
        /// </summary>
        protected static string Published(Component c) => c.GetComponent<ZNetView>().GetZDO().GetString(ScaleValues.ZdoKey, "");

        protected static Transform Bone(Component c, string name) => c.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

        protected static Transform Panel(PlayerCustomizaton pc) => pc.m_rootPanel.transform.Find("ValheimPlayerScaling_Panel");

        /// <summary>
        /// Row i holds Slider_i. Indices 0 to 2 are the Height, Weight and Muscles rows, in the
        /// order the panel's texts list them.
        /// </summary>
        protected static Slider SliderOf(PlayerCustomizaton pc, int i) => Panel(pc).Find("Row_" + i + "/Slider_" + i).GetComponent<Slider>();

        protected static string[] Texts(Transform t) => t.GetComponentsInChildren<TMP_Text>(true).Select(x => x.text).ToArray();

        protected static Button GameButton(PlayerCustomizaton pc, string name) => pc.GetComponentsInChildren<Button>(true).First(b => b.name == name);

        protected static PlayerCustomizaton OpenScreen(Player p)
        {
            PlayerCustomizaton pc = PlayerCustomizaton.Create(p);
            pc.Show();
            // Three frames let the plugin build its panel before the test looks for it.
            Engine.Step(3);
            return pc;
        }

        public void Dispose()
        {
            Engine.Reset();
            Chainloader.Reset();
            // Steps out of the folder first so that it is no longer the working directory when it
            // is deleted.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            // A folder that cannot be removed is left behind rather than failing the test.
            try { Directory.Delete(GameFolder, true); } catch (IOException) { }
        }
    }
}
