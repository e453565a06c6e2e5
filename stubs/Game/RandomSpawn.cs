// Stand-in for the host game's RandomSpawn (global namespace): an object that is there only by
// chance (a percentage) when its location is placed.
using UnityEngine;

public class RandomSpawn : MonoBehaviour
{
    public float m_chanceToSpawn = 50f;

    /// <summary>Called when the location is placed: the object stays with m_chanceToSpawn percent.</summary>
    public void Randomize()
    {
        gameObject.SetActive(Random.Range(0f, 100f) < m_chanceToSpawn);
    }
}
