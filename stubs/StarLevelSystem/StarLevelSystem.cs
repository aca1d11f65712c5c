/*
 * Small working replacement of the StarLevelSystem zone mod, written from the zone meter's callers:
 * the world is cut into square zones on the x/z plane, each keeps its own kill total, and a zone's
 * level is its kills divided by the kills per level from the mod's cfg file. Only the members that
 * the meter reads, plus RecordKill for the host.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using StarLevelSystem.common;
using UnityEngine;

namespace StarLevelSystem
{
    [BepInPlugin("stubs.starlevelsystem", "StarLevelSystem", "0.1.0")]
    public class ZoneMod : BaseUnityPlugin
    {
        private void Awake()
        {
            ValConfig.ZoneKillsPerLevelUp = Config.Bind("Zones", "ZoneKillsPerLevelUp", 10, "Kills in a zone for each zone level.");
            ValConfig.EnableZoneScalingBonus = Config.Bind("Zones", "EnableZoneScalingBonus", true, "Zones gain levels from kills.");
        }
    }
}

namespace StarLevelSystem.common
{
    public static class ValConfig
    {
        public static ConfigEntry<int> ZoneKillsPerLevelUp;
        public static ConfigEntry<bool> EnableZoneScalingBonus;
    }

    public class DataObjects
    {
        public class ZoneData
        {
            public int TotalKills { get; set; }
            // A setting of 0 or less counts as 1, so a level is never a division by zero.
            public int ZoneLevel { get { return TotalKills / Math.Max(1, ValConfig.ZoneKillsPerLevelUp.Value); } }
        }
    }
}

namespace StarLevelSystem.Data
{
    public static class ZoneScaleSystemData
    {
        /// <summary>
        /// Side of a square zone, in metres.
        /// </summary>
        public const float ZoneSize = 300f;

        private static readonly Dictionary<long, DataObjects.ZoneData> s_zones = new Dictionary<long, DataObjects.ZoneData>();

        // The zone's column and row packed into one key.
        private static long Key(Vector3 position)
        {
            long col = (long)Math.Floor(position.x / ZoneSize), row = (long)Math.Floor(position.z / ZoneSize);
            return (col << 32) ^ (row & 0xffffffffL);
        }

        public static void RecordKill(Vector3 position)
        {
            DataObjects.ZoneData zone;
            long key = Key(position);
            if (!s_zones.TryGetValue(key, out zone)) s_zones[key] = zone = new DataObjects.ZoneData();
            zone.TotalKills++;
        }

        /// <summary>
        /// The zone that holds the position, or null where no kill was ever recorded.
        /// </summary>
        public static DataObjects.ZoneData GetZoneForPosition(Vector3 position)
        {
            DataObjects.ZoneData zone;
            return s_zones.TryGetValue(Key(position), out zone) ? zone : null;
        }
    }
}
