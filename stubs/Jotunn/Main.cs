// Stand-in for Jotunn's Main (Jotunn): its plug-in id and its log.
using System;
using BepInEx.Logging;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";

        public static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Jotunn");

        /// <summary>Stand-in API: resets every manager (added prefabs, items, locations, words and
        /// the handlers of their events), e.g. between tests.</summary>
        public static void Reset()
        {
            Managers.PrefabManager.Reset();
            Managers.ItemManager.Reset();
            Managers.ZoneManager.Reset();
            Managers.LocalizationManager.Reset();
        }

        /// <summary>Calls each handler of an event on its own, logging (not passing on) what one throws.</summary>
        public static void SafeInvoke(Action handlers, string eventName)
        {
            if (handlers == null) return;
            foreach (Delegate handler in handlers.GetInvocationList())
            {
                try
                {
                    ((Action)handler)();
                }
                catch (Exception e)
                {
                    Log.LogError("Exception in a handler of " + eventName + ": " + e);
                }
            }
        }
    }
}
