/*
 * Runs a once-a-second check, starting six seconds after spawn, that brings the story's keepers
 * into the arena one at a time and has them speak. Each tick looks for keepers already standing
 * within 100 m and lets each one talk. The Hafdis keeper is also handed to FinalStand and
 * remembered, so LateUpdate can keep her in her hollow and turn her toward the local player. Story
 * names the next keeper, and only the arena's net view owner summons it, only once the ashes key
 * is set and a player stands in that keeper's hollow. Until the key is set, a local player in the
 * hollow gets a waiting message at most once a minute. Summoning runs as a coroutine, and the
 * coming flag keeps a second one from starting.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace IslandsOfValheim
{
    /// <summary>The three keepers, one at a time, at the end.</summary>
    internal class FinalArena : MonoBehaviour
    {
        /// <summary>
        /// Awake stops before scheduling Tick when this or its ZDO is missing, so the arena then
        /// does nothing.
        /// </summary>
        private ZNetView nview;
        /// <summary>
        /// Radius in metres around the arena within which Find counts a keeper as present.
        /// </summary>
        private const float Search = 100f;
        /// <summary>
        /// True while Come waits out its 2.5 s lead-in, so Tick can't start a second summoning
        /// during the wait.
        /// </summary>
        private bool coming;
        /// <summary>
        /// Reset every tick to the standing Hafdis keeper, or null; LateUpdate reads it each frame.
        /// </summary>
        private Character hafdis;
        /// <summary>
        /// The keeper currently talking; spoken counts its lines and nextLine is the Time.time
        /// before which it may not speak again.
        /// </summary>
        private Character speaking;
        private int spoken;
        private float nextLine;
        /// <summary>
        /// Earliest Time.time for the next waiting message.
        /// </summary>
        private float nextWaiting;

        private void Awake()
        {
            nview = GetComponent<ZNetView>();
            if (nview == null || nview.GetZDO() == null) return;
            // Tick is called by name, first after 6 s and then every second.
            InvokeRepeating("Tick", 6f, 1f);
        }

        private Vector3 World(float x, float y, float z)
        {
            // Layout tables are arena-local offsets, so they follow the arena wherever and however
            // it is placed.
            return transform.position + transform.rotation * new Vector3(x, y, z);
        }

        private bool InHollow(Player player, int i)
        {
            if (player == null) return false;
            // ArenaHollows is indexed one past the keeper: x and y give the horizontal centre, w
            // the height and z the radius. A hollow of (3, 5, 6, 1) puts the centre at local (3,
            // 1, 5), and a player counts when within 7 m horizontally and 4 m vertically.
            Vector4 hollow = IsletBuilder.ArenaHollows[i + 1];
            Vector3 centre = World(hollow.x, hollow.w, hollow.y);
            Vector3 at = player.transform.position;
            return Utils.DistanceXZ(centre, at) < hollow.z + 1f &&
                Mathf.Abs(at.y - centre.y) < 4f;
        }

        private Vector3 Spot(int i)
        {
            Vector2 p = IsletBuilder.ArenaSpots[i];
            // The summoning point is the keeper's spot, raised by ArenaSpotsAbove over its
            // hollow's height.
            return World(p.x, IsletBuilder.ArenaHollows[i + 1].w + IsletBuilder.ArenaSpotsAbove[i], p.y);
        }

        private void Tick()
        {
            if (ZNetScene.instance == null || !nview.IsValid()) return;
            Story.Keeper waiting = Story.NextKeeper();
            Player voyager = Player.m_localPlayer;
            // Cleared first, so a Hafdis who is gone or dead stops being steered by LateUpdate.
            hafdis = null;

            foreach (Story.Keeper keeper in Story.Keepers)
            {
                Character standing = Find(keeper);
                if (standing == null) continue;
                Speak(keeper, standing);
                if (keeper.Prefab == "IoV_Hafdis")
                {
                    FinalStand.Awaken(keeper, standing);
                    hafdis = standing;
                }
            }

            if (waiting == null) return;
            // The waiting keeper's index picks its hollow and spot; keepers beyond the spot table
            // are never summoned.
            int i = System.Array.IndexOf(Story.Keepers, waiting);
            if (i < 0 || i >= IsletBuilder.ArenaSpots.Length) return;

            if (!Story.Key("iovstory_ashes_done"))
            {
                if (InHollow(voyager, i) && Time.time >= nextWaiting)
                {
                    nextWaiting = Time.time + 60f;
                    voyager.Message(MessageHud.MessageType.Center, "$iov_arena_waiting", 0, null, false);
                }
                return;
            }

            // Only the owner summons, and only when no summoning is already under way.
            if (coming || !nview.IsOwner()) return;
            if (Find(waiting) != null || !Story.MayCome(nview, waiting)) return;
            // The first player found in the hollow starts the summoning, and the return stops any
            // further start this tick.
            foreach (Player adventurer in Player.GetAllPlayers())
                if (InHollow(adventurer, i)) { StartCoroutine(Come(i, waiting)); return; }
        }

        private Character Find(Story.Keeper keeper)
        {
            // Returns the first living character of the keeper's prefab within Search metres of
            // the arena, or null.
            foreach (Character character in Character.GetAllCharacters())
                if (character != null && !character.IsDead() &&
                    Utils.GetPrefabName(character.gameObject) == keeper.Prefab &&
                    Vector3.Distance(character.transform.position, transform.position) < Search)
                    return character;
            return null;
        }

        private IEnumerator Come(int i, Story.Keeper keeper)
        {
            coming = true;
            Vector3 at = Spot(i);
            Effect("vfx_prespawn", at);
            Effect("fx_frostcloud", at);
            yield return new WaitForSeconds(2.5f);
            // Cleared before the checks below, so a failed summoning can be retried on a later
            // tick.
            coming = false;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(keeper.Prefab) : null;
            // Rechecked after the wait, because the net view may have become invalid or the keeper
            // may have appeared.
            if (prefab == null || !nview.IsValid() || Find(keeper) != null) yield break;
            Player closest = Player.GetClosestPlayer(at, 60f);
            // Faces the closest adventurer.
            Vector3 to = closest != null ? closest.transform.position - at : -(transform.rotation * Vector3.forward);
            // Height is dropped so the keeper turns only about the vertical; with no player within
            // 60 m it faces against the arena's forward.
            to.y = 0f;
            // A near-zero direction, as with a player standing on the spot, falls back to the
            // arena's rotation.
            GameObject go = Instantiate(prefab, at, to.sqrMagnitude > 0.01f ? Quaternion.LookRotation(to) : transform.rotation);
            Character character = go.GetComponent<Character>();
            if (character != null) character.SetLevel(keeper.Level);
            Story.Came(nview, keeper);
            BaseAI ai = go.GetComponent<BaseAI>();
            // Every keeper but Hafdis is alerted on arrival.
            if (ai != null && keeper.Prefab != "IoV_Hafdis") ai.Alert();
            Effect("vfx_spawn_large", at);
            Plugin.Debug("Final arena: " + keeper.Prefab + " comes");
        }

        private static void Effect(string name, Vector3 at)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab != null) Instantiate(prefab, at, Quaternion.identity);
        }

        private void LateUpdate()
        {
            // Only the client owning Hafdis's net view moves her, and only after the frame's other
            // updates.
            if (hafdis == null || hafdis.IsDead()) return;
            ZNetView view = hafdis.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            Story.Keeper keeper = Story.KeeperOf(hafdis);
            if (keeper == null) return;
            // Kept within her hollow.
            Vector4 hollow = IsletBuilder.ArenaHollows[3];
            FinalStand.KeepInReach(hafdis, World(hollow.x, hollow.w, hollow.y));
            Player voyager = Player.m_localPlayer;
            // She is turned toward the local player only while her faction differs from the
            // keeper's listed one.
            if (voyager == null || hafdis.m_faction == keeper.Faction) return;
            Vector3 toward = voyager.transform.position - hafdis.transform.position;
            toward.y = 0f;
            // Skipped when the player is under 0.1 m or over 30 m away horizontally (900 is 30
            // squared).
            if (toward.sqrMagnitude < 0.01f || toward.sqrMagnitude > 900f) return;
            // Turns at most 240 degrees per second, and her AI is pointed the same way.
            hafdis.transform.rotation = Quaternion.RotateTowards(
                hafdis.transform.rotation, Quaternion.LookRotation(toward.normalized), 240f * Time.deltaTime);
            BaseAI ai = hafdis.GetBaseAI();
            if (ai != null) ai.LookTowards(toward.normalized);
        }

        private void Speak(Story.Keeper keeper, Character standing)
        {
            Player voyager = Player.m_localPlayer;
            if (voyager == null || Chat.instance == null) return;
            // A newly found keeper takes the voice only when the current speaker is gone, dead or
            // over 25 m from the player; its count and timer then restart.
            if (standing != speaking)
            {
                if (speaking != null && !speaking.IsDead() &&
                    Vector3.Distance(voyager.transform.position, speaking.transform.position) < 25f)
                    return; // not while two keepers are speaking over each other
                speaking = standing;
                spoken = 0;
                nextLine = 0f;
            }
            if (Time.time < nextLine || Vector3.Distance(voyager.transform.position, standing.transform.position) > 25f) return;
            string line = null;
            // Lines are keys built from keeper.Lines: the spawn line first, then for Hafdis offer1
            // and offer2 while FinalStand.Struck is false. Other keepers say nothing after
            // spawning.
            if (spoken == 0) line = "$" + keeper.Lines + "spawn";
            else if (keeper.Prefab == "IoV_Hafdis" && spoken < 3 && !FinalStand.Struck(standing))
                line = "$" + keeper.Lines + "offer" + (spoken + 1); // patient, until the blow.
            if (line == null) return;
            // Shown 0.6 m above the keeper's head.
            Chat.instance.SetNpcText(standing.gameObject, Vector3.up * (standing.GetHeight() + 0.6f),
                40f, 7f, "", line, false);
            spoken++;
            // The next line waits 8 s, just past the 7 s given to this one.
            nextLine = Time.time + 8f;
        }
    }
}
