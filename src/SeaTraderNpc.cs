/*
 * Drives the sea trader in place of the vanilla Trader logic. A Tick every half second handles
 * greetings, goodbyes, idle chatter and departure once a story key is set. Update turns the body
 * toward the local player within stand range. Interact and UseItem offer Story.Talk first and
 * otherwise open the store. After Leave, only the chest child stays visible and the hover text
 * names the chest. The greeted, nextTalk, gone and leaveAt fields carry this state between calls.
 */
using System.Collections.Generic;
using UnityEngine;

namespace IslandsOfValheim;

internal class SeaTraderNpc : MonoBehaviour, Hoverable, Interactable
{
    private Trader trader;
    private bool greeted;
    private float nextTalk;
    private bool gone;

    private void Awake()
    {
        trader = GetComponent<Trader>();
        // The first idle line comes 20 to 40 seconds after spawn. The random start offset staggers
        // Tick across several traders.
        nextTalk = Time.time + Random.Range(20f, 40f);
        InvokeRepeating("Tick", Random.Range(0f, 0.5f), 0.5f);
    }

    /// <summary>
    /// At -1 the leave check passes as soon as a finishing key exists. Hold pushes it to
    /// float.MaxValue, which Time.time never reaches, so the trader stays.
    /// </summary>
    private float leaveAt = -1f;

    internal void Hold()
    {
        leaveAt = float.MaxValue;
    }

    /// <summary>
    /// Sets gone, then disables every renderer and light outside the chest subtree and activates
    /// the chest. The object and its Trader remain. Passing seen also spawns the despawn effect.
    /// </summary>
    internal void Leave(bool seen)
    {
        gone = true;
        Transform chest = transform.Find(SeaTrader.ChestChild);
        foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
        {
            // IsChildOf is also true for the chest's own transform, so the chest's renderers are
            // left on.
            if (chest == null || !renderer.transform.IsChildOf(chest)) renderer.enabled = false;
        }
        foreach (Light light in GetComponentsInChildren<Light>(true))
        {
            if (chest == null || !light.transform.IsChildOf(chest)) light.enabled = false;
        }
        if (chest != null) chest.gameObject.SetActive(true);

        if (Chat.instance != null) Chat.instance.ClearNpcText(gameObject);

        if (seen && ZNetScene.instance != null)
        {
            GameObject vfx = ZNetScene.instance.GetPrefab("vfx_odin_despawn");
            if (vfx != null) Instantiate(vfx, transform.position, transform.rotation);
        }
        Plugin.Debug("Sævar is gone; his chest stays" + (seen ? " (seen)" : ""));
    }

    private void Tick()
    {
        Player player = Player.m_localPlayer;
        // Checked before the null checks below, so departure can happen even with no local player.
        if (!gone && (Story.Key("iovstory_final_done") || Story.Key("iovvalhalladone")) && Time.time >= leaveAt)
            Leave(false);

        if (gone || trader == null || player == null) return;

        float distance = Vector3.Distance(player.transform.position, transform.position);
        // After a greeting, the next idle line is pushed a full interval away.
        if (!greeted && distance < trader.m_greetRange)
        {
            greeted = true;
            Say(trader.m_randomGreets);
            nextTalk = Time.time + trader.m_randomTalkInterval;
            return;
        }
        if (greeted && distance > trader.m_byeRange)
        {
            greeted = false;
            Say(trader.m_randomGoodbye);
            return;
        }
        // No idle talk while the store window is open. With an interval of 40, the next line comes
        // 32 to 52 seconds later.
        if (greeted && Time.time > nextTalk && !StoreGui.IsVisible())
        {
            Say(trader.m_randomTalk);
            nextTalk = Time.time + trader.m_randomTalkInterval * Random.Range(0.8f, 1.3f);
        }
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null || trader == null || gone) return;

        Vector3 toPlayer = player.transform.position - transform.position;
        toPlayer.y = 0f;
        // Compares squared distances: skips beyond 15 m, and also under 0.1 m, where the direction
        // would be near zero.
        if (toPlayer.sqrMagnitude > trader.m_standRange * trader.m_standRange || toPlayer.sqrMagnitude < 0.01f) return;

        Quaternion facing = Quaternion.LookRotation(toPlayer.normalized);
        // Turns at most 90 degrees per second.
        transform.rotation = Quaternion.RotateTowards(transform.rotation, facing, 90f * Time.deltaTime);
    }

    private void Say(List<string> lines)
    {
        if (lines == null || lines.Count == 0 || Chat.instance == null) return;
        Chat.instance.SetNpcText(gameObject, Vector3.up * trader.m_dialogHeight, 20f,
            trader.m_hideDialogDelay, "", lines[Random.Range(0, lines.Count)], false);
    }

    /// <summary>
    /// Story lines stay on screen 3 seconds longer than random ones and reset the idle timer.
    /// </summary>
    internal void Say(string line)
    {
        if (Chat.instance == null || trader == null) return;
        Chat.instance.SetNpcText(gameObject, Vector3.up * trader.m_dialogHeight, 20f,
            trader.m_hideDialogDelay + 3f, "", line, false);
        nextTalk = Time.time + trader.m_randomTalkInterval;
    }

    /// <summary>
    /// Hold presses are ignored. When Story.Talk handles the local player, the store is not opened.
    /// Once gone, the store still opens, but no line is spoken.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || trader == null || StoreGui.instance == null) return false;

        Player player = user as Player;
        if (!gone && player != null && player == Player.m_localPlayer && Story.Talk(player, this)) return true;

        StoreGui.instance.Show(trader);
        if (gone) return false;

        // Half the time a story reminder is spoken instead of a trade line.
        if (Random.value < 0.5f) Say(Story.Reminder());
        else Say(trader.m_randomStartTrade);
        return false;
    }

    /// <summary>
    /// The item is not used; using any item only offers the story conversation.
    /// </summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        Player player = user as Player;
        return !gone && player != null && player == Player.m_localPlayer && Story.Talk(player, this);
    }

    public string GetHoverText()
    {
        if (gone)
            return Localization.instance.Localize("$iov_saevarchest\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
        return Localization.instance.Localize("$iov_trader_name\n[<color=yellow><b>$KEY_Use</b></color>] $raven_interact");
    }

    public string GetHoverName() => Localization.instance.Localize(gone ? "$iov_saevarchest" : "$iov_trader_name");

    public float GetHoverOffset() => 0f;
}
