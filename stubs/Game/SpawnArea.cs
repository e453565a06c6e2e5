// Stand-in for the host game's SpawnArea (global namespace): an area that spawns creatures. Only
// the fields the mod sets are kept.
using UnityEngine;

public class SpawnArea : MonoBehaviour
{
    public float m_spawnRadius = 2f;
    public float m_triggerDistance = 256f;
    public int m_maxNear = 3;
    public bool m_onGroundOnly;
}
