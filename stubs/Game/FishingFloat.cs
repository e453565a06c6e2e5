// Stand-in for the host game's FishingFloat (global namespace): the float cast by a fishing rod,
// with the bait on its hook. A fish hooks it; after reeling, Catch lands the fish.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class FishingFloat : MonoBehaviour, IProjectile
{
    public static List<FishingFloat> s_allInstances = new List<FishingFloat>();

    public Character m_owner;
    public string m_bait = "";
    public Fish m_catch;
    public float m_reelTime;
    public float m_reelNeeded;

    public static List<FishingFloat> GetAllInstances()
    {
        return s_allInstances;
    }

    public void Awake()
    {
        s_allInstances.Add(this);
    }

    public void OnDestroy()
    {
        s_allInstances.Remove(this);
    }

    /// <summary>Cast by the owner, with the bait as ammunition.</summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_bait = ammo != null && ammo.m_dropPrefab != null ? ammo.m_dropPrefab.name : "";
    }

    public string GetBait()
    {
        return m_bait;
    }

    public Fish GetCatch()
    {
        return m_catch;
    }

    public bool IsInWater()
    {
        float level = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        return transform.position.y <= level + 0.5f;
    }

    /// <summary>A fish bit: reeling it in takes longer the more stamina it costs.</summary>
    public void Hook(Fish fish)
    {
        m_catch = fish;
        fish.m_hookedTo = this;
        m_reelTime = 0f;
        m_reelNeeded = Mathf.Max(0.5f, fish.GetStaminaUse() * 0.3f);
    }

    public void Update()
    {
        if (m_catch == null)
        {
            return;
        }
        m_reelTime += Time.deltaTime;
        if (m_reelTime < m_reelNeeded)
        {
            return;
        }
        string text = Catch();
        if (m_owner != null && !string.IsNullOrEmpty(text))
        {
            m_owner.Message(MessageHud.MessageType.Center, text, 0, null, false);
        }
        Destroy(gameObject);
    }

    /// <summary>Lands the hooked fish into the owner's inventory; returns what the fisher is told.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string Catch()
    {
        Fish fish = m_catch;
        m_catch = null;
        if (fish == null)
        {
            return "";
        }
        string name = fish.m_name;
        fish.m_hookedTo = null;
        bool taken = fish.Pickup(m_owner as Humanoid);
        return taken ? "$msg_fishing_catched " + name : "$msg_fishing_lost";
    }
}
