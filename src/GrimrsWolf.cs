/*
 * Keeps a takeable toy hidden or shown by whether the "grimr" find is already recorded in
 * TaleCaptains, and rechecks that flag about once a second. Before the tale has begun the toy only
 * shows its name; after that the local player can take it. Taking records the find, hides the toy,
 * plays a sound and starts a wolf ambush through Ambush.Rise.
 */
using UnityEngine;

namespace IslandsOfValheim
{
    // Grímr's toy of the Tale of the Captains: shown until found, taken once the tale has begun,
    // and the taking wakes wolves.
    internal class GrimrsWolf : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Read in the parent's local space; left at zero, or with no parent, the wolves rise at
        /// the toy itself.
        /// </summary>
        public Vector3 ambushAt;

        private bool shown = true;
        private bool looked;
        private float nextLook;

        private void Update()
        {
            if (looked && Time.time < nextLook) return;
            nextLook = Time.time + 1f;

            bool show = !TaleCaptains.Found("grimr");
            // looked is false on the first pass, so Show runs once even though shown already
            // starts true; after that Show runs only when the flag changes.
            if (looked && show == shown) return;

            looked = true;
            Show(show);
        }

        private void Show(bool show)
        {
            shown = show;
            // Only the children and the collider are switched off, so this component keeps running
            // Update and can show the toy again.
            foreach (Transform child in transform) child.gameObject.SetActive(show);

            Collider collider = GetComponent<Collider>();
            if (collider != null) collider.enabled = show;
        }

        public string GetHoverText()
        {
            if (!shown) return "";
            if (!TaleCaptains.Begun) return Localization.instance.Localize("$iov_t2_grimr_toy");
            return Localization.instance.Localize("$iov_t2_grimr_toy\n[<color=yellow><b>$KEY_Use</b></color>] $iov_t2_take");
        }

        public string GetHoverName() => Localization.instance.Localize("$iov_t2_grimr_toy");
        public float GetHoverOffset() => 0.3f;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            Player player = user as Player;
            if (hold || !shown || player == null || player != Player.m_localPlayer || !TaleCaptains.Begun) return false;
            // The flag is checked again because the periodic recheck can lag up to a second behind
            // the recorded find.
            if (TaleCaptains.Found("grimr")) return false;
            Story.Set(TaleCaptains.FoundKey("grimr"));
            Show(false);
            BossKit.Effect("sfx_pickable_pick", transform.position);
            player.Message(MessageHud.MessageType.Center, "$iov_t2_grimr_taken");
            Plugin.Debug("T2: Grímr's toy taken");

            // The wolves rise at the ambush point, or where the toy lay.
            Vector3 camp = ambushAt != Vector3.zero && transform.parent != null
                ? transform.parent.TransformPoint(ambushAt) : transform.position;

            // The coroutine runs on the plugin's object, so the ambush goes on even after the toy
            // hides itself.
            Plugin.Instance.StartCoroutine(Ambush.Rise(camp, player.transform.position,
                new[] { "Ulv", "Ulv", "Ulv", "Ulv" }, new[] { 2, 1, 1, 1 }, "vfx_prespawn", "vfx_spawn", 4.5f));
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
