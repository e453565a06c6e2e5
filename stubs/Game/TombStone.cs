// Stand-in for the host game's TombStone (global namespace): the marker a dead player leaves.
// Only its type is used (to tell built objects apart).
using UnityEngine;

public class TombStone : MonoBehaviour
{
}
