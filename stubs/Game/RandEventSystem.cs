// Stand-in for the host game's RandEventSystem: random world events; none run, so no event brings music of its own.
using System.Runtime.CompilerServices;
using UnityEngine;

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // The music of the running event (asked by MusicMan each frame).
    // Never inlined, so a Harmony patch on it holds at every call.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetMusicOverride() => null;
}
