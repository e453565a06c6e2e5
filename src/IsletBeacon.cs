using UnityEngine;

namespace IslandsOfValheim
{
    // A beacon on an isle. Pay its cost to light it, and it calls a wave around it; a lit beacon shows
    // its flames, and a fisher who comes near one is rewarded once per run.
    class IsletBeacon : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// The network view is null or has no ZDO on a ghost or pooled instance; then Awake returns
        /// early, and nothing is registered or scheduled.
        /// </summary>
        private ZNetView nview;
        private IsletTier tier;
        private GameObject flames;
        private bool storyChecked;

        // When the cost was last paid, so a second press before the beacon is lit doesn't pay again.
        private float paidAt = -100f;

        // Beacons already rewarded this run, so a reload near a lit one does not reward it again.
        internal static readonly System.Collections.Generic.HashSet<ZDOID> Rewarded =
            new System.Collections.Generic.HashSet<ZDOID>();

        private void Awake()
        {
            nview = GetComponent<ZNetView>();
            if (nview == null || nview.GetZDO() == null)
            {
                return;
            }

            // Null for a prefab name that is not a beacon tier; Interact and the hover text then
            // do nothing.
            tier = IsletBeacons.TierOf(Utils.GetPrefabName(gameObject));

            // The flames object is found by name at any depth, because it can sit below other
            // children.
            Transform t = Find(transform, "IoV_Flames");
            if (t != null)
            {
                flames = t.gameObject;
            }

            nview.Register("IoV_BeaconLight", RPC_Light);
            // Check runs once a second on every client, not only on the owner, because each client
            // shows its own flames and asks for its own reward.
            InvokeRepeating(nameof(Check), 0.5f, 1f);
        }

        private static Transform Find(Transform t, string name)
        {
            if (t.name == name)
            {
                return t;
            }

            foreach (Transform child in t)
            {
                Transform found = Find(child, name);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>
        /// The lit state lives only in the ZDO, so every client reads the same value and a reload
        /// keeps it.
        /// </summary>
        private bool Lit => nview != null && nview.IsValid() && nview.GetZDO().GetBool("IoV_BeaconLit", false);

        // On every client: show the flames when the beacon is lit, and ask for the reward when the
        // fisher is in reach - each lit beacon once per run.
        private void Check()
        {
            if (nview == null || !nview.IsValid())
            {
                return;
            }

            bool lit = Lit;
            if (flames != null && flames.activeSelf != lit)
            {
                flames.SetActive(lit);
            }

            // A beacon in the old harbour, lit at last, moves the story on.
            if (lit && !storyChecked)
            {
                // This is set before the harbour test, so a beacon outside the harbour is also
                // checked only once per load.
                storyChecked = true;
                if (Story.InOldHarbour(transform.position))
                {
                    Story.HarbourBeaconLit(transform.position);
                }
            }

            Player player = Player.m_localPlayer;
            if (!lit || player == null || Utils.DistanceXZ(player.transform.position, transform.position) > 30f)
            {
                return;
            }

            // Asked exactly once for this beacon.
            if (Rewarded.Add(nview.GetZDO().m_uid))
            {
                IsletBeacons.RequestReward(transform.position);
            }
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // The cost is not paid again for three seconds after a payment, because the lit flag
            // arrives from the owner only after a round trip.
            if (hold || tier == null || Lit || Time.time - paidAt < 3f)
            {
                return false;
            }

            Player player = user as Player;
            // Only the local player's own inventory is charged; a press that reaches here for
            // another player does nothing.
            if (player == null || player != Player.m_localPlayer)
            {
                return false;
            }

            // Null means the inventory cannot cover the whole cost, and then nothing is taken.
            Cost[] cost = IsletBeacons.Affordable(tier, player.GetInventory());
            if (cost == null)
            {
                string need = Texts.Get("iov_beacon_need", IsletBeacons.CostText(tier));
                player.Message(MessageHud.MessageType.Center, need, 0, null);
                player.Message(MessageHud.MessageType.TopLeft, need, 0, null);
                // This returns true even though nothing happens, so the press counts as handled
                // and the message is shown.
                return true;
            }

            foreach (Cost c in cost)
            {
                player.GetInventory().RemoveItem(IsletBeacons.ItemName(c.Item), c.Amount, -1, true);
            }

            paidAt = Time.time;

            IsletBeacons.Flared(player);

            // The owner lights it, and the result travels back to everyone.
            nview.InvokeRPC("IoV_BeaconLight");

            return true;
        }

        private void RPC_Light(long sender)
        {
            // Only the owner writes the flag and spawns the wave. The Lit test stops two payments
            // that arrive close together from spawning two waves.
            if (!nview.IsOwner() || Lit)
            {
                return;
            }

            nview.GetZDO().Set("IoV_BeaconLit", true);
            IsletBeacons.SpawnWave(tier, transform.position);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        public string GetHoverText()
        {
            if (tier == null)
            {
                return "";
            }

            if (Lit)
            {
                return Localization.instance.Localize("$iov_beacon\n$iov_beacon_lit");
            }

            return Localization.instance.Localize("$iov_beacon\n[<color=yellow><b>$KEY_Use</b></color>] $iov_beacon_light\n") + IsletBeacons.CostText(tier);
        }

        public string GetHoverName()
        {
            return Texts.Get("iov_beacon");
        }

        public float GetHoverOffset()
        {
            return 0f;
        }
    }
}
