using System.Collections;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace IslandsOfValheim;

// Starkaðr fighting beside her player: a visible einherjar fighter given a time limit
// and a leash. She takes the player's foes as targets, leaves when the time is up or
// when there has been nothing to fight for a while, and stands down on a yield order.

internal class ChampionAlly : MonoBehaviour
{
    internal Player player;              // the boss's player, the champion's to keep
    /// <summary>
    /// Absolute Time.time at which she leaves; set by whoever adds the component and checked every
    /// frame.
    /// </summary>
    internal float until;

    /// <summary>
    /// nextLook limits the foe search and the stuck check to once a second, so stuckFor counts
    /// looks.
    /// </summary>
    private float since, lastFoe, nextLook;
    private bool leaving;
    private Character body;
    private EinherjarFighter fighter;
    private Vector3 lastAt;
    private float stuckFor;

    private void Start()
    {
        body = GetComponent<Character>();
        fighter = GetComponent<EinherjarFighter>();
        since = lastFoe = Time.time;
    }

    private void Update()
    {
        ZNetView nview = GetComponent<ZNetView>();
        // Only the owning client drives her. Once she is leaving, Update does nothing, so Leave
        // runs only once.
        if(nview == null || !nview.IsValid() || !nview.IsOwner() || leaving) return;
        // a yield order stands the fighter down
        if(fighter != null && fighter.yielded)
        {
            ValhallaGifts.Ended(player, ValhallaGifts.oathHash);   // the owner sees the attempt fail
            enabled = false;
            return;
        }
        // the bond holds while the player lives and stays within 60 m
        if(player == null || player.IsDead() || Vector3.Distance(player.transform.position, transform.position) > 60f)
        { Leave(""); return; }

        if(Time.time >= nextLook)
        {
            nextLook = Time.time + 1.0f;
            Unstick();
            Character foe = ValhallaGifts.Foe(player, player.transform.position, 25f);
            if(foe != null)
            {
                lastFoe = Time.time;
                MonsterAI ai = GetComponent<MonsterAI>();
                Character current = ai != null ? Traverse.Create(ai).Field("m_targetCreature").GetValue<Character>() : null;
                // A living target is kept, so she never drops a fight in progress for a newer foe
                // of the player's.
                if(current == null || current.IsDead()) Target(body, foe);
            }
        }

        // She gets an 8 s grace from her arrival; after that, 6 s without a foe sends her away.
        // With no foe at all, she goes just after 8 s.
        if(Time.time >= until) Leave("$iov_oath_leave");
        else if(Time.time - since > 8f && Time.time - lastFoe > 6f) Leave("$iov_oath_leave");
    }

    // Clearly separated (18 m) or stuck (a target out of reach, nothing moving): set her
    // down beside the player again. Stuck must hold for three looks, so a brief fall-back
    // at a pull's edge never snaps her to heel.
    private void Unstick()
    {
        if(body == null || player == null) return;
        float apart = Vector3.Distance(transform.position, player.transform.position);
        MonsterAI ai = GetComponent<MonsterAI>();
        Character target = ai != null ? Traverse.Create(ai).Field("m_targetCreature").GetValue<Character>() : null;
        float toTarget = target != null && !target.IsDead()
            ? Vector3.Distance(transform.position, target.transform.position) : apart;
        bool stuck = Vector3.Distance(transform.position, lastAt) < 0.4f;
        lastAt = transform.position;
        // This counts only looks where she moved less than 0.4 m while her target was more than 6
        // m off. With no target, the player's distance is used instead. Any movement, or a near
        // target, resets the count.
        stuckFor = (stuck && toTarget > 6f) ? stuckFor + 1f : 0f;

        if(apart < 18f && stuckFor < 3f) return;             // close enough and not stuck
        stuckFor = 0f;

        // Cross(up, forward) gives the player's right, so heel is 1.6 m to that side and 0.6 m
        // behind.
        Vector3 side = Vector3.Cross(Vector3.up, player.transform.forward).normalized;
        Vector3 heel = player.transform.position + side * 1.6f - player.transform.forward * 0.6f;
        // The ground is probed from 2 m up. If no ground is found, she lands on the player's own
        // spot.
        Vector3 ground = BossKit.Ground(heel + Vector3.up * 2f) ?? player.transform.position;
        LightBeam.Over(transform.position, 1.6f, 1.4f, 0.4f, 1f, true);
        LightBeam.Over(ground, 2f, 1.4f, 0.4f, 1.2f, true);
        transform.position = ground + Vector3.up * 0.1f;
        Rigidbody rigid = GetComponent<Rigidbody>();
        // The rigidbody is moved too and stilled, so physics neither carries her back nor keeps
        // her old momentum.
        if(rigid != null) { rigid.position = transform.position; rigid.velocity = Vector3.zero; }
        // The jump itself must not count as movement at the next look.
        lastAt = transform.position;
        Plugin.Debug("Oath: Starkaðr " + (apart >= 18f ? "fell behind (" + apart.ToString("F0") + " m)" : "couldn't get on") + "; set down by the player again");
    }

    internal static void Target(Character body, Character foe)
    {
        MonsterAI ai = body != null ? body.GetComponent<MonsterAI>() : null;
        if(ai == null || foe == null) return;
        Traverse call = Traverse.Create(ai);
        call.Field("m_targetCreature").SetValue(foe);        // MonsterAI.UpdateTargets adopts it on its next ticks
        call.Field("m_lastKnownTargetPos").SetValue(foe.transform.position);
        call.Method("SetAlerted", new System.Type[] { typeof(bool) }).GetValue(true);
    }

    private void OnDestroy()
    {
        ValhallaGifts.Ended(player, ValhallaGifts.oathHash);
    }

    private void Leave(string line)
    {
        // This is set before the coroutine starts, so Update stays idle through the 2.5 s exit.
        leaving = true;
        ValhallaGifts.Ended(player, ValhallaGifts.oathHash);
        // An empty line, when the player is lost or dead, makes her leave without a word.
        if(line.Length > 0 && Chat.instance != null)
            Chat.instance.SetNpcText(gameObject, Vector3.up * 2.4f, 30f, 4f, "", line, false);
        StartCoroutine(Going());
    }

    // The stream's light, then gone.
    private IEnumerator Going()
    {
        MonsterAI ai = GetComponent<MonsterAI>();
        // The AI is turned off so she neither fights nor walks during her exit.
        if(ai != null) ai.enabled = false;
        if(body != null) body.SetMoveDir(Vector3.zero);
        yield return new WaitForSeconds(1.5f);
        LightBeam.Over(transform.position, 3f, 1.8f, 0.9f, 2f, true);
        yield return new WaitForSeconds(1f);
        ZNetView nview = GetComponent<ZNetView>();
        // Ownership is checked again because it can change during the 2.5 s wait.
        if(nview != null && nview.IsValid() && nview.IsOwner() && ZNetScene.instance != null)
            ZNetScene.instance.Destroy(gameObject);
    }
}
