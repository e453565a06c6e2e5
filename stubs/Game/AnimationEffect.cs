// Stand-in for the host game's AnimationEffect (global namespace): plays effects on animation
// events. Only its type is used.
using UnityEngine;

public class AnimationEffect : MonoBehaviour
{
}
