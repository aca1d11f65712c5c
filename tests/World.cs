using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Example;
using SyneNex;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Each test starts from the state a fresh game process has, and sees what the stand-ins print.
    /// </summary>
    public abstract class World : IDisposable
    {
        protected const string Cfg = "BepInEx/config/" + Plugin.Guid + ".cfg";
        private readonly StringWriter m_out = new StringWriter();
        private readonly TextWriter m_console = Console.Out;

        protected World()
        {
            foreach (var f in typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                if (!f.IsLiteral && !f.IsInitOnly)
                    f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
            typeof(Plugin).GetField("s_level", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, -1);
            typeof(Plugin).GetField("s_stamp", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, -100f);
            Time.time = 0;
            Screen.height = 1080;
            Hud.s_userHidden = false;
            Console.SetOut(m_out);
        }

        public void Dispose()
        {
            Console.SetOut(m_console);
            if (File.Exists(Cfg)) File.Delete(Cfg);
        }

        protected string Output { get { return m_out.ToString(); } }

        protected static void WriteCfg(string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Cfg));
            File.WriteAllText(Cfg, text);
        }

        protected static int Count(string text, string part)
        {
            return text.Split(part).Length - 1;
        }

        /// <summary>
        /// A client, peer uid 2 of server uid 1, with its player, HUD and small minimap.
        /// </summary>
        protected static Side Client()
        {
            var client = new Side(2, false, false);
            client.m_net.m_serverPeer = new ZNetPeer { m_uid = 1, m_ready = true };
            client.Load<Plugin>();
            client.AddPlayer(new Vector3(0, 0, 0));
            return client;
        }

        protected static void Frame(Side side, float time)
        {
            Time.time = time;
            side.Frame();
        }

        /// <summary>
        /// Sends the meter's package as server uid 1 would, with the given ints and optional trailing bytes.
        /// </summary>
        protected static void Send(long to, int[] ints, params byte[] bytes)
        {
            var pkg = new ZPackage();
            foreach (int i in ints) pkg.Write(i);
            foreach (byte b in bytes) pkg.Write(b);
            new ZRoutedRpc(1).InvokeRoutedRPC(to, "VZM_Zone", pkg);
        }

        /// <summary>
        /// A peer's own network, recording each meter package it handles as sender, level, kills, per, version.
        /// </summary>
        protected static List<long[]> Listen(long uid, out ZRoutedRpc rpc)
        {
            var got = new List<long[]>();
            rpc = new ZRoutedRpc(uid);
            rpc.Register<ZPackage>("VZM_Zone", (sender, p) => got.Add(new long[] { sender, p.ReadInt(), p.ReadInt(), p.ReadInt(), p.ReadByte() }));
            return got;
        }
    }
}
