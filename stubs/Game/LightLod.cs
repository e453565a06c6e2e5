// Stand-in for the host game's LightLod: fades a light with distance (plain; only its type is used).
using UnityEngine;

public class LightLod : MonoBehaviour
{
}
