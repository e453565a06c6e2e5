/*
 * Keeps a fallen stone in step with the "ketill" find in TaleCaptains. Start stands it at once if
 * the find is already recorded, and Update polls once a second until it stands. Before standing,
 * Interact raises the stone by starting Raise once the tale has begun. Raise animates the stone,
 * records the find and then runs a draugr ambush. Once standing, Interact opens the stone's text.
 */
using System.Collections;
using UnityEngine;

namespace IslandsOfValheim
{
    // Hrafn's fallen stone of the Tale of the Captains: once the tale has begun it can be raised, which
    // wakes draugr; standing, it can be read.
    internal class HrafnStone : MonoBehaviour, Hoverable, Interactable
    {
        private bool Raised => TaleCaptains.Found("ketill");

        // How far the stone moves and the turn it takes when raised.
        public float lift;
        /// <summary>
        /// Used as an absolute local yaw, not added to the current turn.
        /// </summary>
        public float yaw;

        // Where the ambush rises, local to the parent; zero means at the stone.
        public Vector3 ambushAt;

        private bool standing;
        private bool raising;
        private float nextLook;

        private void Start()
        {
            if (Raised) Stand();
        }

        private void Update()
        {
            if (standing || raising || Time.time < nextLook) return;
            nextLook = Time.time + 1f;
            if (Raised) Stand();
        }

        private void Stand()
        {
            // Stand lowers the current local position by lift, so a second call would move it
            // again. The standing flag, which ends Update's polling, keeps it to one call.
            standing = true;
            transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            transform.localPosition -= Vector3.up * lift;
        }

        public string GetHoverText()
        {
            if (standing)
                return Localization.instance.Localize("$iov_t2_hrafn_name\n[<color=yellow><b>$KEY_Use</b></color>] $piece_rune_read");

            // While the stone is rising, the raise prompt is withheld.
            if (raising || !TaleCaptains.Begun) return Localization.instance.Localize("$iov_t2_hrafn_fallen");

            return Localization.instance.Localize("$iov_t2_hrafn_fallen\n[<color=yellow><b>$KEY_Use</b></color>] $iov_t2_raise");
        }

        public string GetHoverName() => Localization.instance.Localize(standing ? "$iov_t2_hrafn_name" : "$iov_t2_hrafn_fallen");
        public float GetHoverOffset() => 0f;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            Player player = user as Player;
            // The raising flag stops a second Raise from starting while the first is still
            // running.
            if (hold || player == null || player != Player.m_localPlayer || raising) return false;

            // Once raised the stone is only read.
            if (standing)
            {
                if (TextViewer.instance != null) TextViewer.instance.ShowText(TextViewer.Style.Rune, "$iov_t2_hrafn_name", "$iov_t2_hrafn_text", true);
                return true;
            }

            if (!TaleCaptains.Begun) return false;
            StartCoroutine(Raise(player));
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        private IEnumerator Raise(Player player)
        {
            raising = true;
            BossKit.Effect("sfx_build_hammer_stone", transform.position);

            Quaternion from = transform.localRotation;
            Quaternion to = Quaternion.Euler(0f, yaw, 0f);
            Vector3 low = transform.localPosition;
            // The end point is the same as in Stand, so a raised stone and one stood on load end
            // up in the same place.
            Vector3 high = low - Vector3.up * lift;
            const float time = 2.6f;
            // Progress is eased by SmoothStep. With lift 1 at t = 1.3 s, k is SmoothStep(0, 1,
            // 0.5) = 0.5 and the stone has moved 0.5.
            for (float t = 0f; t < time; t += Time.deltaTime)
            {
                float k = Mathf.SmoothStep(0f, 1f, t / time);
                transform.localRotation = Quaternion.Slerp(from, to, k);
                transform.localPosition = Vector3.Lerp(low, high, k);
                yield return null;
            }
            // The loop stops before t reaches the full time, so the end pose is set exactly here.
            transform.localRotation = to;
            transform.localPosition = high;
            BossKit.Effect("sfx_build_hammer_stone", transform.position);
            BossKit.Effect("vfx_Place_stone_wall_2x1", transform.position + Vector3.up * 0.5f);

            // standing is set before the find is recorded, so Update never applies Stand on top of
            // the finished raise.
            standing = true;
            raising = false;
            Story.Set(TaleCaptains.FoundKey("ketill"));
            if (player != null) player.Message(MessageHud.MessageType.Center, "$iov_t2_hrafn_raised");
            Plugin.Debug("T2: Hrafn's stone raised");

            Vector3 camp = ambushAt != Vector3.zero && transform.parent != null
                ? transform.parent.TransformPoint(ambushAt) : transform.position;

            // Yielding the nested enumerator runs the ambush inside this coroutine, on this
            // component. It starts at the stone rather than at the player.
            yield return Ambush.Rise(camp, transform.position,
                new[] { "Draugr", "Draugr", "Draugr_Ranged" }, new[] { 1, 2, 1 }, "vfx_prespawn", "vfx_DraugrSpawn", 2.6f);
        }
    }
}
