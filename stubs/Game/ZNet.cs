// Stand-in for the host game's ZNet: a single player who is also the server; network time follows UnityEngine.Time.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    public string m_worldName = "World";
    public long m_worldUID = 1L;
    // Network time when the frame clock reads 0: day 1, a little after sunrise.
    public double m_startTime = 1560.0;
    public Vector3 m_referencePosition;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();

    public void Awake()
    {
        instance = this;
        if (ZDOMan.instance == null) new ZDOMan();
        if (ZRoutedRpc.instance == null) new ZRoutedRpc(true);
    }

    public void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
    }

    public bool IsServer() => true;

    public long GetWorldUID() => m_worldUID;

    public double GetTimeSeconds() => m_startTime + Time.timeAsDouble;

    public DateTime GetTime() => new DateTime((long)(GetTimeSeconds() * TimeSpan.TicksPerSecond));

    public List<ZNetPeer> GetPeers() => m_peers;

    public Vector3 GetReferencePosition()
    {
        Player player = Player.m_localPlayer;
        return player != null ? player.transform.position : m_referencePosition;
    }
}
