/*
 * Tests the perfect-parry flow on a local player. A blocked hit with a block timer of 0.05, under
 * the default 0.1 detection window, is expected to open a counter window. A secondary attack
 * inside that window becomes a counter run at double animation speed, and other hits in the window
 * are reduced.
 */
using PPR;
using UnityEngine;
using Xunit;

public class ParryTests
{
    [Fact]
    public void PerfectParryOpensCounterWindow()
    {
        Player player = Host.NewPlayer();
        string log = Host.Block(player, 0.05f, Host.Hit(40f));
        Assert.True(PPRState.IsParryWindowActive(player));
        Assert.Contains("퍼펙트 패링 성공", log);
        Assert.Equal(100f, player.m_health);
    }

    [Theory]
    [InlineData("normal")]
    [InlineData("guard")]
    [InlineData("bonus 1.0")]
    [InlineData("staggering")]
    [InlineData("no stamina")]
    [InlineData("not local")]
    [InlineData("disabled")]
    public void OtherBlocksOpenNoWindow(string kind)
    {
        Player player = Host.NewPlayer();
        // 0.18 and 0.30 fall outside the 0.1 window. The other cases keep the perfect timing of
        // 0.05 and change one condition instead, so each condition alone must prevent the window.
        float timer = kind == "normal" ? 0.18f : kind == "guard" ? 0.30f : 0.05f;
        if (kind == "bonus 1.0") player.m_leftItem.m_shared.m_timedBlockBonus = 1f;
        if (kind == "staggering") player.m_staggering = true;
        if (kind == "no stamina") player.m_stamina = 0f;
        // The second NewPlayer becomes Player.m_localPlayer, leaving player as a non-local one.
        if (kind == "not local") Host.NewPlayer();
        Host.With(PPRConfig.Enable, kind != "disabled", () => Host.Block(player, timer, Host.Hit(40f)));
        Assert.False(PPRState.IsParryWindowActive(player));
    }

    [Fact]
    public void WeaponWithoutSecondaryAttackParriesWithoutWindow()
    {
        Player player = Host.NewPlayer();
        player.m_rightItem = Host.Item(ItemDrop.ItemData.ItemType.TwoHandedWeapon);
        string log = Host.Block(player, 0.05f, Host.Hit(40f));
        // The parry is still logged. Only the window is reported inactive, because the two-handed
        // weapon has no secondary attack.
        Assert.Contains("퍼펙트 패링 (blockTimer=0.050s, 카운터윈도우=비활성", log);
        Assert.False(PPRState.IsParryWindowActive(player));
    }

    [Fact]
    public void WindowClosesAfterItsTime()
    {
        Player player = Host.NewPlayer();
        Host.Block(player, 0.05f, Host.Hit(40f));
        // Three frames of 0.3 total 0.9 seconds, inside the default one-second counter window. The
        // fourth frame brings it to 1.2 and closes the window.
        Host.Frames(3, 0.3f);
        Assert.True(PPRState.IsParryWindowActive(player));
        Host.Frames(1, 0.3f);
        Assert.False(PPRState.IsParryWindowActive(player));
    }

    [Fact]
    public void SecondaryAttackInWindowIsCounter()
    {
        Player player = Host.NewPlayer();
        Host.Block(player, 0.05f, Host.Hit(40f));
        player.m_timeSinceLastAttack = 3f;
        string log = Host.Capture(() => Assert.True(player.StartAttack(null, true)));
        Assert.Contains("카운터 발동", log);
        // Unlike a normal secondary attack, the counter leaves m_timeSinceLastAttack at 3 and is
        // not marked secondary, and it uses up the window.
        Assert.Equal(3f, player.m_timeSinceLastAttack);
        Assert.False(player.m_currentAttackIsSecondary);
        Assert.False(PPRState.IsParryWindowActive(player));
        Assert.True(PPRState.IsCounterSpeedActive(player));
    }

    [Theory]
    [InlineData(false, 0)]
    [InlineData(true, 4)]
    public void PrimaryOrLateAttackIsNoCounter(bool secondaryAttack, int framesWaited)
    {
        Player player = Host.NewPlayer();
        Host.Block(player, 0.05f, Host.Hit(40f));
        // With 0 frames the window is still open, but a primary attack leaves it unused. With 4
        // frames of 0.3 the window has expired, so the secondary attack is an ordinary one.
        Host.Frames(framesWaited, 0.3f);
        player.m_timeSinceLastAttack = 3f;
        Assert.True(player.StartAttack(null, secondaryAttack));
        Assert.Equal(0f, player.m_timeSinceLastAttack);
        Assert.Equal(secondaryAttack, player.m_currentAttackIsSecondary);
        Assert.False(PPRState.IsCounterSpeedActive(player));
        Assert.Equal(!secondaryAttack, PPRState.IsParryWindowActive(player));
    }

    [Theory]
    [InlineData("no secondary attack", "카운터 실패")]
    [InlineData("refused for lack of stamina", "카운터 속도 해제")]
    public void FailedCounterSpendsWindowWithoutSpeed(string kind, string logged)
    {
        Player player = Host.NewPlayer();
        Host.Block(player, 0.05f, Host.Hit(40f));
        if (kind == "no secondary attack") player.m_rightItem = Host.Item(ItemDrop.ItemData.ItemType.OneHandedWeapon);
        else player.m_stamina = 0f;
        // StartAttack returns false in both cases, yet the window is consumed and no counter speed
        // is left on.
        string log = Host.Capture(() => Assert.False(player.StartAttack(null, true)));
        Assert.Contains(logged, log);
        Assert.False(PPRState.IsParryWindowActive(player));
        Assert.False(PPRState.IsCounterSpeedActive(player));
    }

    [Fact]
    public void CounterRunsAtMultipliedSpeedUntilItEnds()
    {
        // Game's Awake runs a second time: the speed callback must still count once.
        new GameObject("_GameMain").AddComponent<Game>();
        Player player = Host.NewPlayer();
        player.StartAttack(null, false);
        int normalFrames = 0;
        // A normal attack lasts 4 frames of 0.25. The counter at speed 2 is expected to finish in
        // 2 frames.
        for (; player.InAttack(); normalFrames++) Host.Frames(1, 0.25f);

        Host.Block(player, 0.05f, Host.Hit(40f));
        player.StartAttack(null, true);
        int counterFrames = 0;
        for (; player.InAttack(); counterFrames++)
        {
            Host.Frames(1, 0.25f);
            Assert.Equal(2f, player.m_animationSpeed);
        }
        Assert.Equal(4, normalFrames);
        Assert.Equal(2, counterFrames);
        Assert.False(PPRState.IsCounterSpeedActive(player));
        // One more frame after the counter ends is needed before the animation speed reads 1
        // again.
        Host.Frames(1, 0.25f);
        Assert.Equal(1f, player.m_animationSpeed);
    }

    [Theory]
    [InlineData(true, true, 20f)]
    [InlineData(false, true, 40f)]
    [InlineData(true, false, 40f)]
    public void HitsInWindowAreReduced(bool inWindow, bool reduction, float taken)
    {
        Player player = Host.NewPlayer();
        if (inWindow) Host.Block(player, 0.05f, Host.Hit(40f));
        Host.With(PPRConfig.DamageReductionEnabled, reduction, () => player.Damage(Host.Hit(40f)));
        // With reduction on, a 40 hit inside the window costs 20 health. Outside the window, or
        // with the setting off, the full 40 is taken.
        Assert.Equal(100f - taken, player.m_health);
    }
}
