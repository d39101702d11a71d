// The start: does the host's part (the BepInEx loader, the game spawning players and opening the
// customization screen) on the stand-ins, runs each step a user would take and prints what changed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

internal static class Program
{
    /// <summary>
    /// At the engine's fixed 1/60 s frame, 90 frames are 1.5 s of game time, so every step gets
    /// that many Update and LateUpdate passes before Print reads the result.
    /// </summary>
    private const int FramesPerStep = 90;
    private static Player _local, _other;
    private static PlayerCustomizaton _screen;
    /// <summary>
    /// Holds the local position of every transform under the local player, taken right after spawn
    /// and before the screen opens, so Body can report how far LeftArm has moved since.
    /// </summary>
    private static readonly Dictionary<Transform, Vector3> Rest = new Dictionary<Transform, Vector3>();

    private static void Main(string[] args)
    {
        // Parsing of slider values and every printed number then use '.' as the decimal mark,
        // whatever the machine's locale.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        List<string> steps = args.ToList();
        List<Type> plugins = new List<Type> { typeof(ValheimPlayerScaling.Plugin) };
        // Taken out of the step list so it is not reported as an unknown step.
        steps.Remove("-nographics"); // the process's own argument: SystemInfo reads it
        // A leading 'race' argument is a switch, not a step: it loads RacePlugin beside the
        // scaling plugin and is then dropped from the list.
        if (steps.FirstOrDefault() == "race") { plugins.Add(typeof(RacePlugin.RacePlugin)); steps.RemoveAt(0); }
        Chainloader.Load(plugins.ToArray());
        // One frame lets the plugins' Start run before any player exists.
        Engine.Step(1);
        _local = Player.SpawnLocal();
        // The remote player is given the local player's ZDO, so whatever the local side writes
        // there is what the other player reads.
        _other = Player.SpawnRemote(_local.GetComponent<ZNetView>().GetZDO());
        foreach (Transform t in _local.GetComponentsInChildren<Transform>(true)) Rest[t] = t.localPosition;
        _screen = PlayerCustomizaton.Create(_local);
        _screen.Show();
        Engine.Step(FramesPerStep);
        Console.WriteLine("== start");
        Print();
        foreach (string step in steps)
        {
            Console.WriteLine("== " + step);
            // An unrecognised step gets no frames and no print, while a recognised one that finds
            // nothing to act on still counts as run.
            if (!Run(step)) { Console.WriteLine("  unknown step, skipped"); continue; }
            Engine.Step(FramesPerStep);
            Print();
        }
    }

    /// <summary>
    /// Returns false only for an unknown step name or for an equip argument other than chest,
    /// helmet or cape.
    /// </summary>
    private static bool Run(string step)
    {
        // 'height=1.25' splits into the name 'height' and the arg '1.25'; a step with no '=' gets
        // an empty arg, and anything after a second '=' is ignored.
        string[] kv = step.Split('=');
        string arg = kv.Length > 1 ? kv[1] : "";
        switch (kv[0])
        {
            case "height": case "weight": case "muscle":
                // The name's position picks the row: height is Row_0/Slider_0, weight is
                // Row_1/Slider_1 and muscle is Row_2/Slider_2.
                int row = Array.IndexOf(new[] { "height", "weight", "muscle" }, kv[0]);
                Slider s = Panel()?.Find("Row_" + row + "/Slider_" + row).GetComponent<Slider>();
                // A missing panel or a hidden slider is reported, and the step still counts as
                // handled.
                if (s == null || !s.gameObject.activeInHierarchy) { Console.WriteLine("  no " + kv[0] + " slider on screen"); return true; }
                s.value = float.Parse(arg, CultureInfo.InvariantCulture);
                return true;
            // With no panel, the null-conditional skips the whole chain, so reset is then a no-op.
            case "reset": Panel()?.Find("ResetButton").GetComponent<Button>().Click(); return true;
            case "cancel": case "apply": GameButton(kv[0] == "cancel" ? "Cancel" : "Apply").Click(); return true;
            case "open": _screen.Show(); return true;
            case "lang": Localization.instance.SetLanguage(arg); return true;
            case "equip":
                VisEquipment vis = _local.GetComponent<VisEquipment>();
                if (arg == "chest") vis.SetChestItem("chest");
                else if (arg == "helmet") vis.SetHelmetItem("helmet");
                else if (arg == "cape") vis.SetShoulderItem("cape");
                else return false;
                return true;
            case "die": _local.Die(); return true;
            default: return false;
        }
    }

    private static Button GameButton(string name) => _screen.GetComponentsInChildren<Button>(true).First(b => b.name == name);

    /// <summary>
    /// Null when the screen's root panel has no direct child with this name.
    /// </summary>
    private static Transform Panel() => _screen.m_rootPanel.transform.Find("ValheimPlayerScaling_Panel");

