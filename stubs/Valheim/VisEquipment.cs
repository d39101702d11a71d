// Stand-in for the game (Valheim): VisEquipment, what a character shows: its body model and the items
// it wears, attached to the body's bones each frame.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using MagicaCloth2;
using UnityEngine;

/// <summary>
/// Each Update applies the selected body model, then compares each slot's item-name hash with the
/// hash of the piece shown and rebuilds only a slot that changed. Chest and helmet are skinned
/// straight onto the body's bones through the name map built in Awake, so the body's bones must
/// exist before Awake runs. The cape gets its own placeholder skeleton, which SetupCloth rebinds
/// onto the body's bones. SetupCloth remembers the children it moves, so Remove can destroy them
/// along with the item.
/// </summary>
public class VisEquipment : MonoBehaviour
{
    [Serializable]
    public class PlayerModel
    {
        public Mesh m_mesh;
    }

    public SkinnedMeshRenderer m_bodyModel;
    public PlayerModel[] m_models = new PlayerModel[0];
    public ColliderComponent[] m_clothColliders = new ColliderComponent[0];
    [SerializeField] private int m_modelIndex = 0;
    private int m_currentModelIndex = -1;
    private Dictionary<string, Transform> m_boneMap = new Dictionary<string, Transform>();
    private string m_chestItem = "", m_helmetItem = "", m_shoulderItem = "";
    private int m_currentChestItemHash, m_currentHelmetItemHash, m_currentShoulderItemHash;
    private GameObject m_chestItemInstance, m_helmetItemInstance, m_shoulderItemInstance;
    // The cloth bones SetupCloth moved onto the body, removed with their item.
    private readonly Dictionary<GameObject, List<Transform>> m_clothBones = new Dictionary<GameObject, List<Transform>>();

    private void Awake()
    {
        if (m_bodyModel == null) return;
        foreach (Transform bone in m_bodyModel.bones) m_boneMap[bone.name] = bone;
    }

    private void Update() => UpdateVisuals();

    public void SetChestItem(string name) => m_chestItem = name ?? "";

    public void SetHelmetItem(string name) => m_helmetItem = name ?? "";

    public void SetShoulderItem(string name) => m_shoulderItem = name ?? "";

    internal void CopyItems(VisEquipment from)
    {
        m_chestItem = from.m_chestItem;
        m_helmetItem = from.m_helmetItem;
        m_shoulderItem = from.m_shoulderItem;
    }

    private void UpdateVisuals()
    {
        if (m_bodyModel == null) return;
        if (m_currentModelIndex != m_modelIndex && m_modelIndex >= 0 && m_modelIndex < m_models.Length)
        {
            m_currentModelIndex = m_modelIndex;
            m_bodyModel.sharedMesh = m_models[m_modelIndex].m_mesh;
        }
        SetChestEquipped(StableHash(m_chestItem));
        SetHelmetEquipped(StableHash(m_helmetItem));
        SetShoulderEquipped(StableHash(m_shoulderItem));
    }

    // Each returns whether the piece changed: a hash other than the current one replaces the piece.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SetChestEquipped(int hash)
        => Equip(ref m_currentChestItemHash, ref m_chestItemInstance, hash, () => AttachArmor(m_chestItem, BodyKit.Chest));

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SetHelmetEquipped(int hash)
        => Equip(ref m_currentHelmetItemHash, ref m_helmetItemInstance, hash, () => AttachArmor(m_helmetItem, BodyKit.Helmet));

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SetShoulderEquipped(int hash)
        => Equip(ref m_currentShoulderItemHash, ref m_shoulderItemInstance, hash, () => AttachCape(m_shoulderItem));

    private bool Equip(ref int current, ref GameObject instance, int hash, Func<GameObject> attach)
    {
        if (current == hash) return false;
        current = hash;
        Remove(ref instance);
        if (hash != 0) instance = attach();
        return true;
    }

    private void Remove(ref GameObject instance)
    {
        if (instance == null) return;
        if (m_clothBones.Remove(instance, out List<Transform> moved))
            foreach (Transform t in moved)
                if (t != null) DestroyImmediate(t.gameObject);
        DestroyImmediate(instance);
        instance = null;
    }

    // Skinned to the body's bones, bound by name.
    private GameObject AttachArmor(string name, Mesh mesh)
    {
        Transform item = BodyKit.Node(name, m_bodyModel.transform.parent, Vector3.zero);
        SkinnedMeshRenderer r = item.gameObject.AddComponent<SkinnedMeshRenderer>();
        Transform[] bones = m_bodyModel.bones;
        for (int i = 0; i < bones.Length; i++) bones[i] = m_boneMap[bones[i].name];
        r.bones = bones;
        r.rootBone = m_bodyModel.rootBone;
        r.sharedMesh = mesh;
        return item.gameObject;
    }

    // A cloth cape with its own skeleton: placeholders named like body bones, and two cape bones under "Spine2".
    private GameObject AttachCape(string name)
    {
        Transform item = BodyKit.Node(name, m_bodyModel.transform.parent, Vector3.zero);
        item.gameObject.AddComponent<MagicaCloth>();
        Transform spine = BodyKit.Node("Spine2", item, BodyKit.Joint("Spine2"));
        Transform[] bones =
        {
            spine, BodyKit.Node("LeftShoulder", item, BodyKit.Joint("LeftShoulder")), BodyKit.Node("RightShoulder", item, BodyKit.Joint("RightShoulder")),
            BodyKit.Node("Cape_1", spine, new Vector3(0f, -0.16f, -0.16f)), BodyKit.Node("Cape_2", spine, new Vector3(0f, -0.58f, -0.2f))
        };
        SkinnedMeshRenderer r = item.gameObject.AddComponent<SkinnedMeshRenderer>();
        r.bones = bones;
        r.rootBone = spine;
        r.sharedMesh = BodyKit.Cape(bones, item);
        SetupCloth(item.gameObject);
        return item.gameObject;
    }

    // Binds a cloth item to the bones in m_boneMap: a placeholder's children move under the mapped bone and
    // renderer entries on the placeholder point at it; entries already replaced are left as they are.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupCloth(GameObject item)
    {
        List<Transform> moved = new List<Transform>();
        SkinnedMeshRenderer[] renderers = item.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        foreach (Transform t in item.GetComponentsInChildren<Transform>(true))
        {
            if (!m_boneMap.TryGetValue(t.name, out Transform bone) || bone == null || bone == t) continue;
            foreach (Transform child in t)
            {
                child.SetParent(bone, false);
                moved.Add(child);
            }
            foreach (SkinnedMeshRenderer r in renderers)
            {
                Transform[] bones = r.bones;
                int n = 0;
                for (int i = 0; i < bones.Length; i++)
                    if (bones[i] == t) { bones[i] = bone; n++; }
                if (n > 0) r.bones = bones;
            }
        }
        m_clothBones[item] = moved;
    }

    // A stable string hash (0 for no item).
    private static int StableHash(string s)
    {
        if (string.IsNullOrEmpty(s)) return 0;
        int h = 5381;
        unchecked { foreach (char c in s) h = ((h << 5) + h) ^ c; }
        return h != 0 ? h : 1;
    }
}
