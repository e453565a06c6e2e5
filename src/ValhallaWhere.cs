using HarmonyLib;
using UnityEngine;

namespace IslandsOfValheim;

/// <summary>Where the Sea Harbour and Valhalla stand: the server reads its own location list,
/// a client asks the server and keeps the last answer.</summary>
internal static class ValhallaWhere
{
    [HarmonyPatch(typeof(Game), "Start")]
    private static class RpcPatch
    {
        /// <summary>
        /// Runs at each game start. It clears answers from the previous world, then registers both
        /// RPCs on the current ZRoutedRpc instance.
        /// </summary>
        private static void Postfix()
        {
            // -100 lets the first question go out at once.
            askedAt = -100;
            harbourPlaced = harbourKnown = valhallaKnown = false;
            waiting = null;
            ValhallaGate.Reset();
            IsletPhysics.Reset();
            ZRoutedRpc.instance.Register<ZPackage>(RequestRpc, OnRequest);
            ZRoutedRpc.instance.Register<ZPackage>(AnswerRpc, OnAnswer);
        }
    }

    private const string RequestRpc = "IoV_WhereRequest";
    private const string AnswerRpc = "IoV_WhereAnswer";

    private static bool harbourKnown;
    private static bool harbourPlaced;
    private static bool valhallaKnown;
    private static Vector3 harbour;
    private static Vector3 valhalla;
    private static ValhallaGate waiting;
    private static float waitingSince;
    private static float askedAt = -100f;

    private static bool Server => ZNet.instance != null && ZNet.instance.IsServer();

    /// <summary>Where the harbour stands - the world list if this is the server, the last answer
    /// otherwise; a client that has no answer yet, or only an unplaced one, asks again.</summary>
    internal static bool Harbour(out Vector3 at)
    {
        if (Server)
        {
            // The server reads its own list and refreshes harbourPlaced as it goes.
            return OnList(out at, out harbourPlaced);
        }

        if (!harbourKnown || !harbourPlaced)
        {
            // A client with no answer asks at most every 5 s; one told the harbour is not yet
            // placed asks every 30 s.
            Ask(false, harbourKnown ? 30f : 5f);
        }
        // at holds the last answer, or zero, even when false is returned.
        at = harbour;
        return harbourKnown;
    }

    /// <summary>Where Valhalla stands.  On the server it is found, or placed when asked to; on a
    /// client the server decides, and a client without an answer asks.</summary>
    internal static bool Valhalla(out Vector3 at, bool place)
    {
        if (Server)
        {
            if (IsletBuilder.FindValhalla(out at))
            {
                return true;
            }

            // Placing is followed by a second search to read the new position.
            return place && IsletBuilder.PlaceValhalla() && IsletBuilder.FindValhalla(out at);
        }

        if (!valhallaKnown)
        {
            // A client that wants Valhalla placed asks every second, otherwise every 5 s.
            Ask(place, place ? 1f : 5f);
        }
        at = valhalla;
        return valhallaKnown;
    }

    /// <summary>Ask ahead of time where the far side of a gate stands.</summary>
    internal static void Prefetch(bool valhallaSide)
    {
        // A gate on the Valhalla side leads to the harbour, so that is what it prefetches, and the
        // other way round.
        if (!Server && (valhallaSide ? !harbourKnown : !valhallaKnown))
        {
            Ask(false, 5f);
        }
    }

    /// <summary>Ask again for this gate, and go through it when the answer comes.</summary>
    internal static void WaitFor(ValhallaGate gate)
    {
        waiting = gate;
        waitingSince = Time.time;
        // A gate on the harbour side asks that Valhalla be placed as well
        Ask(!gate.valhallaSide, 0);
    }

    private static void Ask(bool place, float every)
    {
        // One clock throttles all questions, so a plain question can hold back a placing one for
        // that one's interval.
        if (ZRoutedRpc.instance == null || Time.time - askedAt < every)
        {
            return;
        }

        askedAt = Time.time;
        ZPackage package = new ZPackage();
        package.Write(place);
        ZRoutedRpc.instance.InvokeRoutedRPC(
            SeaChart.ServerPeer(), RequestRpc, package);
    }

    /// <summary>Whether the harbour is on the world list (placed or not) and where, preferring a
    /// placed entry.</summary>
    private static bool OnList(out Vector3 at, out bool placed)
    {
        at = Vector3.zero;
        placed = false;
        bool found = false;
        if (ZoneSystem.instance == null)
        {
            return false;
        }

        foreach (ZoneSystem.LocationInstance location in ZoneSystem.instance.GetLocationList())
        {
            if (location.m_location == null ||
                location.m_location.m_prefabName != "IoV_SeaHarbour")
            {
                continue;
            }

            // The first entry is kept until a placed one turns up; among placed entries, the first
            // wins.
            if (!found || (!placed && location.m_placed))
            {
                at = location.m_position;
                placed = location.m_placed;
                found = true;
            }
        }
        return found;
    }

    private static void OnRequest(long sender, ZPackage request)
    {
        if (!Server || ZoneSystem.instance == null)
        {
            return;
        }

        // Whether the asker wants Valhalla placed
        bool place = request.ReadBool();

        Vector3 harbourAt, valhallaAt;
        bool placed;
        bool harbourFound = OnList(out harbourAt, out placed);
        // Valhalla is placed only when asked to and once the key that opens it is set
        bool valhallaFound = IsletBuilder.FindValhalla(out valhallaAt);
        if (!valhallaFound)
        {
            // Valhalla is placed only when asked for and once the global key is set.
            if (place && ZoneSystem.instance.GetGlobalKey("iovvalhallaopen") &&
                IsletBuilder.PlaceValhalla())
            {
                valhallaFound = IsletBuilder.FindValhalla(out valhallaAt);
            }
        }

        ZPackage answer = new ZPackage();
        // The written order must match the reads in OnAnswer: bool, bool, vector, bool, vector.
        answer.Write(harbourFound);
        answer.Write(placed);
        answer.Write(harbourAt);
        answer.Write(valhallaFound);
        answer.Write(valhallaAt);
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, AnswerRpc, answer);
        Plugin.Debug("Gate: told " + sender + " where the harbour" +
                     (harbourFound ? " (" + harbourAt.ToString("F0") + ")" : " (none)") +
                     " and Valhalla" +
                     (valhallaFound ? " (" + valhallaAt.ToString("F0") + ")" : " (not yet)") + " are");
    }

    private static void OnAnswer(long sender, ZPackage answer)
    {
        // Any answer updates the cache, whether or not a gate is waiting.
        harbourKnown = answer.ReadBool();
        harbourPlaced = answer.ReadBool();
        harbour = answer.ReadVector3();
        valhallaKnown = answer.ReadBool();
        valhalla = answer.ReadVector3();

        ValhallaGate gate = waiting;
        // Cleared first, so one answer serves one gate at most.
        waiting = null;
        Player player = Player.m_localPlayer;
        // The answer must come within 10 s of WaitFor, with the player still within 6 m of the
        // gate.
        if (gate == null || player == null || Time.time - waitingSince > 10f)
        {
            return;
        }

        if (Vector3.Distance(player.transform.position, gate.transform.position) > 6f)
        {
            return;
        }

        // A Valhalla-side gate needs the harbour; a harbour-side gate needs Valhalla.
        if (gate.valhallaSide ? harbourKnown : valhallaKnown)
        {
            gate.Enter(player);
        }
        else
        {
            player.Message(MessageHud.MessageType.Center, "$iov_gate_notyet");
        }
    }
}
