// Stand-in for the host game's FootStep (global namespace): footstep sounds and marks. Only its
// type is used.
using UnityEngine;

public class FootStep : MonoBehaviour
{
}
