// Stand-in for the host game's ZRoutedRpc: RPCs registered by name and routed to a peer; on this single machine every target is this machine, so they are delivered here at once.
using System;
using System.Collections.Generic;

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public static long Everybody = 0L;

    public Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();
    public bool m_server;

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        instance = this;
    }

    public long m_id => ZDOMan.GetSessionID();

    // The server is this machine.
    public long GetServerPeerID() => m_id;

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        // Other peer ids name nobody here.
        if (targetPeerID != Everybody && targetPeerID != m_id) return;
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out Delegate handler))
            Deliver(handler, m_id, parameters);
    }

    // Calls a handler as a received RPC: the sender first, then the arguments as the handler's
    // parameter types read them back (a package arrives as a fresh copy, read from its start).
    public static void Deliver(Delegate handler, long sender, object[] parameters)
    {
        var types = handler.GetType().GetMethod("Invoke").GetParameters();
        var args = new object[1 + (parameters?.Length ?? 0)];
        args[0] = sender;
        for (int i = 1; i < args.Length; i++)
        {
            object value = parameters[i - 1];
            Type wanted = i < types.Length ? types[i].ParameterType : null;
            if (value is ZPackage pkg) value = new ZPackage(pkg.GetArray());
            else if (wanted != null && value != null && !wanted.IsInstanceOfType(value) && value is IConvertible)
                value = Convert.ChangeType(value, wanted);
            args[i] = value;
        }
        try
        {
            handler.DynamicInvoke(args);
        }
        catch (System.Reflection.TargetInvocationException e) when (e.InnerException != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
        }
    }
}
