// Stand-in for the host game's Chat (global namespace): the speech captions over characters (recorded and printed).
using System.Collections.Generic;
using UnityEngine;

public class Chat : MonoBehaviour
{
    // One caption over a speaker, shown until its time runs out or the speaker is gone.
    public class NpcText
    {
        public string m_topic;
        public string m_text;
        public GameObject m_go;
        public Vector3 m_offset;
        public float m_cullDistance;
        public float m_ttl;
        public float m_timeout;
        public bool m_large;
    }

    public static Chat instance;

    public List<NpcText> m_npcTexts = new List<NpcText>();

    // Every caption said, localized, oldest first.
    public List<string> m_said = new List<string>();

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void Update()
    {
        for (int i = m_npcTexts.Count - 1; i >= 0; i--)
        {
            NpcText text = m_npcTexts[i];
            text.m_timeout -= Time.deltaTime;
            if (text.m_go == null || text.m_timeout <= 0f) m_npcTexts.RemoveAt(i);
        }
    }

    // Puts a caption over the speaker, replacing the one it had.
    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        if (talker == null) return;
        ClearNpcText(talker);
        topic = Localization.instance.Localize(topic);
        text = Localization.instance.Localize(text);
        m_npcTexts.Add(new NpcText
        {
            m_topic = topic,
            m_text = text,
            m_go = talker,
            m_offset = offset,
            m_cullDistance = cullDistance,
            m_ttl = ttl,
            m_timeout = ttl,
            m_large = large
        });
        string line = talker.name + ": " + (string.IsNullOrEmpty(topic) ? "" : topic + ": ") + text;
        m_said.Add(line);
        System.Console.Out.WriteLine("[Say] " + line);
    }

    public void ClearNpcText(GameObject talker)
    {
        m_npcTexts.RemoveAll(t => t.m_go == talker);
    }
}
