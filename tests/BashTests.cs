/*
 * Drives the shield bash through Scene: each test loads the plugin with a small config, places
 * enemies by x and z (y optional), presses a key while Mouse1 is held and plays frames of 1/60 s.
 * It then checks stamina, health, positions, Bash.Active, the log or the Harmony patches.
 * Scene.Run rounds seconds to whole frames and Scene.Bash plays one frame of its own, so timings
 * count from that key frame. The numbers rest on Scene's player, with Blocking at level 50 and a
 * shield of block power 40.
 */
using ShieldBash;
using UnityEngine;
using Xunit;

namespace Tests;

public class BashTests
{
    /// <summary>
    /// Makes F the bash key. Tests without it bash with a Mouse0 click while blocking, the key
    /// LoadTests logs as the default.
    /// </summary>
    const string KeyF = "[General]\nBashKey = F\n";

    [Fact]
    public void J2_OwnKeyTakesStaminaAtOnceAndHitsHitDelayLater()
    {
        using var scene = new Scene(KeyF);
        Character a = scene.Enemy("A", 0f, 1.2f);

        // The cost of 15 comes off on the key frame itself, not when the hit lands.
        scene.Bash(KeyCode.F);
        Assert.Equal(85f, scene.Player.m_stamina);
        // The key frame plus this run ends one frame short of HitTime, so the enemy is still
        // whole; the next two frames cross it and take 15.
        scene.Run(Plugin.HitTime.Value - 2 * Scene.Frame);
        Assert.Equal(100f, a.m_health);
        scene.Run(2 * Scene.Frame);
        Assert.Equal(85f, a.m_health);
        Assert.True(Bash.Active);
        // The key frame, HitTime and this remainder pass CodeDuration by one frame, and by then
        // the bash has ended.
        scene.Run(Plugin.CodeDuration.Value - Plugin.HitTime.Value);
        Assert.False(Bash.Active);
    }

    [Fact]
    public void J3_BlockingClickBashesInsteadOfTheAttackAndAClickWithoutBlockAttacks()
    {
        using var scene = new Scene();

        // Mouse0 while Mouse1 is held is taken as the bash: stamina drops by 15 and no attack
        // starts.
        scene.Bash(KeyCode.Mouse0);
        Assert.Equal(85f, scene.Player.m_stamina);
        Assert.False(scene.Player.InAttack());
        scene.Run(0.3f);
        // A primary attack asked for 0.3 s into the bash is refused.
        Assert.False(scene.Player.StartAttack(null, false));
        Assert.False(scene.Player.InAttack());

        // After 2 more seconds, past the bash and its cooldown, a click without block starts a
        // plain attack and stamina stays at 85.
        scene.Run(2f);
        Input.Release(KeyCode.Mouse1);
        Input.Press(KeyCode.Mouse0);
        scene.Run(Scene.Frame);
        Assert.True(scene.Player.InAttack());
        Assert.Equal(85f, scene.Player.m_stamina);
    }

    [Fact]
    public void AttackPrefixLeavesSecondaryAttacksAndOtherPlayersAlone()
    {
        using var scene = new Scene();
        // The other Player shares the shield item, so only its not being the local player sets it
        // apart.
        Player other = scene.Make("Other").AddComponent<Player>();
        other.m_leftItem = scene.Player.m_leftItem;
        Input.Hold(KeyCode.Mouse1);
        scene.Run(Scene.Frame);

        // A secondary attack (second argument true) by the blocking local player and a primary
        // attack by the other player both start, and neither costs stamina.
        Assert.True(scene.Player.StartAttack(null, true));
        Assert.True(other.StartAttack(null, false));
        Assert.Equal(100f, scene.Player.m_stamina);
        Assert.Equal(100f, other.m_stamina);
    }

