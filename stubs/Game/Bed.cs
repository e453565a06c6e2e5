// Stand-in for the host game's Bed (global namespace): a bed, with the point a sleeper spawns at.
using UnityEngine;

public class Bed : MonoBehaviour
{
    public Transform m_spawnPoint;
}
