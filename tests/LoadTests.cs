/*
 * Checks the first start of the plugin: it writes every setting with its description into the
 * config file, keeps a valid edit, brings an out-of-range value back, drops keys it does not read,
 * logs its version and key, adds PoseFix to the loader and patches the game.
 */
using ShieldBash;
using UnityEngine;
using Xunit;

namespace Tests;

public class LoadTests
{
    /// <summary>
    /// Every key the written file must hold, each at the start of a line.
    /// </summary>
    static readonly string[] Settings =
    {
        "Enabled", "BashKey", "Stamina", "Cooldown", "Range", "Angle", "Knockback", "ForceStagger",
        "BluntDamageRatio", "MinBluntDamage", "StaggerRatio", "MaxTargets", "HitDelay", "DamageBonus",
        "KnockbackBonus", "SkillGain", "Duration", "ThrustDistance", "BodyTwist", "StrikeHeight",
        "WindupLowness", "CrossAmount", "SweepLeft", "DetailedLog"
    };

    [Fact]
    public void J1_StartWritesEverySettingTakesEditsDropsUnreadKeysAndPatches()
    {
        // Stamina 20 is kept, MaxTargets 99 comes back as 8, and OldSetting is dropped and counted
        // in the log.
        using var scene = new Scene("[Bash]\nStamina = 20\nMaxTargets = 99\nOldSetting = 1\n");

        string file = File.ReadAllText(Scene.ConfigPath);
        foreach (string key in Settings) Assert.Contains("\n" + key + " = ", file);
        Assert.Contains("## Turns the shield bash on or off.", file);
        Assert.Contains("Cooldown = 1.5", file);
        Assert.DoesNotContain("OldSetting", file);
        Assert.Equal(20f, Plugin.StaminaCost.Value);
        Assert.Equal(8, Plugin.MaxTargets.Value);
        Assert.Contains("removed 1 unused old settings", scene.Log);
        Assert.Contains("[ShieldBash] 1.0.1 loaded. Key: Mouse0", scene.Log);
        Assert.NotNull(scene.Loader.GetComponent<PoseFix>());
        Assert.True(Scene.Patched(typeof(Humanoid), "StartAttack"));
        Assert.True(Scene.Patched(typeof(Player), "Update"));
    }
}
