// Stand-in for the host game's CharacterAnimEvent (global namespace): receives a character's
// animation events. Only its type is used.
using UnityEngine;

public class CharacterAnimEvent : MonoBehaviour
{
}
