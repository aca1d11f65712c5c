/*
 * Stand-in for the game's own classes: the network (ZNet, its peers, routed calls and packages), the
 * local player, the HUD and the minimap. Only the members that the plug-in, the example host and the
 * tests call. ZRoutedRpc is the network: each one has a peer uid, and a routed call goes to the one
 * with the addressed uid in this process, to run when that side calls Deliver in its frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

public class ZNet
{
    public static ZNet instance;

    public bool m_isServer;
    public bool m_isDedicated;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public ZNetPeer m_serverPeer;

    public bool IsServer() { return m_isServer; }
    public bool IsDedicated() { return m_isDedicated; }
    public List<ZNetPeer> GetPeers() { return m_peers; }
    public ZNetPeer GetServerPeer() { return m_serverPeer; }
}

public class ZNetPeer
{
    public long m_uid;
    public Vector3 m_refPos;
    public bool m_ready;

    public bool IsReady() { return m_ready; }
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public void Write(int data) { m_writer.Write(data); }
    public void Write(byte data) { m_writer.Write(data); }
    // A read past the end throws EndOfStreamException, as a truncated package does in the game.
    public int ReadInt() { return m_reader.ReadInt32(); }
    public byte ReadByte() { return m_reader.ReadByte(); }
    public int GetPos() { return (int)m_stream.Position; }
    public int Size() { return (int)m_stream.Length; }
    public byte[] GetArray() { return m_stream.ToArray(); }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    // Every side in this process, by its peer uid.
    private static readonly Dictionary<long, ZRoutedRpc> s_sides = new Dictionary<long, ZRoutedRpc>();

    private readonly long m_uid;
    private readonly Dictionary<string, Action<long, object>> m_handlers = new Dictionary<string, Action<long, object>>();
    private readonly Queue<Action> m_inbox = new Queue<Action>();

    public ZRoutedRpc(long uid)
    {
        m_uid = uid;
        s_sides[uid] = this;
    }

    public void Register<T>(string name, Action<long, T> handler)
    {
        m_handlers[name] = (sender, arg) => handler(sender, (T)arg);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        ZRoutedRpc target;
        // Sent as bytes, so the receiver reads its own copy from the start.
        var copy = new ZPackage(((ZPackage)parameters[0]).GetArray());
        if (!s_sides.TryGetValue(targetPeerID, out target))
        {
            Console.WriteLine("ZRoutedRpc: " + methodName + " to uid " + targetPeerID + " (" + copy.Size() + " bytes): no receiver here");
            return;
        }
        long sender = m_uid;
        target.m_inbox.Enqueue(() =>
        {
            Action<long, object> handler;
            if (target.m_handlers.TryGetValue(methodName, out handler)) handler(sender, copy);
        });
    }

    /// <summary>
    /// Runs the calls that arrived since the last frame, each with the handler registered now.
    /// </summary>
    public void Deliver()
    {
        while (m_inbox.Count > 0) m_inbox.Dequeue()();
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
}

public class Hud
{
    public static Hud instance;
    public static bool s_userHidden;

    public static bool IsUserHidden() { return s_userHidden; }
}

public class Minimap
{
    public enum MapMode { None, Small, Large }

    public static Minimap instance;
    public MapMode m_mode;
    public RawImage m_mapImageSmall = new RawImage();
}
