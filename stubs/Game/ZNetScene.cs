// Stand-in for the host game's ZNetScene: the prefab table (by name and by name hash), the live networked objects by ZDO, and destroying them with their ZDOs.
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public void Awake()
    {
        instance = this;
        // The game's own prefabs (placeholders, see VanillaPrefabs).
        var have = new HashSet<GameObject>(m_prefabs);
        foreach (GameObject prefab in VanillaPrefabs.Prefabs)
            if (have.Add(prefab)) m_prefabs.Add(prefab);
        foreach (GameObject prefab in m_prefabs) AddNamed(prefab);
        foreach (GameObject prefab in m_nonNetViewPrefabs) AddNamed(prefab);
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void AddNamed(GameObject prefab)
    {
        if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    public void AddInstance(ZDO zdo, ZNetView nview) => m_instances[zdo] = nview;

    public void RemoveInstance(ZDO zdo, ZNetView nview)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView have) && have == nview) m_instances.Remove(zdo);
    }

    // Removes an object with the ZDOs of its networked parts.
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        foreach (ZNetView nview in go.GetComponentsInChildren<ZNetView>(true))
        {
            ZDO zdo = nview.GetZDO();
            if (zdo == null) continue;
            nview.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner() && ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }
}
