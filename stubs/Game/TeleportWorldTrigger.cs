// Stand-in for the host game's TeleportWorldTrigger: a portal's trigger volume (plain; only its type is used).
using UnityEngine;

public class TeleportWorldTrigger : MonoBehaviour
{
}
