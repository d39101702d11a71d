// Stand-in for the game (Valheim): Character, the Player as the game spawns it (locally or as another
// client's view) and the Ragdoll its death leaves.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    [SerializeField] private GameObject m_visual;
    protected ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_visual == null) m_visual = transform.Find("Visual")?.gameObject;
    }
}

public class Player : Character
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    private Ragdoll m_ragdoll;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        base.Awake();
        if (m_nview.IsValid() && m_nview.IsOwner()) m_localPlayer = this;
    }

    // Stand-in only: the local player, owner of a new ZDO.
    public static Player SpawnLocal() => Spawn(new ZDO(ZNetView.LocalPeer), ZNetView.LocalPeer);

    // Stand-in only: a second client's view (not owner) of the player whose ZDO this is.
    public static Player SpawnRemote(ZDO zdo) => Spawn(zdo, ZNetView.RemotePeer);

    // Built inactive, then activated: every component exists before the Awakes run, as with a prefab.
    private static Player Spawn(ZDO zdo, long peer)
    {
        GameObject root = new GameObject("Player");
        root.SetActive(false);
        ZNetView nview = root.AddComponent<ZNetView>();
        nview.m_zdo = zdo;
        nview.m_peerID = peer;
        Player player = root.AddComponent<Player>();
        BodyKit.Dress(root.AddComponent<VisEquipment>(), BodyKit.Node("Visual", root.transform, Vector3.zero));
        root.SetActive(true);
        return player;
    }

    // Stand-in only: the game's death path.
    public void Die() => CreateDeathEffects();

    // The ragdoll at the player's place, wearing what the player wears; its body node holds body and skeleton.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateDeathEffects()
    {
        GameObject root = new GameObject("Player_ragdoll");
        root.SetActive(false);
        root.transform.position = transform.position;
        root.transform.rotation = transform.rotation;
        ZNetView nview = root.AddComponent<ZNetView>();
        nview.m_zdo = new ZDO(m_nview.m_peerID);
        nview.m_peerID = m_nview.m_peerID;
        VisEquipment vis = root.AddComponent<VisEquipment>();
        m_ragdoll = root.AddComponent<Ragdoll>();
        BodyKit.Dress(vis, BodyKit.Node("Body", root.transform, Vector3.zero));
        vis.CopyItems(GetComponent<VisEquipment>());
        root.SetActive(true);
    }

    private Ragdoll GetRagdoll() => m_ragdoll;
}

public class Ragdoll : MonoBehaviour
{
    public float m_ttl = 60f;
    private ZNetView m_nview;
    private float m_removeAt;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_removeAt = Time.time + m_ttl;
    }

    // The owner removes the body once its time is up.
    private void Update()
    {
        if (m_nview != null && m_nview.IsOwner() && Time.time >= m_removeAt) Destroy(gameObject);
    }
}
