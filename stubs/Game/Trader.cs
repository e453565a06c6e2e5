// Stand-in for the host game's Trader (global namespace): a merchant's wares and sayings; greets, talks and opens the store.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Runs greetings, idle talk and goodbyes from the player's distance each frame, shown as Chat NPC
/// text. Interact opens StoreGui on this trader. The trigger argument handed to Say is ignored
/// here, while the host game's Trader also uses it to drive its animator, so no trader animation
/// ever plays.
/// </summary>
public class Trader : MonoBehaviour, Hoverable, Interactable
{
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
        public string m_name = "";
        public string m_tooltip = "";
        public EffectList m_buyPlayerEffects = new EffectList();
    }

    public string m_name = "Haldor";
    public float m_standRange = 15f;
    public float m_greetRange = 5f;
    public float m_byeRange = 5f;
    public List<TradeItem> m_items = new List<TradeItem>();
    public float m_hideDialogDelay = 5f;
    public float m_randomTalkInterval = 30f;
    public float m_dialogHeight = 1.5f;
    public List<string> m_randomTalk = new List<string>();
    public List<string> m_randomGreets = new List<string>();
    public List<string> m_randomGoodbye = new List<string>();
    public List<string> m_randomStartTrade = new List<string>();
    public List<string> m_randomBuy = new List<string>();
    public List<string> m_randomSell = new List<string>();

    public bool m_didGreet;
    public bool m_didGoodbye = true;
    public float m_nextTalk;

    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        float distance = Vector3.Distance(player.transform.position, transform.position);
        if (!m_didGreet && distance < m_greetRange)
        {
            m_didGreet = true;
            m_didGoodbye = false;
            Say(m_randomGreets, "Greet");
            m_nextTalk = Time.time + m_randomTalkInterval;
        }
        else if (m_didGreet && !m_didGoodbye && distance > m_byeRange)
        {
            m_didGoodbye = true;
            m_didGreet = false;
            Say(m_randomGoodbye, "Greet");
        }
        else if (m_didGreet && distance < m_standRange && Time.time > m_nextTalk && !StoreGui.IsVisible())
        {
            m_nextTalk = Time.time + m_randomTalkInterval;
            Say(m_randomTalk, "Talk");
        }
    }

    // The wares on offer now: those that need no global key, or whose key is set.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<TradeItem> GetAvailableItems()
    {
        var available = new List<TradeItem>();
        foreach (TradeItem item in m_items)
            if (string.IsNullOrEmpty(item.m_requiredGlobalKey)
                || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(item.m_requiredGlobalKey)))
                available.Add(item);
        return available;
    }

    public void Say(List<string> texts, string trigger)
    {
        if (texts == null || texts.Count == 0) return;
        Say(texts[Random.Range(0, texts.Count)], trigger);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Say(string text, string trigger)
    {
        if (Chat.instance != null)
            Chat.instance.SetNpcText(gameObject, Vector3.up * m_dialogHeight, 20f, m_hideDialogDelay, "", text, false);
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        // Holding the use key does nothing. Without a StoreGui in the scene the trader does not
        // even speak its start-trade line.
        if (hold || StoreGui.instance == null) return false;
        StoreGui.instance.Show(this);
        Say(m_randomStartTrade, "Talk");
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public void OnBought(TradeItem item)
    {
        Say(m_randomBuy, "Buy");
    }

    public void OnSold()
    {
        Say(m_randomSell, "Sell");
    }

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $raven_interact");

    public string GetHoverName() => Localization.instance.Localize(m_name);
}
