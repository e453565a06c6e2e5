// Stand-in for the host game's Fish (global namespace): a fish in the water. Now and then it looks
// for a fishing float near it (FindFloat) and tries the bait (TestBate); a fish that bites hooks
// the float. Landed, it is picked up (Pickup) into the fisher's inventory.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Fish : MonoBehaviour, Interactable, Hoverable
{
    [Serializable]
    public class BaitSetting
    {
        public ItemDrop m_bait;
        public float m_chance;
    }

    public string m_name = "Fish";
    public List<BaitSetting> m_baits = new List<BaitSetting>();
    public float m_baitSearchRange = 10f;
    public float m_baitCheckInterval = 1f;
    /// <summary>Stamina a second it takes to reel this fish in.</summary>
    public float m_staminaUse = 10f;
    public GameObject m_pickupItem;

    [System.NonSerialized] public ZNetView m_nview;
    public ItemDrop m_itemDrop;
    [System.NonSerialized] public FishingFloat m_hookedTo;
    [System.NonSerialized] public float m_baitTimer;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_itemDrop = GetComponent<ItemDrop>();
    }

    public void Update()
    {
        if (m_hookedTo != null || (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()))
        {
            return;
        }
        m_baitTimer -= Time.deltaTime;
        if (m_baitTimer > 0f)
        {
            return;
        }
        m_baitTimer = m_baitCheckInterval;
        FishingFloat ff = FindFloat();
        if (ff != null && TestBate(ff))
        {
            ff.Hook(this);
        }
    }

    /// <summary>The nearest free float in the water within reach.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public FishingFloat FindFloat()
    {
        FishingFloat best = null;
        float reach = m_baitSearchRange;
        foreach (FishingFloat ff in FishingFloat.GetAllInstances())
        {
            if (ff == null || !ff.IsInWater() || ff.GetCatch() != null)
            {
                continue;
            }
            float distance = Vector3.Distance(ff.transform.position, transform.position);
            if (distance < reach)
            {
                reach = distance;
                best = ff;
            }
        }
        return best;
    }

    /// <summary>Whether the fish takes the float's bait: one roll with that bait's chance.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TestBate(FishingFloat ff)
    {
        string bait = ff.GetBait();
        foreach (BaitSetting setting in m_baits)
        {
            if (setting.m_bait != null && setting.m_bait.name == bait)
            {
                return UnityEngine.Random.value < setting.m_chance;
            }
        }
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetStaminaUse()
    {
        return m_staminaUse;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        return !hold && Pickup(user);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public string GetHoverText()
    {
        return m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup";
    }

    public string GetHoverName()
    {
        return m_name;
    }

    /// <summary>Into the character's inventory: as the item this fish is, or its pickup item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(Humanoid character)
    {
        if (character == null)
        {
            return false;
        }
        if (m_itemDrop != null)
        {
            m_itemDrop.Pickup(character);
            return true;
        }
        if (m_pickupItem == null || !character.GetInventory().AddItem(m_pickupItem, 1))
        {
            return false;
        }
        if (m_nview != null && ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
        return true;
    }
}
