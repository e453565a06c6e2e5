/*
 * A runestone the local player can read: hovering shows its name and a read prompt, and using it
 * opens its text in the game's rune text viewer.
 */
using UnityEngine;

namespace IslandsOfValheim;

/// <summary>A runestone in Valhalla that shows its text when read.</summary>
internal class ValhallaRune : MonoBehaviour, Hoverable, Interactable
{
    public string text;

    public string GetHoverText() =>
        Localization.instance.Localize("$iov_runestone" + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_rune_read");

    public string GetHoverName() => Localization.instance.Localize("$iov_runestone");

    public float GetHoverOffset() => 0f;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Refuses a held use, any user other than the local player, a missing viewer, and a stone
        // whose text is null or empty.
        if (hold || user != (Humanoid)Player.m_localPlayer || TextViewer.instance == null ||
            string.IsNullOrEmpty(text))
        {
            return false;
        }

        TextViewer.instance.ShowText(TextViewer.Style.Rune, "$iov_runestone", text, true);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