    [Fact]
    public void J4_HitsTheNearestEnemiesInTheConeWithSkillScaledDamageAndKnockback()
    {
        // DetailedLog puts the effect position and the target list into the log checked at the
        // end.
        using var scene = new Scene(KeyF + "[Debug]\nDetailedLog = true\n");
        Character a = scene.Enemy("A", 0f, 1.0f);
        Character boss = scene.Enemy("Boss", 0f, 1.5f);
        boss.m_boss = true;
        // C sits off the axis at x 0.5; its distance sqrt(0.25 + 4) ≈ 2.06 shows in the log as
        // 2.1m.
        Character c = scene.Enemy("C", 0.5f, 2.0f);
        // Fourth is the next enemy in front; with three hit ahead of it, it stays whole.
        Character fourth = scene.Enemy("Fourth", 0f, 2.5f);
        // These stay whole: one behind, one 3 m ahead, one 3 m up, one 2 m aside at 0.5 forward,
        // and a tamed one.
        Character[] missed =
        {
            scene.Enemy("Behind", 0f, -1f), scene.Enemy("Far", 0f, 3f), scene.Enemy("High", 0f, 1f, 3f),
            scene.Enemy("Side", 2f, 0.5f), scene.Enemy("Pet", 0.3f, 1f)
        };
        missed[4].m_tamed = true;

        scene.Bash(KeyCode.F);
        scene.Run(0.5f);

        // max(3, 40 x 0.25) x (1 + 0.5 x 1) = 15; knockback 40 x (1 + 0.5 x 0.75) = 55, shown as 0.55 m.
        foreach (Character hit in new[] { a, boss, c }) Assert.Equal(85f, hit.m_health);
        Assert.Equal(1.55f, a.transform.position.z, 3);
        // The boss moves 0.165 m, which is 0.3 of the 0.55 m the others get.
        Assert.Equal(1.5f + 0.165f, boss.transform.position.z, 3);
        Vector3 away = new Vector3(0.5f, 0f, 2.0f).normalized * 0.55f;
        Assert.Equal(0f, Vector3.Distance(c.transform.position, new Vector3(0.5f, 0f, 2.0f) + away), 3);
        Assert.Equal(100f, fourth.m_health);
        foreach (Character m in missed) Assert.Equal(100f, m.m_health);
        // Blocking goes from 0.5 at level 50 to 0.505 after this bash.
        Assert.Equal(0.505f, scene.Player.GetSkillFactor(Skills.SkillType.Blocking), 4);
        Assert.Contains("effect at (0.00, 1.20, 1.00)", scene.Log);
        Assert.Contains("3 targets (A 1.0m, Boss 1.5m, C 2.1m)", scene.Log);
    }

    [Fact]
    public void J5_ForcedStaggerPlaysFasterAndRestoresTheSpeed()
    {
        using var scene = new Scene(KeyF + "[Bash]\nForceStagger = true\n");
        // With ForceStagger the plain enemy staggers but the boss does not, and the enemy's
        // animator runs at 1 / StaggerRatio while the stagger lasts.
        Character a = scene.Enemy("A", 0f, 1.2f);
        Character boss = scene.Enemy("Boss", 0.5f, 1.2f);
        boss.m_boss = true;
        Animator anim = a.GetComponent<Animator>();

        scene.Bash(KeyCode.F);
        scene.Run(Plugin.HitTime.Value + 2 * Scene.Frame);
        Assert.True(a.IsStaggering());
        Assert.False(boss.IsStaggering());
        Assert.Equal(1f / Plugin.StaggerRatio.Value, anim.speed);

        float staggered = 2 * Scene.Frame;
        // Counts the stagger in frames and stops at 2 s, so a stagger that never ends fails the
        // range check instead of looping.
        while (a.IsStaggering() && staggered < 2f) { scene.Run(Scene.Frame); staggered += Scene.Frame; }
        Assert.InRange(staggered, 0.45f, 0.6f);
        scene.Run(Scene.Frame);
        Assert.Equal(1f, anim.speed);
    }

