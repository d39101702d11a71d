using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimPlayerScaling
{
    // Fica em cada jogador (remotos também) e no ragdoll do jogador morto:
    // aplica a altura no visual e a forma (peso/músculos) pelo BodyShaper.
    internal class ScaleBody : MonoBehaviour
    {
        internal static ScaleBody Of(Player p)
        {
            return (p != null) ? p.GetComponent<ScaleBody>() : null;
        }

        // força reaplicar no próximo Update
        internal void MarkDirty() { _next = 0f; }
        private Player _player;
        private ZNetView _nview;
        private VisEquipment _vis;
        private bool _ragdoll;
        private Transform _scaleRoot;
        private Vector3 _baseScale;
        private bool _rootSearched;
        /// <summary>
        /// 0 means the first Update applies right away.
        /// </summary>
        private float _next;
        private BodyShape _lastShape;

        private void Awake()
        {
            _player = GetComponent<Player>();
            _nview = GetComponent<ZNetView>() ?? GetComponentInParent<ZNetView>();
            _vis = GetComponent<VisEquipment>();
            _ragdoll = GetComponent<Ragdoll>() != null; // corpo do jogador morto
        }

        private void OnDestroy()
        {
            RaceCompat.Forget(gameObject);
            BodyShaper bs = GetComponent<BodyShaper>();
            // Destroy is deferred to the end of the frame, unlike ApplyShape's DestroyImmediate.
            if (bs != null) Destroy(bs); // a forma sai junto com o componente
        }

        // confere a cada 0.5s (0.12s enquanto edita)
        private void Update()
        {
            if (Time.unscaledTime < _next) return;
            bool editing = ScalePanel.IsEditing(_player);
            // The next check is scheduled before the work so the catch below can push it out to 5s
            // instead.
            _next = Time.unscaledTime + (editing ? 0.12f : 0.5f);
            try
            {
                PublishIfOwner(editing);
                Apply(Current());
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError(string.Format("Erro aplicando o tamanho do personagem: {0}", ex));
                // Back off 5s after an error so the log isn't flooded every 0.5s.
                _next = Time.unscaledTime + 5f;
            }
        }

        private bool HasZdo
        {
            get { return _nview != null && _nview.IsValid() && _nview.GetZDO() != null; }
        }

        private ScaleValues Current()
        {
            if (_player == null)
            {
                // ragdoll: lê o que foi gravado no ZDO dele
                return HasZdo ? ScaleValues.Parse(_nview.GetZDO().GetString(ScaleValues.ZdoKey, "")) : ScaleValues.Default;
            }
            // With no ZDO, or as the owner, read the local player's data. Everyone else reads what
            // the owner published.
            if (!HasZdo || _nview.IsOwner())
                return ScaleValues.Parse(ScaleValues.GetPlayerData(_player));
            return ScaleValues.Parse(_nview.GetZDO().GetString(ScaleValues.ZdoKey, ""));
        }

        // o dono publica os dados dele no ZDO pros outros clientes verem (não enquanto edita)
        private void PublishIfOwner(bool editing)
        {
            // Nothing is published while editing, so others don't see an unapplied preview. The
            // owner still sees it through Current.
            if (_player == null || editing || !HasZdo || !_nview.IsOwner()) return;
            string data = ScaleValues.GetPlayerData(_player);
            ZDO z = _nview.GetZDO();
            // Compare first so unchanged data isn't set again every 0.5s.
            if (z.GetString(ScaleValues.ZdoKey, "") != data) z.Set(ScaleValues.ZdoKey, data);
        }

        // HEIGHT SCALE ================================================

        private static readonly FieldInfo VisualField = AccessTools.Field(typeof(Character), "m_visual");
        private static readonly FieldInfo BodyModel = AccessTools.Field(typeof(VisEquipment), "m_bodyModel");
        private ScaleValues _lastValues = ScaleValues.Default;

        private void Apply(ScaleValues v)
        {
            ApplyHeight(Plugin.HeightEnabled ? ScaleValues.ClampHeight(v.Height) : 1f);
            BodyShape shape = null;
            // Ragdolls never get a BodyShaper shape, only height.
            if (!_ragdoll && Plugin.ShapeEnabled && v.HasShape)
            {
                // cache da forma: só remonta o esqueleto/armadura quando os sliders mudam
                if (_lastShape == null || !v.Same(_lastValues)) _lastShape = BodyShape.From(v.Weight, v.Muscle);
                _lastValues = v;
                shape = _lastShape;
            }
            if (Plugin.RaceMod && !_ragdoll)
            {
                RaceCompat.Apply(gameObject, shape); // a forma vai pra ela (raça + a nossa por cima)
                shape = null; // o corpo do jogador fica só com a versão dela
            }
            ApplyShape(shape);
        }

        private void ApplyHeight(float h)
        {
            Transform root = ScaleRoot();
            if (root == null) return;
            // The target is built from the captured base, not the current scale, so repeated
            // checks never compound. For example, base 1 with h 1.1 gives 1.1 every time.
            Vector3 target = _baseScale * h;
            // A squared threshold of 1e-8 is about 1e-4 per unit, small enough to skip rewriting
            // an unchanged scale.
            if ((root.localScale - target).sqrMagnitude > 1e-8f) root.localScale = target; // a cada 0.5s só confere
        }

        // jogador: escala o m_visual
        private Transform ScaleRoot()
        {
            // The search runs once. If nothing is found, it stays null and the warning is logged
            // only once.
            if (_rootSearched) return _scaleRoot;
            _rootSearched = true;

            if (_player != null)
            {
                GameObject visual = VisualField != null ? VisualField.GetValue(_player) as GameObject : null;
                if (visual != null) _scaleRoot = visual.transform;
            }

            // fallback (ragdoll não tem m_visual): o nó abaixo da raiz que contém o corpo e o esqueleto
            if (_scaleRoot == null && _vis != null && BodyModel != null)
            {
                SkinnedMeshRenderer body = BodyModel.GetValue(_vis) as SkinnedMeshRenderer;
                if (body != null && body.rootBone != null)
                    _scaleRoot = CommonChild(body.transform, body.rootBone);
            }

            if (_scaleRoot == transform) _scaleRoot = null; // nunca escala o objeto do player inteiro
            // The base is captured before any scaling is applied.
            if (_scaleRoot != null) _baseScale = _scaleRoot.localScale;
            else Plugin.Log.LogWarning("Não achei onde aplicar a altura em '" + name + "'.");
            return _scaleRoot;
        }

        // o nó do corpo principal logo abaixo da raiz, que é ancestral do body e do esqueleto
        private Transform CommonChild(Transform a, Transform b)
        {
            for (Transform c = a; c != null; c = c.parent)
            {
                // Walk up from the body until reaching a direct child of this object, and use it
                // only if the skeleton is also under it.
                if (c.parent == transform)
                    return b.IsChildOf(c) ? c : null;
            }
            return null;
        }

        // BODY SHAPE ==================================================

        private void ApplyShape(BodyShape shape)
        {
            BodyShaper bs = GetComponent<BodyShaper>();
            if (shape == null) // volta pro neutro no mesmo frame
            {
                if (bs != null) DestroyImmediate(bs);
                return;
            }
            // Same key: skip the rebuild.
            if (bs != null && bs.Shape != null && bs.Shape.Key == shape.Key) return; // já tá nesta forma

            // The old shaper is removed first so GetComponent never finds two BodyShapers.
            if (bs != null) DestroyImmediate(bs);
            bs = gameObject.AddComponent<BodyShaper>();
            bs.Shape = shape;
            bs.ApplyNow();
        }
    }
}
