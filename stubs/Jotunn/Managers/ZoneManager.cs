// Stand-in for Jotunn's ZoneManager (Jotunn.Managers): custom locations, added to ZoneSystem's location list.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class ZoneManager
    {
        private static ZoneManager instance;
        public static ZoneManager Instance => instance ?? (instance = new ZoneManager());

        /// <summary>Stand-in API: forgets everything added (between tests).</summary>
        public static void Reset()
        {
            instance = null;
            OnVanillaLocationsAvailable = null;
        }

        /// <summary>Raised once ZoneSystem has the game's locations, see RaiseVanillaLocationsAvailable.</summary>
        public static event Action OnVanillaLocationsAvailable;

        /// <summary>Added locations by name.</summary>
        public Dictionary<string, CustomLocation> Locations { get; } = new Dictionary<string, CustomLocation>();

        private GameObject container;

        /// <summary>Inactive parent of the location prefabs, so their components don't wake up.</summary>
        public GameObject LocationContainer
        {
            get
            {
                if (container == null)
                {
                    container = new GameObject("Locations");
                    container.SetActive(false);
                }
                return container;
            }
        }

        /// <summary>Stand-in API, called by the host side once ZoneSystem's location list is set up:
        /// puts the added locations into it, raises OnVanillaLocationsAvailable, then puts in the
        /// locations its handlers added.</summary>
        public static void RaiseVanillaLocationsAvailable()
        {
            Instance.RegisterAll();
            Main.SafeInvoke(OnVanillaLocationsAvailable, nameof(OnVanillaLocationsAvailable));
            Instance.RegisterAll();
        }

        /// <summary>A new, empty location prefab to fill: an active object under the inactive container.</summary>
        public GameObject CreateLocationContainer(string name)
        {
            GameObject prefab = new GameObject(name);
            prefab.transform.SetParent(LocationContainer.transform, false);
            return prefab;
        }

        /// <summary>Keeps the location and adds its ZoneLocation to ZoneSystem.m_locations (now if it is up,
        /// otherwise when it is). False when invalid or the name is taken.</summary>
        public bool AddCustomLocation(CustomLocation customLocation)
        {
            if (customLocation == null || !customLocation.IsValid())
            {
                Main.Log.LogWarning("ZoneManager: not adding an invalid location " + customLocation);
                return false;
            }
            if (Locations.ContainsKey(customLocation.Name))
            {
                Main.Log.LogWarning("ZoneManager: a location named " + customLocation.Name + " was already added.");
                return false;
            }
            Locations.Add(customLocation.Name, customLocation);
            Register(customLocation);
            return true;
        }

        public CustomLocation GetCustomLocation(string name)
        {
            return name != null && Locations.TryGetValue(name, out CustomLocation location) ? location : null;
        }

        /// <summary>The location entry by prefab name: ZoneSystem's, else an added one's.</summary>
        public ZoneSystem.ZoneLocation GetZoneLocation(string name)
        {
            if (ZoneSystem.instance != null)
            {
                foreach (ZoneSystem.ZoneLocation location in ZoneSystem.instance.m_locations)
                {
                    if (location != null && location.m_prefabName == name) return location;
                }
            }
            return GetCustomLocation(name)?.ZoneLocation;
        }

        /// <summary>A copy of the location baseName's prefab and settings, added as the location name.
        /// Null when there is no such location.</summary>
        public CustomLocation CreateClonedLocation(string name, string baseName)
        {
            ZoneSystem.ZoneLocation baseLocation = GetZoneLocation(baseName);
            GameObject basePrefab = baseLocation?.m_prefab?.Asset;
            if (basePrefab == null)
            {
                Main.Log.LogWarning("ZoneManager: no location " + baseName + " to clone " + name + " from.");
                return null;
            }
            GameObject prefab = Object.Instantiate(basePrefab, LocationContainer.transform);
            prefab.name = name;
            CustomLocation clone = new CustomLocation(prefab, false, new LocationConfig(baseLocation));
            if (!AddCustomLocation(clone))
            {
                Object.Destroy(prefab);
                return null;
            }
            return clone;
        }

        /// <summary>Takes an added location out of ZoneSystem and the manager and destroys its prefab
        /// (at the end of the frame). False when no location has that name.</summary>
        public bool DestroyCustomLocation(string name)
        {
            CustomLocation location = GetCustomLocation(name);
            if (location == null) return false;
            Locations.Remove(name);
            if (ZoneSystem.instance != null) ZoneSystem.instance.m_locations.Remove(location.ZoneLocation);
            if (location.Prefab != null) Object.Destroy(location.Prefab);
            return true;
        }

        /// <summary>Puts every added location that ZoneSystem lacks into its list.</summary>
        public void RegisterAll()
        {
            foreach (CustomLocation location in Locations.Values) Register(location);
        }

        private static void Register(CustomLocation location)
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null || zones.m_locations.Contains(location.ZoneLocation)) return;
            foreach (ZoneSystem.ZoneLocation have in zones.m_locations)
            {
                if (have != null && have.m_prefabName == location.Name)
                {
                    Main.Log.LogWarning("ZoneManager: ZoneSystem already has a location named " + location.Name + ", keeping that one.");
                    return;
                }
            }
            zones.m_locations.Add(location.ZoneLocation);
        }
    }
}
