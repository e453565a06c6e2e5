/*
 * Shows a worn stone that can be read only after the tale has begun. Every read opens its text,
 * and the first read records the "ormr" find and wakes a seeker ambush through Ambush.Rise.
 */
using UnityEngine;

namespace IslandsOfValheim
{
    // Ormr's stone of the Tale of the Captains: worn until the tale has begun, then read; the first
    // reading wakes seekers.
    internal class OrmrsStone : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Parent-local ambush point; at zero, or with no parent, the seekers rise at the stone.
        /// </summary>
        public Vector3 ambushAt;

        private bool woken;

        public string GetHoverText()
        {
            if (!TaleCaptains.Begun)
                return Localization.instance.Localize("$iov_t2_ormr_stone_worn");

            return Localization.instance.Localize("$iov_t2_ormr_stone_name\n[<color=yellow><b>$KEY_Use</b></color>] $piece_rune_read");
        }

        public string GetHoverName() => Localization.instance.Localize(TaleCaptains.Begun ? "$iov_t2_ormr_stone_name" : "$iov_t2_ormr_stone_worn");
        public float GetHoverOffset() => 0f;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            Player player = user as Player;
            if (hold || player == null || player != Player.m_localPlayer) return false;
            if (!TaleCaptains.Begun) return false;

            if (TextViewer.instance != null) TextViewer.instance.ShowText(TextViewer.Style.Rune, "$iov_t2_ormr_stone_name", "$iov_t2_ormr_stone_text", true);
            // The text still opens on every read. woken stops repeats on this instance, and the
            // recorded find stops them everywhere.
            if (woken || TaleCaptains.Found("ormr")) return true;

            woken = true;
            Story.Set(TaleCaptains.FoundKey("ormr"));
            player.Message(MessageHud.MessageType.Center, "$iov_t2_ormr_stone_read");
            Plugin.Debug("T2: Ormr's last stone read");

            // The seekers rise at the ambush point, or at the stone.
            Vector3 camp = ambushAt != Vector3.zero && transform.parent != null
                ? transform.parent.TransformPoint(ambushAt) : transform.position;

            // Runs on this component, so the ambush stops if the stone is disabled or destroyed.
            StartCoroutine(Ambush.Rise(camp, player.transform.position,
                new[] { "Seeker", "Seeker", "SeekerBrood", "SeekerBrood" }, new[] { 2, 1, 1, 1 }, "vfx_prespawn", "vfx_spawn", 3.5f));
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
