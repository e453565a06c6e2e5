// Stand-in for Jotunn's LocationConfig (Jotunn.Configs): where and how often the game places a location.
using UnityEngine;

namespace Jotunn.Configs
{
    /// <summary>
    /// Holds the settings that decide where and how often a location is placed, with the same
    /// defaults as ZoneSystem.ZoneLocation's fields. One constructor reads them from an existing
    /// entry, and GetZoneLocation builds a new enabled entry for a prefab, named by prefab.name and
    /// held through a SoftReference, with a null Group stored as empty.
    /// </summary>
    public class LocationConfig
    {
        public Heightmap.Biome Biome { get; set; } = Heightmap.Biome.Meadows;
        public Heightmap.BiomeArea BiomeArea { get; set; } = Heightmap.BiomeArea.Everything;
        public int Quantity { get; set; }
        public bool Priotized { get; set; }
        public bool CenterFirst { get; set; }
        public bool Unique { get; set; }
        public string Group { get; set; } = "";
        public float MinDistanceFromSimilar { get; set; }
        public bool IconAlways { get; set; }
        public bool IconPlaced { get; set; }
        public bool RandomRotation { get; set; } = true;
        public bool SlopeRotation { get; set; }
        public bool SnapToWater { get; set; }
        public bool ClearArea { get; set; }
        public float MinTerrainDelta { get; set; }
        public float MaxTerrainDelta { get; set; } = 2f;
        public float MinAltitude { get; set; } = -1000f;
        public float MaxAltitude { get; set; } = 1000f;
        public float MinDistance { get; set; }
        public float MaxDistance { get; set; }
        public float ExteriorRadius { get; set; } = 10f;
        public float InteriorRadius { get; set; } = 10f;

        public LocationConfig()
        {
        }

        /// <summary>The settings of an existing location (for a clone of it).</summary>
        public LocationConfig(ZoneSystem.ZoneLocation zoneLocation)
        {
            Biome = zoneLocation.m_biome;
            BiomeArea = zoneLocation.m_biomeArea;
            Quantity = zoneLocation.m_quantity;
            Priotized = zoneLocation.m_prioritized;
            CenterFirst = zoneLocation.m_centerFirst;
            Unique = zoneLocation.m_unique;
            Group = zoneLocation.m_group;
            MinDistanceFromSimilar = zoneLocation.m_minDistanceFromSimilar;
            IconAlways = zoneLocation.m_iconAlways;
            IconPlaced = zoneLocation.m_iconPlaced;
            RandomRotation = zoneLocation.m_randomRotation;
            SlopeRotation = zoneLocation.m_slopeRotation;
            SnapToWater = zoneLocation.m_snapToWater;
            ClearArea = zoneLocation.m_clearArea;
            MinTerrainDelta = zoneLocation.m_minTerrainDelta;
            MaxTerrainDelta = zoneLocation.m_maxTerrainDelta;
            MinAltitude = zoneLocation.m_minAltitude;
            MaxAltitude = zoneLocation.m_maxAltitude;
            MinDistance = zoneLocation.m_minDistance;
            MaxDistance = zoneLocation.m_maxDistance;
            ExteriorRadius = zoneLocation.m_exteriorRadius;
            InteriorRadius = zoneLocation.m_interiorRadius;
        }

        /// <summary>The game's location entry for the prefab, filled from these settings.</summary>
        public ZoneSystem.ZoneLocation GetZoneLocation(GameObject prefab)
        {
            return new ZoneSystem.ZoneLocation
            {
                m_enable = true,
                m_prefabName = prefab.name,
                m_prefab = new SoftReferenceableAssets.SoftReference<GameObject>(prefab),
                m_biome = Biome,
                m_biomeArea = BiomeArea,
                m_quantity = Quantity,
                m_prioritized = Priotized,
                m_centerFirst = CenterFirst,
                m_unique = Unique,
                m_group = Group ?? "",
                m_minDistanceFromSimilar = MinDistanceFromSimilar,
                m_iconAlways = IconAlways,
                m_iconPlaced = IconPlaced,
                m_randomRotation = RandomRotation,
                m_slopeRotation = SlopeRotation,
                m_snapToWater = SnapToWater,
                m_clearArea = ClearArea,
                m_minTerrainDelta = MinTerrainDelta,
                m_maxTerrainDelta = MaxTerrainDelta,
                m_minAltitude = MinAltitude,
                m_maxAltitude = MaxAltitude,
                m_minDistance = MinDistance,
                m_maxDistance = MaxDistance,
                m_exteriorRadius = ExteriorRadius,
                m_interiorRadius = InteriorRadius
            };
        }
    }
}
