// Stand-in for the host game's GameCamera: the player's camera (nothing is drawn, so a shake does nothing).
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
    }
}
