/*
 * Drives the zone meter through Side objects and checks it by its logged text, the packages peers
 * receive and the GUI lines the UnityEngine stub prints. Game time moves one Frame call at a time,
 * and a saved Output length limits a check to what later frames printed. Kills go to spots far
 * apart because the zone table in ZoneScaleSystemData is static.
 */
using System.Linq;
using Example;
using StarLevelSystem;
using StarLevelSystem.common;
using StarLevelSystem.Data;
using SyneNex;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class PluginTests : World
    {
        private string[] GuiLines(int from)
        {
            // Trimming the carriage return lets the match work with either line ending.
            return Output.Substring(from).Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.StartsWith("GUI.")).ToArray();
        }

        private static Side Server(bool dedicated, Vector3 killsAt, int kills)
        {
            var server = new Side(1, true, dedicated);
            // ZoneMod loads first, so ValConfig is already bound when Plugin's Awake runs.
            server.Load<ZoneMod>();
            for (int i = 0; i < kills; i++) ZoneScaleSystemData.RecordKill(killsAt);
            server.Load<Plugin>();
            return server;
        }

        [Fact]
        public void Load_BindsTheSettingsAndAddsTheMeterSwitchedOff()
        {
            // Only SendInterval is in the file, so 9 shows the file is read and the other asserts
            // show the defaults.
            WriteCfg("[Server]\nSendInterval = 9\n");
            var client = new Side(2, false, false);
            client.Load<Plugin>();
            Assert.True(Plugin.Show.Value);
            Assert.Equal(1f, Plugin.Scale.Value);
            Assert.Equal(6, Plugin.OffsetY.Value);
            Assert.Equal(9f, Plugin.SendInterval.Value);
            Assert.False(client.m_go.GetComponent<MeterGui>().enabled);

            // A dedicated server loads with the Null graphics device and gets no MeterGui at all.
            var headless = new Side(1, true, true);
            headless.Load<Plugin>();
            Assert.Null(headless.m_go.GetComponent<MeterGui>());
        }

        [Fact]
        public void Server_SendsEachReadyPeerItsOwnZone()
        {
            // The 25 kills at (3000, 3000) fall in zone column 10, row 10, and so does peer 2 at
            // (3010, 3020): its package holds level 2 (25 / 10, integer division), 25 kills and 10
            // per level.
            var server = Server(true, new Vector3(3000, 0, 3000), 25);
            ZRoutedRpc rpc2, rpc3, rpc4;
            var got2 = Listen(2, out rpc2);
            var got3 = Listen(3, out rpc3);
            var got4 = Listen(4, out rpc4);
            server.m_net.m_peers.Add(new ZNetPeer { m_uid = 2, m_refPos = new Vector3(3010, 0, 3020), m_ready = true });
            // No kill was recorded in this zone.
            server.m_net.m_peers.Add(new ZNetPeer { m_uid = 3, m_refPos = new Vector3(3600, 0, 3000), m_ready = true });
            server.m_net.m_peers.Add(new ZNetPeer { m_uid = 4, m_refPos = new Vector3(3010, 0, 3020) });

            // Two packages arrive, from the frames at 0 and 4; the one at 3.9 is too early. Peer 4
            // is not ready and gets none.
            foreach (float t in new[] { 0f, 3.9f, 4f })
            {
                Frame(server, t);
                rpc2.Deliver();
                rpc3.Deliver();
                rpc4.Deliver();
            }

            Assert.Contains("StarLevelSystem zone data hooked (kills per level 10)", Output);
            Assert.Equal(new[] { new long[] { 1, 2, 25, 10, 1 }, new long[] { 1, 2, 25, 10, 1 } }, got2);
            Assert.Equal(new[] { new long[] { 1, 0, 0, 10, 1 }, new long[] { 1, 0, 0, 10, 1 } }, got3);
            Assert.Empty(got4);

            // Reading peer 2's zone now throws inside StarLevelSystem; peer 3 is still served.
            ValConfig.ZoneKillsPerLevelUp = null;
            Frame(server, 8);
            rpc2.Deliver();
            rpc3.Deliver();
            Assert.Contains("[Warning:SyneNex] Zone meter: ", Output);
            // Peer 2 stays at two packages while peer 3 gets a third, so a failure for one peer
            // does not stop the next.
            Assert.Equal(2, got2.Count);
            Assert.Equal(3, got3.Count);
        }

        [Fact]
        public void Server_WaitsAtLeastASecondAndFollowsTheZoneSettings()
        {
            // An interval of 0.2 is raised to one second, so of the frames at 0, 0.5 and 1 only 0
            // and 1 send.
            WriteCfg("[Server]\nSendInterval = 0.2\n");
            var server = Server(true, new Vector3(4000, 0, 4000), 3);
            ZRoutedRpc rpc;
            var got = Listen(2, out rpc);
            server.m_net.m_peers.Add(new ZNetPeer { m_uid = 2, m_refPos = new Vector3(4000, 0, 4000), m_ready = true });
            // A setting of 0 goes out as 1 per level, so the 3 kills make level 3.
            ValConfig.ZoneKillsPerLevelUp.Value = 0;

            foreach (float t in new[] { 0f, 0.5f, 1f }) Frame(server, t);
            ValConfig.EnableZoneScalingBonus.Value = false;
            // With zone scaling off this frame sends nothing, leaving two packages for the one
            // Deliver.
            Frame(server, 2);
            rpc.Deliver();

            Assert.Equal(new[] { new long[] { 1, 3, 3, 1, 1 }, new long[] { 1, 3, 3, 1, 1 } }, got);
        }

        [Fact]
        public void ListenHost_FillsItsOwnMeterWithoutAPackage()
        {
            var host = Server(false, new Vector3(6000, 0, 6000), 23);
            // The player at (6100, 6100) shares column and row 20 with the 23 kills at (6000,
            // 6000): level 2, with 23 % 10 = 3 toward the next 10.
            host.AddPlayer(new Vector3(6100, 0, 6100));
            Frame(host, 0);
            Frame(host, 1);

            Assert.Contains("local host meter (level 2, kills 23 / 10)", Output);
            Assert.Contains("GUI.Label (x 1700, y 215, w 220, h 18) size 12 \"Zone 2  ·  3 / 10\"", Output);
            Assert.DoesNotContain("ZRoutedRpc", Output);
        }

        [Fact]
        public void Client_RegistersOncePerNetworkAndTakesThePackage()
        {
            var client = Client();
            Frame(client, 0);
            Frame(client, 1);
            Assert.Equal(1, Count(Output, "receiver registered"));
            Send(2, new[] { 4, 45, 10 }, 1);
            Frame(client, 2);
            Assert.Contains("packet sender 1 matches server peer 1", Output);
            Assert.Contains("first packet received (level 4, kills 45 / 10)", Output);
            Assert.Contains("\"Zone 4  ·  5 / 10\"", Output);

            // The new network takes uid 2 in the routing table, so the next package reaches the
            // client only if the plug-in registers again on it.
            client.m_rpc = new ZRoutedRpc(2);
            Frame(client, 3);
            Send(2, new[] { 5, 51, 10 }, 1);
            Frame(client, 4);
            Assert.Equal(2, Count(Output, "receiver registered"));
            Assert.Contains("first packet received (level 5, kills 51 / 10)", Output);
        }

        [Fact]
        public void Client_DropsOutOfRangeValuesAndTakesOtherVersions()
        {
            var client = Client();
            Frame(client, 0);
            Send(2, new[] { 4, 45, 10 }, 1);
            // Level 1001 and kills -5 are out of range; a single warning covers both, and the
            // meter keeps level 4 with 45 % 10 = 5 of 10.
            Send(2, new[] { 1001, 5, 10 }, 1);
            Send(2, new[] { 3, -5, 10 }, 1);
            Frame(client, 1);
            Assert.Equal(1, Count(Output, "ignored packet with out-of-range values"));
            Assert.Contains("\"Zone 4  ·  5 / 10\"", Output);

            Send(2, new[] { 2, 25, 10 });
            Frame(client, 2);
            Assert.Contains("\"Zone 2  ·  5 / 10\"", Output);

            Send(2, new[] { 6, 61, 10 }, 2);
            // Version 2 is warned about once for the two packages; the level shown is the
            // package's 6, not 62 / 1, and 62 % 1 leaves 0 of 1.
            Send(2, new[] { 6, 62, 0 }, 2);
            Frame(client, 3);
            Assert.Equal(1, Count(Output, "server sends packet version 2"));
            // A zero per level from the wire counts as 1.
            Assert.Contains("\"Zone 6  ·  0 / 1\"", Output);
        }

        [Fact]
        public void Client_WarnsOnceOnATruncatedPackageAndKeepsItsData()
        {
            var client = Client();
            Frame(client, 0);
            Send(2, new[] { 4, 45, 10 }, 1);
            Frame(client, 1);
            // Both packages are shorter than three values; one warning covers both, and zone 4 is
            // drawn in the frames at 1 and 2.
            Send(2, new[] { 5, 50 });
            Send(2, new[] { 5 });
            Frame(client, 2);

            Assert.Equal(1, Count(Output, "unreadable packet"));
            Assert.Equal(2, Count(Output, "\"Zone 4  ·  5 / 10\""));
            Assert.DoesNotContain("Zone 5", Output);
        }

        [Fact]
        public void Meter_DrawsLabelAndBarSizedByScaleScreenAndOffset()
        {
            WriteCfg("[Meter]\nScale = 1.5\nOffsetY = 10\n");
            var client = Client();
            Frame(client, 0);
            // Set after the first frame, the height counts when drawing: scale 1.5 times 2160 /
            // 1080 gives a factor of 3, so font size 12 becomes 36.
            Screen.height = 2160;
            Send(2, new[] { 4, 45, 10 }, 1);
            Frame(client, 1);

            // The track is 360 by 24, the fill is half of it (180) for 5 of 10, and the frame
            // behind is 4.5 larger on each side.
            Assert.Equal(new[]
            {
                "GUI.Label (x 1570, y 1317, w 480, h 54) size 36 \"Zone 4  ·  5 / 10\"",
                "GUI.DrawTexture (x 1625.5, y 1363.5, w 369, h 33) RGBA(0.05, 0.04, 0.03, 0.75) radius 12",
                "GUI.DrawTexture (x 1630, y 1368, w 360, h 24) RGBA(0.25, 0.2, 0.14, 0.9) radius 9",
                "GUI.DrawTexture (x 1630, y 1368, w 180, h 24) RGBA(0.75, 0.6, 0.3, 1) radius 9",
            }, GuiLines(0));

            // No fill at the start of a level.
            int before = Output.Length;
            Send(2, new[] { 5, 50, 10 }, 1);
            Frame(client, 2);
            // 50 kills at 10 per level leave 0 toward the next, so only the label, frame and track
            // are drawn.
            Assert.Equal(3, GuiLines(before).Length);
        }

        [Theory]
        [InlineData("show", false)]
        [InlineData("external", false)]
        [InlineData("stale", false)]
        [InlineData("large", true)]
        [InlineData("hidden", true)]
        public void Meter_DrawsNothingWhenItShouldNot(string why, bool guiOn)
        {
            var client = Client();
            Frame(client, 0);
            Send(2, new[] { 4, 45, 10 }, 1);
            Frame(client, 1);
            Assert.NotEmpty(GuiLines(0));

            Plugin.Show.Value = why != "show";
            Plugin.ExternalRenderer = why == "external";
            client.m_map.m_mode = why == "large" ? Minimap.MapMode.Large : Minimap.MapMode.Small;
            Hud.s_userHidden = why == "hidden";
            int before = Output.Length;
            // Frame 31.5 comes 30.5 seconds after the last package arrived at frame 1.
            Frame(client, why == "stale" ? 31.5f : 2);

            Assert.Empty(GuiLines(before));
            // The large map and a hidden HUD only skip drawing and leave MeterGui enabled; the
            // other three cases disable it.
            Assert.Equal(guiOn, client.m_go.GetComponent<MeterGui>().enabled);
        }
    }
}
