/*
 * Tests the coloured effect shown on a perfect parry. One frame later, a copy of the configured
 * prefab is expected as the player's only child, stripped of network and Aoe components and
 * recoloured from the hex setting, while the registered prefab stays unchanged. A second parry
 * replaces the effect, and the end of the counter window removes it.
 */
using System.Linq;
using PPR;
using UnityEngine;
using Xunit;

public class VfxTests
{
    /// <summary>
    /// Returns null unless there is exactly one child, so a leftover second effect also fails.
    /// </summary>
    private static GameObject Effect(Player player) => player.transform.childCount == 1 ? player.transform.GetChild(0).gameObject : null;

    [Fact]
    public void ParryEffectAppearsColouredOneFrameLater()
    {
        Player player = Host.NewPlayer();
        player.transform.position = new Vector3(3f, 0f, 4f);
        Host.Block(player, 0.05f, Host.Hit(40f));
        // Nothing is attached in the frame of the parry itself.
        Assert.Equal(0, player.transform.childCount);
        Host.Frames(1, 0.01f);

        GameObject vfx = Effect(player);
        Assert.Equal("vfx_blocked(Clone)", vfx.name);
        Assert.True(vfx.activeSelf);
        // The copy is placed 1.25 above the player at (3,0,4).
        Assert.Equal(new Vector3(3f, 1.25f, 4f), vfx.transform.position);
        Assert.Empty(vfx.GetComponentsInChildren<ZNetView>(true));
        Assert.Empty(vfx.GetComponentsInChildren<ZSyncTransform>(true));
        Assert.Empty(vfx.GetComponentsInChildren<ZSyncAnimation>(true));
        Assert.Empty(vfx.GetComponentsInChildren<Aoe>(true));
        ColorUtility.TryParseHtmlString("#4DB8FF", out Color blue);
        Color halfBlue = new Color(blue.r, blue.g, blue.b, 0.5f);
        // Colours that start half-transparent keep their 0.5 alpha and take blue RGB. The light
        // and tint take full blue, and emission takes twice blue.
        Assert.Equal(halfBlue, vfx.GetComponentInChildren<ParticleSystem>().main.startColor.color);
        Assert.Equal(blue, vfx.GetComponent<Light>().color);
        Material material = vfx.GetComponent<Renderer>().materials[0];
        Assert.Equal(halfBlue, material.color);
        Assert.Equal(blue, material.GetColor("_TintColor"));
        Assert.Equal(blue * 2f, material.GetColor("_EmissionColor"));

        GameObject prefab = ZNetScene.instance.GetPrefab("vfx_blocked");
        Assert.True(prefab.activeSelf);
        Assert.Equal(Host.HalfWhite, prefab.GetComponent<Renderer>().materials[0].color);
        Assert.Equal(Host.HalfWhite, prefab.GetComponentInChildren<ParticleSystem>().main.startColor.color);
    }

    [Fact]
    public void SecondParryLeavesOneEffect()
    {
        Player player = Host.NewPlayer();
        Host.Block(player, 0.05f, Host.Hit(40f));
        Host.Frames(1, 0.01f);
        GameObject first = Effect(player);
        Host.Block(player, 0.05f, Host.Hit(40f));
        Host.Frames(1, 0.01f);
        // Unity's overloaded == reports a destroyed object as null although the C# reference is
        // not, which Assert.Null would miss.
        Assert.True(first == null);
        Assert.NotNull(Effect(player));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void EffectGoesWithTheWindow(bool counter)
    {
        Player player = Host.NewPlayer();
        Host.Block(player, 0.05f, Host.Hit(40f));
        Host.Frames(1, 0.01f);
        GameObject vfx = Effect(player);
        // The counter uses up the window, and four frames of 0.3 (1.2 seconds) let it expire.
        if (counter) player.StartAttack(null, true);
        else Host.Frames(4, 0.3f);
        Assert.True(vfx == null);
        Assert.Equal(0, player.transform.childCount);
    }

    /// <summary>A perfect parry with the setting changed; returns the log of the frame after it.</summary>
    private static string ParryWith(Player player, BepInEx.Configuration.ConfigEntry<string> entry, string value)
    {
        string log = "";
        Host.With(entry, value, () =>
        {
            Host.Block(player, 0.05f, Host.Hit(40f));
            // Only the following frame is captured, because the effect and its messages appear
            // then.
            log = Host.Capture(() => Host.Frames(1, 0.01f));
        });
        return log;
    }

    [Fact]
    public void UnknownPrefabSpawnsNothing()
    {
        Player player = Host.NewPlayer();
        string log = ParryWith(player, PPRConfig.VFXPrefab, "vfx_missing");
        Assert.Contains("VFX 프리팹 없음: vfx_missing", log);
        Assert.Equal(0, player.transform.childCount);
    }

    [Fact]
    public void BadColourLeavesCopyUncoloured()
    {
        Player player = Host.NewPlayer();
        string log = ParryWith(player, PPRConfig.VFXColorHex, "#ZZZZZZ");
        Assert.Contains("VFX 색상 파싱 실패: #ZZZZZZ", log);
        // A colour that fails to parse leaves the copy's light at white.
        Assert.Equal(Color.white, Effect(player).GetComponent<Light>().color);
    }

    /// <summary>
    /// A perfect parry with custom colour plays no vanilla block effect, while a normal parry or a
    /// disabled custom colour plays it once.
    /// </summary>
    [Theory]
    [InlineData(0.05f, true, 0)]
    [InlineData(0.18f, true, 1)]
    [InlineData(0.05f, false, 1)]
    public void VanillaBlockEffectHiddenOnPerfectParry(float blockTimer, bool customColour, int played)
    {
        Player player = Host.NewPlayer();
        EffectList.EffectData[] effects = { new EffectList.EffectData { m_prefab = new GameObject("vfx_shield_block") } };
        player.m_leftItem.m_shared.m_blockEffect.m_effectPrefabs = effects;
        int before = Plays();
        Host.With(PPRConfig.VFXColorEnabled, customColour, () => Host.Block(player, blockTimer, Host.Hit(40f)));
        Assert.Equal(played, Plays() - before);
        // The item's effect array must be the same object afterwards, so hiding the effect may not
        // replace it.
        Assert.Same(effects, player.m_leftItem.m_shared.m_blockEffect.m_effectPrefabs);
    }

    /// <summary>
    /// Counts live clones of the block effect, so the difference before and after a block gives the
    /// number of plays.
    /// </summary>
    private static int Plays() => Object.FindObjectsOfType<GameObject>().Count(g => g.name == "vfx_shield_block(Clone)");
}
