/*
 * The start: a console host that plays the game's, the engine's and the loader's part for the zone
 * meter, and no more. Usage: host|client X,Z:KILLS [X,Z:KILLS ...]
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using StarLevelSystem;
using StarLevelSystem.Data;
using SyneNex;
using UnityEngine;
using UnityEngine.Rendering;

namespace Example
{
    /// <summary>
    /// One machine of the game: its GameObject, network and, unless it is a dedicated server, its
    /// player, HUD and minimap.
    /// </summary>
    public class Side
    {
        public readonly GameObject m_go = new GameObject();
        public readonly ZNet m_net;
        public ZRoutedRpc m_rpc;
        public Player m_player;
        public Hud m_hud;
        public Minimap m_map;

        public Side(long uid, bool server, bool dedicated)
        {
            m_net = new ZNet { m_isServer = server, m_isDedicated = dedicated };
            m_rpc = new ZRoutedRpc(uid);
        }

        /// <summary>
        /// The loader's part: a dedicated server runs headless.
        /// </summary>
        public T Load<T>() where T : BaseUnityPlugin, new()
        {
            SystemInfo.graphicsDeviceType = m_net.m_isDedicated ? GraphicsDeviceType.Null : GraphicsDeviceType.Direct3D11;
            return m_go.AddComponent<T>();
        }

        /// <summary>
        /// The local player at a position, with the small minimap in the top-right corner of a
        /// 1920x1080 screen.
        /// </summary>
        public void AddPlayer(Vector3 position)
        {
            m_player = new GameObject().AddComponent<Player>();
            m_player.transform.position = position;
            m_hud = new Hud();
            m_map = new Minimap { m_mode = Minimap.MapMode.Small };
            m_map.m_mapImageSmall.rectTransform.rect = new Rect(1710, 870, 200, 200);
        }

        /// <summary>
        /// The engine's part: this side's instances are the current ones while it runs, calls that
        /// reached it are handled, then Update and OnGUI run.
        /// </summary>
        public void Frame()
        {
            ZNet.instance = m_net;
            ZRoutedRpc.instance = m_rpc;
            Player.m_localPlayer = m_player;
            Hud.instance = m_hud;
            Minimap.instance = m_map;
            m_rpc.Deliver();
            m_go.RunFrame();
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            var spots = new List<Vector3>();
            var kills = new List<int>();
            for (int i = 1; i < args.Length; i++)
            {
                string[] p = args[i].Split(':', ',');
                float x, z;
                int k;
                if (p.Length != 3 || !float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                    || !float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out z) || !int.TryParse(p[2], out k))
                    return Usage();
                spots.Add(new Vector3(x, 0, z));
                kills.Add(k);
            }
            if (spots.Count == 0 || (args[0] != "host" && args[0] != "client")) return Usage();
            bool host = args[0] == "host";

            Screen.height = 1080;
            var server = new Side(1, true, !host);
            server.Load<ZoneMod>();
            for (int i = 0; i < spots.Count; i++)
                for (int k = 0; k < kills[i]; k++) ZoneScaleSystemData.RecordKill(spots[i]);
            server.Load<Plugin>();

            Side client = null;
            if (host) server.AddPlayer(spots[0]);
            else
            {
                client = new Side(2, false, false);
                client.m_net.m_serverPeer = new ZNetPeer { m_uid = 1, m_ready = true };
                client.Load<Plugin>();
                client.AddPlayer(spots[0]);
            }
            // Remote peers are uid 2, 3, ...: the host's own player is not one of them, a client is.
            int first = host ? 1 : 0;
            for (int i = first; i < spots.Count; i++)
                server.m_net.m_peers.Add(new ZNetPeer { m_uid = 2 + i - first, m_refPos = spots[i], m_ready = true });

            // One game second a frame, until the server has sent twice at the default SendInterval.
            for (int t = 0; t <= 4; t++)
            {
                Time.time = t;
                server.Frame();
                if (client != null) client.Frame();
            }
            return 0;
        }

        private static int Usage()
        {
            Console.WriteLine("usage: dotnet run --project example -- host|client X,Z:KILLS [X,Z:KILLS ...]");
            return 2;
        }
    }
}
