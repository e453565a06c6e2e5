using UnityEngine;

namespace IslandsOfValheim
{
    // Where the story's keepers come: the next keeper appears to a player who stays near,
    // a while after a boss has fallen, and speaks to whoever stands close by.
    internal class FinalStand : MonoBehaviour
    {
        /// <summary>
        /// Within this distance of the stand a player counts as near; a keeper only comes when that
        /// held over two ticks in a row.
        /// </summary>
        private const float Near = 35f;
        /// <summary>
        /// Only keepers within this distance of the stand are taken as already standing, so one far
        /// off does not stop another coming.
        /// </summary>
        private const float Search = 300f;
        /// <summary>
        /// Seconds after a boss falls before a keeper may come.
        /// </summary>
        private const float After = 8f;
        private const float ReachHeight = 3f;

        private const float ReachRadius = 9f;

        private ZNetView nview;
        private bool playerWasNear;
        private Character current;
        private int spoken;
        private float nextLine;
        private bool coming;

        // When a boss last fell; a keeper waits a while after it.
        private static float lastFall = -100f;

        private void Awake()
        {
            nview = GetComponent<ZNetView>();
            if (nview == null || nview.GetZDO() == null) return;
            // Every two seconds, the first after ten; a view with no ZDO never ticks.
            InvokeRepeating(nameof(Tick), 10f, 2f);
        }

        // Called when a boss falls, so that no keeper comes at once.
        internal static void Fallen() => lastFall = Time.time;

        private void Tick()
        {
            if (ZNetScene.instance == null || !nview.IsValid()) return;

            Story.Keeper pending = Story.NextKeeper();
            Character standing = pending != null ? Find(pending) : null;
            bool near = Player.IsPlayerInRange(transform.position, Near);

            // Only the owner spawns, so one keeper comes and not one per client; coming guards the
            // 2.5 seconds before it appears.
            if (pending != null && standing == null && !coming && nview.IsOwner() && near && playerWasNear
                && Time.time - lastFall > After)
            {
                StartCoroutine(Come(pending));
            }

            // Remembered after the check, so a player must be near on two ticks running, at least
            // two seconds apart.
            playerWasNear = near;

            Speak(pending, standing);
            // Checked every tick, so a blow landed while the merchant's offers run turns her at
            // the next tick.
            if (pending?.Prefab == "IoV_Hafdis" && standing != null) Awaken(pending, standing);
        }

        // Once struck or aggravated she takes the keeper's faction and hunts the player.
        internal static void Awaken(Story.Keeper keeper, Character hafdis)
        {
            if (hafdis.m_faction == keeper.Faction) return;
            BaseAI ai = hafdis.GetBaseAI();
            // Half a point of slack, so a health value a hair under the maximum does not count as
            // a blow.
            bool struck = hafdis.GetHealth() < hafdis.GetMaxHealth() - 0.5f
                          || (ai != null && ai.IsAggravated());
            if (!struck) return;

            // Once she has the keeper's faction the check at the top returns at once, so this runs
            // a single time.
            hafdis.m_faction = keeper.Faction;
            ZNetView view = hafdis.GetComponent<ZNetView>();
            // Only the owner of her view sets the hunt; others see the faction change alone.
            if (ai != null && view != null && view.IsValid() && view.IsOwner()) ai.SetHuntPlayer(true);
            Plugin.Debug("Hidden islet: Hafdís fights");
        }

