// Stand-in for the host game's TerrainOp: a one-off ground change left by a tool (plain; only its type is used).
using UnityEngine;

public class TerrainOp : MonoBehaviour
{
}
