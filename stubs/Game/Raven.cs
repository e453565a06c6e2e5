// Stand-in for the host game's Raven (global namespace): the raven's tips, kept in a list and printed.
using System.Collections.Generic;
using UnityEngine;

public class Raven : MonoBehaviour
{
    public class RavenText
    {
        public string m_key;
        public string m_topic;
        public string m_text;
        public string m_label;
        public bool m_alwaysSpawn;
    }

    public static bool m_tutorialsEnabled = true;

    // The tips waiting to be told, one per key.
    public static List<RavenText> m_tempTexts = new List<RavenText>();

    public static void AddTempText(string key, string topic, string text, string label = "", bool alwaysSpawn = false)
    {
        m_tempTexts.RemoveAll(t => t.m_key == key);
        m_tempTexts.Add(new RavenText { m_key = key, m_topic = topic, m_text = text, m_label = label, m_alwaysSpawn = alwaysSpawn });
        System.Console.Out.WriteLine("[Raven] " + Localization.instance.Localize(topic) + "\n" + Localization.instance.Localize(text));
    }
}
