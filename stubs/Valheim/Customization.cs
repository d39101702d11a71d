// Stand-in for the game (Valheim): the character customization screen (PlayerCustomizaton, the game's
// spelling) and the scene it lives in, built in code: canvas, root panel, wooden frame, hair sliders, buttons.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Create builds a closed customization screen while its GUI object is inactive and activates it
/// only at the end, so the Localize components wake after their label texts are set. Show saves
/// both slider values, and OnCancel restores them without firing the slider listeners, while
/// OnApply only hides the panel. Update enables both buttons only while there is a player, either
/// the one given to Create or else the local player.
/// </summary>
public class PlayerCustomizaton : MonoBehaviour
{
    public GameObject m_rootPanel;
    public Slider m_hairLevel;
    public Slider m_hairTone;
    [SerializeField] private Button m_cancelButton;
    [SerializeField] private Button m_applyButton;
    private Player m_player;
    private float m_oldHairLevel, m_oldHairTone;

    // Stand-in only: opens the screen, remembering the choices Cancel goes back to.
    public void Show()
    {
        m_oldHairLevel = m_hairLevel.value;
        m_oldHairTone = m_hairTone.value;
        m_rootPanel.SetActive(true);
    }

    // The choices can be kept or dropped only while there is a player to customize.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        bool player = GetPlayer() != null;
        m_cancelButton.interactable = player;
        m_applyButton.interactable = player;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCancel()
    {
        m_hairLevel.SetValueWithoutNotify(m_oldHairLevel);
        m_hairTone.SetValueWithoutNotify(m_oldHairTone);
        m_rootPanel.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnApply() => m_rootPanel.SetActive(false);

    private Player GetPlayer() => m_player != null ? m_player : Player.m_localPlayer;

    // Stand-in only: the screen as the game's scene holds it, closed, for this player.
    public static PlayerCustomizaton Create(Player player)
    {
        TMP_FontAsset font = new TMP_FontAsset { name = "Norse" };
        Sprite button = new Sprite { name = "button" };
        GameObject sfx = ZSFX.GuiButtonPrefab();
        GameObject gui = new GameObject("GUI", typeof(RectTransform));
        gui.SetActive(false);
        gui.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        RectTransform screen = Stretch(Rect("Customization", gui.transform, Vector2.zero, Vector2.zero));
        PlayerCustomizaton pc = screen.gameObject.AddComponent<PlayerCustomizaton>();
        pc.m_player = player;
        RectTransform root = Stretch(Rect("RootPanel", screen, Vector2.zero, Vector2.zero));
        pc.m_rootPanel = root.gameObject;
        root.gameObject.SetActive(false);
        RectTransform wood = Rect("WoodPanel", root, new Vector2(480f, 0f), new Vector2(420f, 560f));
        Image frame = wood.gameObject.AddComponent<Image>();
        frame.sprite = new Sprite { name = "woodpanel_settings" };
        frame.type = Image.Type.Sliced;
        Label(wood, "Title", "Customize", 24f, font, new Vector2(0f, 240f), new Vector2(360f, 40f));
        pc.m_hairLevel = MakeSlider(wood, "HairLevel", new Vector2(0f, 120f), sfx);
        pc.m_hairTone = MakeSlider(wood, "HairTone", new Vector2(0f, 60f), sfx);
        pc.m_cancelButton = MakeButton(wood, "Cancel", new Vector2(-90f, -230f), pc, "OnCancel", button, font, sfx);
        pc.m_applyButton = MakeButton(wood, "Apply", new Vector2(90f, -230f), pc, "OnApply", button, font, sfx);
        gui.SetActive(true);
        return pc;
    }

    private static RectTransform Rect(string name, Transform parent, Vector2 pos, Vector2 size)
    {
        RectTransform rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rt.SetParent(parent, false);
        rt.sizeDelta = size;
        rt.anchoredPosition = pos;
        return rt;
    }

    private static RectTransform Stretch(RectTransform rt)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.sizeDelta = Vector2.zero;
        rt.anchoredPosition = Vector2.zero;
        return rt;
    }

    private static TextMeshProUGUI Label(Transform parent, string name, string text, float size, TMP_FontAsset font, Vector2 pos, Vector2 dim)
    {
        RectTransform rt = Rect(name, parent, pos, dim);
        TextMeshProUGUI t = rt.gameObject.AddComponent<TextMeshProUGUI>();
        t.text = text;
        t.font = font;
        t.fontSize = size;
        t.alignment = TextAlignmentOptions.Center;
        rt.gameObject.AddComponent<Localize>();
        return t;
    }

    private static Slider MakeSlider(Transform parent, string name, Vector2 pos, GameObject sfx)
    {
        RectTransform rt = Rect(name, parent, pos, new Vector2(200f, 20f));
        Slider s = rt.gameObject.AddComponent<Slider>();
        Stretch(Rect("Background", rt, Vector2.zero, Vector2.zero)).gameObject.AddComponent<Image>().color = new Color(0.1f, 0.08f, 0.06f);
        RectTransform fill = Stretch(Rect("Fill", Stretch(Rect("Fill Area", rt, Vector2.zero, Vector2.zero)), Vector2.zero, Vector2.zero));
        fill.gameObject.AddComponent<Image>().color = new Color(0.8f, 0.6f, 0.3f);
        s.fillRect = fill;
        s.SetValueWithoutNotify(0.5f);
        rt.gameObject.AddComponent<SliderSfx>().m_sfxPrefab = sfx;
        return s;
    }

    // Wired to the screen as the editor does (a persistent listener), with its click, gamepad hint and label.
    private static Button MakeButton(Transform parent, string name, Vector2 pos, PlayerCustomizaton pc, string method, Sprite sprite, TMP_FontAsset font, GameObject sfx)
    {
        RectTransform rt = Rect(name, parent, pos, new Vector2(150f, 40f));
        rt.gameObject.AddComponent<Image>().sprite = sprite;
        Button b = rt.gameObject.AddComponent<Button>();
        b.onClick.AddPersistentListener(pc, method);
        rt.gameObject.AddComponent<ButtonSfx>().m_sfxPrefab = sfx;
        rt.gameObject.AddComponent<UIGamePad>().m_hint = Rect("KeyHint", rt, new Vector2(-60f, 0f), new Vector2(24f, 24f)).gameObject;
        Stretch(Label(rt, "Text", name, 18f, font, Vector2.zero, Vector2.zero).rectTransform);
        return b;
    }
}
