// Stand-in for the host game's Player (global namespace): the humanoid a person plays, with known
// texts, seen tutorials, custom data, foods, skills, messages on the HUD and teleporting.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public class Food
    {
        public string m_name;
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;
    }

    public static Player m_localPlayer;
    public static List<Player> s_players = new List<Player>();

    public const int MaxFoods = 3;

    public long m_playerID;
    public string m_playerName = "";
    public Dictionary<string, string> m_knownTexts = new Dictionary<string, string>();
    public HashSet<string> m_shownTutorials = new HashSet<string>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    [System.NonSerialized] public List<Food> m_foods = new List<Food>();
    public Skills m_skills;
    public int m_comfortLevel = 1;
    [System.NonSerialized] public Ship m_controlledShip;
    [System.NonSerialized] public bool m_attached;
    public bool m_firstSpawn = true;
    public float m_baseHP = 25f;
    public float m_autoPickupRange = 2f;

    public override void Awake()
    {
        base.Awake();
        // Own copies, not the ones of a prefab this player was made from.
        m_knownTexts = new Dictionary<string, string>(m_knownTexts);
        m_shownTutorials = new HashSet<string>(m_shownTutorials);
        m_customData = new Dictionary<string, string>(m_customData);
        m_faction = Faction.Players;
        m_health = m_baseHP;
        m_skills = GetComponent<Skills>();
        if (m_skills == null)
        {
            m_skills = gameObject.AddComponent<Skills>();
        }
        m_skills.m_player = this;
        s_players.Add(this);
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    public override void Start()
    {
        base.Start();
        OnSpawned(m_firstSpawn);
    }

    /// <summary>The player has come into the world (first time or after death).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValkyrie)
    {
        // spawnValkyrie is ignored in this stub; in the game a true value starts the intro flight
        // that carries a new player in.
        m_firstSpawn = false;
        if (m_dead || GetHealth() <= 0f)
        {
            m_dead = false;
            SetHealth(GetMaxHealth());
        }
        m_teleporting = false;
    }

    public override void Update()
    {
        base.Update();
        if (IsDead())
        {
            return;
        }
        UpdateFood(Time.deltaTime);
        AutoPickup();
        // Wet is applied whenever the weather is wet or the player is in water; the game's player
        // is not made wet by weather while under a roof.
        if (InWater() || (EnvMan.instance != null && EnvMan.IsWet()))
        {
            m_seman.AddStatusEffect(SEMan.s_statusEffectWet, true, 0, 0f, 0);
        }
    }

    /// <summary>Items lying in the world within reach are picked up (fish are taken by hand,
    /// through Interact).</summary>
    public void AutoPickup()
    {
        // Items are taken at once when in range; the game's player first draws them toward itself
        // and only takes what fits in its inventory.
        foreach (ItemDrop item in ItemDrop.s_instances.ToArray())
        {
            if (item == null || !item.gameObject.activeInHierarchy || !item.m_autoPickup || item.m_nview == null || !item.m_nview.IsValid() || item.GetComponent<Fish>() != null)
            {
                continue;
            }
            if (Vector3.Distance(item.transform.position, transform.position) <= m_autoPickupRange)
            {
                item.Pickup(this);
            }
        }
    }

    public override bool IsPlayer()
    {
        return true;
    }

    public static List<Player> GetAllPlayers()
    {
        return s_players;
    }

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player closest = null;
        float best = maxRange;
        foreach (Player player in s_players)
        {
            float distance = Vector3.Distance(player.transform.position, point);
            if (distance < best)
            {
                best = distance;
                closest = player;
            }
        }
        return closest;
    }

    public static bool IsPlayerInRange(Vector3 point, float range)
    {
        foreach (Player player in s_players)
        {
            if (Vector3.Distance(player.transform.position, point) < range)
            {
                return true;
            }
        }
        return false;
    }

    public long GetPlayerID()
    {
        return m_playerID;
    }

    public string GetPlayerName()
    {
        return m_playerName;
    }

    public Skills GetSkills()
    {
        return m_skills;
    }

    public int GetComfortLevel()
    {
        return m_comfortLevel;
    }

    /// <summary>Shown on the message HUD when this is the local player.</summary>
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool priority = false)
    {
        if (this == m_localPlayer && MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(type, msg, amount, icon, priority);
        }
    }

    // ---- known texts and tutorials

    public void AddKnownText(string label, string text)
    {
        if (string.IsNullOrEmpty(label) || m_knownTexts.ContainsKey(label))
        {
            return;
        }
        m_knownTexts.Add(label, text);
        Message(MessageHud.MessageType.TopLeft, "$msg_newtext: " + label);
    }

    public List<KeyValuePair<string, string>> GetKnownTexts()
    {
        return new List<KeyValuePair<string, string>>(m_knownTexts);
    }

    public bool HaveSeenTutorial(string name)
    {
        return m_shownTutorials.Contains(name);
    }

    public void SetSeenTutorial(string name)
    {
        if (!string.IsNullOrEmpty(name))
        {
            m_shownTutorials.Add(name);
        }
    }

    // ---- movement

    /// <summary>Moves the player to the point at once (the stand-in has no loading to wait for).</summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsDead())
        {
            return false;
        }
        transform.position = pos;
        transform.rotation = rot;
        m_maxAirAltitude = pos.y;
        m_pushForce = Vector3.zero;
        m_teleporting = false;
        return true;
    }

    public void ForceJump(Vector3 velocity, bool useStamina = true)
    {
        m_pushForce = new Vector3(velocity.x, 0f, velocity.z);
        if (velocity.y > 0f)
        {
            m_onGround = false;
            m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, transform.position.y);
        }
    }

    public override bool IsAttached()
    {
        return m_attached;
    }

    public Ship GetControlledShip()
    {
        return m_controlledShip;
    }

    // ---- food

    /// <summary>Whether this food can be eaten now: not one already being eaten that is still fresh,
    /// and a free place among the foods.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanEat(ItemDrop.ItemData item, bool showMessages)
    {
        foreach (Food food in m_foods)
        {
            if (food.m_item.m_shared.m_name == item.m_shared.m_name && food.m_time > item.m_shared.m_foodBurnTime / 2f)
            {
                if (showMessages)
                {
                    Message(MessageHud.MessageType.Center, "$msg_nomore " + item.m_shared.m_name);
                }
                return false;
            }
        }
        if (m_foods.Count >= MaxFoods && GetMostDepletedFood() == null)
        {
            if (showMessages)
            {
                Message(MessageHud.MessageType.Center, "$msg_isfull");
            }
            return false;
        }
        return true;
    }

    private Food GetMostDepletedFood()
    {
        Food most = null;
        foreach (Food food in m_foods)
        {
            if (food.m_time <= food.m_item.m_shared.m_foodBurnTime / 2f && (most == null || food.m_time < most.m_time))
            {
                most = food;
            }
        }
        return most;
    }

    /// <summary>Eats a food: it adds its health on top of the base health for its burn time.</summary>
    public bool EatFood(ItemDrop.ItemData item)
    {
        if (!CanEat(item, false))
        {
            return false;
        }
        Food same = m_foods.Find(f => f.m_item.m_shared.m_name == item.m_shared.m_name);
        if (same == null && m_foods.Count >= MaxFoods)
        {
            m_foods.Remove(GetMostDepletedFood());
        }
        Food food = same ?? new Food();
        food.m_name = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
        food.m_item = item;
        food.m_time = item.m_shared.m_foodBurnTime;
        food.m_health = item.m_shared.m_food;
        food.m_stamina = item.m_shared.m_foodStamina;
        food.m_eitr = item.m_shared.m_foodEitr;
        if (same == null)
        {
            m_foods.Add(food);
        }
        UpdateMaxHealthFromFood();
        Heal(item.m_shared.m_food, true);
        if (Game.instance != null && Game.instance.GetPlayerProfile() != null)
        {
            Game.instance.GetPlayerProfile().IncrementStat(PlayerStatType.FoodEaten);
        }
        return true;
    }

    public List<Food> GetFoods()
    {
        return m_foods;
    }

    public void UpdateFood(float dt)
    {
        bool changed = false;
        foreach (Food food in m_foods.ToArray())
        {
            food.m_time -= dt;
            if (food.m_time <= 0f)
            {
                m_foods.Remove(food);
                changed = true;
            }
            else if (food.m_item.m_shared.m_foodRegen > 0f)
            {
                Heal(food.m_item.m_shared.m_foodRegen * dt / 2f, false);
            }
        }
        if (changed)
        {
            UpdateMaxHealthFromFood();
        }
    }

    private void UpdateMaxHealthFromFood()
    {
        float max = m_baseHP;
        foreach (Food food in m_foods)
        {
            max += food.m_health;
        }
        SetMaxHealth(max);
    }

    /// <summary>Food is eaten through CanEat/EatFood; other consumables give their effect.</summary>
    public override bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.SharedData shared = item.m_shared;
        if (shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f)
        {
            if (!CanEat(item, true) || !EatFood(item))
            {
                return false;
            }
        }
        return base.ConsumeItem(inventory, item);
    }

    // ---- death

    /// <summary>A dead player loses some skill and is counted in the profile; then the
    /// character's death runs (the player object stays, dead, until it spawns again).</summary>
    public override void OnDeath()
    {
        if (m_skills != null)
        {
            m_skills.LowerAllSkills(0.05f);
        }
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        if (profile != null)
        {
            profile.IncrementStat(PlayerStatType.Deaths);
            Character killer = m_lastHit != null ? m_lastHit.GetAttacker() : null;
            if (killer != null)
            {
                profile.IncrementStat(killer.IsPlayer() ? PlayerStatType.DeathByPlayerHit : PlayerStatType.DeathByEnemyHit);
            }
        }
        // No grave holding the inventory is left here, unlike the game's player, which drops its
        // items into a tombstone on death.
        m_foods.Clear();
        m_seman.RemoveAllStatusEffects(true);
        base.OnDeath();
    }
}
