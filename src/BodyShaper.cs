using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimPlayerScaling;

// Ossos do corpo (Neck, Spine, Hips...), não Character.m_scale, que estica o personagem inteiro.
// Malha nova + rest pose nova, e cada osso recolocado pelo deslocamento da forma.
[DefaultExecutionOrder(-30000)]
internal class BodyShaper : MonoBehaviour
{
    private const int CacheLimit = 96;
    private const string ProxySuffix = "_VPS_Cape";

    private readonly List<Offset> _offsets = new();
    /// <summary>
    /// First original per renderer, so a restore never hands back one of our meshes.
    /// </summary>
    private readonly Dictionary<SkinnedMeshRenderer, Mesh> _orig = new();
    private readonly List<KeyValuePair<object, Mesh>> _models = new(); // m_model originais de m_visual
    /// <summary>
    /// Size as first read, before any scaling. Every resize multiplies this, so factors never
    /// compound.
    /// </summary>
    private readonly Dictionary<Component, Vector3> _colliderSize = new();
    private readonly List<Transform> _proxies = new();
    private readonly Dictionary<string, Transform> _mapSwapped = new();
    private static readonly System.Reflection.FieldInfo BodyModel =
        AccessTools.Field(typeof(VisEquipment), "m_bodyModel");
    private static readonly System.Reflection.FieldInfo Models =
        AccessTools.Field(typeof(VisEquipment), "m_models");
    private static readonly System.Reflection.FieldInfo ClothColliders =
        AccessTools.Field(typeof(VisEquipment), "m_clothColliders");
    private static readonly System.Reflection.FieldInfo ShoulderHash =
        AccessTools.Field(typeof(VisEquipment), "m_currentShoulderItemHash");
    private static readonly System.Reflection.FieldInfo BoneMap =
        AccessTools.Field(typeof(VisEquipment), "m_boneMap");
    internal BodyShape Shape;
    private VisEquipment _vis;
    private SkinnedMeshRenderer _body;
    private Rig _rig;
    /// <summary>
    /// Body mesh of the last rig build, kept even when the build failed so it isn't retried.
    /// </summary>
    private Mesh _source;
    private Offset _hips;
    private float _timer;
    /// <summary>
    /// Starts dirty so the first Update applies meshes at once.
    /// </summary>
    private bool _dirty = true;
    internal void MarkDirty() => _dirty = true;
    /// <summary>
    /// Meshes, colliders and bone pushes in one call, without waiting for Update and LateUpdate.
    /// </summary>
    internal void ApplyNow()
    {
        if (!EnsureRig() || _rig == null) return;
        ApplyMeshes();
        ResizeColliders();
        _dirty = false;
        LateUpdate();
    }

    // Cache: uma malha por (malha original, corpo, forma), compartilhada por todos os shapers.
    // Conjunto de toda malha nossa, pra saber o que pode ser destruído sem tocar no que é do jogo.
    private static readonly Dictionary<string, Mesh> Cache = new();
    private static readonly HashSet<Mesh> Made = new();
    // Todos os shapers vivos (pra saber que malhas ainda estão em uso) e os ativos (empurrados pelo Magica).
    private static readonly HashSet<BodyShaper> All = new();
    private static readonly HashSet<BodyShaper> Active = new();
    private static readonly HashSet<string> Noted = new();
    // O Magica lê os ossos antes da simulação: o empurrão dos ossos roda também nesse evento,
    // pra o pano ver a posição que o jogador vê.
    private static readonly System.Reflection.FieldInfo PreSimulation =
        AccessTools.Field(AccessTools.TypeByName("MagicaCloth2.MagicaManager"), "OnPreSimulation");
    /// <summary>
    /// Runs LateUpdate again for every active shaper. A repeat call in the same frame finds the
    /// position it left, keeps the same base and writes the same result.
    /// </summary>
    private static readonly System.Action PushAll = () =>
    {
        foreach (var s in Active)
            if (s != null) s.LateUpdate();
    };
    private static readonly System.Type MagicaType =
        AccessTools.TypeByName("MagicaCloth2.MagicaCloth");
    private static readonly System.Type ColliderType =
        AccessTools.TypeByName("MagicaCloth2.ColliderComponent");
    private static readonly System.Reflection.FieldInfo ColliderSize =
        ColliderType != null ? AccessTools.Field(ColliderType, "size") : null;
    private static readonly System.Reflection.MethodInfo ColliderUpdate =
        ColliderType != null ? AccessTools.Method(ColliderType, "UpdateParameters") : null;

    private void Awake()
    {
        _vis = GetComponent<VisEquipment>();
        All.Add(this);
    }

    private void OnEnable()
    {
        Active.Add(this);
        // PushAll is one static delegate, so checking the invocation list stops a second copy
        // being added each time a shaper is enabled. It is never removed; disabled shapers only
        // leave Active.
        if (PreSimulation == null) return;
        var cur = PreSimulation.GetValue(null) as System.Action;
        if (cur != null && System.Array.IndexOf<System.Delegate>(cur.GetInvocationList(), PushAll) >= 0) return;
        PreSimulation.SetValue(null, (System.Action)System.Delegate.Combine(cur, PushAll));
    }

    private void OnDisable()
    {
        Active.Remove(this);
    }

    /// <summary>
    /// Reapplies at most every 0.5 s unless dirty; a cache hit only swaps meshes.
    /// </summary>
    private void Update()
    {
        if (!EnsureRig()) return;
        _timer -= Time.deltaTime;
        if (!_dirty && _timer > 0f) return;
        _dirty = false;
        _timer = 0.5f;
        if (_rig != null) ApplyMeshes();
    }

    // refaz o rig quando o corpo troca de malha (a malha original, não uma nossa)
    private bool EnsureRig()
    {
        // Runs every frame. The rig is rebuilt only when the body shows a mesh that is not ours
        // and differs from the last build's source, failed builds included. Any original mesh
        // showing up marks the shaper dirty, so the shape is reapplied.
        if (Shape == null || _vis == null) return false;
        _body = BodyModel.GetValue(_vis) as SkinnedMeshRenderer;
        if (_body == null) return false;
        var mesh = _body.sharedMesh;
        if (mesh != null && !Made.Contains(mesh))
        {
            if (_source != mesh)
            {
                // Other renderers go back to their original meshes. The body is skipped because
                // its current mesh is already the new original.
                foreach (var kv in _orig)
                    if (kv.Key != null && kv.Key != _body && Made.Contains(kv.Key.sharedMesh)) SetMesh(kv.Key, kv.Value);
                _orig.Clear();
                RestoreModels();
                // Must run before BuildOffsets: it clears _offsets and _hips, which BuildOffsets
                // only appends to.
                RestoreBones();
                _source = mesh;
                _rig = BuildRig(_body, mesh);
                BuildOffsets();
                if (_rig != null && !Shape.Neutral) ReattachCape();
            }
            _dirty = true;
        }
        return true;
    }

    // zerar o hash do item de ombro faz o jogo recolocar a capa
    private void ReattachCape()
    {
        if (ShoulderHash == null || _vis == null) return;
        // Written only when the hash is nonzero.
        if (ShoulderHash.GetValue(_vis) is int hash && hash != 0) ShoulderHash.SetValue(_vis, 0);
    }

