/*
 * Reads each player's zone level and total kill count from a zone-scaling assembly found by
 * reflection, and lays a labelled progress bar under the small minimap. On the server it sends
 * each peer a small routed RPC package. Clients copy a received package into shared static fields,
 * and a listen host fills those fields directly for its own player. The fields s_level, s_kills,
 * s_per and s_stamp hand the data from the receive path to drawing. Update enables MeterGui only
 * while that data is at most 30 seconds old, and MeterGui's OnGUI calls Draw.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;

namespace SyneNex
{
    [BepInPlugin(Guid, "SyneNex", Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "fentetor.draravo.zonemeter";
        public const string Version = "1.0.6";

        /// <summary>
        /// Routed RPC name used both for sending in ServerTick and for the receiver registration in
        /// Update, so both sides must agree on it.
        /// </summary>
        private const string Rpc = "VZM_Zone";

        /// <summary>
        /// Bound in Awake and static so that Draw, which runs from MeterGui, can read them.
        /// </summary>
        internal static ConfigEntry<bool> Show;
        internal static ConfigEntry<float> Scale;
        internal static ConfigEntry<float> SendInterval;
        internal static ConfigEntry<int> OffsetY;

        /// <summary>
        /// -1 means no zone data has arrived yet; Update and Draw treat any negative level as
        /// nothing to show.
        /// </summary>
        private static int s_level = -1;
        private static int s_kills;
        private static int s_per;
        /// <summary>
        /// Time.time of the last accepted update; starting at -100 makes the 30-second freshness
        /// test fail until real data arrives.
        /// </summary>
        private static float s_stamp = -100;
        private static int s_ring;

        /// <summary>
        /// LookUp searches only once per process, even after a failure; a failure leaves s_getZone
        /// null, which ServerTick reads as the feature being idle.
        /// </summary>
        private static bool s_lookedUp;
        private static MethodInfo s_getZone;
        private static PropertyInfo s_zoneLevel;
        private static PropertyInfo s_zoneKills;
        private static ConfigEntry<int> s_perCfg;
        private static ConfigEntry<bool> s_enabledCfg;
        private static ConfigEntry<bool> s_distCfg;
        private static FieldInfo s_bandsField;
        /// <summary>
        /// Earliest Time.time for the next server send.
        /// </summary>
        private float m_next;

        private static Texture2D s_round;
        /// <summary>
        /// Stays null on headless builds, so Update skips the enable logic there.
        /// </summary>
        private MeterGui m_gui;

        /// <summary>
        /// The ZRoutedRpc instance the receiver was registered on; any different instance triggers
        /// a fresh registration.
        /// </summary>
        private static ZRoutedRpc s_registeredOn;
        /// <summary>
        /// One-time log flags, so only the first packet received or sent is reported.
        /// </summary>
        private static bool s_gotFirst;
        private static bool s_sentFirst;
        internal static ManualLogSource Log;

        /// <summary>
        /// Written as a trailing byte after the three ints; OnZone warns once when a server sends a
        /// higher number.
        /// </summary>
        internal const int PacketVersion = 1;

        // Set while another renderer draws the meter; then ours yields -
        // one meter, not two.
        public static bool ExternalRenderer;
        /// <summary>
        /// Each of these flags limits its warning to a single log entry.
        /// </summary>
        private static bool s_badPacket;
        private static bool s_badValues;
        private static bool s_senderLogged;

        private void Awake()
        {
            Log = Logger;
            Show = Config.Bind("Meter", "Show", true, "Draw the zone meter under the minimap.");
            Scale = Config.Bind("Meter", "Scale", 1f, "Size of the meter.");
            OffsetY = Config.Bind("Meter", "OffsetY", 6, "Pixels below the minimap.");
            SendInterval = Config.Bind("Server", "SendInterval", 4f,
                "Server: seconds between zone updates sent to each player.");

            // Headless never renders; everything else gets the renderer. It
            // only paints while the minimap is shown - the game hides it on
            // the HUD toggle - so the meter goes with it.
            if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                // Added disabled; Update turns it on only when there is something to draw.
                m_gui = gameObject.AddComponent<MeterGui>();
                m_gui.enabled = false;
            }
        }

        private void Update()
        {
            if (m_gui != null)
            {
                // Mirrors the first checks in Draw, so OnGUI does not run at all while nothing
                // could be drawn.
                bool want = Show.Value && !ExternalRenderer && s_level >= 0
                            && Time.time - s_stamp <= 30 && Player.m_localPlayer != null;
                if (m_gui.enabled != want) m_gui.enabled = want;
            }

            var net = ZNet.instance;
            if (net == null) return;

            if (net.IsServer())
            {
                if (Time.time < m_next) return;
                // Mathf.Max keeps at least one second between sends; for example, SendInterval 0.2
                // still sends once per second.
                m_next = Time.time + Mathf.Max(1f, SendInterval.Value);
                ServerTick();
            }
            else if (ZRoutedRpc.instance != null && !ReferenceEquals(s_registeredOn, ZRoutedRpc.instance))
            {
                // Stored before Register so each instance gets exactly one handler; s_gotFirst is
                // reset so the first packet on this instance is logged again.
                s_registeredOn = ZRoutedRpc.instance;
                s_gotFirst = false;
                ZRoutedRpc.instance.Register<ZPackage>(Rpc, OnZone);
                Log.LogInfo("Zone meter: receiver registered.");
            }
        }

        // StarLevelSystem maintains its own zone overflow levels.

        private static void LookUp()
        {
            if (s_lookedUp) return;
            // Marked done before searching, so an exception inside is not retried on every server
            // tick.
            s_lookedUp = true;
            try
            {
                Assembly sls = null;
                // Matched by simple assembly name, so no compile-time reference to that assembly
                // is needed.
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                    if (a.GetName().Name == "StarLevelSystem") { sls = a; break; }

                if (sls == null) { Log.LogInfo("StarLevelSystem not present; zone meter idle."); return; }

                var data = sls.GetType("StarLevelSystem.Data.ZoneScaleSystemData");
                // The '+' is reflection syntax for a nested type, ZoneData inside DataObjects.
                var zone = sls.GetType("StarLevelSystem.common.DataObjects+ZoneData");
                var cfg = sls.GetType("StarLevelSystem.common.ValConfig");
                if (data == null || zone == null || cfg == null)
                {
                    Log.LogWarning("StarLevelSystem types not found; zone meter idle.");
                    return;
                }

                s_getZone = data.GetMethod("GetZoneForPosition",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                    null, new[] { typeof(Vector3) }, null);
                s_zoneLevel = zone.GetProperty("ZoneLevel");
                s_zoneKills = zone.GetProperty("TotalKills");
                var f = cfg.GetField("ZoneKillsPerLevelUp", BindingFlags.Public | BindingFlags.Static);
                // 'as' gives null when the field holds a different ConfigEntry type, and the check
                // below treats that as missing.
                s_perCfg = f != null ? f.GetValue(null) as ConfigEntry<int> : null;
                f = cfg.GetField("EnableZoneScalingBonus", BindingFlags.Public | BindingFlags.Static);
                s_enabledCfg = f != null ? f.GetValue(null) as ConfigEntry<bool> : null;

                // The enable switch is optional; when it is absent, ServerTick sends regardless.
                if (s_getZone == null || s_zoneLevel == null || s_zoneKills == null || s_perCfg == null)
                {
                    Log.LogWarning("StarLevelSystem zone members not found; zone meter idle.");
                    // Clearing s_getZone is the single idle marker that ServerTick tests.
                    s_getZone = null;
                    return;
                }
                Log.LogInfo("Zone meter: StarLevelSystem zone data hooked (kills per level " + s_perCfg.Value + ").");
            }
            catch (Exception e)
            {
                Log.LogWarning("Zone meter lookup failed: " + e.Message);
                s_getZone = null;
            }
        }

        // Server: read the zone at each player, send them their own.

        private void ServerTick()
        {
            LookUp();
            if (s_getZone == null || ZRoutedRpc.instance == null) return;

            if (s_enabledCfg != null && !s_enabledCfg.Value) return; // server has overflow scaling off

            // Forced to at least 1, so the client's modulo and division never see zero.
            int per = Mathf.Max(1, s_perCfg.Value);

            // Peers: each one's zone, its own meter.
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                // Peers that are not ready yet are skipped here and served on a later tick.
                if (peer == null || !peer.IsReady()) continue;
                int level = 0, kills = 0;
                try
                {
                    // Zone is looked up at the peer's m_refPos; a null ZoneData sends level 0 and
                    // kills 0.
                    object zd = s_getZone.Invoke(null, new object[] { peer.m_refPos });
                    if (zd != null)
                    {
                        level = (int)s_zoneLevel.GetValue(zd, null);
                        kills = (int)s_zoneKills.GetValue(zd, null);
                    }
                }
                catch (Exception e) { Log.LogWarning("Zone meter: " + e.Message); continue; }

                // Wire order is level, kills, per, then the version byte; OnZone reads them in the
                // same order.
                var pkg = new ZPackage();
                pkg.Write(level);
                pkg.Write(kills);
                pkg.Write(per);
                pkg.Write((byte)PacketVersion);
                // Addressed to this peer's uid only, so each player receives their own zone.
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, Rpc, pkg);
                if (!s_sentFirst) { s_sentFirst = true; Log.LogInfo("Zone meter: first packet sent (level " + level + ", kills " + kills + ")."); }
            }

            // The host's own zone (it is usually the server in single player).
            var local = Player.m_localPlayer;
            // A dedicated server has no player to draw for. On a listen host the values go
            // straight into the shared fields without an RPC round trip.
            if (local != null && !ZNet.instance.IsDedicated())
                try
                {
                    object zd = s_getZone.Invoke(null, new object[] { local.transform.position });
                    s_level = zd != null ? (int)s_zoneLevel.GetValue(zd, null) : 0;
                    s_kills = zd != null ? (int)s_zoneKills.GetValue(zd, null) : 0;
                    s_per = per;
                    s_stamp = Time.time;
                    if (!s_gotFirst) { s_gotFirst = true; Log.LogInfo("Zone meter: local host meter (level " + s_level + ", kills " + s_kills + " / " + s_per + ")."); }
                }
                catch (Exception e) { Log.LogWarning("Zone meter (host): " + e.Message); }
        }

        /// <summary>
        /// Receiver side: parses and range-checks the package, then copies it into the shared
        /// fields that Draw reads.
        /// </summary>
        private static void OnZone(long sender, ZPackage pkg)
        {
            int level, kills, per;
            try
            {
                level = pkg.ReadInt();
                kills = pkg.ReadInt();
                // Clamped to 1 on receipt as well, so a zero read from the wire cannot reach the
                // modulo in Draw.
                per = Mathf.Max(1, pkg.ReadInt());
                // The version byte is read only if bytes remain, so a package without it still
                // parses; an equal or lower version is accepted silently.
                if (pkg.GetPos() < pkg.Size())
                {
                    int ver = pkg.ReadByte();
                    if (ver > PacketVersion && !s_badPacket)
                    {
                        s_badPacket = true;
                        Log.LogWarning("Zone meter: server sends packet version " + ver + ", this client understands " + PacketVersion + " - update the mod.");
                    }
                }
            }
            catch (Exception e)
            {
                // A changed wire format would otherwise look like "no meter"
                // with nothing in the log.
                if (!s_badPacket)
                {
                    s_badPacket = true;
                    Log.LogWarning("Zone meter: unreadable packet (" + e.Message
                        + ") - server and client versions differ; meter off until updated.");
                }
                return;
            }

            // A package with level 1001 or kills -5, for example, is dropped; the previous values
            // stay until they age out after 30 seconds.
            if (level < 0 || kills < 0 || level > 1000)
            {
                if (!s_badValues)
                {
                    s_badValues = true;
                    Log.LogWarning("Zone meter: ignored packet with out-of-range values (level " + level + ", kills " + kills + ").");
                }
                return;
            }

            if (!s_senderLogged)
            {
                // Diagnostic only: logged once, as soon as a server peer is known.
                var srv = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
                if (srv != null)
                {
                    s_senderLogged = true;
                    Log.LogInfo("Zone meter: packet sender " + sender
                        + (sender == srv.m_uid ? " matches" : " DOES NOT match") + " server peer " + srv.m_uid + ".");
                }
            }

            s_level = level;
            s_kills = kills;
            s_per = per;
            // Renews the 30-second freshness window that Update and Draw test.
            s_stamp = Time.time;
            if (!s_gotFirst)
            {
                s_gotFirst = true;
                Log.LogInfo("Zone meter: first packet received (level " + s_level + ", kills " + s_kills + " / " + s_per + ").");
            }
        }

        // Draw under the minimap, clear of it: the minimap clips GUI, so
        // drawing inside it would just hide the bar under the map frame.

        private static GUIStyle s_style;
        private static int s_styleSize = -1;
        private static readonly Color s_labelColor = new Color(0.93f, 0.84f, 0.55f, 0.95f);
        /// <summary>
        /// Reused buffer for GetWorldCorners, so no array is allocated each frame.
        /// </summary>
        private static readonly Vector3[] s_corners = new Vector3[4];

        // Recomputed only when its inputs change (level / kills / per-level),
        // so the meter doesn't allocate a string every OnGUI frame.
        private static int s_lblLevel = int.MinValue, s_lblInto = int.MinValue, s_lblPer = int.MinValue;
        private static string s_label;

        /// <summary>
        /// Builds from GUI.skin.label the first time Draw asks for it, with rich text off so the
        /// label is drawn literally.
        /// </summary>
        private static GUIStyle Style(float size)
        {
            int px = Mathf.RoundToInt(size);
            // Keyed on the size: rebuild when the GUI scale changes.
            if (s_style == null || px != s_styleSize)
            {
                s_style = new GUIStyle(GUI.skin.label);
                s_style.alignment = TextAnchor.MiddleCenter;
                s_style.fontSize = px;
                s_style.fontStyle = FontStyle.Bold;
                s_style.normal.textColor = s_labelColor;
                s_style.richText = false;
                s_styleSize = px;
            }
            return s_style;
        }

        /// <summary>
        /// Runs on every GUI event via MeterGui.OnGUI and repeats Update's checks, since settings
        /// and data can change between Update and OnGUI.
        /// </summary>
        internal static void Draw()
        {
            if (!Show.Value || ExternalRenderer || s_level < 0 || Time.time - s_stamp > 30) return;
            // Hud.IsUserHidden covers the player's own HUD toggle.
            if (Player.m_localPlayer == null || Hud.instance == null || Hud.IsUserHidden()) return;

            var mm = Minimap.instance;
            // Only the small corner minimap gets a meter; the large map or a hidden map shows
            // none.
            if (mm == null || mm.m_mode != Minimap.MapMode.Small) return;
            var img = mm.m_mapImageSmall;
            if (img == null) return;

            // A 1x1 white texture created once; GUI.color tints it and DrawTexture's border radius
            // rounds it.
            if (s_round == null)
            {
                s_round = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                s_round.SetPixel(0, 0, Color.white);
                s_round.Apply();
            }

            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so s_corners[0]
            // and s_corners[2] are the opposite corners.
            img.rectTransform.GetWorldCorners(s_corners);
            // Bottom-left and top-right in screen space (y up).
            Vector2 bottomLeft = new Vector2(s_corners[0].x, s_corners[0].y), topRight = new Vector2(s_corners[2].x, s_corners[2].y);

            // At a 1440 px screen height and Scale 1, for example, u is about 1.33; heights below
            // 648 or above 2160 clamp to 0.6 or 2.
            float u = Scale.Value * Mathf.Clamp(Screen.height / 1080f, 0.6f, 2f);
            // Bar width follows the minimap, so it spans under the map.
            float barW = Mathf.Max(120 * u, (topRight.x - bottomLeft.x) * 0.9f);
            float barH = 8 * u;
            float x = (bottomLeft.x + topRight.x) * 0.5f - barW * 0.5f;
            // Under the map.
            float y = Screen.height - bottomLeft.y + OffsetY.Value * u + 16 * u;

            // Progress toward the next zone level: the kill counter is an
            // absolute total, so modulo by level size gives the position.
            int into = s_kills % s_per;
            float frac = s_per > 0 ? (float)into / s_per : 0;

            // Recompute the text only when level/into/per changed.
            if (s_label == null || s_level != s_lblLevel || into != s_lblInto || s_per != s_lblPer)
            {
                s_lblLevel = s_level; s_lblInto = into; s_lblPer = s_per;
                s_label = "Zone " + s_level + "  ·  " + into + " / " + s_per;
            }
            Color old = GUI.color;
            // The label extends 20*u past each end of the bar and sits just above it.
            GUI.Label(new Rect(x - 20 * u, y - 17 * u, barW + 40 * u, 18 * u), s_label, Style(12 * u));
            GUI.color = new Color(0.05f, 0.04f, 0.03f, 0.75f);
            // A dark frame 1.5*u larger on every side, drawn first so the track and fill paint
            // over it.
            GUI.DrawTexture(new Rect(x - 1.5f * u, y - 1.5f * u, barW + 3 * u, barH + 3 * u), s_round, ScaleMode.StretchToFill, true, 0, GUI.color, 0, 4 * u);
            GUI.color = new Color(0.25f, 0.2f, 0.14f, 0.9f);
            GUI.DrawTexture(new Rect(x, y, barW, barH), s_round, ScaleMode.StretchToFill, true, 0, GUI.color, 0, 3 * u);
            if (frac > 0)
            {
                // The fill colour shifts from green toward orange as frac goes from 0 to 1;
                // nothing is drawn at 0, so no sliver appears.
                GUI.color = Color.Lerp(new Color(0.55f, 0.75f, 0.35f), new Color(0.95f, 0.45f, 0.25f), frac);
                GUI.DrawTexture(new Rect(x, y, barW * frac, barH), s_round, ScaleMode.StretchToFill, true, 0, GUI.color, 0, 3 * u);
            }
            // Restores GUI.color so later OnGUI code is not tinted.
            GUI.color = old;
        }
    }

    /// <summary>
    /// Exists only to receive OnGUI; Plugin switches its enabled flag.
    /// </summary>
    internal class MeterGui : MonoBehaviour
    {
        /// <summary>
        /// Turning off useGUILayout skips Unity's layout pass, which Draw does not need because it
        /// positions everything with explicit Rects.
        /// </summary>
        private void Awake() { useGUILayout = false; }
        private void OnGUI() { Plugin.Draw(); }
    }
}
