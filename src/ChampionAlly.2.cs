using HarmonyLib;
using System.Collections;
using UnityEngine;

namespace IslandsOfValheim
{
    // For a while, a great Einherjar (Starkaðr) fights beside the player. She takes on
    // foes near the player, is set down at their side again when she falls behind, and
    // leaves when the oath ends, the fighting stops or the player is gone.
    internal class ChampionAlly : MonoBehaviour
    {
        // The oath: the player she walks with, and until when she may stay.
        internal Player player;
        internal float until;
        float since, lastFoe, nextLook;
        bool leaving;
        Character body;
        EinherjarFighter fighter;
        Vector3 lastAt;
        float stuckFor;

        void Start()
        {
            body = GetComponent<Character>();
            fighter = GetComponent<EinherjarFighter>();
            since = lastFoe = Time.time;
        }

        void Update()
        {
            var nview = GetComponent<ZNetView>();
            // Only the owner drives her, and once leaving starts nothing here runs again.
            if (nview == null || !nview.IsValid() || !nview.IsOwner() || leaving) return;
            // When the fighter has yielded, the oath ends and this component stops, with no
            // parting line or light.
            if (fighter != null && fighter.yielded) { ValhallaGifts.Ended(player, ValhallaGifts.oathHash); enabled = false; return; }
            if (player == null || player.IsDead() || Vector3.Distance(player.transform.position, transform.position) > 60f) { Leave(""); return; }

            if (Time.time >= nextLook)
            {
                nextLook = Time.time + 1f;
                Unstick();
                // A foe near the player: take it on if she has no live target.
                var foe = ValhallaGifts.Foe(player, player.transform.position, 25f);
                if (foe != null)
                {
                    lastFoe = Time.time;
                    var ai = GetComponent<MonsterAI>();
                    var mine = ai != null ? Traverse.Create(ai).Field("m_targetCreature").GetValue<Character>() : null;
                    if (mine == null || mine.IsDead()) Target(body, foe);
                }
            }

            if (Time.time >= until) { Leave("$iov_oath_leave"); return; }
            // For the first 8 s she stays regardless; after that, 6 s with no foe found near the
            // player ends the oath.
            if (Time.time - since > 8f && Time.time - lastFoe > 6f) Leave("$iov_oath_leave");
        }

        // If she is far from her player, or has stood still for a while away from any
        // foe, she is set down beside the player again.
        void Unstick()
        {
            if (body == null || player == null) return;
            float toPlayer = Vector3.Distance(transform.position, player.transform.position);
            var ai = GetComponent<MonsterAI>();
            var c = ai != null ? Traverse.Create(ai).Field("m_targetCreature").GetValue<Character>() : null;
            float toFoe = c != null && !c.IsDead() ? Vector3.Distance(transform.position, c.transform.position) : toPlayer;
            // True when she has moved less than 0.4 m since the last look, one second ago; the
            // first look compares against the zero vector.
            bool moved = Vector3.Distance(transform.position, lastAt) < 0.4f;
            lastAt = transform.position;
            // Standing still while far from anything worth fighting is what
            // being truly stuck looks like — lingering next to a foe is not.
            stuckFor = moved && toFoe > 6f ? stuckFor + 1f : 0f;
            // She is moved only at 18 m or more from the player, or after three such seconds in a
            // row.
            if (toPlayer < 18f && stuckFor < 3f) return;
            stuckFor = 0f;

            Vector3 right = Vector3.Cross(Vector3.up, player.transform.forward).normalized;
            // The spot is 1.6 m to the player's right and 0.6 m behind them, so she does not land
            // inside the player.
            Vector3 at = player.transform.position + right * 1.6f - player.transform.forward * 0.6f;
            // Ground is probed from 2 m above the spot; with no ground found she lands on the
            // player's own position.
            Vector3 spot = BossKit.Ground(at + Vector3.up * 2f) ?? player.transform.position;
            LightBeam.Over(transform.position, 1.6f, 1.4f, 0.4f, 1f, true);
            LightBeam.Over(spot, 2f, 1.4f, 0.4f, 1.2f, true);
            transform.position = spot + Vector3.up * 0.1f;
            var rb = GetComponent<Rigidbody>();
            // The rigidbody is moved as well and its velocity cleared, so physics does not carry
            // her on from where she was.
            if (rb != null) { rb.position = transform.position; rb.velocity = Vector3.zero; }
            lastAt = transform.position;
            Plugin.Debug("Oath: Starkaðr " + (toPlayer >= 18f ? "fell behind (" + toPlayer.ToString("F0") + " m)" : "couldn't get on") + "; set down by the player again");
        }

        // Point the AI at a foe.
        internal static void Target(Character body, Character foe)
        {
            var ai = body != null ? body.GetComponent<MonsterAI>() : null;
            if (ai == null || foe == null) return;
            var ait = Traverse.Create(ai);
            ait.Field("m_targetCreature").SetValue(foe);
            ait.Field("m_lastKnownTargetPos").SetValue(foe.transform.position);
            ait.Method("SetAlerted", new[] { typeof(bool) }).GetValue(true);
        }

        void OnDestroy()
        {
            // This also runs after Leave, so Ended can be called twice for one oath.
            ValhallaGifts.Ended(player, ValhallaGifts.oathHash);
        }

        // Say the line and let go: the AI is switched off so nothing re-aggros
        // during the beat, movement stopped, and then a pillar of light goes up
        // around her and she's gone.
        void Leave(string line)
        {
            leaving = true;
            ValhallaGifts.Ended(player, ValhallaGifts.oathHash);
            if (line.Length > 0 && Chat.instance != null)
                Chat.instance.SetNpcText(gameObject, Vector3.up * 2.4f, 30f, 4f, "", line, false);
            StartCoroutine(Going());
        }

        IEnumerator Going()
        {
            var ai = GetComponent<MonsterAI>();
            // Turning the AI off keeps her from picking a new target while the parting line plays.
            if (ai != null) ai.enabled = false;
            if (body != null) body.SetMoveDir(Vector3.zero);
            yield return new WaitForSeconds(1.5f);
            LightBeam.Over(transform.position, 3f, 1.8f, 0.9f, 2f, true);
            yield return new WaitForSeconds(1f);
            var nview = GetComponent<ZNetView>();
            // Ownership is checked again, since it can change during the 2.5 s of waiting.
            if (nview != null && nview.IsValid() && nview.IsOwner() && ZNetScene.instance != null)
                ZNetScene.instance.Destroy(gameObject);
        }
    }
}