    internal void PrepareCloth(GameObject item)
    {
        if (!EnsureRig() || _rig == null) return;
        if (item != null && !Shape.Neutral && MagicaType != null && item.GetComponentInChildren(MagicaType, true) != null)
            foreach (var r in item.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                ProxyCape(r);
        ResizeColliders();
        LateUpdate();
    }

    // colisores do pano acompanham a largura do osso a que pertencem
    private void ResizeColliders()
    {
        // X and y scale by the factor of the first body bone found walking up from the collider,
        // and z keeps its first value. A collider under no body bone gets factor 1.
        if (ClothColliders == null || ColliderSize == null || _vis == null) return;
        if (!(ClothColliders.GetValue(_vis) is IList list)) return;
        var bones = _body.bones;
        var tmap = new Dictionary<Transform, int>();
        for (var i = 0; i < bones.Length; i++) if (bones[i] != null && !tmap.ContainsKey(bones[i])) tmap[bones[i]] = i;
        foreach (var o in list)
        {
            var c = o as Component;
            if (c == null) continue;
            if (!_colliderSize.TryGetValue(c, out var size))
            {
                size = (Vector3)ColliderSize.GetValue(c);
                _colliderSize[c] = size;
            }
            var bi = -1;
            for (var t = c.transform; t != null && t != transform; t = t.parent)
                if (tmap.TryGetValue(t, out var x)) { bi = x; break; }
            var f = bi >= 0 ? ColliderFactor(bi) : 1f;
            SetCollider(c, new Vector3(size.x * f, size.y * f, size.z));
        }
    }

    private void RestoreColliders()
    {
        foreach (var kv in _colliderSize)
            if (kv.Key != null) SetCollider(kv.Key, kv.Value);
        _colliderSize.Clear();
    }

    private static void SetCollider(Component c, Vector3 size)
    {
        // An unchanged size skips UpdateParameters; exceptions from it are ignored.
        if ((Vector3)ColliderSize.GetValue(c) == size) return;
        ColliderSize.SetValue(c, size);
        try { ColliderUpdate?.Invoke(c, null); } catch { }
    }

    /// <summary>
    /// For torso bones, the factor is the larger relative growth of the section's side and back at
    /// the bone's height. Example: half width 0.15 whose side moves out 0.03 gives 1.2. Growth gets
    /// 5% extra (1.2 → 1.26); shrinking stops at 0.85.
    /// </summary>
    private float ColliderFactor(int b)
    {
        var g = _rig;
        var sh = Shape;
        float f;
        switch (g.Parts[b])
        {
            case Part.Hips: case Part.Spine: case Part.Spine1: case Part.Spine2:
            {
                var h = Vector3.Dot(g.J[b] - g.Center, g.Up);
                HalfSize(h, out var hw, out var hf, out var hb);
                var side = g.Center + g.Up * h + g.Lat * hw;
                var back = g.Center + g.Up * h - g.Fwd * hb;
                var ws = Vector3.Dot(Torso(side, g.Lat) - side, g.Lat) / Mathf.Max(hw, 0.0001f);
                var bs = Vector3.Dot(Torso(back, -g.Fwd) - back, -g.Fwd) / Mathf.Max(hb, 0.0001f);
                f = 1f + Mathf.Max(ws, bs);
                break;
            }
            case Part.UpperArm: f = Mathf.Max(sh.Shoulder, sh.Biceps); break;
            case Part.ForeArm: f = sh.ForeArm; break;
            case Part.Thigh: f = Mathf.Max(sh.Thigh, sh.Hips); break;
            case Part.Shin: f = sh.Calf; break;
            default: f = 1f; break;
        }
        return f > 1f ? f * 1.05f : Mathf.Max(f, 0.85f);
    }

    // a capa do Magica segue ossos do corpo: troca cada um por um proxy escalado/deslocado pela forma
    private void ProxyCape(SkinnedMeshRenderer r)
    {
        // Cape bones are matched to body bones by name, not by Transform; the first body bone wins
        // when names repeat.
        var rb = r.bones;
        if (rb == null) return;
        var nb = _body.bones;
        var idx = new Dictionary<string, int>();
        for (var i = 0; i < nb.Length; i++) if (nb[i] != null && !idx.ContainsKey(nb[i].name)) idx[nb[i].name] = i;
        var changed = false;
        for (var i = 0; i < rb.Length; i++)
        {
            if (rb[i] == null || !idx.TryGetValue(rb[i].name, out var bi)) continue;
            CapeProxy(bi, out var scale, out var pivot, out var offset);
            // Bones the shape leaves in place keep the real bone; the thresholds are on squared
            // length.
            if ((scale - Vector3.one).sqrMagnitude < 1e-10f && offset.sqrMagnitude < 1e-12f) continue;
            var bone = nb[bi];
            var proxy = MakeProxy(bone, bi, scale, pivot, offset);
            rb[i] = proxy;
            changed = true;
            SwapBoneMap(bone, proxy);
        }
        if (changed) r.bones = rb;
    }

    /// <summary>
    /// Outputs are in body mesh space. Unaffected bones get scale 1 and zero offset, which
    /// ProxyCape skips.
    /// </summary>
    private void CapeProxy(int b, out Vector3 scale, out Vector3 pivot, out Vector3 offset)
    {
        scale = Vector3.one;
        pivot = Vector3.zero;
        offset = Vector3.zero;
        var g = _rig;
        var sh = Shape;
        // Clearance around the grown body: 5% of Round.
        var gap = 0.05f * g.Round;
        var part = g.Parts[b];
        var nm = _body.bones[b] != null ? _body.bones[b].name : "";
        var h = Vector3.Dot(g.J[b] - g.Center, g.Up);
        HalfSize(h, out var hw, out var hf, out var hb);
        var backPt = g.Center + g.Up * h - g.Fwd * hb;
        var back = Mathf.Max(0f, Vector3.Dot(Torso(backPt, -g.Fwd) - backPt, -g.Fwd));
        // How far the shoulder surface moved out. Example: Shoulder 1.2 and ArmRadius 0.05 give
        // 0.01; the arm then moves sideways by 2.2 × that plus two gaps.
        var sleeve = Mathf.Max(0f, sh.Shoulder - 1f) * g.ArmRadius;
        var shoulderOut = (g.ArmL >= 0 ? Mathf.Max(0f, Vector3.Dot(g.D[g.ArmL], g.Lat)) : 0f) + sleeve * 2.2f;
        var arm = part == Part.UpperArm || part == Part.ForeArm;
        var shoulder = nm.EndsWith("Shoulder");
        var torso = part == Part.Hips || part == Part.Spine || part == Part.Spine1 || part == Part.Spine2 || part == Part.Neck;
        if (arm)
        {
            // braço: só desloca pra fora, pra cima e pra trás, o quanto o ombro e as costas cresceram
            if (sleeve <= 0f && back <= 0f) return;
            var sign = Vector3.Dot(g.J[b] - g.Center, g.Lat) >= 0f ? 1f : -1f;
            offset = g.Lat * (sign * (sleeve * 2.2f + gap * 2f)) + g.Up * (sleeve * 1.2f) - g.Fwd * (Mathf.Max(back, sleeve * 0.8f) + gap);
            return;
        }
        if (!torso && !shoulder) return;
        var sidePt = g.Center + g.Up * h + g.Lat * hw;
        var side = Mathf.Max(0f, Vector3.Dot(Torso(sidePt, g.Lat) - sidePt, g.Lat));
        var armH = g.ArmL >= 0 ? Vector3.Dot(g.J[g.ArmL] - g.Center, g.Up) : g.KeyH[6];
        // Shoulder bones get full weight. Torso bones fade from 1 at arm height to 0 at a distance
        // of arm height minus KeyH[3].
        var near = shoulder ? 1f : Mathf.SmoothStep(0f, 1f, 1f - Mathf.Abs(h - armH) / Mathf.Max(armH - g.KeyH[3], 0.0001f));
        var armW = g.ArmL >= 0 ? Mathf.Abs(Vector3.Dot(g.J[g.ArmL] - g.Center, g.Lat)) + g.ArmRadius : hw;
        var width = Mathf.Lerp(hw, armW, near);
        var push = Mathf.Lerp(side, Mathf.Max(side, shoulderOut), near);
        var sx = part == Part.Neck || push <= 0f ? 1f : 1f + (push * 1.2f + gap * 2f) / Mathf.Max(width, 0.0001f);
        // Depth scale over the whole section. Example: front 0.1, back 0.12, back growth 0.02 and
        // gap 0.005 give 1 + 0.025/0.22 ≈ 1.11.
        var sz = 1f + (back + gap) / Mathf.Max(hf + hb, 0.0001f);
        if (back <= 0f && sx <= 1f) return;
        scale = new Vector3(sx, 1f, sz);
        // Pivot on the front surface, so depth scaling grows the section backwards and the front
        // stays put.
        pivot = g.Center + g.Up * h + g.Fwd * hf;
    }

    /// <summary>
    /// Root and proxy are found by name under the bone, so repeated calls reuse the same pair.
    /// </summary>
    private Transform MakeProxy(Transform bone, int bi, Vector3 scale, Vector3 pivot, Vector3 offset)
    {
        var nm = bone.name + ProxySuffix;
        var root = bone.Find(nm + "_root");
        if (root == null)
        {
            root = new GameObject(nm + "_root").transform;
            root.SetParent(bone, false);
        }
        var proxy = root.Find(nm);
        if (proxy == null)
        {
            proxy = new GameObject(nm).transform;
            proxy.SetParent(root, false);
        }
        // Bind maps body mesh space into the bone's local space; axes, pivot and offset are
        // converted with it.
        var bind = _rig.Bind[bi];
        var up = bind.MultiplyVector(_rig.Up);
        var fwd = bind.MultiplyVector(_rig.Fwd);
        var rot = up.sqrMagnitude > 1e-12f && fwd.sqrMagnitude > 1e-12f ? Quaternion.LookRotation(fwd, up) : Quaternion.identity;
        var piv = bind.MultiplyPoint3x4(pivot);
        root.localPosition = piv + bind.MultiplyVector(offset);
        root.localRotation = rot;
        root.localScale = scale;
        // The proxy undoes the root's rotation and pivot. With scale 1 and zero offset it sits on
        // the bone; otherwise it lies at the offset, scaled along the body axes about the pivot.
        proxy.localRotation = Quaternion.Inverse(rot);
        proxy.localPosition = -(Quaternion.Inverse(rot) * piv);
        proxy.localScale = Vector3.one;
        if (!_proxies.Contains(root)) _proxies.Add(root);
        return proxy;
    }

    private void SwapBoneMap(Transform bone, Transform proxy)
    {
        var map = BoneMap?.GetValue(_vis) as IDictionary<string, Transform>;
        if (map == null || !map.ContainsKey(bone.name)) return;
        // Only the first value per name is kept, so a repeat swap never records a proxy as the
        // original.
        if (!_mapSwapped.ContainsKey(bone.name)) _mapSwapped[bone.name] = map[bone.name];
        map[bone.name] = proxy;
    }

    internal void RestoreBoneMap()
    {
        var map = BoneMap?.GetValue(_vis) as IDictionary<string, Transform>;
        if (map != null)
            foreach (var kv in _mapSwapped) map[kv.Key] = kv.Value;
        _mapSwapped.Clear();
    }

    /// <summary>
    /// Proxies are reset to identity, not destroyed; MakeProxy finds and reuses them by name.
    /// </summary>
    private void ResetProxies()
    {
        foreach (var p in _proxies)
        {
            if (p == null) continue;
            p.localPosition = Vector3.zero;
            p.localRotation = Quaternion.identity;
            p.localScale = Vector3.one;
            foreach (Transform c in p)
            {
                c.localRotation = Quaternion.identity;
                c.localPosition = Vector3.zero;
            }
        }
        _proxies.Clear();
    }

    // renderer que pertence a um item com pano do Magica
    private bool UnderCloth(Component r)
    {
        // Walks up to the item's top object, the child of the body's parent or of this object,
        // then looks for a Magica component anywhere in that item.
        if (MagicaType == null || r == null || _body == null) return false;
        var root = _body.transform.parent;
        var t = r.transform;
        while (t.parent != null && t.parent != root && t.parent != transform) t = t.parent;
        return t.GetComponentInChildren(MagicaType, true) != null;
    }

    private Vector3 Cape(Vector3 p)
    {
        // Example: neck at 0.6 and floor at −0.9 (range 1.5) with Drop −0.05 give trail ≈ 1.033. A
        // vertex at hip height moves −0.02 along Up, and one at the floor moves −0.05, the full
        // Drop.
        var g = _rig;
        // acima do pescoço não muda nada
        var hNeck = g.KeyH[6];
        var h = Vector3.Dot(p - g.Center, g.Up);
        if (h >= hNeck) return p;
        // abaixo dele a capa acompanha a queda da base do corpo, proporcional à altura
        var range = hNeck - g.Floor;
        var trail = range > 0.0001f ? (range - g.Drop) / range : 1f;
        return p + g.Up * ((h - hNeck) * (trail - 1f));
    }

    /// <summary>
    /// Returns null when the mesh is left unchanged, and the caller caches that null too.
    /// </summary>
    private Mesh Deform(Mesh m, bool cape, int[] map, bool[] extra)
    {
        // Malha fechada não tem o que mexer: o motivo vai pro log.
        if (!m.isReadable) { if (cape) Note(m, "malha da capa não é legível"); return null; }
        var binds = m.bindposes;
        if (binds == null || binds.Length != map.Length) { Note(m, $"{binds?.Length ?? 0} poses de osso pra {map.Length} ossos"); return null; }
        // malha que já vem com o bind novo não é deformada de novo
        for (var i = 0; i < map.Length; i++)
            if (!extra[i] && map[i] == _rig.Moved)
            {
                if (Close(binds[i], _rig.BindNew[map[i]]) && !Close(binds[i], _rig.Bind[map[i]]))
                    return null;
                break;
            }
        var v = m.vertices;
        var n = m.normals;
        var w = m.boneWeights;
        if (w == null || w.Length != v.Length) { if (cape) Note(m, "capa sem pesos de osso"); return null; }

        // quanto da malha é osso de CABEÇA: elmo, cabelo e afins
        var head = 0f; var all = 0f;
        for (var i = 0; i < v.Length; i++)
        {
            var bw = w[i];
            head += HeadW(map, bw.boneIndex0) * bw.weight0 + HeadW(map, bw.boneIndex1) * bw.weight1 + HeadW(map, bw.boneIndex2) * bw.weight2 + HeadW(map, bw.boneIndex3) * bw.weight3;
            all += bw.weight0 + bw.weight1 + bw.weight2 + bw.weight3;
        }
        // Capes are deformed whatever their head share. Example: 70% of the weight on head bones
        // leaves a helmet unchanged.
        if (!cape && all > 0 && head / all > 0.6f) return null; // peça de cabeça: fica como está

        var bind = new Matrix4x4[binds.Length];
        var still = true;
        for (var i = 0; i < binds.Length; i++)
        {
            // Moves each vertex from the item's bind pose into the body's; extras map with
            // identity.
            bind[i] = extra[i] ? Matrix4x4.identity : _rig.BindInv[map[i]] * binds[i];
            // If every matrix is identity, the item shares the body's bind poses and the skinning
            // pass is skipped.
            if (!Close(bind[i], Matrix4x4.identity)) still = false;
        }

        var hasN = n != null && n.Length == v.Length;
        var outV = new Vector3[v.Length];
        var outN = hasN ? new Vector3[v.Length] : null;
        var before = new Vector3[v.Length];
        for (var i = 0; i < v.Length; i++)
        {
            var bw = w[i];
            var p = v[i];
            var norm = hasN ? n[i] : Vector3.zero;
            if (!still)
            {
                p = Skin(bind, bw, v[i], false);
                if (hasN) norm = Skin(bind, bw, n[i], true).normalized;
            }
            if (hasN) outN[i] = norm;
            before[i] = p;
        }

        // normais suavizadas por posição: a forma empurra cada vértice ao longo delas
        var tris = m.triangles;
        // Smoothed over positions before shaping, so vertices sharing a position get the same push
        // direction and seams stay closed.
        var nrm = SmoothNormals(before, tris);
        for (var i = 0; i < v.Length; i++)
        {
            var bw = w[i];
            var p = before[i];
            var dn = nrm[i];
            outV[i] = Map(B(map, bw.boneIndex0), p, dn) * bw.weight0 + Map(B(map, bw.boneIndex1), p, dn) * bw.weight1
                    + Map(B(map, bw.boneIndex2), p, dn) * bw.weight2 + Map(B(map, bw.boneIndex3), p, dn) * bw.weight3;
            var wsum = bw.weight0 + bw.weight1 + bw.weight2 + bw.weight3;
            // Weights are renormalised by their sum; a vertex with no weight keeps its position.
            if (wsum > 1e-5f) outV[i] /= wsum; else outV[i] = p;
            if (cape) outV[i] = Cape(outV[i]);
        }
        // as normais giram junto com a face deformada
        if (hasN) BendNormals(before, outV, tris, outN); // tris = MESMOS índices antes e depois

        // bind NOVO por osso do rig; osso extra guarda o deslocamento invertido no bindpose
        var newBinds = new Matrix4x4[binds.Length];
        for (var i = 0; i < binds.Length; i++)
            newBinds[i] = extra[i] ? binds[i] * Matrix4x4.Translate(-_rig.D[map[i]])
                                 : _rig.BindNew[map[i]];

        // A copy, so the game's mesh is never edited.
        var outM = Object.Instantiate(m);
        outM.name = m.name + "_VPS_Shape";
        outM.vertices = outV;
        if (hasN) outM.normals = outN;
        outM.bindposes = newBinds;
        // a malha mudou de forma: as tangentes originais não batem mais
        if (m.tangents != null && m.tangents.Length == v.Length)
            outM.RecalculateTangents();
        outM.RecalculateBounds();
        return outM;
    }

    /// <summary>
    /// Indices outside map give −1, which Map and HeadW treat as no bone.
    /// </summary>
    private static int B(int[] map, int i) => (i >= 0 && i < map.Length) ? map[i] : -1;

    // gira cada normal pela rotação entre a normal de área antes e depois da deformação
    private static void BendNormals(Vector3[] before, Vector3[] after, int[] tris, Vector3[] normals)
    {
        // Same 1/2000 position grid as SmoothNormals. Each normal turns by the rotation from its
        // position's summed face normal before deformation to the one after. Zero-area sums leave
        // the normal as is.
        var key = new Dictionary<Vector3Int, int>();
        var map = new int[before.Length];
        for (var i = 0; i < before.Length; i++)
        {
            var q = before[i] * 2000f;
            var k = new Vector3Int(Mathf.RoundToInt(q.x), Mathf.RoundToInt(q.y), Mathf.RoundToInt(q.z));
            if (!key.TryGetValue(k, out var id)) { id = key.Count; key[k] = id; }
            map[i] = id;
        }
        var accB = new Vector3[key.Count];
        var accA = new Vector3[key.Count];
        for (var t = 0; t + 2 < tris.Length; t += 3)
        {
            int ia = tris[t], ib = tris[t + 1], ic = tris[t + 2];
            var fb = Vector3.Cross(before[ib] - before[ia], before[ic] - before[ia]);
            var fa = Vector3.Cross(after[ib] - after[ia], after[ic] - after[ia]);
            accB[map[ia]] += fb; accB[map[ib]] += fb; accB[map[ic]] += fb;
            accA[map[ia]] += fa; accA[map[ib]] += fa; accA[map[ic]] += fa;
        }
        for (var i = 0; i < normals.Length; i++)
        {
            var b = accB[map[i]];
            var a = accA[map[i]];
            if (b.sqrMagnitude < 1e-20f || a.sqrMagnitude < 1e-20f) continue;
            normals[i] = (Quaternion.FromToRotation(b, a) * normals[i]).normalized;
        }
    }

    // Normais por VÉRTICE posicional, média ponderada pela área de cada face: malhas podem
    // repetir posição com normal/UV distinta.
    private static Vector3[] SmoothNormals(Vector3[] pos, int[] tris)
    {
        var key = new Dictionary<Vector3Int, int>();
        var map = new int[pos.Length];
        for (var i = 0; i < pos.Length; i++)
        {
            // Positions snap to a grid of 1/2000 mesh units, and vertices in one cell share a
            // normal. A position with no non-degenerate face gets a zero normal.
            var q = pos[i] * 2000f;
            var k = new Vector3Int(Mathf.RoundToInt(q.x), Mathf.RoundToInt(q.y), Mathf.RoundToInt(q.z));
            if (!key.TryGetValue(k, out var id)) { id = key.Count; key[k] = id; }
            map[i] = id;
        }
        var acc = new Vector3[key.Count];
        // área×2 da face (produto vetorial não normalizado): face maior = mais peso na soma
        for (var t = 0; t + 2 < tris.Length; t += 3)
        {
            int ia = tris[t], ib = tris[t + 1], ic = tris[t + 2];
            var face = Vector3.Cross(pos[ib] - pos[ia], pos[ic] - pos[ia]);
            acc[map[ia]] += face; acc[map[ib]] += face; acc[map[ic]] += face;
        }
        var outN = new Vector3[pos.Length];
        for (var i = 0; i < pos.Length; i++)
        {
            var a = acc[map[i]];
            outN[i] = a.sqrMagnitude > 1e-20f ? a.normalized : Vector3.zero;
        }
        return outN;
    }

    // tamanho de metade da seção na altura `h`, interpolado em HalfW/HalfF/HalfB (ver MeasureTorso)
    private void HalfSize(float h, out float hw, out float hf, out float hb)
    {
        var g = _rig;
        int n = g.HalfW.Length;
        // Example: h halfway between BinLo and BinHi with 24 bins gives k = 11.5, blending bins 11
        // and 12 equally. i stops at n−2 so i+1 stays valid, and heights outside the range clamp
        // to the end bins.
        var k = Mathf.Clamp01((h - g.BinLo) / Mathf.Max(g.BinHi - g.BinLo, 1e-5f)) * (n - 1);
        var i = Mathf.Min((int)k, n - 2);
        var t = k - i;
        hw = Mathf.Lerp(g.HalfW[i], g.HalfW[i + 1], t);
        hf = Mathf.Lerp(g.HalfF[i], g.HalfF[i + 1], t);
        hb = Mathf.Lerp(g.HalfB[i], g.HalfB[i + 1], t);
    }

    // raio médio do braço perto do ombro (entre 5% e 35% do caminho até o cotovelo)
    private static float MeasureArm(Rig g, Vector3[] v, BoneWeight[] w, int arm)
    {
        // Falls back to a quarter of Round when the arm has no child joint or no vertex in range.
        // Only vertices whose first bone index is the arm count.
        if (arm < 0 || g.ChildOf[arm] == arm) return g.Round * 0.25f;
        var a = g.J[arm];
        var axis = g.J[g.ChildOf[arm]] - a;
        var ring = 0f; var n = 0;
        for (var i = 0; i < v.Length; i++)
        {
            if (w[i].boneIndex0 != arm) continue;
            var t = Vector3.Dot(v[i] - a, axis) / Mathf.Max(axis.sqrMagnitude, 1e-12f);
            if (t < 0.05f || t > 0.35f) continue;
            ring += (v[i] - (a + axis * t)).magnitude;
            n++;
        }
        return n > 0 ? ring / n : g.Round * 0.25f;
    }

    // semi-largura da malha em fatias de altura, medida SÓ nos vértices do torso (hips/spine/neck)
    private static void MeasureTorso(Rig g, Vector3[] v, BoneWeight[] w)
    {
        // A vertex goes to the nearest of 24 bins between KeyH[0] and KeyH[7]. An empty or
        // near-zero bin takes the mean of the nearest measured bins on both sides, else the
        // nearest one, else 0.6 × Round.
        g.BinLo = g.KeyH[0];
        g.BinHi = g.KeyH[7];
        g.HalfW = new float[24]; g.HalfF = new float[24]; g.HalfB = new float[24];
        var seen = new bool[24];
        for (var i = 0; i < v.Length; i++)
        {
            var bone = w[i].boneIndex0; // o osso dominante diz a que peça o vértice pertence
            if (bone < 0 || bone >= g.Parts.Length) continue;
            var p = g.Parts[bone];
            if (p != Part.Hips && p != Part.Spine && p != Part.Spine1 && p != Part.Spine2 && p != Part.Neck) continue;
            var r = v[i] - g.Center;
            var bin = Mathf.Clamp(Mathf.RoundToInt((Vector3.Dot(r, g.Up) - g.BinLo) / Mathf.Max(g.BinHi - g.BinLo, 1e-5f) * (g.HalfW.Length - 1)), 0, g.HalfW.Length - 1);
            var lat = Mathf.Abs(Vector3.Dot(r, g.Lat));
            var fwd = Vector3.Dot(r, g.Fwd);
            g.HalfW[bin] = Mathf.Max(g.HalfW[bin], lat);
            // Front and back are kept apart, so a bin may have a width but no front or back.
            if (fwd > 0) g.HalfF[bin] = Mathf.Max(g.HalfF[bin], fwd); else g.HalfB[bin] = Mathf.Max(g.HalfB[bin], -fwd);
            seen[bin] = true;
        }
        var fb = g.Round * 0.6f;
        foreach (var arr in new[] { g.HalfW, g.HalfF, g.HalfB })
        {
            for (var i = 0; i < 24; i++)
            {
                if (seen[i] && arr[i] > 1e-4f) continue;
                var lo = i - 1; while (lo >= 0 && !(seen[lo] && arr[lo] > 1e-4f)) lo--;
                var hi = i + 1; while (hi < 24 && !(seen[hi] && arr[hi] > 1e-4f)) hi++;
                arr[i] = lo >= 0 && hi < 24 ? (arr[lo] + arr[hi]) * 0.5f : lo >= 0 ? arr[lo] : hi < 24 ? arr[hi] : fb;
            }
            var src = (float[])arr.Clone(); // suaviza degraus entre fatias
            for (var i = 0; i < 24; i++) arr[i] = (src[Mathf.Max(i - 1, 0)] + src[i] * 2f + src[Mathf.Min(i + 1, 23)]) * 0.25f;
        }
    }

    // curva por pontos: alturas `k` com valores `v`, suavizada entre eles
    private static float Profile(float h, float[] k, params float[] v)
    {
        // k must ascend and v must have as many entries as k; heights outside the range clamp to
        // the end values.
        if (h <= k[0]) return v[0];
        for (var i = 1; i < k.Length; i++)
            if (h <= k[i])
                return Mathf.Lerp(v[i - 1], v[i],
                    Mathf.SmoothStep(0, 1, (h - k[i - 1]) / Mathf.Max(k[i] - k[i - 1], 1e-5f)));
        return v[v.Length - 1];
    }

    // ponto ao longo do eixo de um osso até o filho: segue o deslocamento das duas juntas
    // e escala a distância radial de `start` a `peak` (em `at`) e até `end`
    private Vector3 Segment(Vector3 p, int a, int b, float start, float peak, float end, float at)
    {
        // t stays unclamped for the position along the moved axis, so points past either joint
        // extrapolate; only the radial scale uses the clamped value. at must lie strictly between
        // 0 and 1.
        var g = _rig;
        var a0 = g.J[a];
        var b0 = g.J[b];
        var a1 = a0 + g.D[a];
        var b1 = b0 + g.D[b];
        var axis = b0 - a0;
        var t = Vector3.Dot(p - a0, axis) / Mathf.Max(axis.sqrMagnitude, 1e-12f);
        var radial = p - (a0 + axis * t);
        var tt = Mathf.Clamp01(t);
        var s = tt < at
            ? Mathf.Lerp(start, peak, Mathf.SmoothStep(0, 1, tt / at))
            : Mathf.Lerp(peak, end, Mathf.SmoothStep(0, 1, (tt - at) / (1 - at)));
        return a1 + (b1 - a1) * t + radial * s;
    }

    /// <summary>
    /// Joints, directions and heights are in the body mesh's bind space. Returns null on an
    /// unreadable mesh, a bind pose count mismatch or a missing required bone.
    /// </summary>
    private Rig BuildRig(SkinnedMeshRenderer body, Mesh src)
    {
        // Sem vértice legível não há o que deformar.
        if (!src.isReadable) { Plugin.Log.LogWarning("[Corpo] malha do corpo não é legível"); return null; }
        var bones = body.bones;
        var binds = src.bindposes;
        if (binds.Length != bones.Length) return null;

        // rig resolvido POR NOME dos ossos
        var g = new Rig
        {
            Source = src,
            Bind = binds,
            BindInv = new Matrix4x4[binds.Length],
            J = new Vector3[binds.Length],
            D = new Vector3[binds.Length],
            Parts = new Part[binds.Length],
            Seg = new int[binds.Length],
            ChildOf = new int[binds.Length],
            Hips = -1,
        };
        var idx = new Dictionary<string, int>(); // 1a ocorrência de cada nome
        var tmap = new Dictionary<Transform, int>(); // 1a ocorrência de cada Transform
        for (var i = 0; i < bones.Length; i++)
        {
            g.BindInv[i] = binds[i].inverse;
            // Rest position of each joint: the translation of the inverse bind pose.
            g.J[i] = g.BindInv[i].GetColumn(3);
            if (bones[i] == null) continue; // entrada null na lista de ossos
            if (!idx.ContainsKey(bones[i].name)) idx[bones[i].name] = i;
            if (!tmap.ContainsKey(bones[i])) tmap[bones[i]] = i;
        }
        var need = new[] { "Hips", "Head", "LeftArm", "RightArm", "LeftForeArm", "RightForeArm",
            "LeftHand", "RightHand", "LeftUpLeg", "RightUpLeg", "LeftLeg", "RightLeg",
            "LeftFoot", "RightFoot", "LeftToeBase" };
        foreach (var n in need)
            if (!idx.ContainsKey(n)) { Plugin.Log.LogWarning($"[Corpo] falta o osso {n}"); return null; }
        int I(string name) => idx.TryGetValue(name, out var i) ? i : -1;

        g.Hips = I("Hips");
        g.Center = g.J[g.Hips];
        // Up runs from hips to head. Lat runs from right to left arm, flattened against Up. Fwd is
        // flipped so the left toes point forward.
        g.Up = (g.J[I("Head")] - g.J[g.Hips]).normalized;
        g.Lat = Vector3.ProjectOnPlane(g.J[I("LeftArm")] - g.J[I("RightArm")], g.Up).normalized;
        g.Fwd = Vector3.Cross(g.Lat, g.Up);
        if (Vector3.Dot(g.J[I("LeftToeBase")] - g.J[I("LeftFoot")], g.Fwd) < 0) g.Fwd = -g.Fwd;

        // altura de cada osso acima do quadril; osso que falta usa uma fração da cabeça
        float H(string nm, float frac)
        {
            var i = I(nm);
            return i < 0 ? frac * Vector3.Dot(g.J[I("Head")] - g.Center, g.Up) : Vector3.Dot(g.J[i] - g.Center, g.Up);
        }
        var head = H("Head", 1.0f);
        var neck = H("Neck", 0.82f);
        var spine2 = H("Spine2", 0.6f);
        var spine = H("Spine", 0.2f);
        var spine1 = H("Spine1", 0.4f);
        // piso ABAIXO do quadril, pra a bunda entrar no perfil
        g.KeyH = new[] { -0.6f * spine - 0.05f * head, 0, spine, (spine + spine1) * 0.5f, spine1, spine2, neck, head };
        // 0.9 × the distance between the hip joints; the unit for gaps, belly size and fallbacks.
        g.Round = (g.J[I("LeftUpLeg")] - g.J[I("RightUpLeg")]).magnitude * 0.9f;

        // cada osso pertence à peça nomeada mais próxima subindo na hierarquia
        var named = new Dictionary<int, Part>();
        void Named(string nm, Part p) { var i = I(nm); if (i >= 0) named[i] = p; }
        Named("Hips", Part.Hips);
        Named("Spine", Part.Spine); Named("Spine1", Part.Spine1); Named("Spine2", Part.Spine2);
        Named("Neck", Part.Neck); Named("Head", Part.Head);
        foreach (var s in new[] { "Left", "Right" })
        {
            // Shoulders count as Spine2, so they move with the torso.
            Named(s + "Shoulder", Part.Spine2); Named(s + "Arm", Part.UpperArm); Named(s + "ForeArm", Part.ForeArm);
            Named(s + "Hand", Part.Hand); Named(s + "UpLeg", Part.Thigh); Named(s + "Leg", Part.Shin); Named(s + "Foot", Part.Foot);
        }
        for (var i = 0; i < bones.Length; i++)
        {
            g.Seg[i] = i;
            g.Parts[i] = Part.Other;
            // A bone with no named ancestor stays Other, with its own index as Seg.
            for (var t = bones[i]; t != null; t = t.parent)
                if (tmap.TryGetValue(t, out var bi) && named.TryGetValue(bi, out var p)) { g.Parts[i] = p; g.Seg[i] = bi; break; }
        }
        for (var i = 0; i < bones.Length; i++) g.ChildOf[i] = i;

        MeasureTorso(g, src.vertices, src.boneWeights);

        // braços e pernas saem da junta com o torso: deslocados pelo que o torso mudou ali
        _rig = g;
        var sh = Shape;
        foreach (var s in new[] { "Left", "Right" })
        {
            var arm = I(s + "Arm"); var fore = I(s + "ForeArm"); var hand = I(s + "Hand");
            var up = I(s + "UpLeg"); var shin = I(s + "Leg"); var foot = I(s + "Foot");
            // Forearm and hand keep the arm's displacement. Being named bones with Seg equal to
            // themselves, the loop below skips them. The same holds for shin and foot.
            g.D[arm] = Torso(g.J[arm]) - g.J[arm]; g.D[fore] = g.D[hand] = g.D[arm];
            g.D[up] = Torso(g.J[up]) - g.J[up]; g.D[shin] = g.D[foot] = g.D[up];
            g.ChildOf[arm] = fore; g.ChildOf[fore] = hand;
            g.ChildOf[up] = shin; g.ChildOf[shin] = foot;
        }
        for (var i = 0; i < bones.Length; i++)
        {
            var p = g.Seg[i];
            if (p == i) continue;
            // ossos filhos de uma peça nomeada seguem o deslocamento dela
            if (g.Parts[i] == Part.Hand) g.D[i] = g.J[p] + g.D[p] + (g.J[i] - g.J[p]) * sh.Hand - g.J[i];
            else if (g.Parts[i] == Part.Foot) g.D[i] = g.J[p] + g.D[p] + (g.J[i] - g.J[p]) * sh.Foot - g.J[i];
            else if (g.Parts[i] == Part.UpperArm || g.Parts[i] == Part.ForeArm || g.Parts[i] == Part.Thigh || g.Parts[i] == Part.Shin)
                g.D[i] = Segment(g.J[i], p, g.ChildOf[p], 1f, 1f, 1f, 0.5f) - g.J[i];
            else g.D[i] = g.D[p]; // cabeça/pescoço/coluna: deslocado como bloco
        }

        g.ArmL = I("LeftArm");
        g.ArmR = I("RightArm");
        g.ArmRadius = MeasureArm(g, src.vertices, src.boneWeights, g.ArmL);

        // Bone with the largest displacement, or −1 when nothing moves. Deform uses it to spot
        // meshes already carrying the new bind poses.
        g.Moved = -1;
        for (var i = 0; i < binds.Length; i++)
            if (g.D[i].sqrMagnitude > 1e-10f && (g.Moved < 0 || g.D[i].sqrMagnitude > g.D[g.Moved].sqrMagnitude)) g.Moved = i;
        // rest pose NOVA: o deslocamento entra invertido no bindpose
        g.BindNew = new Matrix4x4[binds.Length];
        for (var i = 0; i < binds.Length; i++)
            g.BindNew[i] = binds[i] * Matrix4x4.Translate(-g.D[i]);

        // quanto a base do corpo desce (ou sobe) com a forma, e onde fica o chão do corpo
        var pts = src.vertices;
        var wts = src.boneWeights;
        var minBefore = float.MaxValue; var minAfter = float.MaxValue;
        for (var i = 0; i < pts.Length; i++)
        {
            var bw = wts[i];
            var after = (Map(bw.boneIndex0, pts[i]) * bw.weight0 + Map(bw.boneIndex1, pts[i]) * bw.weight1
                        + Map(bw.boneIndex2, pts[i]) * bw.weight2 + Map(bw.boneIndex3, pts[i]) * bw.weight3)
                        / Mathf.Max(bw.weight0 + bw.weight1 + bw.weight2 + bw.weight3, 1e-5f);
            minBefore = Mathf.Min(minBefore, Vector3.Dot(pts[i], g.Up));
            minAfter = Mathf.Min(minAfter, Vector3.Dot(after, g.Up));
        }
        // Measured along Up. Example: lowest point at 0 before and −0.03 after gives Drop −0.03.
        g.Drop = minAfter - minBefore; // < 0: o corpo encolheu (a base desce)
        g.Floor = minBefore - Vector3.Dot(g.Center, g.Up); // até onde o corpo desce
        return g;
    }

    private Vector3 Map(int b, Vector3 p) => Map(b, p, Vector3.zero);
    /// <summary>
    /// Where point p on bone b ends up; b outside the rig leaves p as is.
    /// </summary>
    private Vector3 Map(int b, Vector3 p, Vector3 n)
    {
        var g = _rig;
        if (b < 0 || b >= g.Parts.Length) return p;
        var sh = Shape;
        var seg = g.Seg[b];
        switch (g.Parts[b])
        {
            case Part.Hips: case Part.Spine: case Part.Spine1: case Part.Spine2: case Part.Neck:
                return Torso(p, n);
            case Part.UpperArm: return Segment(p, seg, g.ChildOf[seg], sh.Shoulder, sh.Biceps, sh.Elbow, 0.4f);
            case Part.ForeArm: return Segment(p, seg, g.ChildOf[seg], sh.Elbow, sh.ForeArm, sh.Wrist, 0.3f);
            case Part.Thigh: return Segment(p, seg, g.ChildOf[seg], sh.Hips, sh.Thigh, sh.Knee, 0.4f);
            case Part.Shin: return Segment(p, seg, g.ChildOf[seg], sh.Knee, sh.Calf, sh.Ankle, 0.35f);
            // mão/pé: escalados em torno da própria junta, que segue o braço/perna
            case Part.Hand: return g.J[seg] + g.D[seg] + (p - g.J[seg]) * sh.Hand;
            case Part.Foot: return g.J[seg] + g.D[seg] + (p - g.J[seg]) * sh.Foot;
        }
        return p + g.D[b];
    }

    // avisa uma vez por malha e motivo
    private static void Note(Mesh m, string why)
    {
        if (Noted.Add(m.name + why)) Plugin.Log.LogWarning($"[Corpo] '{m.name}' ficou como era: {why}");
    }

    // mapeia os ossos do renderer pros do corpo; osso que o corpo não tem vira EXTRA,
    // ligado ao ancestral mais próximo que ele tem. Mais de 1/4 de extras: não mexe.
    private bool MapBones(Transform[] rb, out int[] map, out bool[] extra)
    {
        // Example: 12 bones with 3 extras pass, while 4 extras fail (16 > 12). An extra with no
        // body ancestor, including a null entry, fails the whole renderer.
        map = null; extra = null;
        if (rb == null || rb.Length == 0) return false;
        var nb = _body.bones;
        var tmap = new Dictionary<Transform, int>();
        for (var i = 0; i < nb.Length; i++) if (nb[i] != null && !tmap.ContainsKey(nb[i])) tmap[nb[i]] = i;
        map = new int[rb.Length]; extra = new bool[rb.Length];
        var n = 0;
        for (var i = 0; i < rb.Length; i++)
        {
            if (rb[i] != null && tmap.TryGetValue(rb[i], out var x)) { map[i] = x; continue; }
            extra[i] = true; n++;
            map[i] = -1;
            for (var p = rb[i] != null ? rb[i].parent : null; p != null; p = p.parent)
                if (tmap.TryGetValue(p, out x)) { map[i] = x; break; }
            if (map[i] < 0) return false;
        }
        return n * 4 <= rb.Length;
    }

    // troca a malha; com Cloth, o componente é refeito copiando as propriedades dele
    private static void SetMesh(SkinnedMeshRenderer r, Mesh mesh, bool cloth = true)
    {
        // Only readable, writable, non-indexed public instance properties declared on the Cloth
        // type itself are copied, and failed reads or writes are skipped. The old component is
        // destroyed at once, before AddComponent.
        var c = cloth ? r.GetComponent("Cloth") : null;
        if (c == null) { r.sharedMesh = mesh; return; }
        var type = c.GetType();
        var keep = new List<KeyValuePair<System.Reflection.PropertyInfo, object>>();
        foreach (var p in type.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
        {
            if (!p.CanRead || !p.CanWrite || p.DeclaringType != type || p.GetIndexParameters().Length > 0) continue;
            try { keep.Add(new(p, p.GetValue(c, null))); } catch { }
        }
        var go = r.gameObject;
        Object.DestroyImmediate(c);
        r.sharedMesh = mesh;
        var nc = go.AddComponent(type);
        if (nc == null) { Plugin.Log.LogWarning("[Corpo] não deu pra refazer o pano de '" + mesh.name + "'"); return; }
        foreach (var p in keep) try { p.Key.SetValue(nc, p.Value, null); } catch { }
    }

    private void LateUpdate()
    {
        // Also runs from Magica's pre-simulation event via PushAll.
        if (_rig == null || _body == null) return;
        // ossos do corpo recebem o deslocamento da forma
        foreach (var o in _offsets) Push(o, o.Delta);
        // o quadril desce o tanto que a base do corpo desceu
        if (_hips != null && _hips.T.parent != null)
            Push(_hips, _hips.T.parent.InverseTransformVector(_body.transform.TransformVector(-_rig.Up * _rig.Drop)));
    }

    /// <summary>
    /// Adds delta on top of the position the game set this frame. Example: base y 0.10 and delta
    /// 0.02 give 0.12. If the next frame still reads 0.12, the base stays 0.10. If the animation
    /// wrote 0.15, that becomes the base, giving 0.17. The first push (Last.x is NaN) takes the
    /// whole current position as the base.
    /// </summary>
    private static void Push(Offset o, Vector3 delta)
    {
        if (o.T == null) return;
        var cur = o.T.localPosition;
        // só o eixo que o jogo mexeu vira base nova; o resto mantém a base anterior
        if (float.IsNaN(o.Last.x)) o.Base = cur;
        else
        {
            if (cur.x != o.Last.x) o.Base.x = cur.x;
            if (cur.y != o.Last.y) o.Base.y = cur.y;
            if (cur.z != o.Last.z) o.Base.z = cur.z;
        }
        o.T.localPosition = o.Base + delta;
        o.Last = o.T.localPosition;
    }

    private void OnDestroy()
    {
        // The bone map is restored and proxies reset before the cape hash is zeroed; meshes go
        // back without rebuilding Cloth.
        RestoreColliders();
        RestoreBoneMap();
        ResetProxies();
        All.Remove(this);
        Active.Remove(this);
        RestoreBones();
        if (_rig != null && Shape != null && !Shape.Neutral) ReattachCape();
        RestoreModels();
        foreach (var kv in _orig)
            if (kv.Key != null && Made.Contains(kv.Key.sharedMesh)) SetMesh(kv.Key, kv.Value, false);
        _orig.Clear();
    }
    private void RestoreModels()
    {
        foreach (var kv in _models)
            kv.Key.GetType().GetField("m_mesh").SetValue(kv.Key, kv.Value);
        _models.Clear();
    }
    // devolve só se ainda estiver na posição empurrada — se outro mod mexeu, não briga
    private void RestoreBones()
    {
        foreach (var o in _offsets)
            if (o.T != null && !float.IsNaN(o.Last.x) && (o.T.localPosition - o.Last).sqrMagnitude < 1e-12f)
                o.T.localPosition = o.Base;
        if (_hips != null && _hips.T != null && !float.IsNaN(_hips.Last.x)
            && (_hips.T.localPosition - _hips.Last).sqrMagnitude < 1e-12f)
            _hips.T.localPosition = _hips.Base;
        _offsets.Clear();
        _hips = null;
    }

    /// <summary>
    /// Each bone gets its displacement relative to its parent, in the parent's local frame, because
    /// it already rides on the parent's push. Example: parent D (0, 0.02, 0) and child D (0, 0.03,
    /// 0) push the child 0.01 along mesh Up. Bones whose parent is not a body bone get no offset;
    /// the hips height comes from _hips.
    /// </summary>
    private void BuildOffsets()
    {
        if (_rig == null) return;
        var bones = _body.bones;
        var tmap = new Dictionary<Transform, int>(); // Transform→índice, 1a ocorrência
        for (var i = 0; i < bones.Length; i++) if (bones[i] != null && !tmap.ContainsKey(bones[i])) tmap[bones[i]] = i;
        for (var i = 0; i < bones.Length; i++)
        {
            int p;
            if (bones[i] == null || bones[i].parent == null || !tmap.TryGetValue(bones[i].parent, out p)) continue;
            var d = _rig.Bind[p].MultiplyVector(_rig.D[i] - _rig.D[p]);
            if (d.sqrMagnitude > 1e-12f) _offsets.Add(new Offset { T = bones[i], Delta = d });
        }
        // Only when Drop is noticeable. The hips' parent is used unless it is this object.
        if (_rig.Hips >= 0 && bones[_rig.Hips] != null && Mathf.Abs(_rig.Drop) > 1e-5f)
        {
            var hips = bones[_rig.Hips].parent;
            _hips = new Offset { T = hips != null && hips != transform ? hips : bones[_rig.Hips] };
        }
    }

    private void ApplyMeshes()
    {
        // renderer por renderer: cada malha é lida pelos ossos do corpo; ossos que o corpo não tem
        // entram como EXTRAS, deslocados pelo osso mais próximo da ligação
        var made = false;
        foreach (var r in GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            var orig = r.sharedMesh;
            if (orig == null || Made.Contains(orig)) continue;
            var cloth = r.GetComponent("Cloth");
            // With a neutral shape only the body is deformed.
            if (r != _body && Shape.Neutral) continue;
            if (r != _body && UnderCloth(r)) continue; // item com pano do Magica: segue pelos proxies
            if (!MapBones(r.bones, out var map, out var extra)) continue;
            var anyExtra = false;
            foreach (var e in extra) anyExtra |= e;
            var isCape = cloth != null | anyExtra;
            // The key combines the original mesh, body source, shape and cape flag. A failed
            // deform is cached as null and not retried until trimmed.
            var key = orig.GetInstanceID() + "|" + _rig.Source.GetInstanceID() + "|" + Shape.Key + (isCape ? "|capa" : "");
            if (!Cache.TryGetValue(key, out var mesh))
            {
                mesh = Deform(orig, isCape, map, extra);
                Cache[key] = mesh;
                if (mesh != null) { Made.Add(mesh); made = true; }
            }
            // malha que não dá pra deformar fica como está
            if (mesh == null) continue;
            if (!_orig.ContainsKey(r)) _orig[r] = orig;
            SetMesh(r, mesh);
            // o corpo também é lido de m_models: aponta pra malha nova
            if (r == _body) SwapModel(orig, mesh);
        }
        // Trims only when this pass created a mesh; meshes in use stay, so the cache may remain
        // above the limit.
        if (made && Cache.Count > CacheLimit) TrimCache();
    }

    // Despeja malha que ninguém mais usa. Malha em uso por qualquer shaper fica.
    private static void TrimCache()
    {
        // Usage is gathered from every live shaper, m_models included. Null entries are dropped
        // too, so their meshes are tried again. Object.Destroy takes effect at the end of the
        // frame.
        var used = new HashSet<Mesh>();
        foreach (var s in All)
        {
            if (s == null) continue;
            foreach (var r in s.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (r != null && r.sharedMesh != null) used.Add(r.sharedMesh);
            foreach (var kv in s._models)
                if (kv.Key.GetType().GetField("m_mesh").GetValue(kv.Key) is Mesh mh) used.Add(mh);
        }
        var drop = new List<string>();
        foreach (var kv in Cache)
            if (kv.Value == null || !used.Contains(kv.Value)) drop.Add(kv.Key);
        foreach (var k in drop)
        {
            var m = Cache[k];
            Cache.Remove(k);
            if (m == null) continue;
            Made.Remove(m);
            Object.Destroy(m);
        }
    }

    // só o m_models deste personagem
    private void SwapModel(Mesh orig, Mesh made)
    {
        // Every m_models entry holding the original gets the new mesh, with the original kept for
        // RestoreModels.
        if (!(Models?.GetValue(_vis) is System.Array tbl)) return;
        foreach (var m in tbl)
        {
            var f = m?.GetType().GetField("m_mesh");
            if (f == null) continue;
            if (!(f.GetValue(m) is Mesh om) || om != orig) continue;
            f.SetValue(m, made);
            _models.Add(new KeyValuePair<object, Mesh>(m, orig));
        }
    }

    // 1 se o osso mapeado é da cabeça
    private float HeadW(int[] map, int i)
    {
        var b = B(map, i);
        return b >= 0 && _rig.Parts[b] == Part.Head ? 1f : 0f;
    }

    private static Vector3 Skin(Matrix4x4[] M, BoneWeight bw, Vector3 p, bool dir)
    {
        // Indices past the matrix array leave p unchanged, and zero total weight returns p. dir
        // transforms as a direction.
        Vector3 P(int i) => i < M.Length ? (dir ? M[i].MultiplyVector(p) : M[i].MultiplyPoint3x4(p)) : p;
        var w = bw.weight0 + bw.weight1 + bw.weight2 + bw.weight3;
        if (w < 1e-5f) return p;
        return (P(bw.boneIndex0) * bw.weight0 + P(bw.boneIndex1) * bw.weight1 + P(bw.boneIndex2) * bw.weight2 + P(bw.boneIndex3) * bw.weight3) / w;
    }

    private static bool Close(Matrix4x4 a, Matrix4x4 b)
    {
        for (var i = 0; i < 16; i++)
            if (Mathf.Abs(a[i] - b[i]) > 1e-4f) return false;
        return true;
    }

    // o tronco: largura, frente e costas escaladas por perfis de altura
    private Vector3 Torso(Vector3 p) => Torso(p, Vector3.zero);
    /// <summary>
    /// Example: a side vertex at x = hw = 0.15 with its normal along Lat and sx 1.2. The 40%
    /// scaling gives 0.012 and the normal push 0.2 × 0.15 × 0.6 gives 0.018, together the full
    /// 0.03.
    /// </summary>
    private Vector3 Torso(Vector3 p, Vector3 n)
    {
        var g = _rig;
        var sh = Shape;
        var rel = p - g.Center;
        var x = Vector3.Dot(rel, g.Lat);
        var z = Vector3.Dot(rel, g.Fwd);
        var h = Vector3.Dot(rel, g.Up);
        var k = g.KeyH;
        var sx = Profile(h, k, sh.Hips, sh.Hips, sh.Waist, sh.Waist, (sh.Waist + sh.Chest) * 0.5f, sh.Chest, 1f, 1f);
        var sz = Profile(h, k, sh.FrontLow, sh.FrontHips, (1f + sh.Belly) * 0.5f, sh.Belly, (sh.Belly + sh.ChestFront) * 0.5f, sh.ChestFront, 1f, 1f);
        var bk = Profile(h, k, sh.Butt, sh.Butt, sh.Back, sh.Back, sh.Back, sh.Back, 1f, 1f);
        // com normal por vértice, a escala da posição entra só em 40%; o resto vem do empurrão pela normal
        var hasN = n.sqrMagnitude > 0.25f;
        var damp = hasN ? 0.4f : 1f;
        var r = p + g.Lat * (x * (sx - 1) * damp) + g.Fwd * (z * ((z > 0 ? sz : bk) - 1) * damp);

        var normalLat = 0f; var normalFwd = 0f;
        if (hasN)
        {
            normalLat = Vector3.Dot(n, g.Lat);
            normalFwd = Vector3.Dot(n, g.Fwd);
            HalfSize(h, out var hw, out var hf, out var hb);
            var side = normalFwd > 0 ? hf : hb;
            var depthScale = normalFwd > 0 ? sz : bk;
            r += (g.Lat * (normalLat * (sx - 1) * hw) + g.Fwd * (normalFwd * (depthScale - 1) * side)) * 0.6f;
        }
        // barriga saliente: empurra pra frente numa faixa de altura em volta da cintura
        if (sh.BellyOut > 0)
        {
            // A Gaussian in height around KeyH[3] and in width over 0.75 × Round, ramping from 0.2
            // × Round behind the centre to full at 0.6 × Round in front. It peaks at BellyOut ×
            // Round.
            var den = Mathf.Max(k[4] - k[1], 1e-4f) * 0.6f;
            var bv = (h - k[3]) / den;
            var cv = x / (0.75f * g.Round);
            var front = Mathf.SmoothStep(0f, 1f, (z + 0.2f * g.Round) / (0.8f * g.Round)); // só na frente
            var m = sh.BellyOut * g.Round * Mathf.Exp(-bv * bv) * Mathf.Exp(-cv * cv) * front;
            var nn = g.Fwd; // frente pura quando falta a normal
            if (hasN)
            {
                var dir = g.Lat * normalLat + g.Fwd * Mathf.Max(normalFwd, 0f);
                if (dir.sqrMagnitude > 1e-6f) nn = (g.Fwd * 0.6f + dir.normalized * 0.4f).normalized;
            }
            r += nn * m;
        }
        return r;
    }

    /// <summary>
    /// Vectors are in the body mesh's bind space. J holds rest joints and D per-bone displacement.
    /// Seg is the nearest named ancestor, and ChildOf the next limb joint, otherwise itself.
    /// </summary>
    private class Rig
    {
        internal Mesh Source;
        internal Matrix4x4[] Bind;
        internal Matrix4x4[] BindNew;
        internal Matrix4x4[] BindInv;
        internal Vector3[] J;
        internal Vector3[] D;
        internal Part[] Parts;
        internal int[] Seg;
        internal int[] ChildOf;
        internal Vector3 Up;
        internal Vector3 Lat;
        internal Vector3 Fwd;
        internal Vector3 Center;
        internal float[] KeyH;
        internal float Round;
        internal float Floor;
        internal float[] HalfW;
        internal float[] HalfF;
        internal float[] HalfB;
        internal float BinLo;
        internal float BinHi;
        internal float ArmRadius;
        internal float Drop;
        internal int Hips;
        internal int Moved;
        internal int ArmL = -1;
        internal int ArmR = -1;
    }

    private class Offset
    {
        internal Transform T;
        internal Vector3 Delta;
        internal Vector3 Base;
        /// <summary>
        /// NaN in x marks a bone not pushed yet.
        /// </summary>
        internal Vector3 Last = new Vector3(float.NaN, 0f, 0f);
    }

    private enum Part
    {
        Other = 0,
        Hips = 1,
        Spine = 2,
        Spine1 = 3,
        Spine2 = 4,
        Neck = 5,
        Head = 6,
        UpperArm = 7,
        ForeArm = 8,
        Hand = 9,
        Thigh = 10,
        Shin = 11,
        Foot = 12,
    }
}
