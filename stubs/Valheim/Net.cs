// Stand-in for the game (Valheim): the network object (ZDO) and a client's view of it (ZNetView).
using System.Collections.Generic;
using UnityEngine;

// One object's replicated data. Every client's view of the object holds this same instance: the
// stand-in's replication, so what the owner sets is what the others read.
public class ZDO
{
    private readonly Dictionary<string, string> m_strings = new Dictionary<string, string>();
    internal long m_owner;

    internal ZDO(long owner) { m_owner = owner; }

    public string GetString(string name, string defaultValue = "") => m_strings.TryGetValue(name, out string v) ? v : defaultValue;

    public void Set(string name, string value) => m_strings[name] = value;
}

// A client's view of a network object: the client owns it when the ZDO's owner is its peer.
public class ZNetView : MonoBehaviour
{
    internal const long LocalPeer = 1, RemotePeer = 2;
    internal ZDO m_zdo;
    internal long m_peerID;

    public bool IsValid() => m_zdo != null;

    public ZDO GetZDO() => m_zdo;

    public bool IsOwner() => m_zdo != null && m_zdo.m_owner == m_peerID;
}
