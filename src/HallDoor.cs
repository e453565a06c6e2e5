using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace IslandsOfValheim
{
    /// <summary>
    /// A hall door that opens and closes together with its twin; opened from its front side while shut, it first asks
    /// whether to go on (RanChoice.AskKeep).
    /// </summary>
    public class HallDoor : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>Every enabled door.</summary>
        private static readonly List<HallDoor> all = new List<HallDoor>();

        /// <summary>The door's twin, which swings along with it.</summary>
        public HallDoor other;
        public string title;
        public Animator animator;
        public EffectList openFx;
        public EffectList closeFx;

        private bool open;

        private void OnEnable()
        {
            // A door counts as one of all only while enabled.
            all.Add(this);
        }

        private void OnDisable()
        {
            all.Remove(this);
        }
        public string GetHoverName()
        {
            return Localization.instance.Localize(title);
        }
        public float GetHoverOffset()
        {
            return 0f;
        }
        public string GetHoverText()
        {
            return Localization.instance.Localize(title + "\n[<color=yellow><b>$KEY_Use</b></color>] "
                + (open ? "$piece_door_close" : "$piece_door_open"));
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold)
                return false;
            // The swing direction depends on which side of the door the user stands.
            int way = user != null && Vector3.Dot(transform.forward,
                    user.transform.position - transform.position) > 0f ? -1 : 1;
            // Only a shut door used from the front asks; when AskKeep returns true the door stays
            // as it is.
            if (!open && way < 0 && RanChoice.AskKeep(user as Player))
                return true;
            // The twin follows this door's new state in the same direction, without a second
            // sound.
            Set(!open, true, way);
            if (other != null)
                other.Set(open, false, way);
            return true;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        internal bool IsOpen
        {
            get { return open; }
        }

        /// <summary>Opens or closes this door and its twin without asking.</summary>
        internal void Swing(bool to, bool sound, int way = 1)
        {
            Set(to, sound, way);
            if (other != null)
                other.Set(to, false, way);
        }

        private void Set(bool to, bool sound, int way = 1)
        {
            open = to;
            if (animator != null)
                animator.SetInteger("state", to ? way : 0);
            EffectList fx = to ? openFx : closeFx;
            if (sound && fx != null)
                fx.Create(transform.position, transform.rotation, null, 1f);
        }
    }
}
