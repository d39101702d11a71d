// Stand-in for the game (Valheim): the GUI pieces its screens carry (click sounds, sound effect objects,
// localized texts, gamepad hints) and the language setting.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Plays the game's click when its button is clicked.
public class ButtonSfx : MonoBehaviour
{
    public GameObject m_sfxPrefab;
    private Button m_button;

    private void OnEnable()
    {
        m_button = GetComponent<Button>();
        if (m_button != null) m_button.onClick.AddListener(OnClick);
    }

    private void OnDisable()
    {
        if (m_button != null) m_button.onClick.RemoveListener(OnClick);
    }

    private void OnClick()
    {
        if (m_sfxPrefab != null) Instantiate(m_sfxPrefab);
    }
}

// Plays the game's click when its slider moves.
public class SliderSfx : MonoBehaviour
{
    public GameObject m_sfxPrefab;
    private Slider m_slider;

    private void OnEnable()
    {
        m_slider = GetComponent<Slider>();
        if (m_slider != null) m_slider.onValueChanged.AddListener(OnChanged);
    }

    private void OnDisable()
    {
        if (m_slider != null) m_slider.onValueChanged.RemoveListener(OnChanged);
    }

    private void OnChanged(float value)
    {
        if (m_sfxPrefab != null) Instantiate(m_sfxPrefab);
    }
}

// A playing sound: its object removes itself once the sound is over.
public class ZSFX : MonoBehaviour
{
    public float m_length = 0.25f;
    private float m_time;
    private static GameObject s_guiButton;

    private void Update()
    {
        m_time += Time.deltaTime;
        if (m_time >= m_length) Destroy(gameObject);
    }

    // The click prefab, kept under an inactive holder so that only its clones are live.
    internal static GameObject GuiButtonPrefab()
    {
        if (s_guiButton != null) return s_guiButton;
        GameObject holder = new GameObject("Prefabs");
        holder.SetActive(false);
        s_guiButton = new GameObject("sfx_gui_button");
        s_guiButton.transform.SetParent(holder.transform, false);
        s_guiButton.AddComponent<ZSFX>();
        return s_guiButton;
    }
}

// Keeps its text translated: the string it had at Awake is written back every frame.
public class Localize : MonoBehaviour
{
    private TMP_Text m_textField;
    private string m_text;

    private void Awake()
    {
        m_textField = GetComponent<TMP_Text>();
        m_text = m_textField != null ? m_textField.text : "";
    }

    private void LateUpdate()
    {
        if (m_textField != null) m_textField.text = m_text;
    }
}

// A button's gamepad key hint, shown only with a gamepad (the stand-in has none).
public class UIGamePad : MonoBehaviour
{
    public GameObject m_hint;

    private void Update()
    {
        if (m_hint != null && m_hint.activeSelf) m_hint.SetActive(false);
    }
}

public class Localization
{
    private static Localization m_instance;
    private string m_language = "English";

    public static Localization instance => m_instance ??= new Localization();

    public string GetSelectedLanguage() => m_language;

    public void SetLanguage(string language) => m_language = string.IsNullOrEmpty(language) ? "English" : language;
}
