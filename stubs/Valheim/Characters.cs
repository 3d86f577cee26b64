// Stand-in for Valheim's characters, items and hit targets: Character/Humanoid/Player, Inventory, ItemDrop, ObjectDB, ships.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class Game
{
    public static int m_worldLevel;
}

public class HitData
{
    public ZDOID m_attacker;
    public float m_damage = 10f;
    public float GetTotalDamage() => m_damage;
}

/// <summary>Anything a hit can damage.</summary>
public interface IDestructible
{
    void Damage(HitData hit);
}

public class Character : MonoBehaviour, IDestructible
{
    public float m_health = 100f, m_maxHealth = 100f;
    public ZDOID m_zdoid;
    public Ship m_standingOnShip;
    public bool m_attached, m_teleporting;

    public ZDOID GetZDOID() => m_zdoid;
    public bool IsDead() => m_health <= 0f;
    public bool IsTeleporting() => m_teleporting;
    public bool IsAttachedToShip() => m_attached && m_standingOnShip;
    public Ship GetStandingOnShip() => m_standingOnShip;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump(bool force = false)
    {
        // No physics here: a jump only leaves the ship's controls.
        if (!IsDead()) m_attached = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (IsDead()) return;
        m_health = Mathf.Max(0f, m_health - hit.GetTotalDamage());
        if (IsDead()) OnDeath();
    }

    protected virtual void OnDeath() => Destroy(gameObject);

    /// <summary>Messages are shown to the local player only, here on standard output.</summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == Player.m_localPlayer)
            System.Console.WriteLine("[Message] " + Localization.instance.Localize(msg) + (amount > 1 ? " x" + amount : ""));
    }
}

public class Humanoid : Character
{
    protected readonly Inventory m_inventory = new("Inventory", 8, 4);
    private float m_attackEnd;

    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        // Unlike the game, where an attack depends on the equipped weapon, stamina and animation,
        // target and secondaryAttack are ignored here and any attack succeeds once a fixed
        // one-second cooldown has passed.
        if (IsDead() || Time.time < m_attackEnd) return false;
        m_attackEnd = Time.time + 1f;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool BlockAttack(HitData hit, Character attacker)
    {
        if (IsDead()) return false;
        // Every block succeeds here and zeroes the damage, with none of the game's shield, stamina
        // or timing checks.
        hit.m_damage = 0f;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go ? go.GetComponent<ItemDrop>() : null;
        if (IsDead() || !drop) return false;
        int amount = drop.m_itemData.m_stack;
        if (!m_inventory.AddItem(drop.m_itemData))
        {
            Message(MessageHud.MessageType.Center, "$inventory_full");
            return false;
        }
        Destroy(go);
        Message(MessageHud.MessageType.TopLeft, "$msg_added " + drop.m_itemData.m_shared.m_name, amount);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    /// <summary>Meters still to walk, one per frame (the game exe's `walk`).</summary>
    public float m_walk;
    private Vector3 m_spawnPoint;

    public static Player Spawn(ZDOID id, Vector3 position)
    {
        Player player = new GameObject("Player").AddComponent<Player>();
        player.m_zdoid = id;
        player.transform.position = player.m_spawnPoint = position;
        ZDOMan.instance.CreateNewZDO(id);
        return m_localPlayer = player;
    }

    private void Update()
    {
        if (m_walk > 0f && !IsDead())
        {
            if (TextInput.IsVisible())
            {
                m_walk = 0f;
                System.Console.WriteLine("[Player] walking ignored: an input window is open");
            }
            else
            {
                Transform view = GameCamera.instance ? GameCamera.instance.transform : transform;
                Vector3 dir = view.rotation * Vector3.forward;
                dir.y = 0f;
                transform.position += dir.normalized * Mathf.Min(1f, m_walk);
                m_walk -= 1f;
                m_attached = false;
                m_standingOnShip = null;
            }
        }
        ZDO zdo = ZDOMan.instance?.GetZDO(m_zdoid);
        if (zdo == null) return;
        zdo.SetPosition(transform.position);
        zdo.Set(ZDOVars.s_health, m_health);
        zdo.Set(ZDOVars.s_dead, IsDead());
    }

    protected override void OnDeath() => Message(MessageHud.MessageType.Center, "$msg_youdied");

    public void Respawn()
    {
        m_health = m_maxHealth;
        transform.position = m_spawnPoint;
        Message(MessageHud.MessageType.Center, "$msg_respawned");
    }

    /// <summary>Builds a wall piece two meters ahead.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece(string name)
    {
        // No resources are spent and no placement rules are checked, unlike building in the game;
        // the name only labels a new object given a WearNTear.
        if (IsDead()) return false;
        GameObject piece = new(name);
        piece.transform.position = transform.position + transform.rotation * Vector3.forward * 2f;
        piece.AddComponent<WearNTear>();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(GameObject go, bool hold, bool alt) => !IsDead() && go && go.activeInHierarchy;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EatFood(ItemDrop.ItemData item)
    {
        // The game keeps timed food slots that wear off; here one item sets maxHealth to 100 plus
        // its food value, so each meal replaces the last one's bonus.
        if (IsDead() || item.m_shared.m_food <= 0f || !m_inventory.RemoveOneItem(item)) return false;
        m_maxHealth = 100f + item.m_shared.m_food;
        m_health = Mathf.Min(m_maxHealth, m_health + item.m_shared.m_food);
        Message(MessageHud.MessageType.Center, "$msg_ate " + item.m_shared.m_name);
        return true;
    }
}

/// <summary>A grid of width × height slots; each stack takes one slot.</summary>
public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new();
    private readonly string m_name;
    private readonly int m_width, m_height;

    public Inventory(string name, int width, int height) { m_name = name; m_width = width; m_height = height; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    public int FindFreeStackSpace(string name, float worldLevel)
    {
        int free = 0;
        foreach (var item in m_inventory)
            if (item.m_shared.m_name == name && item.m_worldLevel == worldLevel) free += Math.Max(0, item.m_shared.m_maxStackSize - item.m_stack);
        return free;
    }

    /// <summary>Fills existing stacks first, then empty slots; adds nothing when it does not all fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        if (item.m_stack - FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) > max * GetEmptySlots()) return false;
        foreach (var stack in m_inventory)
            if (stack.m_shared.m_name == item.m_shared.m_name && stack.m_worldLevel == item.m_worldLevel && stack.m_stack < max)
            {
                int n = Math.Min(max - stack.m_stack, item.m_stack);
                stack.m_stack += n;
                item.m_stack -= n;
            }
        for (; item.m_stack > max; item.m_stack -= max)
        {
            var full = item.Clone();
            full.m_stack = max;
            m_inventory.Add(full);
        }
        if (item.m_stack > 0) m_inventory.Add(item);
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item)) return false;
        if (--item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public class ItemData
    {
        public int m_stack = 1;
        public int m_worldLevel;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new();

        /// <summary>A copy sharing the same SharedData, as the game's items do.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;

        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public float m_food;
            public Sprite[] m_icons = Array.Empty<Sprite>();
        }
    }

