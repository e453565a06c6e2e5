// Stand-in for the host game's ZNetView: gives its GameObject a new ZDO on waking (named by the prefab) and dispatches the object's RPCs by name on this machine.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public static long Everybody = 0L;
    // While set, new ZNetViews stay local: no ZDO, not valid.
    public static bool m_forceDisableInit;

    public bool m_persistent;
    public bool m_syncInitialScale;

    [System.NonSerialized] public ZDO m_zdo;
    public Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_zdo.m_persistent = m_persistent;
        m_zdo.SetRotation(transform.rotation);
        if (m_syncInitialScale) m_zdo.Set("scale", transform.localScale);
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    public void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();

    public void ResetZDO() => m_zdo = null;

    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public void Destroy() => ZNetScene.instance.Destroy(gameObject);

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;

    // To the object's owner, which is this machine.
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo != null ? m_zdo.GetOwner() : Everybody, method, parameters);

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid()) return;
        long self = ZDOMan.GetSessionID();
        if (targetID != Everybody && targetID != self) return;
        if (m_functions.TryGetValue(method.GetStableHashCode(), out Delegate handler))
            ZRoutedRpc.Deliver(handler, self, parameters);
    }
}