        // The first living keeper of that kind within reach of the stand.
        private Character Find(Story.Keeper keeper)
        {
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead()) continue;
                if (Utils.GetPrefabName(c.gameObject) != keeper.Prefab) continue;
                if (Vector3.Distance(c.transform.position, transform.position) < Search) return c;
            }
            return null;
        }

        private System.Collections.IEnumerator Come(Story.Keeper keeper)
        {
            coming = true;
            GameObject prefab = ZNetScene.instance.GetPrefab(keeper.Prefab);

            // Half a metre up and a metre and a half ahead of the stand, in its own frame.
            Vector3 at = transform.position + transform.rotation * new Vector3(0f, 0.5f, 1.5f);

            Effect("vfx_prespawn", at);
            Effect("fx_frostcloud", at);
            yield return new WaitForSeconds(2.5f);
            // Cleared before the checks below, so a failed spawn lets the next tick try again.
            coming = false;

            if (prefab == null || !nview.IsValid()) yield break;

            // Turned towards whoever is there.
            Player near = Player.GetClosestPlayer(at, 70f);
            // With no player within 70 metres she faces back out of the stand.
            Vector3 to = near != null ? near.transform.position - at : -transform.forward;
            to.y = 0f;

            // A zero direction has no look rotation, so the stand's own turning is used instead.
            GameObject go = Object.Instantiate(prefab, at, to.sqrMagnitude > 0.01f ? Quaternion.LookRotation(to) : transform.rotation);

            Character c = go.GetComponent<Character>();
            if (c != null) c.SetLevel(keeper.Level);

            // All but the merchant come alerted.
            BaseAI ai = go.GetComponent<BaseAI>();
            if (ai != null && keeper.Prefab != "IoV_Hafdis") ai.Alert();

            Effect("vfx_spawn_large", at);
            Plugin.Debug($"Hidden islet: {keeper.Prefab} comes");
        }

        private static void Effect(string name, Vector3 at)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab != null) Object.Instantiate(prefab, at, Quaternion.identity);
        }

        private void LateUpdate()
        {
            // The merchant is kept within reach of the stand and, while peaceful, turned to face the player.
            if (current == null || current.IsDead()) return;
            ZNetView view = current.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return;

            // From the story's list of keepers, not from the prefab.
            Story.Keeper held = Story.KeeperOf(current);
            if (held?.Prefab != "IoV_Hafdis") return;

            KeepInReach(current, transform.position);

            Player near = Player.m_localPlayer;
            if (near == null || current.m_faction == held.Faction) return;

            Vector3 toward = near.transform.position - current.transform.position;
            toward.y = 0f;
            // Beyond 30 metres (900 squared) or right on top of her, the player is not turned to.
            if (toward.sqrMagnitude < 0.01f || toward.sqrMagnitude > 900f) return;

            Quaternion want = Quaternion.LookRotation(toward.normalized);
            // At most 240 degrees a second.
            current.transform.rotation = Quaternion.RotateTowards(current.transform.rotation, want,
                240f * Time.deltaTime);

            // MonsterAI keeps aiming at its own target; left alone the turning stops the moment she does.
            BaseAI ai = current.GetBaseAI();
            if (ai != null) ai.LookTowards(toward.normalized);
        }

        internal static void KeepInReach(Character c, Vector3 centre)
        {
            Vector3 from = c.transform.position;
            Vector3 at = from;

            float top = centre.y + ReachHeight;
            // Above three metres over the stand she sinks back at up to ten metres a second.
            if (from.y > top) at.y = Mathf.MoveTowards(from.y, top, 10f * Time.deltaTime);

            // Only what goes beyond the reach gives way, and only in that direction.
            Vector3 away = new Vector3(from.x - centre.x, 0f, from.z - centre.z);
            if (away.magnitude > ReachRadius)
            {
                // Example: 12 metres out puts the target at 9 metres along the same line, reached
                // at ten metres a second.
                Vector3 inside = centre + away.normalized * ReachRadius;
                at.x = Mathf.MoveTowards(from.x, inside.x, 10f * Time.deltaTime);
                at.z = Mathf.MoveTowards(from.z, inside.z, 10f * Time.deltaTime);
            }

            // Inside the reach nothing is written, so physics moves her freely.
            if (at == from) return;

            c.transform.position = at;

            // The rigidbody is moved along, or it would put the body back where it was.
            Rigidbody body = c.GetComponent<Rigidbody>();
            if (body == null) return;
            body.position = at;

            // Upward speed is dropped while she is pulled down.
            Vector3 velocity = body.linearVelocity;
            if (at.y < from.y && velocity.y > 0f) velocity.y = 0f;
            body.linearVelocity = velocity;
        }

        // A keeper speaks once when met by a player close by; Hafdís then makes her offer twice more
        // unless she has been struck.
        private void Speak(Story.Keeper keeper, Character standing)
        {
            Player player = Player.m_localPlayer;
            if (keeper == null || standing == null || player == null || Chat.instance == null) return;

            // A new keeper starts its lines again.
            if (standing != current)
            {
                current = standing;
                spoken = 0;
                nextLine = 0f;
            }

            if (Time.time < nextLine
                || Vector3.Distance(player.transform.position, standing.transform.position) > 25f) return;

            string line = null;
            if (spoken == 0) line = $"${keeper.Lines}spawn";
            else if (keeper.Prefab == "IoV_Hafdis" && spoken < 3 && !Struck(standing)) line = $"${keeper.Lines}offer{spoken + 1}";

            if (line == null) return;

            Chat.instance.SetNpcText(standing.gameObject, Vector3.up * (standing.GetHeight() + 0.6f), 40f, 7f, "", line, false);
            spoken++;
            // Eight seconds between lines, about the seven a line stays shown.
            nextLine = Time.time + 8f;
        }

        // Once aggravated she makes no more offers.
        internal static bool Struck(Character c)
        {
            BaseAI ai = c.GetBaseAI();
            return ai != null && ai.IsAggravated();
        }
    }
}
