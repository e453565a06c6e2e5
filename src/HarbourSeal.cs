using UnityEngine;

namespace IslandsOfValheim
{
    // The harbour's seal: petting it gives off the hearts a tamed animal does, and a line of its own.
    internal class HarbourSeal : MonoBehaviour, Hoverable, Interactable
    {
        // The game's own pet effect, borrowed from a tameable animal.
        private static EffectList hearts;

        private float pettedAt = -10f;

        public string GetHoverText()
        {
            return Localization.instance.Localize("$iov_seal_name\n[<color=yellow><b>$KEY_Use</b></color>] $hud_pet");
        }

        public string GetHoverName()
        {
            return Localization.instance.Localize("$iov_seal_name");
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Petting is limited to once per second, so holding or mashing the key does not stack
            // hearts.
            if (hold || Time.time - pettedAt < 1f)
            {
                return false;
            }

            pettedAt = Time.time;

            // Found on the first pat: the pet effect of the first of these animals that has one.
            if (hearts == null && ZNetScene.instance != null)
            {
                // The pet effect is cached statically, so it is searched for only until one is
                // found.
                foreach (string name in new[] { "Boar", "Wolf", "Lox" })
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(name);
                    Tameable tameable = prefab != null ? prefab.GetComponent<Tameable>() : null;
                    if (tameable != null && tameable.m_petEffect != null && tameable.m_petEffect.HasEffects())
                    {
                        hearts = tameable.m_petEffect;
                        break;
                    }
                }
            }

            // Above the seal's body.
            Vector3 at = transform.position + Vector3.up * 0.6f;
            Renderer body = GetComponentInChildren<Renderer>();
            if (body != null)
            {
                // The hearts appear just above the top of the renderer's bounds, so they clear
                // seals of any size.
                at = new Vector3(body.bounds.center.x, body.bounds.max.y + 0.2f, body.bounds.center.z);
            }

            if (hearts != null)
            {
                hearts.Create(at, Quaternion.identity, null, 1f, -1);
            }

            if (user is Player player)
            {
                player.Message(MessageHud.MessageType.Center, "$iov_seal_pet");
            }

            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
    }
}
