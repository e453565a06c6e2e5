// Stand-in for Jotunn's CustomLocation (Jotunn.Entities): a location prefab with its Location and the game's ZoneLocation entry.
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomLocation
    {
        public GameObject Prefab { get; }
        public string Name { get; }
        /// <summary>The prefab's Location component (added when it has none).</summary>
        public Location Location { get; }
        /// <summary>The entry ZoneManager puts into ZoneSystem.m_locations.</summary>
        public ZoneSystem.ZoneLocation ZoneLocation { get; }
        public bool FixReference { get; }

        public CustomLocation(GameObject exteriorPrefab, bool fixReference, LocationConfig locationConfig)
        {
            Prefab = exteriorPrefab;
            FixReference = fixReference;
            if (exteriorPrefab == null)
            {
                return;
            }
            Name = exteriorPrefab.name;
            Location = exteriorPrefab.GetComponent<Location>();
            if (Location == null)
            {
                Location = exteriorPrefab.AddComponent<Location>();
                Location.m_exteriorRadius = (locationConfig ?? new LocationConfig()).ExteriorRadius;
            }
            ZoneLocation = (locationConfig ?? new LocationConfig()).GetZoneLocation(exteriorPrefab);
        }

        public bool IsValid()
        {
            return Prefab != null && ZoneLocation != null;
        }

        public override string ToString()
        {
            return Name ?? "(no prefab)";
        }
    }
}
