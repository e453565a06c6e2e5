// Stand-in for the host game's DungeonGenerator: the generator of a location's interior (plain; only its type is used).
using UnityEngine;

public class DungeonGenerator : MonoBehaviour
{
}