    /// <summary>Puts amount of an item into the world at position.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position)
    {
        ItemDrop drop = new GameObject(item.m_dropPrefab ? item.m_dropPrefab.name : "Item").AddComponent<ItemDrop>();
        drop.transform.position = position;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        return drop;
    }
}

/// <summary>The item catalogue. Prefabs are inactive objects, as prefabs are outside the scene.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();

    private static readonly (string Prefab, string Name, int Stack, float Food)[] Catalogue =
    {
        ("Wood", "$item_wood", 50, 0), ("Stone", "$item_stone", 50, 0), ("Resin", "$item_resin", 50, 0),
        ("Coins", "$item_coins", 999, 0), ("Honey", "$item_honey", 50, 8), ("SwordBronze", "$item_sword_bronze", 1, 0),
    };

    private void Awake()
    {
        instance = this;
        foreach (var (prefab, name, stack, food) in Catalogue)
        {
            GameObject go = new(prefab);
            go.SetActive(false);
            ItemDrop drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_dropPrefab = go;
            var shared = drop.m_itemData.m_shared;
            (shared.m_name, shared.m_maxStackSize, shared.m_food) = (name, stack, food);
            Texture2D icon = new(32, 32, TextureFormat.RGBA32, false);
            shared.m_icons = new[] { Sprite.Create(icon, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, default) };
            m_items.Add(go);
        }
    }

    public GameObject GetItemPrefab(string name) => m_items.Find(go => go.name == name);
}

// The hit targets keep their own health; at 0 they break and disappear.
public class WearNTear : MonoBehaviour, IDestructible
{
    public float m_health = 500f;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Damage(HitData hit) => Hits.Apply(this, ref m_health, hit);
}

public class Destructible : MonoBehaviour, IDestructible
{
    public float m_health = 500f;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Damage(HitData hit) => Hits.Apply(this, ref m_health, hit);
}

public class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 500f;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Damage(HitData hit) => Hits.Apply(this, ref m_health, hit);
}

public class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 500f;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Damage(HitData hit) => Hits.Apply(this, ref m_health, hit);
}

public class MineRock : MonoBehaviour, IDestructible
{
    public float m_health = 500f;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Damage(HitData hit) => Hits.Apply(this, ref m_health, hit);
}

public class MineRock5 : MonoBehaviour, IDestructible
{
    public float m_health = 500f;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Damage(HitData hit) => Hits.Apply(this, ref m_health, hit);
}

internal static class Hits
{
    internal static void Apply(Component target, ref float health, HitData hit)
    {
        // Raw total damage is subtracted, with none of the game's damage types, resistances or
        // tool tiers.
        health -= hit.GetTotalDamage();
        if (health <= 0f) UnityEngine.Object.Destroy(target.gameObject);
    }
}

public class Ship : MonoBehaviour
{
    public float m_rudder, m_sail;
}

public class ShipControlls : MonoBehaviour
{
    public Ship m_ship;

    /// <summary>x turns the rudder, z sets the sail.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyControlls(Vector3 moveDir)
    {
        m_ship.m_rudder = Mathf.Clamp(moveDir.x, -1f, 1f);
        m_ship.m_sail = Mathf.Clamp(moveDir.z, -1f, 1f);
    }
}
