// Stand-in for the host game's ZSFX: a sound effect component (plain; only its type is used, nothing is heard).
using UnityEngine;

public class ZSFX : MonoBehaviour
{
}
