// Stand-in for Jotunn's PrefabManager (Jotunn.Managers): clones and new prefabs, added to ZNetScene's prefab table.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static PrefabManager instance;
        public static PrefabManager Instance => instance ?? (instance = new PrefabManager());

        /// <summary>Stand-in API: forgets everything added (between tests).</summary>
        public static void Reset()
        {
            instance = null;
            OnVanillaPrefabsAvailable = null;
        }

        /// <summary>Raised once the game's prefabs are up (ZNetScene and ObjectDB), see RaiseVanillaPrefabsAvailable.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>Added prefabs by name.</summary>
        public Dictionary<string, CustomPrefab> Prefabs { get; } = new Dictionary<string, CustomPrefab>();

        private GameObject container;

        /// <summary>Inactive parent of the clones and new prefabs, so their components don't wake up.</summary>
        public GameObject PrefabContainer
        {
            get
            {
                if (container == null)
                {
                    container = new GameObject("Prefabs");
                    container.SetActive(false);
                }
                return container;
            }
        }

        /// <summary>Stand-in API, called by the host side once ZNetScene and ObjectDB hold the game's
        /// prefabs: puts the added prefabs, items and status effects into them, then raises
        /// OnVanillaPrefabsAvailable.</summary>
        public static void RaiseVanillaPrefabsAvailable()
        {
            Instance.RegisterAll();
            ItemManager.Instance.RegisterAll();
            Main.SafeInvoke(OnVanillaPrefabsAvailable, nameof(OnVanillaPrefabsAvailable));
        }

        public void AddPrefab(GameObject prefab)
        {
            AddPrefab(new CustomPrefab(prefab, false));
        }

        /// <summary>Keeps the prefab and adds it to ZNetScene (now if it is up, otherwise when it is).</summary>
        public void AddPrefab(CustomPrefab customPrefab)
        {
            if (customPrefab == null || !customPrefab.IsValid())
            {
                Main.Log.LogWarning("PrefabManager: not adding an invalid prefab " + customPrefab);
                return;
            }
            string name = customPrefab.Prefab.name;
            if (Prefabs.ContainsKey(name))
            {
                Main.Log.LogWarning("PrefabManager: a prefab named " + name + " was already added.");
                return;
            }
            Prefabs.Add(name, customPrefab);
            Register(customPrefab.Prefab);
        }

        /// <summary>An added prefab, else the game's (ZNetScene) by that name; null when neither has it.</summary>
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (Prefabs.TryGetValue(name, out CustomPrefab custom) && custom.Prefab != null)
            {
                return custom.Prefab;
            }
            return ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
        }

        /// <summary>A copy of the prefab baseName (added or the game's) named name; null when baseName is not found.
        /// Not added: pass it to AddPrefab.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject basePrefab = GetPrefab(baseName);
            if (basePrefab == null)
            {
                Main.Log.LogWarning("PrefabManager: no prefab " + baseName + " to clone " + name + " from.");
                return null;
            }
            return CreateClonedPrefab(name, basePrefab);
        }

        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            if (string.IsNullOrEmpty(name) || prefab == null)
            {
                Main.Log.LogWarning("PrefabManager: can't clone " + name + " from " + (prefab != null ? prefab.name : "nothing"));
                return null;
            }
            GameObject clone = Object.Instantiate(prefab, PrefabContainer.transform);
            clone.name = name;
            return clone;
        }

        /// <summary>A new prefab with a (persistent) ZNetView and, with addMesh, a cube's mesh, renderer and collider.</summary>
        public GameObject CreateEmptyPrefab(string name, bool addMesh = true)
        {
            if (string.IsNullOrEmpty(name))
            {
                Main.Log.LogWarning("PrefabManager: an empty prefab needs a name.");
                return null;
            }
            GameObject prefab = addMesh ? GameObject.CreatePrimitive(PrimitiveType.Cube) : new GameObject();
            prefab.name = name;
            prefab.transform.SetParent(PrefabContainer.transform, false);
            ZNetView nview = prefab.AddComponent<ZNetView>();
            nview.m_persistent = true;
            return prefab;
        }

        /// <summary>Puts every added prefab that ZNetScene lacks into it.</summary>
        public void RegisterAll()
        {
            foreach (CustomPrefab custom in Prefabs.Values)
            {
                if (custom.Prefab != null) Register(custom.Prefab);
            }
        }

        private static void Register(GameObject prefab)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return;
            int hash = prefab.name.GetStableHashCode();
            if (scene.m_namedPrefabs.TryGetValue(hash, out GameObject have))
            {
                if (have != prefab)
                {
                    Main.Log.LogWarning("PrefabManager: ZNetScene already has a prefab named " + prefab.name + ", keeping that one.");
                }
                return;
            }
            scene.m_prefabs.Add(prefab);
            scene.m_namedPrefabs[hash] = prefab;
        }
    }
}
