/*
 * Tests projectile hits on a blocking player. Shoot copies a registered prefab flying toward -z
 * with 20 pierce damage. ParryArrow delivers its hit inside Host.Block, and SentBack finds
 * projectiles now owned by the player. Perfect and normal parries are expected to send a copy back
 * along the look direction, while a guard at 0.30 sends none.
 */
using System.Linq;
using PPR;
using UnityEngine;
using Xunit;

public class RangedTests
{
    private static T Shoot<T>(GameObject prefab, Character archer, float speed) where T : Component, IProjectile
    {
        GameObject copy = Object.Instantiate(prefab, Vector3.zero, Quaternion.identity);
        T projectile = copy.GetComponent<T>();
        Rigidbody body = copy.GetComponent<Rigidbody>();
        // Only prefabs with a Rigidbody get a body velocity. The arrow prefab has none, so its
        // speed comes only through Setup.
        if (body != null) body.linearVelocity = new Vector3(0f, 0f, -speed);
        HitData hit = new HitData();
        hit.m_damage.m_pierce = 20f;
        projectile.Setup(archer, new Vector3(0f, 0f, -speed), 0f, hit, null, null);
        return projectile;
    }

    /// <summary>
    /// Reflected copies are found by owner, since the arrow shot at the player belongs to the
    /// archer.
    /// </summary>
    private static Projectile[] SentBack(Player player) => Object.FindObjectsOfType<Projectile>().Where(p => p.m_owner == player).ToArray();

    private static string ParryArrow(Player player, Humanoid archer, float blockTimer, float speed, GameObject prefab = null)
    {
        Projectile arrow = Shoot<Projectile>(prefab ?? ZNetScene.instance.GetPrefab("arrow"), archer, speed);
        return Host.Block(player, blockTimer, () => arrow.OnHit(player.GetComponent<Collider>(), player.transform.position));
    }

    /// <summary>
    /// From the 20 pierce hit, a perfect parry (0.05) sends back 60 and a normal one (0.18) sends
    /// back 40, the default multiplier of 2. A 2 m/s arrow is expected back at 10.
    /// </summary>
    [Theory]
    [InlineData(0.05f, 30f, 60f, 30f)]
    [InlineData(0.18f, 30f, 40f, 30f)]
    [InlineData(0.05f, 2f, 60f, 10f)]
    public void ParriedArrowIsSentBack(float blockTimer, float speed, float damage, float backSpeed)
    {
        Player player = Host.NewPlayer();
        player.transform.position = new Vector3(2f, 0f, 0f);
        player.m_lookDir = new Vector3(1f, 0f, 0f);
        ParryArrow(player, Host.NewHumanoid("Archer"), blockTimer, speed);
        Projectile back = SentBack(player).Single();
        Assert.Equal("arrow(Clone)", back.name);
        // The copy starts 1.5 above the player's position of (2,0,0).
        Assert.Equal(new Vector3(2f, 1.5f, 0f), back.transform.position);
        Assert.Equal(new Vector3(backSpeed, 0f, 0f), back.m_vel);
        Assert.Equal(damage, back.m_damage.GetTotalDamage());
    }

    [Theory]
    [InlineData(0.30f, true)]
    [InlineData(0.05f, false)]
    public void GuardOrReflectOffSendsNothingBack(float blockTimer, bool reflect)
    {
        Player player = Host.NewPlayer();
        Host.With(PPRConfig.ProjectileReflect, reflect, () => ParryArrow(player, Host.NewHumanoid("Archer"), blockTimer, 30f));
        Assert.Empty(SentBack(player));
    }

    [Fact]
    public void ParriedAoeIsSetUpOnItsCopy()
    {
        Player player = Host.NewPlayer();
        Aoe aoe = Shoot<Aoe>(ZNetScene.instance.GetPrefab("blob_aoe"), Host.NewHumanoid("Shaman"), 12f);
        Host.Block(player, 0.05f, () => aoe.OnHit(player.GetComponent<Collider>(), Vector3.zero));
        Aoe back = Object.FindObjectsOfType<Aoe>().Single(a => a.m_owner == player);
        Assert.Equal("blob_aoe(Clone)", back.name);
        Assert.Equal(60f, back.m_damage.GetTotalDamage());
        // The AoE copy is expected to fly back at the reversed velocity, +12 along z, with the
        // perfect-parry damage of 60.
        Assert.Equal(new Vector3(0f, 0f, 12f), back.GetComponent<Rigidbody>().linearVelocity);
    }

    [Fact]
    public void UnregisteredPrefabSpawnsNothing()
    {
        Player player = Host.NewPlayer();
        GameObject bolt = new GameObject("bolt");
        bolt.AddComponent<Projectile>();
        // The bolt object is never added to m_prefabs, so there is no registered prefab to copy.
        string log = ParryArrow(player, Host.NewHumanoid("Archer"), 0.05f, 30f, bolt);
        Assert.Contains("투사체 반사: prefab 없음 (bolt)", log);
        Assert.Empty(SentBack(player));
    }

    [Fact]
    public void ZeroLookDirectionFallsBackToForward()
    {
        Player player = Host.NewPlayer();
        player.m_lookDir = Vector3.zero;
        player.transform.rotation = Quaternion.LookRotation(new Vector3(0f, 0f, -1f));
        ParryArrow(player, Host.NewHumanoid("Archer"), 0.05f, 30f);
        // With a zero look direction, the return velocity follows the transform's forward of
        // (0,0,-1), times the speed of 30.
        Assert.Equal(new Vector3(0f, 0f, -30f), SentBack(player).Single().m_vel);
    }

    /// <summary>
    /// A guarded arrow and a bow holder's blocked hit leave the attacker unstaggered, and a
    /// one-handed weapon holder is staggered. With the setting off, the arrow's owner is staggered
    /// too.
    /// </summary>
    [Theory]
    [InlineData(true, null, true, false)]
    [InlineData(false, ItemDrop.ItemData.ItemType.Bow, true, false)]
    [InlineData(false, ItemDrop.ItemData.ItemType.OneHandedWeapon, true, true)]
    [InlineData(true, null, false, true)]
    public void RangedAttackersAreNotStaggered(bool arrow, ItemDrop.ItemData.ItemType? weapon, bool noStagger, bool staggered)
    {
        Player player = Host.NewPlayer();
        Humanoid attacker = Host.NewHumanoid("Attacker", weapon == null ? null : Host.Item(weapon.Value));
        Host.With(PPRConfig.RangedNoStagger, noStagger, () =>
        {
            if (arrow) ParryArrow(player, attacker, 0.30f, 30f);
            else Host.Block(player, 0.30f, Host.Hit(40f, attacker));
        });
        Assert.Equal(staggered, attacker.IsStaggering());
        // The attacker's m_staggerWhenBlocked is expected to stay true throughout.
        Assert.True(attacker.m_staggerWhenBlocked);
    }
}
