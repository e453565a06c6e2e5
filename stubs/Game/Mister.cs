// Stand-in for the host game's Mister: a mist-clearing area (plain; only its type is used).
using UnityEngine;

public class Mister : MonoBehaviour
{
}
