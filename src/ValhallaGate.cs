using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Extensions;
using UnityEngine;

namespace IslandsOfValheim;

// The way into Valhalla and back: stepping through the harbour's gate sets you down at Valhalla's
// gate, high above the sea, and Valhalla's gate sets you back down at the harbour.
//
// The harbour's gate opens once the world has the "iovvalhallaopen" key; Valhalla's is always open.
internal class ValhallaGate : MonoBehaviour
{
    internal const string OpenKey = "iovvalhallaopen";

    // One-shot hand-off: which door just put the player down.
    const int ToValhalla = 1;
    const int ToHarbour = 2;
    static int arriving;
    static float arrivedAt = -10f;

    public bool valhallaSide;
    public GameObject glow;
    public MeshRenderer model;
    public Color dark;
    public Color lit;

    float nextLook;
    /// <summary>
    /// Starts at -1 so the first check always applies the glow and colour, whichever state the gate
    /// is in.
    /// </summary>
    int shown = -1;

    internal static readonly List<ValhallaGate> All = new List<ValhallaGate>();

    void OnEnable() => All.Add(this);
    void OnDisable() => All.Remove(this);

    bool Open => valhallaSide || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(OpenKey));

    void Update()
    {
        // Checked twice a second rather than every frame; the global key can only change through
        // the world, so a half-second lag in the glow is harmless.
        if (Time.time >= nextLook)
        {
            nextLook = Time.time + 0.5f;
            int open = Open ? 1 : 0;
            if (open != shown)
            {
                shown = open;
                if (glow != null) glow.SetActive(open == 1);
                if (model != null && model.material != null && model.material.HasProperty("_EmissionColor"))
                    model.material.SetColor("_EmissionColor", open == 1 ? lit : dark);
            }
        }

        // End of the hand-off: once the teleport has landed, the player is set down in front of
        // the gate they were sent to.
        var player = Player.m_localPlayer;
        // Waits until the teleport has finished loading the destination; placing earlier would be
        // overwritten by the teleport's own landing.
        if (player == null || player.IsTeleporting())
            return;

        // Each gate only finishes hand-offs addressed to its own side, so the other gate, if
        // loaded, leaves the flag alone. Cleared before placing so the landing happens exactly
        // once.
        if (arriving == (valhallaSide ? ToValhalla : ToHarbour))
        {
            arriving = 0;
            // Starts the four-second quiet in Enter, so landing inside the destination gate's
            // trigger doesn't send the player straight back.
            arrivedAt = Time.time;

            Vector3 at = transform.position + transform.forward * 3f;
            // 0.1 above the ground found under the spot three metres ahead; with no ground below,
            // the spot keeps the gate's own height.
            at.y = GroundY(at) + 0.1f;
            Place(player, at, Quaternion.LookRotation(transform.forward));
            Plugin.Debug($"Gate: came out of {(valhallaSide ? "Valhalla's" : "the harbour's")} gate at {at:F1}");
        }
    }

    // The ground just below a point, or the point's own height if there is none.
    static float GroundY(Vector3 p)
    {
        int mask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
        // Casts down from three above the point for ten, so it finds ground between three above
        // and seven below. Triggers are ignored so the gate's own trigger isn't taken for ground.
        if (Physics.Raycast(p + Vector3.up * 3f, Vector3.down, out RaycastHit hit, 10f, mask, QueryTriggerInteraction.Ignore))
            return hit.point.y;
        return p.y;
    }

    // Set the player down at once. m_maxAirAltitude has to follow too, so the move doesn't
    // count as a fall.
    static void Place(Player player, Vector3 at, Quaternion facing)
    {
        player.transform.SetPositionAndRotation(at, facing);
        var body = player.GetComponent<Rigidbody>();
        if (body != null)
        {
            // The rigidbody is moved too and stopped, otherwise physics would carry the old
            // position or fall speed into the next step.
            body.position = at;
            body.velocity = Vector3.zero;
        }
        // Resetting the highest air altitude to the landing height means the drop from the sky
        // hall, or any fall before it, deals no fall damage.
        Traverse.Create(player).Field("m_maxAirAltitude").SetValue(at.y);
    }

    // Stand in it to go through - quiet once used, so coming back out is not a second trip.
    internal void Enter(Player player)
    {
        // Refused while a hand-off is pending or within four seconds of the last arrival, so one
        // step can't start two trips.
        if (!Open || player.IsTeleporting() || Time.time - arrivedAt < 4f || arriving != 0)
            return;
        var wanted = player.transform.rotation;

        if (valhallaSide)
        {
            if (!Find("IoV_SeaHarbour", out var harbour))
            {
                Plugin.Log.LogWarning("Gate: this world has no harbour to go back to");
                return;
            }
            arriving = ToHarbour;
            // Lands six above the water at the harbour's centre; Update then moves the player to
            // the harbour gate's front.
            Vector3 back = new Vector3(harbour.m_position.x, ZoneSystem.instance.m_waterLevel + 3f + 3f, harbour.m_position.z);
            player.TeleportTo(back, wanted, true);
        }
        else
        {
            if (!IsletBuilder.FindValhalla(out Vector3 hall))
            {
                // If the hall isn't found it is placed now and looked up again; failing either,
                // the player is told it isn't there yet and no hand-off is set.
                if (!IsletBuilder.PlaceValhalla() || !IsletBuilder.FindValhalla(out hall))
                {
                    player.Message(MessageHud.MessageType.Center, "$iov_gate_notyet", 0, null);
                    Plugin.Log.LogWarning("Gate: Valhalla isn't in this world yet");
                    return;
                }
            }
            arriving = ToValhalla;

            player.SetSeenTutorial("iovvalhallaentered");
            float gateZ = IsletBuilder.ValhallaGateZ + 3f;
            // The hall floats 2000 above the water level; the height adds the sky ground at the
            // gate's spot plus 0.3 so the player doesn't land inside the floor.
            var corridor = new Vector3(hall.x, ZoneSystem.instance.m_waterLevel + 2000f + IsletBuilder.SkyGround(0f, gateZ) + 0.3f, hall.z + gateZ);
            player.TeleportTo(corridor, Quaternion.identity, true);
        }

        Plugin.Debug($"Gate: through {(valhallaSide ? "Valhalla's gate to the harbour" : "the harbour's gate to Valhalla")}");
    }

    // `iov_gate here`: put the harbour gate in front of where you're standing.
    internal static void MoveHere(Terminal context)
    {
        var player = Player.m_localPlayer;
        if (player == null)
            return;

        ValhallaGate harbourGate = null;
        // With several harbour gates within 60, the last one found is the one moved.
        foreach (var gate in FindObjectsOfType<ValhallaGate>())
            if (!gate.valhallaSide && Vector3.Distance(gate.transform.position, player.transform.position) < 60f)
                harbourGate = gate;
        // A gate without a parent is refused, since its position is converted into the parent's
        // frame below.
        if (harbourGate == null || harbourGate.transform.parent == null)
        {
            context.AddString("No harbour gate near you.");
            return;
        }

        Vector3 ahead = player.transform.forward; ahead.y = 0f; ahead.Normalize();
        Vector3 where = player.transform.position + ahead * 4f; where.y = GroundY(where);
        arrivedAt = Time.time;   // Quiet, so standing it down doesn't fling you away again.
        // Turned round so the gate faces back toward the player.
        ahead = -ahead;
        harbourGate.transform.SetPositionAndRotation(where, Quaternion.LookRotation(ahead));
        var site = harbourGate.transform.parent;
        Vector3 local = site.InverseTransformPoint(where);
        Vector3 looksLocal = site.InverseTransformDirection(ahead);
        // Reported in the harbour's own frame so the numbers stay the same wherever the harbour
        // was placed.
        IsletBuilder.HarbourFrame(new Vector2(local.x, local.z), new Vector2(looksLocal.x, looksLocal.z), out Vector2 h, out Vector2 look);
        string note = $"harbour gate at H({h.x:F1}, {h.y:F1}), looking H({look.x:F2}, {look.y:F2})";

        context.AddString($"Moved: {note}. (It goes back when the harbour loads again; tell me these numbers to keep it there.)");
        Plugin.Log.LogInfo($"iov_gate here: {note}");
    }

    static bool Find(string name, out ZoneSystem.LocationInstance found)
    {
        // Only the first location with that prefab name is used.
        found = default;
        if (ZoneSystem.instance == null)
            return false;
        foreach (var candidate in ZoneSystem.instance.GetLocationList())
            if (candidate.m_location != null && candidate.m_location.m_prefabName == name)
            {
                found = candidate;
                return true;
            }
        return false;
    }
}

// Stepping into the door's trigger.
internal class ValhallaGateTrigger : MonoBehaviour
{
    public ValhallaGate gate;

    void OnTriggerEnter(Collider other)
    {
        var player = other != null ? other.GetComponentInParent<Player>() : null;
        // Only the local player's own collider sets off the gate; other players and creatures
        // passing through don't.
        if (player != null && player == Player.m_localPlayer && gate != null)
            gate.Enter(player);
    }
}