    private static void Print()
    {
        Transform panel = Panel();
        if (panel == null) Console.WriteLine("  panel: none");
        else
        {
            // Only rows whose own active flag is set are listed, each as the texts of its labels
            // joined by spaces, so a hidden row drops out of the line.
            string rows = string.Join(" | ", Enumerable.Range(0, 3).Select(i => panel.Find("Row_" + i)).Where(r => r.gameObject.activeSelf)
                .Select(r => string.Join(" ", r.GetComponentsInChildren<TMP_Text>(true).Select(t => t.text))));
            Console.WriteLine("  panel: " + (panel.gameObject.activeInHierarchy ? "shown" : "hidden") + " | title '" + panel.GetComponentInChildren<TMP_Text>(true).text
                + "' | " + rows + " | button '" + panel.Find("ResetButton").GetComponentInChildren<TMP_Text>(true).text + "'");
            Transform wood = _screen.GetComponentsInChildren<Image>(true).First(i => i.name == "WoodPanel").transform;
            Console.WriteLine("  on screen: panel " + ScreenRect(panel) + " beside frame " + ScreenRect(wood));
        }
        // Empty quotes mean the local player has nothing stored under the plugin's key in its
        // custom data.
        Console.WriteLine("  local: data '" + (_local.m_customData.TryGetValue("ValheimPlayerScaling", out string d) ? d : "") + "'" + Body(_local));
        Console.WriteLine("  other: zdo   '" + _other.GetComponent<ZNetView>().GetZDO().GetString("ValheimPlayerScaling_Data", "") + "'" + Body(_other));
        // Present only when RacePlugin was loaded and its component sits on the player; every
        // public field of the shape is read as a float.
        RacePlugin.RaceShape shape = _local.GetComponent<RacePlugin.RaceBodyShape>()?.Shape;
        if (shape != null)
            Console.WriteLine("  race shape: " + string.Join(" ", shape.GetType().GetFields().Select(f => f.Name + "=" + F((float)f.GetValue(shape)))));
        // A ragdoll exists only after a die step; the first active one is shown with the data on
        // its ZDO and the scale of its body model's parent.
        Ragdoll ragdoll = UnityEngine.Object.FindObjectsByType<Ragdoll>(FindObjectsSortMode.None).FirstOrDefault();
        if (ragdoll != null)
        {
            Transform node = ragdoll.GetComponent<VisEquipment>().m_bodyModel.transform.parent;
            Console.WriteLine("  ragdoll: zdo '" + ragdoll.GetComponent<ZNetView>().GetZDO().GetString("ValheimPlayerScaling_Data", "") + "' scale " + F(node.localScale.y));
        }
    }

    // On an overlay canvas world corners are screen pixels.
    private static string ScreenRect(Transform t)
    {
        // Unity fills the corners bottom-left, top-left, top-right, bottom-right, so c[0] and c[2]
        // give the x and y ranges.
        Vector3[] c = new Vector3[4];
        ((RectTransform)t).GetWorldCorners(c);
        return "x " + F(c[0].x) + ".." + F(c[2].x) + " y " + F(c[0].y) + ".." + F(c[2].y);
    }

    private static string Body(Player p)
    {
        GameObject visual = (GameObject)typeof(Character).GetField("m_visual", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(p);
        VisEquipment vis = p.GetComponent<VisEquipment>();
        string s = " scale " + F(visual.transform.localScale.y) + " | body '" + vis.m_bodyModel.sharedMesh.name + "' waist " + F(Waist(vis.m_bodyModel));
        Transform arm = p.GetComponentsInChildren<Transform>(true).First(t => t.name == "LeftArm");
        if (Rest.TryGetValue(arm, out Vector3 rest)) s += " | LeftArm moved " + V(arm.localPosition - rest);
        // Lists every skinned renderer other than the body, such as equipped items, with its mesh
        // name, its widest x and how many of its bones sit under a _VPS_Cape transform.
        foreach (SkinnedMeshRenderer r in visual.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r => r != vis.m_bodyModel))
        {
            int proxies = r.bones.Count(OnProxy);
            s += "\n    " + r.name + ": mesh '" + r.sharedMesh.name + "' half-width " + F(Width(r.sharedMesh)) + (proxies > 0 ? " | bones on proxies " + proxies : "");
        }
        foreach (Component c in vis.m_clothColliders)
            s += "\n    collider on " + c.transform.parent.name + " size " + V((Vector3)c.GetType().GetField("size", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(c));
        return s;
    }

    private static bool OnProxy(Transform b)
    {
        for (Transform t = b; t != null; t = t.parent)
            if (t.name.EndsWith("_VPS_Cape")) return true;
        return false;
    }

    // The body mesh's half-width across the waist: the widest vertex weighted to Spine1.
    private static float Waist(SkinnedMeshRenderer body)
    {
        // Only each vertex's first bone index is checked; with no Spine1 bone the index is -1, no
        // vertex matches and the result is 0.
        int spine1 = Array.FindIndex(body.bones, b => b.name == "Spine1");
        Mesh m = body.sharedMesh;
        BoneWeight[] w = m.boneWeights;
        return m.vertices.Where((v, i) => w[i].boneIndex0 == spine1).Select(v => Mathf.Abs(v.x)).DefaultIfEmpty(0f).Max();
    }

    private static float Width(Mesh m) => m.vertices.Select(v => Mathf.Abs(v.x)).DefaultIfEmpty(0f).Max();

    private static string V(Vector3 v) => "(" + F(v.x) + ", " + F(v.y) + ", " + F(v.z) + ")";

    /// <summary>
    /// Gives up to three decimals with trailing zeros dropped: 1.5f becomes '1.5', 2f becomes '2'
    /// and 0.33333f becomes '0.333'.
    /// </summary>
    private static string F(float f) => f.ToString("0.###", CultureInfo.InvariantCulture);
}
