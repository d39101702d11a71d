/*
 * Builds and runs an extra body panel with height, weight and muscle sliders and a reset button
 * inside the game's character-customization panel, cloning the game's own slider, button, font and
 * frame look. PostUpdate, called each frame from a patch on the customization update, starts a
 * session when the instance, the player or the frame gap changes. It snapshots the player's stored
 * scale string and keeps the panel's visibility, texts and screen position in step with config.
 * Slider moves write snapped values straight into player data; OnCancel restores the snapshot,
 * OnApply keeps the edits, and both end the static session. Built panels stay cached per
 * customization instance, and a LateUpdate watcher hides the panel once PostUpdate stops
 * refreshing the frame stamp.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimPlayerScaling
{
    /// <summary>
    /// O painel "Corpo": altura + peso e músculos. Vive dentro do painel vanilla de personalização
    /// e é montado a partir dos elementos do próprio jogo (slider, fonte, botão e quadro).
    /// </summary>
    internal static class ScalePanel
    {
        /// <summary>
        /// Width of the root panel and of every row, so labels, sliders and values are laid out
        /// inside this span.
        /// </summary>
        private const float PanelWidth = 330f;

        /// <summary>
        /// Used in three places: the screen-pixel margin in Position, each slider's horizontal
        /// offset inside its row, and the minimum auto-size font size in MakeText.
        /// </summary>
        private const float GapPx = 10f;
        /// <summary>
        /// Vertical distance between slider rows. It is also the title height and the fallback
        /// reset button height.
        /// </summary>
        private const float RowStep = 34f;

        /// <summary>
        /// Handles for one built panel. Index 0 is height, 1 is weight and 2 is muscle in every
        /// array.
        /// </summary>
        private sealed class UI
        {
            public RectTransform Root, Wood;
            public TMP_Text Title;
            public RectTransform ResetButton;
            public readonly Slider[] Sliders = new Slider[3];
            public readonly TMP_Text[] Labels = new TMP_Text[3], Values = new TMP_Text[3];
            public readonly GameObject[] Rows = new GameObject[3];
            /// <summary>
            /// Starts at -1 so the first comparison against LayoutNow, which ranges 0 to 3, always
            /// differs and forces a SyncUI.
            /// </summary>
            public int Layout = -1;
        }

        /// <summary>
        /// Bound once when the type initializes. It is null if the game method isn't found or can't
        /// be bound, and then GetPlayer returns null and PostUpdate does nothing.
        /// </summary>
        private static readonly Func<PlayerCustomizaton, Player> GetPlayerFunc = MakeGetPlayer();

        private static Func<PlayerCustomizaton, Player> MakeGetPlayer()
        {
            MethodInfo m = AccessTools.Method(typeof(PlayerCustomizaton), "GetPlayer");
            try { return m != null ? AccessTools.MethodDelegate<Func<PlayerCustomizaton, Player>>(m) : null; }
            catch { return null; }
        }

        /// <summary>
        /// Keyed by customization instance. A null value marks a build that failed, so Ensure won't
        /// retry it every frame.
        /// </summary>
        private static readonly Dictionary<PlayerCustomizaton, UI> Cache = new Dictionary<PlayerCustomizaton, UI>();

        /// <summary>
        /// The customization instance of the running session; it is null when no session is open.
        /// </summary>
        private static PlayerCustomizaton _pc;
        private static Player _player;
        /// <summary>
        /// The frame of the last PostUpdate call. A value of -100 means no session, and it is
        /// always more than two frames behind, so the next call starts fresh and PanelWatcher hides
        /// the panel.
        /// </summary>
        private static int _lastFrame = -100;
        /// <summary>
        /// The player's stored scale string as read at session start, kept verbatim so OnCancel can
        /// write it back.
        /// </summary>
        private static string _snapshot;
        private static ScaleValues _values = ScaleValues.Default;
        /// <summary>
        /// Set while SyncUI writes slider ranges and values, so OnSlider ignores the change events
        /// those writes can fire.
        /// </summary>
        private static bool _syncing;

        // ─── Sessão ─────────────────────────────────────────────────────────────

        internal static bool IsEditing(Player p) =>
            p != null && p == _player && _pc != null && (Time.frameCount - _lastFrame) <= 2;

        /// <summary>
        /// Uses the root panel's activeInHierarchy when that panel exists, otherwise whether the
        /// customization component itself is active and enabled.
        /// </summary>
        private static bool PanelActive(PlayerCustomizaton pc) =>
            pc != null && (pc.m_rootPanel != null ? pc.m_rootPanel.activeInHierarchy : pc.isActiveAndEnabled);

        private static Player GetPlayer(PlayerCustomizaton pc)
        {
            // A missing delegate or an exception from the game method both count as "no player".
            if (pc == null || GetPlayerFunc == null) return null;
            try { return GetPlayerFunc(pc); }
            catch { return null; }
        }

        // Patch no PlayerCustomizaton.Update: encontra o jogador, recria a sessão se mudou, e mantém o
        // painel de acordo com o que está ligado em config.
        internal static void PostUpdate(PlayerCustomizaton pc)
        {
            // Leaves _lastFrame untouched while the panel is hidden, so the session lapses after
            // two frames.
            if (!PanelActive(pc)) return;

            Player player = GetPlayer(pc);
            if (player == null) return;

            // Example: PostUpdate last ran on frame 500 and the panel reopens on frame 510. The
            // gap of 10 is greater than 2, so the session restarts and a new snapshot is taken.
            bool fresh = pc != _pc || player != _player
                         || (Time.frameCount - _lastFrame) > 2;

            if (fresh)
            {
                _pc = pc;
                _player = player;
                // The snapshot reflects whatever the player data holds now, including edits
                // applied in an earlier session.
                _snapshot = ScaleValues.GetPlayerData(player);
                _values = ScaleValues.Parse(_snapshot);
                // Only the in-memory height passes through ClampHeight here. The player data
                // itself is not rewritten until a slider moves.
                _values.Height = ScaleValues.ClampHeight(_values.Height);
            }

            // Stamped on every active frame. This keeps IsEditing true and keeps PanelWatcher from
            // hiding the root.
            _lastFrame = Time.frameCount;

            // Returns null for a failed build or a destroyed root. The panel then simply stays
            // absent.
            UI ui = Ensure(pc);
            if (ui == null) return;

            // The frame is shown if either feature is enabled; which rows appear is decided in
            // SyncUI.
            bool bodyFrame = Plugin.HeightEnabled || Plugin.ShapeEnabled;
            if (ui.Root.gameObject.activeSelf != bodyFrame) ui.Root.gameObject.SetActive(bodyFrame);
            if (!bodyFrame) return;

            // Sliders are rewritten only on a new session, when the enabled set changes or when the
            // game language changes the texts. Otherwise user drags are left alone.
            if (fresh || ui.Layout != LayoutNow || ui.Title.text != Loc.T("title")) SyncUI(ui);
            // Runs every frame because the game frame or a neighboring panel can move or appear at
            // any time.
            Position(ui);
        }

        internal static void OnCancel()
        {
            // Skipped when no session was open. Otherwise it writes back the exact string read at
            // session start, and MarkDirty makes the body pick it up.
            if (_player != null && _snapshot != null)
            {
                ScaleValues.SetPlayerData(_player, _snapshot);
                ScaleBody.Of(_player)?.MarkDirty();
            }
            EndSession();
        }

        internal static void OnApply()
        {
            // The player is captured before EndSession clears it. The edited values are already in
            // player data, because every slider move writes them there.
            Player p = _player;
            EndSession();
            ScaleBody.Of(p)?.MarkDirty();
        }

        // O painel é singleton: sai a sessão, mas o GO fica no cache pra reabrir rápido.
        private static void EndSession()
        {
            // The GameObject stays in Cache, so only these session fields are cleared.
            _pc = null;
            _player = null;
            _snapshot = null;
            // Resetting to -100 makes the next PostUpdate a fresh session and makes PanelWatcher
            // hide the panel on its next LateUpdate.
            _lastFrame = -100;
        }

        // ─── Sliders / reset ────────────────────────────────────────────────────

        private static void OnSlider(int index, float value)
        {
            // Ignores changes outside a session and those caused by SyncUI's own writes.
            if (_syncing || _player == null) return;

            switch (index)
            {
                case 0: _values.Height = value; break;
                case 1: _values.Weight = value; break;
                case 2: _values.Muscle = value; break;
            }

            // Only the stored value and the value text take the snapped result; the slider handle
            // keeps the raw dragged value.
            _values = _values.Snapped();
            ScaleValues.SetPlayerData(_player, _values.Serialize());
            ScaleBody.Of(_player)?.MarkDirty();

            // Only the number texts are refreshed here, not SyncUI, so the slider being dragged is
            // not rewritten under the user's hand.
            if (_pc != null && Cache.TryGetValue(_pc, out UI ui) && ui != null) UpdateValueTexts(ui);
        }

        private static void Reset()
        {
            if (_player == null) return;
            _values = ScaleValues.Default;
            // Stores an empty string instead of a serialized Default, while _values is set to
            // Default in memory.
            ScaleValues.SetPlayerData(_player, "");
            ScaleBody.Of(_player)?.MarkDirty();
            // SyncUI moves every slider back to the default values without firing OnSlider.
            if (_pc != null && Cache.TryGetValue(_pc, out UI ui) && ui != null) SyncUI(ui);
        }

        private static void SyncUI(UI ui)
        {
            ui.Title.text = Loc.T("title");
            // These two arrays share the row index order used by the UI arrays.
            string[] labels = { Loc.T("height"), Loc.T("weight"), Loc.T("muscle") };
            float[] vals = { _values.Height, _values.Weight, _values.Muscle };

            // Linhas aparecem conforme o que tá ligado em config (altura separada de corpo):
            // as visíveis empilham de cima pra baixo e o painel se ajusta ao que sobrou.
            ui.Layout = LayoutNow;
            // Weight and muscle both follow ShapeEnabled; height alone follows HeightEnabled.
            bool[] show = { Plugin.HeightEnabled, Plugin.ShapeEnabled, Plugin.ShapeEnabled };
            int shown = 0;
            for (int i = 0; i < 3; i++)
            {
                if (ui.Rows[i] == null) continue;
                if (ui.Rows[i].activeSelf != show[i]) ui.Rows[i].SetActive(show[i]);
                if (!show[i]) continue;
                ((RectTransform)ui.Rows[i].transform).anchoredPosition = new Vector2(0f, -60f - shown * RowStep);
                shown++;
            }

            // Panel height is a 60 header, plus the rows, plus an 8 gap, plus the button height,
            // plus a 14 bottom margin. With three rows and a 34-high button that is 60 + 102 + 8 +
            // 34 + 14 = 218, and the button top sits at -170.
            ui.Root.sizeDelta = new Vector2(PanelWidth, 60f + shown * RowStep + 8f + ui.ResetButton.rect.height + 14f);
            ui.ResetButton.anchoredPosition = new Vector2(0f, -(60f + shown * RowStep + 8f));

            _syncing = true;
            try
            {
                // As faixas seguem a sessão (vêm do config do usuário). A range change that clamps
                // the value fires onValueChanged, so it is written while muted too.
                if (ui.Sliders[0] != null)
                {
                    // The range is widened so it always contains 1. A configured minimum of 1.05
                    // becomes 1, and a configured maximum of 0.9 becomes 1.
                    ui.Sliders[0].minValue = Mathf.Min(Plugin.CfgMinHeight.Value, 1f);
                    ui.Sliders[0].maxValue = Mathf.Max(Plugin.CfgMaxHeight.Value, 1f);
                }
                for (int i = 0; i < 3; i++)
                {
                    if (ui.Labels[i] != null) ui.Labels[i].text = labels[i];
                    // The slider clamps the value into its current range, and this call raises no
                    // change event.
                    if (ui.Sliders[i] != null) ui.Sliders[i].SetValueWithoutNotify(vals[i]);
                }
            }
            finally { _syncing = false; }

            UpdateValueTexts(ui);
        }

        // 1 = só altura, 2 = só corpo, 3 = os dois
        private static int LayoutNow => (Plugin.HeightEnabled ? 1 : 0) | (Plugin.ShapeEnabled ? 2 : 0);

        private static void UpdateValueTexts(UI ui)
        {
            // Height is shown as a percentage, so 1.07 reads "107%".
            if (ui.Values[0] != null) ui.Values[0].text = Mathf.RoundToInt(_values.Height * 100f) + "%";
            if (ui.Values[1] != null) ui.Values[1].text = Signed(_values.Weight);
            if (ui.Values[2] != null) ui.Values[2].text = Signed(_values.Muscle);
        }

        private static string Signed(float v)
        {
            // Examples: 0.25 gives "+25", -0.3 gives "-30", and anything that rounds to 0 gives
            // "0" with no sign.
            int i = Mathf.RoundToInt(v * 100f);
            return i > 0 ? "+" + i : i.ToString(); // o '-' já vem no negativo
        }

        // ─── Construção dos GOs ─────────────────────────────────────────────────

        private static UI Ensure(PlayerCustomizaton pc)
        {
            // A cached failure, or a panel whose root has been destroyed, returns null and is not
            // rebuilt.
            if (Cache.TryGetValue(pc, out UI ui))
                return ui != null && ui.Root != null ? ui : null;

            // Destroyed customization objects compare equal to null through Unity's equality
            // operator, so stale keys are pruned before a new entry is added.
            foreach (PlayerCustomizaton dead
                     in Cache.Keys.Where(k => k == null).ToList()) Cache.Remove(dead);

            // If Build throws, this null stays in place and marks the instance as failed.
            Cache[pc] = null; // evita recriar a cada frame se falhar
            try
            {
                ui = Build(pc);
                Cache[pc] = ui;
                if (ui != null)
                    Plugin.Log.LogInfo("Painel de corpo criado (quadro: "
                        + (ui.Wood != null ? ui.Wood.name : "nenhum") + ").");
                return ui;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Não deu pra criar o painel de corpo: {e}");
                return null;
            }
        }

        private static UI Build(PlayerCustomizaton pc)
        {
            // The hair tone slider is preferred as the template; the hair level slider is the
            // fallback.
            Slider template = pc.m_hairTone != null ? pc.m_hairTone : pc.m_hairLevel;
            if (template == null) throw new Exception("slider vanilla não encontrado");

            RectTransform parent = (pc.m_rootPanel != null ? pc.m_rootPanel.transform : pc.gameObject.transform)
                                   as RectTransform;
            // The template slider's parent is used when the chosen panel has no RectTransform.
            if (parent == null) parent = template.transform.parent as RectTransform;
            if (parent == null) throw new Exception("painel sem RectTransform");

            TMP_Text textTemplate = FindTextTemplate(pc, template);
            Button vanillaButton = FindVanillaButton(pc);
            // The frame is searched for before the new panel exists, so its hit test covers only
            // the game's own images.
            UI ui = new UI { Wood = FindWood(pc, template) };

            // Raiz fora do layout do pai, pra que o sizeDelta do painel não seja sobrescrito.
            GameObject root = new GameObject("ValheimPlayerScaling_Panel", typeof(RectTransform));
            root.transform.SetParent(parent, false);
            LayoutElement le = root.AddComponent<LayoutElement>();
            // Without ignoreLayout, a layout group on the parent could override the panel's
            // sizeDelta and position.
            le.ignoreLayout = true;
            // Hides this root once PostUpdate stops stamping frames.
            root.AddComponent<PanelWatcher>();
            ui.Root = (RectTransform)root.transform;
            // Centered anchors are only a starting point; Position sets the pivot and the world
            // position each frame.
            ui.Root.anchorMin = ui.Root.anchorMax = new Vector2(0.5f, 0.5f);
            ui.Root.sizeDelta = new Vector2(PanelWidth, 200f);
            // Being the last sibling draws the panel above the parent's other children.
            ui.Root.SetAsLastSibling();

            // Fundo: copia o visual do quadro do jogo quando dá; senão, uma caixa escura.
            Image bg = root.AddComponent<Image>();
            Image woodImg = ui.Wood != null ? ui.Wood.GetComponent<Image>() : null;
            if (woodImg != null && woodImg.sprite != null)
            {
                // Copies sprite, slicing type, tint, material and pixel density so the background
                // matches the game frame.
                bg.sprite = woodImg.sprite;
                bg.type = woodImg.type;
                bg.color = woodImg.color;
                bg.material = woodImg.material;
                bg.pixelsPerUnitMultiplier = woodImg.pixelsPerUnitMultiplier;
            }
            else bg.color = new Color(0.13f, 0.1f, 0.07f, 0.93f);

            // The title is centered at -18. After the 42 step below, the first row starts at -60,
            // the same offset that SyncUI uses.
            float y = -18f;
            ui.Title = MakeText(ui.Root, textTemplate, 26f, TextAlignmentOptions.Center,
                new Vector2(0f, y), new Vector2(300f, RowStep));
            ui.Title.fontStyle = FontStyles.Bold;
            y -= 42f;

            for (int i = 0; i < 3; i++)
            {
                // A per-iteration copy. A for-loop variable is shared by all the lambdas, so
                // capturing i directly would leave every listener with index 3.
                int idx = i;

                GameObject row = new GameObject("Row_" + i, typeof(RectTransform));
                row.transform.SetParent(ui.Root, false);
                Place((RectTransform)row.transform, new Vector2(0f, y), new Vector2(PanelWidth, RowStep));
                ui.Rows[i] = row;
                RectTransform rt = (RectTransform)row.transform;

                ui.Labels[i] = MakeText(rt, textTemplate, 18f, TextAlignmentOptions.MidlineLeft,
                    new Vector2(-100f, 0f), new Vector2(90f, 26f));
                ui.Values[i] = MakeText(rt, textTemplate, 16f, TextAlignmentOptions.MidlineRight,
                    new Vector2(121f, 0f), new Vector2(48f, 26f));

                // Cloned under the row and forced active in case the template was hidden.
                GameObject sliderGo = UnityEngine.Object.Instantiate(template.gameObject, rt, false);
                sliderGo.name = "Slider_" + i;
                sliderGo.SetActive(true);
                StripLocalize(sliderGo);
                RectTransform sr = (RectTransform)sliderGo.transform;
                // Uses the template's height capped at 28. If it measures 4 or less, for example
                // before layout has run, 20 is used instead.
                float h = sr.rect.height > 4f ? Mathf.Min(sr.rect.height, 28f) : 20f;
                Place(sr, new Vector2(GapPx, -1f), new Vector2(150f, h));

                Slider s = sliderGo.GetComponent<Slider>();
                // A fresh event drops any handler carried over from the cloned game slider.
                s.onValueChanged = new Slider.SliderEvent();
                s.wholeNumbers = false;
                // These are initial ranges; SyncUI replaces the height range with the config
                // values on every sync.
                if (i == 0) { s.minValue = 0.85f; s.maxValue = 1.15f; }
                else { s.minValue = -1f; s.maxValue = 1f; }
                s.onValueChanged.AddListener(v => OnSlider(idx, v));
                ReattachSfx(sliderGo);

                // Preenchimento da barra em branco.
                if (s.fillRect != null)
                {
                    Image img = s.fillRect.GetComponent<Image>();
                    if (img != null) img.color = Color.white;
                }

                ui.Sliders[i] = s;
                y -= RowStep;
            }

            ui.ResetButton = MakeResetButton(ui.Root, vanillaButton, textTemplate);
            return ui;
        }

        private static RectTransform MakeResetButton(RectTransform root, Button template, TMP_Text textTemplate)
        {
            GameObject go;
            Button bt;

            if (template != null)
            {
                // The cloned game button keeps its look and sound.
                go = UnityEngine.Object.Instantiate(template.gameObject, root, false);
                go.name = "ResetButton";
                go.SetActive(true);
                StripLocalize(go);
                bt = go.GetComponent<Button>();
                // A fresh event drops the cloned button's original click handlers, such as cancel
                // or apply.
                bt.onClick = new Button.ButtonClickedEvent();
                bt.interactable = true;

                // Remove o atalho de gamepad do clone e esconde o overlay de hint de tecla.
                foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
                    if (mb != null && mb.GetType().Name == "UIGamePad")
                        UnityEngine.Object.DestroyImmediate(mb);
                // Disables direct children whose names contain "hint", "key" or "gamepad", unless
                // they hold text, because those are the key-hint overlays.
                foreach (Transform tr in go.transform)
                {
                    string n = tr.name.ToLowerInvariant();
                    if (tr.GetComponent<TMP_Text>() == null && (n.Contains("hint") || n.Contains("key") || n.Contains("gamepad")))
                        tr.gameObject.SetActive(false);
                }
                ReattachSfx(go);
            }
            else
            {
                // Plain fallback button used when no game button could be found; it plays the
                // click sound through VanillaClick.
                go = new GameObject("ResetButton", typeof(RectTransform));
                go.transform.SetParent(root, false);
                go.AddComponent<Image>().color = new Color(0.30f, 0.22f, 0.14f, 1f);
                bt = go.AddComponent<Button>();
                bt.onClick.AddListener(VanillaClick.Play);
                MakeText((RectTransform)go.transform, textTemplate, 18f, TextAlignmentOptions.Center,
                    Vector2.zero, new Vector2(150f, 30f));
            }

            RectTransform rt = (RectTransform)go.transform;
            Vector2 sz = rt.rect.size;
            // A clone whose size falls outside 80 to 260 wide or 24 to 60 high gets 150 by
            // RowStep. These are the same bounds that FindVanillaButton uses.
            if (sz.x < 80f || sz.x > 260f || sz.y < 24f || sz.y > 60f) sz = new Vector2(150f, RowStep);
            // The -200 y is temporary; SyncUI sets the real position below the visible rows.
            Place(rt, new Vector2(0f, -200f), sz);

            // The first text in the button, including inactive ones, gets the reset label and its
            // language watcher.
            TMP_Text lbl = go.GetComponentInChildren<TMP_Text>(true);
            if (lbl != null)
            {
                lbl.gameObject.AddComponent<ResetLabel>();
                lbl.text = Loc.T("reset");
            }

            // Added in both branches, after the cloned listeners were cleared.
            bt.onClick.AddListener(Reset);
            return rt;
        }

        // Os componentes de som dos clones só se ligam no OnEnable: desliga e religa.
        private static void ReattachSfx(GameObject go)
        {
            // Matches components by type name and toggles only those that are already enabled, so
            // their OnDisable and OnEnable run again for the clone.
            foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb == null) continue;
                string n = mb.GetType().Name;
                if ((n == "ButtonSfx" || n == "SliderSfx") && mb.enabled)
                {
                    mb.enabled = false;
                    mb.enabled = true;
                }
            }
        }

        // Esconde o painel depois dos 2 frames de tolerância do PostUpdate.
        private sealed class PanelWatcher : MonoBehaviour
        {
            private void LateUpdate()
            {
                // PostUpdate gives a two-frame grace; after that, or right after EndSession sets
                // -100, the root turns itself off.
                if ((Time.frameCount - _lastFrame) > 2) gameObject.SetActive(false);
            }
        }

        // idioma trocado depois da criação: o texto do botão se corrige sozinho.
        private sealed class ResetLabel : MonoBehaviour
        {
            private TMP_Text _t;

            private void Awake() => _t = GetComponent<TMP_Text>();

            /// <summary>
            /// Re-reads the localized text every frame and writes it only when it differs.
            /// </summary>
            private void LateUpdate()
            {
                string want = Loc.T("reset");
                if (_t != null && _t.text != want) _t.text = want;
            }
        }

        private static TMP_Text MakeText(RectTransform parent, TMP_Text template, float size,
                                         TextAlignmentOptions align, Vector2 pos, Vector2 dim)
        {
            GameObject go = new GameObject("Text", typeof(RectTransform));
            // Kept inactive while the text component is configured and placed.
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
            if (template != null)
            {
                t.font = template.font;
                t.fontSharedMaterial = template.fontSharedMaterial;
                t.color = template.color;
            }
            else t.color = new Color(1f, 0.9f, 0.7f);

            t.fontSize = size;
            // O texto encolhe pra caber na célula do layout.
            t.enableAutoSizing = true;
            // Auto-size shrinks text from the requested size down to GapPx (10) when it doesn't
            // fit.
            t.fontSizeMin = GapPx;
            t.fontSizeMax = size;
            t.alignment = align;
            // Texts don't take raycasts, so they never block clicks on sliders or the button.
            t.raycastTarget = false;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Ellipsis;
            Place((RectTransform)go.transform, pos, dim);
            go.SetActive(true); // TMP monta a malha no SetActive(true); depois o tamanho é o fixado
            return t;
        }

        // Âncora e pivot no TOPO central da área.
        private static void Place(RectTransform rt, Vector2 pos, Vector2 size)
        {
            // The anchor and pivot are both at the top center, so pos is measured from the
            // parent's top edge center and negative y goes down.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
            rt.localScale = Vector3.one;
            rt.localRotation = Quaternion.identity;
        }

        // ─── Procura pelos elementos do jogo ────────────────────────────────────

        // Botão pro reset: o Cancel/Apply do painel vanilla, por prioridade.
        private static Button FindVanillaButton(PlayerCustomizaton pc)
        {
            // Matches buttons by the method name of their persistent click handler. Cancel is
            // tried before Apply.
            Button button = FindButton(pc, "OnCancel") ?? FindButton(pc, "OnApply");
            if (button != null) return button;

            // Fallback: qualquer botão do jogo fora do painel, com sprite, texto e tamanho de botão.
            Canvas anyCanvas = pc.GetComponentInParent<Canvas>();
            Transform gameRoot = anyCanvas != null ? anyCanvas.rootCanvas.transform : pc.transform.root;
            Button fallback = null;
            // Searches the whole root canvas. The first active match wins; otherwise the first
            // inactive match is kept.
            foreach (Button bt in gameRoot.GetComponentsInChildren<Button>(true))
            {
                // Skips buttons under the customization panel and any reset button created here.
                if (bt == null || bt.transform.IsChildOf(pc.transform) || bt.name == "ResetButton") continue;
                Image img = bt.GetComponent<Image>();
                if (img == null || img.sprite == null || bt.GetComponentInChildren<TMP_Text>(true) == null) continue;
                Rect r = ((RectTransform)bt.transform).rect;
                if (r.width < 80f || r.width > 260f || r.height < 24f || r.height > 60f) continue;
                if (bt.gameObject.activeInHierarchy) return bt;
                if (fallback == null) fallback = bt;
            }
            return fallback;
        }

        // Fonte do jogo (um título do painel vanilla); sem nada, primeiro TMP com fonte na cena.
        private static TMP_Text FindTextTemplate(PlayerCustomizaton pc, Slider slider)
        {
            TMP_Text[] all = pc.GetComponentsInChildren<TMP_Text>(true);
            // Picks the first non-empty text outside the slider with size 14 or more and a font,
            // in hierarchy order.
            TMP_Text h1 = all.FirstOrDefault(t => t != null && !t.transform.IsChildOf(slider.transform)
                                                  && !string.IsNullOrEmpty(t.text) && t.fontSize >= 14f && t.font != null);
            // Next it takes any text under the panel that has a font, then any active text in the
            // scene with a font; the result can still be null.
            return h1 ?? all.FirstOrDefault(t => t != null && t.font != null)
                   ?? UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None)
                                        .FirstOrDefault(t => t.font != null);
        }

        private static Button FindButton(PlayerCustomizaton pc, string method)
        {
            foreach (Button bt in pc.GetComponentsInChildren<Button>(true))
            {
                if (bt == null) continue;
                // Only inspector-serialized listeners are counted; handlers added at runtime with
                // AddListener are invisible here.
                int n = bt.onClick.GetPersistentEventCount();
                for (int i = 0; i < n; i++)
                    if (bt.onClick.GetPersistentMethodName(i) == method) return bt;
            }
            return null;
        }

        // O clone não pode manter componentes de localização, que trocariam o texto dele.
        private static void StripLocalize(GameObject go)
        {
            // Destroys components by type-name prefix, including those on inactive children.
            foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
                if (mb != null && mb.GetType().Name.StartsWith("Localiz"))
                    UnityEngine.Object.DestroyImmediate(mb);
        }

        // Encosta o painel num vão livre da tela, calculado em pixels de tela e convertido
        // de volta pra posição de mundo no canvas.
        private static void Position(UI ui)
        {
            RectTransform root = ui.Root;
            RectTransform parent = root.parent as RectTransform;
            if (parent == null) return;
            // Null for overlay canvases; RectTransformUtility then treats points as plain screen
            // pixels.
            Camera cam = CanvasCamera(root);
            // altura do painel em px de tela
            float panelH = root.rect.height * ScreenPerLocal(root);

            Vector2 anchor;
            RectTransform tattoo = FindTattooPanel(parent);
            // Uses the tattoo panel only when it is found as a direct child, is active and has a
            // non-degenerate screen rect.
            if (tattoo != null && TryGetScreenRect(tattoo, out Rect t))
            {
                // prioridade: logo abaixo do painel de tatuagem (alinhado à esquerda, top no Y-GapPx);
                // não cabe embaixo → fica no vão ao lado (direita/esquerda) alinhado no topo do painel.
                if (t.yMin - GapPx - panelH >= GapPx)
                {
                    // Example: the tattoo panel's bottom is at y 400 px and the panel is 218 px
                    // tall. 400 - 10 - 218 = 172, which is at least 10, so the panel hangs below
                    // it, top-left at (xMin, 390).
                    root.pivot = new Vector2(0f, 1f);
                    anchor = new Vector2(t.xMin, t.yMin - GapPx);
                }
                else
                {
                    // When "right" is true the pivot is the right edge and the panel sits left of
                    // the tattoo panel. This happens with no usable frame, or when the tattoo
                    // panel's center is left of the frame's center.
                    bool right = ui.Wood == null || !TryGetScreenRect(ui.Wood, out Rect wr) || t.center.x < wr.center.x;
                    root.pivot = right ? new Vector2(1f, 1f) : new Vector2(0f, 1f);
                    anchor = right ? new Vector2(t.xMin - GapPx, t.yMax) : new Vector2(t.xMax + GapPx, t.yMax);
                }
            }
            else if (ui.Wood != null && ui.Wood.gameObject.activeInHierarchy && TryGetScreenRect(ui.Wood, out Rect r))
            {
                // quadro na metade direita da tela → painel à esquerda dele; senão, à direita.
                bool right = r.center.x > Screen.width * 0.5f;
                // A frame in the right half of the screen puts the panel to its left, aligned on
                // its top edge; otherwise the panel goes to its right.
                root.pivot = right ? new Vector2(1f, 1f) : new Vector2(0f, 1f);
                anchor = right ? new Vector2(r.xMin - GapPx, r.yMax) : new Vector2(r.xMax + GapPx, r.yMax);
            }
            else
            {
                // último recurso (sem o quadro): beira esquerda, perto do topo da tela.
                root.pivot = new Vector2(0f, 1f);
                // No frame or tattoo panel: 20 px from the left edge, with the top at 85% of the
                // screen height.
                anchor = new Vector2(20f, Screen.height * 0.85f);
            }

            // The screen point is projected onto the parent's plane. If the projection fails, the
            // previous position stays.
            if (RectTransformUtility.ScreenPointToWorldPointInRectangle(parent, anchor, cam, out Vector3 world))
                root.position = world;

            // última palavra: se a borda de cima/baixo passar da margem, empurra cravado na margem.
            if (TryGetScreenRect(root, out Rect d))
            {
                // Example: the panel bottom is at -30 px, so dy = 10 - (-30) = 40 and it moves up
                // 40 px. Only one edge is corrected, and the bottom is checked first.
                float dy = 0f;
                if (d.yMin < GapPx) dy = GapPx - d.yMin;
                else if (d.yMax > Screen.height - GapPx) dy = (Screen.height - GapPx) - d.yMax;
                // The shift is applied to the original anchor point, not the current position.
                // Shifts of half a pixel or less are ignored.
                if (Mathf.Abs(dy) > 0.5f && RectTransformUtility.ScreenPointToWorldPointInRectangle(
                    parent, anchor + new Vector2(0f, dy), cam, out Vector3 shifted))
                    root.position = shifted;
            }
        }

        // Painel de tatuagens quando visível, senão null (a gente pendura do lado dele).
        private static RectTransform FindTattooPanel(RectTransform parent)
        {
            // Transform.Find with a plain name checks direct children of the parent only.
            RectTransform panel = parent.Find("ValheimTattoos_Panel") as RectTransform;
            return panel != null && panel.gameObject.activeInHierarchy ? panel : null;
        }

        private static float ScreenPerLocal(RectTransform rt)
        {
            // This is the ratio of screen pixels to local units. Example: a 218-unit panel that
            // measures 327 px gives 1.5. It falls back to 1 when the rect can't be measured or is
            // under 1 unit tall.
            return TryGetScreenRect(rt, out Rect r) && rt.rect.height >= 1f ? r.height / rt.rect.height : 1f;
        }

        // O quadro do próprio jogo: o maior Image ativo que envolve o slider, abaixo do canvas.
        private static RectTransform FindWood(PlayerCustomizaton pc, Slider slider)
        {
            // A slider that can't be measured on screen means no frame is returned.
            if (!TryGetScreenRect(slider.transform as RectTransform, out Rect sr)) return null;

            // Climbs to the ancestor that sits directly under the nearest Canvas, so the search
            // covers the whole panel around the slider.
            Transform scope = slider.transform;
            while (scope.parent != null && scope.parent.GetComponent<Canvas>() == null) scope = scope.parent;

            RectTransform best = null;
            float bestArea = 0f;
            foreach (Image img in scope.GetComponentsInChildren<Image>(true))
            {
                // Skips inactive images, the slider's own parts, and panels this code or similar
                // panels create, by name prefix.
                if (img == null || !img.gameObject.activeInHierarchy || img.transform.IsChildOf(slider.transform)) continue;
                if (img.name.StartsWith("ValheimPlayerScaling_") || img.name.StartsWith("ValheimTattoos_") || img.name.StartsWith("ValheimBarber_")) continue;
                RectTransform rt = img.rectTransform;
                if (!TryGetScreenRect(rt, out Rect r)) continue;
                // Rejects images wider than 40% of the screen or taller than 95%, so full-screen
                // backdrops are not chosen.
                if (r.width > Screen.width * 0.4f || r.height > Screen.height * 0.95f) continue;
                // The image must contain the slider's screen rect, with a 4 px tolerance on each
                // side.
                if (sr.xMin < r.xMin - 4f || sr.xMax > r.xMax + 4f || sr.yMin < r.yMin - 4f || sr.yMax > r.yMax + 4f) continue;
                float a = r.width * r.height;
                // The largest qualifying area wins, which gives the outermost frame around the
                // slider.
                if (a > bestArea) { bestArea = a; best = rt; }
            }
            return best;
        }

        // Retângulo envolvente do RectTransform em pixel de tela.
        private static readonly Vector3[] Corners = new Vector3[4];

        /// <summary>
        /// Projects the four world corners to screen pixels and takes their bounding box. It
        /// returns false for null or for a box 1 px or less in either direction.
        /// </summary>
        private static bool TryGetScreenRect(RectTransform rt, out Rect rect)
        {
            rect = default;
            if (rt == null) return false;
            // Writes into the shared static buffer, so the corners are only valid until the next
            // call.
            rt.GetWorldCorners(Corners); // [bl, tl, tr, br]
            Camera cam = CanvasCamera(rt);

            float xMin = float.MaxValue, yMin = float.MaxValue, xMax = float.MinValue, yMax = float.MinValue;
            for (int i = 0; i < 4; i++)
            {
                Vector2 sp = RectTransformUtility.WorldToScreenPoint(cam, Corners[i]);
                xMin = Mathf.Min(xMin, sp.x); xMax = Mathf.Max(xMax, sp.x);
                yMin = Mathf.Min(yMin, sp.y); yMax = Mathf.Max(yMax, sp.y);
            }
            rect = Rect.MinMaxRect(xMin, yMin, xMax, yMax);
            return rect.width > 1f && rect.height > 1f;
        }

        private static Camera CanvasCamera(Transform t)
        {
            var canvas = t.GetComponentInParent<Canvas>();
            if (canvas == null) return null;
            canvas = canvas.rootCanvas;
            // Uses the root canvas's mode, because nested canvases inherit their camera from it.
            return canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
        }
    }
}
