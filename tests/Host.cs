// Loads the plugin once for the run, as the example does, and builds the game objects tests use.
using System;
using System.IO;
using BepInEx.Configuration;
using PPR;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Its static constructor runs once, on first use of any member, and builds the plugin, a Game and
/// a ZNetScene with three registered prefabs that every test class uses.
/// </summary>
internal static class Host
{
    public static Plugin Plugin { get; private set; }
    public static string LoadLog { get; }

    static Host()
    {
        // The console output of adding Plugin, including its load message, is kept for
        // SettingsTests.
        LoadLog = Capture(() => Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>());
        new GameObject("_GameMain").AddComponent<Game>();
        ZNetScene scene = new GameObject("_NetScene").AddComponent<ZNetScene>();
        GameObject vfx = new GameObject("vfx_blocked");
        vfx.AddComponent<ZNetView>();
        vfx.AddComponent<ZSyncTransform>();
        vfx.AddComponent<ZSyncAnimation>();
        vfx.AddComponent<Aoe>();
        vfx.AddComponent<Light>();
        // The material starts as half-transparent white, so VfxTests can tell a recoloured copy
        // from the untouched prefab.
        vfx.AddComponent<Renderer>().materials = new[] { new Material("_Color", "_TintColor", "_EmissionColor") { color = HalfWhite } };
        GameObject sparks = new GameObject("sparks");
        sparks.transform.SetParent(vfx.transform, false);
        ParticleSystem.MainModule main = sparks.AddComponent<ParticleSystem>().main;
        main.startColor = new ParticleSystem.MinMaxGradient(HalfWhite);
        GameObject arrow = new GameObject("arrow");
        arrow.AddComponent<Projectile>();
        GameObject blob = new GameObject("blob_aoe");
        blob.AddComponent<Aoe>();
        blob.AddComponent<Rigidbody>();
        // Registering the prefabs lets GetPrefab find them by name. blob_aoe carries a Rigidbody
        // so a copy of it can be given a velocity.
        scene.m_prefabs.AddRange(new[] { vfx, arrow, blob });
    }

    public static readonly Color HalfWhite = new Color(1f, 1f, 1f, 0.5f);

    /// <summary>
    /// Console.Out is swapped for a StringWriter and restored in finally. If the action throws, the
    /// console is still restored but the exception propagates and no text is returned.
    /// </summary>
    public static string Capture(Action action)
    {
        TextWriter console = Console.Out;
        StringWriter log = new StringWriter();
        Console.SetOut(log);
        try { action(); }
        finally { Console.SetOut(console); }
        return log.ToString();
    }

    public static ItemDrop.ItemData Item(ItemDrop.ItemData.ItemType type, float timedBlockBonus = 1f, string secondaryAttack = "")
    {
        ItemDrop.ItemData item = new ItemDrop.ItemData();
        item.m_shared.m_itemType = type;
        item.m_shared.m_timedBlockBonus = timedBlockBonus;
        item.m_shared.m_secondaryAttack = secondaryAttack;
        return item;
    }

    /// <summary>A new local player with a shield of timed block bonus 1.5 and a sword with a secondary attack.</summary>
    public static Player NewPlayer()
    {
        GameObject go = new GameObject("Player");
        go.AddComponent<Collider>();
        Player player = go.AddComponent<Player>();
        player.m_leftItem = Item(ItemDrop.ItemData.ItemType.Shield, 1.5f);
        player.m_rightItem = Item(ItemDrop.ItemData.ItemType.OneHandedWeapon, 1f, "sword_secondary");
        // The newest player becomes the static local player, which is how the "not local" parry
        // case turns an earlier player into a non-local one.
        Player.m_localPlayer = player;
        return player;
    }

    public static Humanoid NewHumanoid(string name, ItemDrop.ItemData weapon = null)
    {
        GameObject go = new GameObject(name);
        go.AddComponent<Collider>();
        Humanoid character = go.AddComponent<Humanoid>();
        character.m_leftItem = weapon;
        return character;
    }

    public static HitData Hit(float damage, Character attacker = null)
    {
        HitData hit = new HitData();
        hit.m_damage.m_slash = damage;
        hit.SetAttacker(attacker);
        return hit;
    }

    /// <summary>The player takes the hit with the shield raised for the given seconds, then lowers it.</summary>
    public static string Block(Player player, float blockTimer, HitData hit) => Block(player, blockTimer, () => player.Damage(hit));

    public static string Block(Player player, float blockTimer, Action hits)
    {
        // The timer is restored to -1 in finally, so later hits and frames in the same test do not
        // see the value given here, even when a hit throws.
        player.m_blockTimer = blockTimer;
        try { return Capture(hits); }
        finally { player.m_blockTimer = -1f; }
    }

    public static void Frames(int count, float deltaTime)
    {
        // Calls Engine.Step once per frame with the same deltaTime. For example, Frames(4, 0.3f)
        // is four steps of 0.3, 1.2 in total.
        for (int i = 0; i < count; i++) Engine.Step(deltaTime);
    }

    /// <summary>Runs the action with the entry set to the value, then puts the old value back.</summary>
    public static void With<T>(ConfigEntry<T> entry, T value, Action action)
    {
        // The old value comes back in finally, so a failing assertion inside the action cannot
        // change what later tests read.
        T old = entry.Value;
        entry.Value = value;
        try { action(); }
        finally { entry.Value = old; }
    }
}