    [Fact]
    public void RefusedWithoutBlockShieldStaminaOrWhileBusy()
    {
        using var scene = new Scene(KeyF);
        Player p = scene.Player;
        // Each row sets one reason to refuse and later undoes it. Stamina 10 is below the cost of
        // 15, and the attack and the stagger are undone by waiting 0.6 s and 1.1 s.
        var refusals = new (string why, Action set, Action undo)[]
        {
            ("no block", () => Input.Release(KeyCode.Mouse1), () => { }),
            ("no shield", () => p.m_leftItem.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon,
                          () => p.m_leftItem.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Shield),
            ("stamina", () => p.m_stamina = 10f, () => p.m_stamina = 100f),
            ("attacking", () => p.StartAttack(null, true), () => scene.Run(0.6f)),
            ("dodging", () => p.m_inDodge = true, () => p.m_inDodge = false),
            ("staggered", () => p.Stagger(Vector3.forward), () => scene.Run(1.1f)),
            ("knocked back", () => p.m_knockedBack = true, () => p.m_knockedBack = false),
        };
        foreach (var (why, set, undo) in refusals)
        {
            // Block is held and played for a frame on every round, because the no-block row
            // releases it.
            Input.Hold(KeyCode.Mouse1);
            scene.Run(Scene.Frame);
            set();
            float stamina = p.m_stamina;
            Input.Press(KeyCode.F);
            scene.Run(Scene.Frame);
            // A refusal leaves stamina where set() left it and starts no bash; the row's reason
            // labels a failure.
            Assert.True(p.m_stamina == stamina && !Bash.Active, why);
            undo();
        }
    }

    [Fact]
    public void CooldownCountsFromTheStart()
    {
        using var scene = new Scene(KeyF);

        scene.Bash(KeyCode.F);
        scene.Run(1.0f);
        Assert.False(Bash.Active);
        // This press comes 61 frames (about 1.02 s) after the first key frame and is refused. The
        // next comes 92 frames (about 1.53 s) after it, past the 1.5 s cooldown, and costs another
        // 15.
        scene.Bash(KeyCode.F);
        Assert.Equal(85f, scene.Player.m_stamina);
        scene.Run(0.5f);
        scene.Bash(KeyCode.F);
        Assert.Equal(70f, scene.Player.m_stamina);
    }

    [Fact]
    public void OneLongFrameStillHitsExactlyOnce()
    {
        using var scene = new Scene(KeyF);
        Character a = scene.Enemy("A", 0f, 1.2f);

        scene.Bash(KeyCode.F);
        // One 2 s frame passes both HitTime and the end of the bash; the enemy still loses 15 only
        // once, and later frames add nothing.
        Engine.Frame(2f);
        Assert.False(Bash.Active);
        scene.Run(0.5f);
        Assert.Equal(85f, a.m_health);
    }

    [Fact]
    public void J7_UnloadRemovesThePatchesAndEndsTheBash()
    {
        using var scene = new Scene(KeyF);
        Character a = scene.Enemy("A", 0f, 1.2f);

        scene.Bash(KeyCode.F);
        // Destroying the loader ends the running bash at once and takes off both Harmony patches,
        // so the pending hit never lands.
        UnityEngine.Object.Destroy(scene.Loader);
        Assert.False(Bash.Active);
        Assert.False(Scene.Patched(typeof(Player), "Update") || Scene.Patched(typeof(Humanoid), "StartAttack"));
        scene.Run(2f);
        Assert.Equal(100f, a.m_health);

        // After unload F does nothing, and a blocking Mouse0 click starts a plain attack even with
        // BashKey set to Mouse0. Stamina stays at the 85 left by the first bash.
        scene.Bash(KeyCode.F);
        Plugin.BashKey.Value = KeyCode.Mouse0;
        scene.Bash(KeyCode.Mouse0);
        Assert.True(scene.Player.InAttack());
        scene.Run(0.5f);
        Assert.Equal(85f, scene.Player.m_stamina);
        Assert.Equal(100f, a.m_health);
    }
}
