/*
 * Teleports the local player between a harbour gate and a Valhalla gate, handing the arrival from
 * one gate to the other through static state. A ValhallaGateTrigger calls Enter on its gate when
 * the local player walks in. Enter checks that the gate is open, that the cooldown has passed and
 * that no arrival is pending, gets the destination from ValhallaWhere, records the target side in
 * the static arriving field and teleports. Every gate's Update redraws its glow when openness
 * changes, prefetches the far side when the player is close, and claims the arrival meant for its
 * side by setting the player down in front of it. Reset clears the shared statics, and MoveHere is
 * a console helper that moves a harbour gate.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace IslandsOfValheim;

/// <summary>
/// Two gates, one at the harbour and one at Valhalla, each leading to the other.
///
/// Valhalla's gate is always open; the harbour's opens once the world's open key is set.
/// Stepping through teleports the player, and the gate on the other side sets him down
/// in front of itself when he arrives.
///
/// `iov_gate` moves the nearby harbour gate to where you stand and prints where it is.
/// </summary>
internal class ValhallaGate : MonoBehaviour
{
    /// <summary>
    /// True for Valhalla's gate, which is always open; false for the harbour's, which waits for
    /// OpenKey.
    /// </summary>
    public bool valhallaSide;
    public GameObject glow;                 // the one that runs while it is open
    public MeshRenderer model;
    /// <summary>
    /// Emission colours written to the model's material as the gate closes or opens.
    /// </summary>
    public Color dark, lit;

    /// <summary>
    /// Global key read through ZoneSystem; until it is set, the harbour gate's Enter returns
    /// straight away.
    /// </summary>
    internal const string OpenKey = "iovvalhallaopen";

    /// <summary>
    /// Every enabled gate, kept current by OnEnable and OnDisable.
    /// </summary>
    internal static readonly List<ValhallaGate> All = new List<ValhallaGate>();
    /// <summary>
    /// Starts at -1 so the first check always differs from 0 or 1 and sets the glow and emission
    /// once.
    /// </summary>
    private int shown = -1;
    /// <summary>
    /// Starting at -10 means the 4 s cooldown in Enter never blocks at startup: at time 0, 0 -
    /// (-10) = 10 is not below 4.
    /// </summary>
    private static float arrivedAt = -10f;     // when the player last came out of a gate
    /// <summary>
    /// Starting at -100 puts it far more than ArrivingFor (30 s) in the past, so any stale arrival
    /// counts as expired.
    /// </summary>
    private static float leftAt = -100f;       // when the teleport left, so a lost one gives up
    private const float ArrivingFor = 30f;     // how long a handed-over arrival waits to be claimed
    /// <summary>
    /// 0 means nothing pending. It is static because the gate left through and the gate arrived at
    /// are different instances.
    /// </summary>
    private static int arriving = 0;       // set by the gate left through, so the other one places you
    private const int ToValhalla = 1, ToHarbour = 2;

    /// <summary>
    /// Puts the shared statics back to their start values; a pending arrival left set would
    /// otherwise be claimed by the next gate of that side to update.
    /// </summary>
    internal static void Reset()
    {
        arriving = 0;
        arrivedAt = -10f;
        leftAt = -100f;
    }

    private void OnEnable() => All.Add(this);
    private void OnDisable() => All.Remove(this);

    /// <summary>
    /// Valhalla's gate short-circuits to open; with no ZoneSystem yet, the harbour gate counts as
    /// closed.
    /// </summary>
    private bool Open => valhallaSide || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(OpenKey));

    private float nextLook;

    private void Update()
    {
        // Openness is polled every 0.5 s, not every frame: a check at 10.0 s sets the next one for
        // 10.5 s.
        if (Time.time >= nextLook)
        {
            nextLook = Time.time + 0.5f;
            int state = Open ? 1 : 0;
            // The glow and the material are only touched when the state actually changes.
            if (state != shown)
            {
                shown = state;
                if (glow != null) glow.SetActive(state == 1);
                // The model glows while the gate is open.
                if (model != null && model.material != null && model.material.HasProperty("_EmissionColor"))
                    model.material.SetColor("_EmissionColor", state == 1 ? lit : dark);
            }
        }

        Player player = Player.m_localPlayer;
        // Returning while a teleport is still running delays claiming the arrival until the player
        // has landed.
        if (player == null || player.IsTeleporting()) return;

        // Near an open gate: look up where the other side is ahead of time.
        if (shown == 1 && Vector3.Distance(player.transform.position, transform.position) < 30f)
            ValhallaWhere.Prefetch(valhallaSide);

        // Arrived on this side: step out the front.
        if (arriving == (valhallaSide ? ToValhalla : ToHarbour))
        {
            // Cleared first so the arrival is claimed once. arrivedAt starts the 4 s cooldown in
            // Enter, so the player isn't sent straight back.
            arriving = 0;
            arrivedAt = Time.time;
            // 3 m along the gate's forward: a gate at (0, 30, 0) facing +z gives (0, 30, 3) before
            // the height is snapped to the ground.
            Vector3 out_ = transform.position + transform.forward * 3f;
            out_.y = GroundY(out_) + 0.1f;
            Place(player, out_, Quaternion.LookRotation(transform.forward));
            Plugin.Debug("Gate: came out of " + (valhallaSide ? "Valhalla's" : "the harbour's") + " gate at " + out_.ToString("F1"));
        }
    }

    /// <summary>
    /// Where to stand on it: the ground below, which at the harbour gate is the quay and
    /// at Valhalla's the floor the hall stands on. Without it he would be set down in the
    /// air above the door and falling.
    /// </summary>
    private static float GroundY(Vector3 at)
    {
        // Only these layers count as ground, and the raycast ignores triggers, so the gate's own
        // trigger collider can't be hit.
        int layers = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
        // The ray starts 3 m above the point and runs 10 m, so it finds ground from 3 m above to 7
        // m below; with no hit, the height is kept.
        if (Physics.Raycast(at + Vector3.up * 3f, Vector3.down, out RaycastHit hit, 10f, layers, QueryTriggerInteraction.Ignore))
            return hit.point.y;
        return at.y;
    }

    /// <summary>Sets the player down exactly there, standing still.</summary>
    private static void Place(Player player, Vector3 at, Quaternion facing)
    {
        player.transform.SetPositionAndRotation(at, facing);

        // The Rigidbody is moved as well and its velocity zeroed, so the player stands still
        // instead of keeping any motion.
        var body = player.GetComponent<Rigidbody>();
        if (body != null)
        {
            body.position = at;
            body.velocity = Vector3.zero;
        }

        // The fall is measured from here, not from the height he left.
        Traverse.Create(player).Field("m_maxAirAltitude").SetValue(at.y);
    }

    /// <summary>First step through: send the player across. The gate on the other side places him.</summary>
    internal void Enter(Player player)
    {
        // An arrival that never got claimed gives up after a while.
        if (arriving != 0 && Time.time - leftAt > ArrivingFor) arriving = 0;
        // Example: a player who came out at 50 s and touches the trigger at 52 s is ignored,
        // because 2 s is less than 4.
        if (!Open || player.IsTeleporting() || Time.time - arrivedAt < 4f || arriving != 0) return;

        bool host = ZNet.instance != null && ZNet.instance.IsServer();
        // The harbour-bound teleport keeps the player's current facing.
        Quaternion newRot = player.transform.rotation;

        if (valhallaSide)
        {
            if (!ValhallaWhere.Harbour(out Vector3 back))
            {
                // Not known here: a client asks for it and waits.
                if (!host) { ValhallaWhere.WaitFor(this); return; }

                Plugin.Log.LogWarning("Gate: this world has no harbour to go back to");
                return;
            }
            // Set before teleporting so that the harbour gate's Update can place the player once
            // the teleport ends.
            arriving = ToHarbour;
            leftAt = Time.time;
            // Lands 6 m above water level at the harbour's x and z; the harbour gate then moves
            // him in front of itself.
            player.TeleportTo(new Vector3(back.x, ZoneSystem.instance.m_waterLevel + 3f + 3f, back.z), newRot, true);
        }
        else
        {
            if (!ValhallaWhere.Valhalla(out Vector3 high, place: true))
            {
                // Not known here: a client asks for it and waits, like the other gate.
                if (!host) { ValhallaWhere.WaitFor(this); return; }

                player.Message(MessageHud.MessageType.Center, "$iov_gate_notyet");
                Plugin.Log.LogWarning("Gate: Valhalla isn't in this world yet");
                return;
            }
            // Set before teleporting, like the harbour-bound case, so that Valhalla's gate claims
            // the arrival.
            arriving = ToValhalla;
            leftAt = Time.time;
            player.SetSeenTutorial(ValhallaCall.EnteredKey);
            // Just above the sky ground in front of Valhalla's gate.
            float gateZ = IsletBuilder.ValhallaGateZ + 3f;
            Vector3 doorway = new Vector3(high.x, ZoneSystem.instance.m_waterLevel + 2000f
                + IsletBuilder.SkyGround(0f, gateZ) + 0.3f, high.z + gateZ);
            // The facing here doesn't matter, because Valhalla's gate turns the player to its own
            // forward on arrival.
            player.TeleportTo(doorway, Quaternion.identity, true);
        }
        Plugin.Debug("Gate: through " + (valhallaSide ? "Valhalla's gate to the harbour" : "the harbour's gate to Valhalla"));
    }

    /// <summary>
    /// iov_gate: moves a harbour gate within 60 m a few steps ahead of the player, facing
    /// him, and prints its place in the harbour's frame. The gate goes back when the
    /// harbour loads again.
    /// </summary>
    internal static void MoveHere(Terminal context)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;

        ValhallaGate nearest = null;
        // Every harbour gate within 60 m qualifies, and the last one found is kept.
        foreach (var gate in Object.FindObjectsOfType<ValhallaGate>())
        {
            if (gate.valhallaSide) continue;            // only the harbour's gate moves
            if (Vector3.Distance(gate.transform.position, player.transform.position) >= 60f) continue;

            nearest = gate;
        }
        // A gate without a parent is refused, because its place is reported in the parent's frame.
        if (nearest == null || nearest.transform.parent == null) { context.AddString("No harbour gate near you."); return; }

        Vector3 facing = player.transform.forward;
        // The facing is flattened and normalised so the gate stands upright: looking down at 45°
        // still gives a horizontal unit direction.
        facing.y = 0f;
        facing.Normalize();
        Vector3 pos = player.transform.position + facing * 4f;
        pos.y = GroundY(pos);
        arrivedAt = Time.time;          // the same delay as being sent through it
        // Reversed so the gate faces back toward the player, who stands 4 m behind it.
        facing = -facing;
        nearest.transform.SetPositionAndRotation(pos, Quaternion.LookRotation(facing));

        Transform parent = nearest.transform.parent;                // the harbour
        // The position and facing are converted into the harbour's local space; only their x and z
        // go to HarbourFrame.
        Vector3 local = parent.InverseTransformPoint(pos);
        Vector3 localFacing = parent.InverseTransformDirection(facing);
        IsletBuilder.HarbourFrame(new Vector2(local.x, local.z), new Vector2(localFacing.x, localFacing.z), out Vector2 point, out Vector2 through);
        string where = "harbour gate at H(" + point.x.ToString("F1") + ", " + point.y.ToString("F1") + "), looking H(" + through.x.ToString("F2") + ", " + through.y.ToString("F2") + ")";

        context.AddString("Moved: " + where + ". (It goes back when the harbour loads again; tell me these numbers to keep it there.)");
        Plugin.Log.LogInfo("iov_gate here: " + where);
    }
}

internal class ValhallaGateTrigger : MonoBehaviour
{
    public ValhallaGate gate;

    private void OnTriggerEnter(Collider other)
    {
        Player player = other != null ? other.GetComponentInParent<Player>() : null;
        if (player != null && player == Player.m_localPlayer && gate != null)
            gate.Enter(player);
    }
}
