// Stand-in for the host game's Teleport: a dungeon door that moves the user to its target's exit point (GetTeleportPoint).
using System.Runtime.CompilerServices;
using UnityEngine;

public class Teleport : MonoBehaviour, Hoverable, Interactable
{
    public string m_hoverText = "$location_enter";
    public Teleport m_targetPoint;

    public string GetHoverText() => m_hoverText;

    public string GetHoverName() => "";

    // Where a user arriving through this door stands: just in front of it.
    // Never inlined, so a Harmony patch on it holds at every call.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetTeleportPoint() => transform.position + transform.forward;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_targetPoint == null) return false;
        Player player = character as Player;
        if (player == null) return false;
        return player.TeleportTo(m_targetPoint.GetTeleportPoint(), m_targetPoint.transform.rotation, false);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
