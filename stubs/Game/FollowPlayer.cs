// Stand-in for the host game's FollowPlayer (global namespace): keeps an object over the local
// player (on the ground plane), as the sky's far objects do.
using UnityEngine;

public class FollowPlayer : MonoBehaviour
{
    public void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        Vector3 at = player.transform.position;
        transform.position = new Vector3(at.x, transform.position.y, at.z);
    }
}
