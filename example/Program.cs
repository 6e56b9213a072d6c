// The start: does the mod loader's part (adds Plugin to a GameObject) and the game's part.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

internal static class Program
{
    private static void Main()
    {
        Console.WriteLine("== Load: the loader adds Plugin to a GameObject ==");
        // BaseUnityPlugin's constructor builds Config from the class's BepInPlugin attribute, and
        // AddComponent runs any Awake before it returns, so both are done before the next line
        // reads the settings.
        PPR.Plugin plugin = new GameObject("BepInEx_Manager").AddComponent<PPR.Plugin>();
        Console.WriteLine($"Settings from {plugin.Config.ConfigFilePath}: effect {PPR.PPRConfig.VFXPrefab.Value}, parry window {PPR.PPRConfig.ParryWindow.Value}s");
        // Awake sets Game.instance here and ZNetScene.instance on the next line, as each component
        // is added.
        new GameObject("_GameMain").AddComponent<Game>();

        ZNetScene scene = new GameObject("_NetScene").AddComponent<ZNetScene>();
        GameObject effectPrefab = new GameObject("vfx_blocked");
        effectPrefab.AddComponent<ZNetView>();
        effectPrefab.AddComponent<Light>();
        GameObject arrowPrefab = new GameObject("arrow");
        arrowPrefab.AddComponent<Projectile>();
        // Registering the prefabs lets ZNetScene.GetPrefab find them by name or by the name's
        // stable hash.
        scene.m_prefabs.AddRange(new[] { effectPrefab, arrowPrefab });

        Console.WriteLine("\n== Parry and counter ==");
        GameObject playerObject = new GameObject("Player");
        playerObject.AddComponent<Collider>();
        Player player = playerObject.AddComponent<Player>();
        Player.m_localPlayer = player;
        // GetCurrentBlocker prefers the left item, so the shield does the blocking; the sword's
        // non-empty secondary attack lets StartAttack accept the counter swing below.
        player.m_leftItem = Item(ItemDrop.ItemData.ItemType.Shield, 1.5f, "");
        player.m_rightItem = Item(ItemDrop.ItemData.ItemType.OneHandedWeapon, 1f, "sword_secondary");
        Humanoid greydwarf = new GameObject("Greydwarf").AddComponent<Humanoid>();
        // A timer of 0 means the shield is raised; Player.Update adds each frame's delta while it
        // is 0 or more, so after this step it reads 0.05.
        player.m_blockTimer = 0f;
        Engine.Step(0.05f);
        float health = player.m_health;
        // Damage calls BlockAttack first, which with a blocker and the timer at 0 or above
        // multiplies the hit by 0 and staggers the greydwarf, and only then does ApplyDamage
        // subtract what is left.
        player.Damage(Hit(40f, greydwarf));
        Console.WriteLine($"Blocked a 40-damage hit {player.m_blockTimer:F2}s after raising the shield: {health - player.m_health} taken");
        Engine.Step(0.02f);
        // GetChild(0) throws if nothing was parented to the player; the shield's empty block
        // effect list creates no object here.
        Transform effect = player.transform.GetChild(0);
        Console.WriteLine($"One frame later: effect {effect.name} at {effect.position - player.transform.position} from the player, " +
            $"colour {effect.GetComponent<Light>().color}, network view left: {effect.GetComponent<ZNetView>() != null}");
        // At -1 BlockAttack returns false without touching the hit, so whatever comes off the 40
        // is not from blocking.
        player.m_blockTimer = -1f;
        health = player.m_health;
        player.Damage(Hit(40f, greydwarf));
        Console.WriteLine($"Second 40-damage hit in the counter window: {health - player.m_health} taken");
        player.StartAttack(greydwarf, true);
        // Player.Update lowers the attack timer of 1 by 0.25 times the animation speed each step:
        // at a steady speed 1 the loop runs four times, at speed 2 twice.
        while (player.InAttack())
        {
            Engine.Step(0.25f);
            Console.WriteLine($"Counter swing: animation speed {player.m_animationSpeed}");
        }
        Engine.Step(0.25f);
        Console.WriteLine($"After the counter: animation speed {player.m_animationSpeed}");

        Console.WriteLine("\n== An arrow parried and sent back ==");
        GameObject archerObject = new GameObject("Archer");
        archerObject.AddComponent<Collider>();
        Humanoid archer = archerObject.AddComponent<Humanoid>();
        // With no right item the bow is both weapon and blocker, but the archer's timer stays -1,
        // so the archer does not block.
        archer.m_leftItem = Item(ItemDrop.ItemData.ItemType.Bow, 1f, "");
        Projectile arrow = Object.Instantiate(arrowPrefab, new Vector3(0f, 1.5f, 20f), Quaternion.identity).GetComponent<Projectile>();
        arrow.Setup(archer, new Vector3(0f, 0f, -30f), 0f, Hit(20f, archer), null, null);
        player.m_blockTimer = 0f;
        Engine.Step(0.05f);
        arrow.OnHit(player.GetComponent<Collider>(), player.transform.position);
        player.m_blockTimer = -1f;
        // OnHit destroyed the first arrow and its Projectile, taking them off the live list, so
        // only a projectile owned by the player can match; First throws if there is none.
        Projectile sentBack = Object.FindObjectsOfType<Projectile>().First(p => p.m_owner == player);
        Console.WriteLine($"Sent back: {sentBack.name}, damage {sentBack.m_damage.GetTotalDamage()}, direction {sentBack.m_vel.normalized}; archer staggered: {archer.IsStaggering()}");
        health = archer.m_health;
        sentBack.OnHit(archerObject.GetComponent<Collider>(), archer.transform.position);
        Console.WriteLine($"Archer's health: {health} before the arrow, {archer.m_health} after");

        Console.WriteLine("\n== RemoveObjects with a destroyed effect view still listed ==");
        GameObject ghost = Object.Instantiate(effectPrefab, Vector3.zero, Quaternion.identity);
        ZDO zdo = new ZDO { m_prefab = effectPrefab.name.GetStableHashCode() };
        scene.m_instances[zdo] = ghost.GetComponent<ZNetView>();
        // Destroying the GameObject also destroys its ZNetView, which is still listed in
        // m_instances; RemoveObjects reads that view's gameObject before checking the lists and so
        // throws NullReferenceException.
        Object.Destroy(ghost);
        string report = Path.Combine(Path.GetDirectoryName(typeof(PPR.Plugin).Assembly.Location), "PPR-freeze-report.txt");
        // The earlier text is kept so that only the section added by this run is printed.
        string before = File.Exists(report) ? File.ReadAllText(report) : "";
        try { scene.RemoveObjects(new List<ZDO>(), new List<ZDO>()); }
        catch (NullReferenceException e) { Console.WriteLine($"Caught: {e.GetType().Name}: {e.Message}"); }
        Console.WriteLine($"Report {report}, new section:\n{File.ReadAllText(report).Substring(before.Length)}");
    }

    private static ItemDrop.ItemData Item(ItemDrop.ItemData.ItemType type, float timedBlockBonus, string secondaryAttack)
    {
        ItemDrop.ItemData item = new ItemDrop.ItemData();
        item.m_shared.m_itemType = type;
        item.m_shared.m_timedBlockBonus = timedBlockBonus;
        item.m_shared.m_secondaryAttack = secondaryAttack;
        return item;
    }

    /// <summary>
    /// All the damage goes into slash, so GetTotalDamage returns exactly the given amount.
    /// </summary>
    private static HitData Hit(float damage, Character attacker)
    {
        HitData hit = new HitData();
        hit.m_damage.m_slash = damage;
        hit.SetAttacker(attacker);
        return hit;
    }
}
