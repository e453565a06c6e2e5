// Stand-in for the host game's MistEmitter: gives off mist (plain; only its type is used).
using UnityEngine;

public class MistEmitter : MonoBehaviour
{
}
