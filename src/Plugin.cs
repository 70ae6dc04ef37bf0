/*
 * BepInEx entry point that depends on Jotunn. It binds the settings into static ConfigEntry
 * fields, which Bash reads each time it uses them, so edits apply without a restart. After
 * binding, it clears orphaned config entries, adds PoseFix to its own object and applies the
 * Harmony patches in this assembly. OnDestroy stops any running bash and then removes the patches.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace ShieldBash;

[BepInPlugin(PluginGUID, PluginName, PluginVersion)]
[BepInDependency(Jotunn.Main.ModGuid)]
[NetworkCompatibility(CompatibilityLevel.NotEnforced, VersionStrictness.None)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Also used as the Harmony id, so UnpatchSelf removes only these patches.
    /// </summary>
    public const string PluginGUID = "sysarel.ShieldBash";
    public const string PluginName = "ShieldBash";
    public const string PluginVersion = "1.0.1";

    public static ConfigEntry<bool> Enabled;
    public static ConfigEntry<KeyCode> BashKey;
    public static ConfigEntry<float> StaminaCost;
    public static ConfigEntry<float> Cooldown;
    public static ConfigEntry<float> Range;
    public static ConfigEntry<float> HalfAngle;
    public static ConfigEntry<float> PushForce;
    public static ConfigEntry<bool> Stagger;
    public static ConfigEntry<float> StaggerRatio;
    public static ConfigEntry<float> BluntRatio;
    public static ConfigEntry<float> BluntMin;
    public static ConfigEntry<float> SkillDamage;
    public static ConfigEntry<float> SkillPush;
    public static ConfigEntry<float> SkillGain;
    public static ConfigEntry<int> MaxTargets;
    public static ConfigEntry<float> HitTime;
    public static ConfigEntry<float> CodeDuration;
    public static ConfigEntry<float> ThrustDist;
    public static ConfigEntry<float> BodyTwist;
    public static ConfigEntry<float> UpperHeight;
    public static ConfigEntry<float> UpperLow;
    public static ConfigEntry<float> UpperCross;
    public static ConfigEntry<float> SweepLeft;
    public static ConfigEntry<bool> DebugLog;

    private Harmony _harmony;

    private void Awake()
    {
        Enabled = Config.Bind("General", "Enabled", true, "Turns the shield bash on or off.");
        // With Mouse0, the click goes through the StartAttack prefix. Any other key is polled in
        // Tick with GetKeyDown.
        BashKey = Config.Bind("General", "BashKey", KeyCode.Mouse0, "While blocking with a shield, press this key to bash. Default: Left Click.");

        // BepInEx clamps each value to its AcceptableValueRange, so Bash can rely on these bounds,
        // for example MaxTargets of at least 1.
        StaminaCost = Config.Bind("Bash", "Stamina", 15f, new ConfigDescription("Stamina cost of one bash. The bash is not performed if you don't have enough.", new AcceptableValueRange<float>(0f, 60f)));
        Cooldown = Config.Bind("Bash", "Cooldown", 1.5f, new ConfigDescription("Minimum time between two bashes (seconds).", new AcceptableValueRange<float>(0.3f, 10f)));
        Range = Config.Bind("Bash", "Range", 2.2f, new ConfigDescription("Reach of the bash (meters). The enemy's own radius is added on top.", new AcceptableValueRange<float>(1f, 5f)));
        HalfAngle = Config.Bind("Bash", "Angle", 55f, new ConfigDescription("Half angle of the cone in front of you that the bash hits (degrees).", new AcceptableValueRange<float>(10f, 120f)));
        // Bash scales this by the skill multiplier, and bosses receive only 30% of it.
        PushForce = Config.Bind("Bash", "Knockback", 40f, new ConfigDescription("Knockback strength (goes through the game's own knockback calculation; big enemies move less).", new AcceptableValueRange<float>(0f, 200f)));
        // Bosses are excluded even when this is on.
        Stagger = Config.Bind("Bash", "ForceStagger", false, "If on, every bash also forces a stagger on the enemy (length: StaggerRatio). Off = only blunt damage + knockback; the game decides if the enemy staggers.");
        BluntRatio = Config.Bind("Bash", "BluntDamageRatio", 0.25f, new ConfigDescription("Blunt damage = the shield's block power x this ratio (stronger shields hit harder).", new AcceptableValueRange<float>(0f, 2f)));
        // Scales linearly with skill: at half skill, a bonus of 1.0 gives ×1.5.
        SkillDamage = Config.Bind("Skill", "DamageBonus", 1.0f, new ConfigDescription("At Blocking skill 100, blunt damage increases by this much (1 = double; scales linearly with skill).", new AcceptableValueRange<float>(0f, 5f)));
        SkillPush = Config.Bind("Skill", "KnockbackBonus", 0.75f, new ConfigDescription("At Blocking skill 100, knockback increases by this much (0.75 = x1.75).", new AcceptableValueRange<float>(0f, 5f)));
        SkillGain = Config.Bind("Skill", "SkillGain", 0.5f, new ConfigDescription("Blocking skill experience added for each bash that hits an enemy (the game's own skill gain; 0 = none).", new AcceptableValueRange<float>(0f, 5f)));
        BluntMin = Config.Bind("Bash", "MinBluntDamage", 3f, new ConfigDescription("Minimum blunt damage, even with a weak shield.", new AcceptableValueRange<float>(0f, 50f)));
        StaggerRatio = Config.Bind("Bash", "StaggerRatio", 0.5f, new ConfigDescription("Only used when ForceStagger is on. Stagger length as a fraction of a parry stagger (0.5 = half; the animation plays 2x faster). 1 = same as a parry.", new AcceptableValueRange<float>(0.2f, 1f)));
        // Targets beyond this count are dropped farthest first.
        MaxTargets = Config.Bind("Bash", "MaxTargets", 3, new ConfigDescription("Maximum number of enemies one bash can hit.", new AcceptableValueRange<int>(1, 8)));

        // If this exceeds Duration, Begin stretches the bash to HitDelay + 0.2 s so the hit still
        // lands.
        HitTime = Config.Bind("Bash", "HitDelay", 0.3f, new ConfigDescription("Seconds after the key press when the bash connects (the moment the shield is highest/furthest forward).", new AcceptableValueRange<float>(0.05f, 1.5f)));
        CodeDuration = Config.Bind("Animation", "Duration", 0.75f, new ConfigDescription("Total length of the bash motion (seconds). The shield is at the top at HitDelay.", new AcceptableValueRange<float>(0.3f, 2f)));
        ThrustDist = Config.Bind("Animation", "ThrustDistance", 0.35f, new ConfigDescription("How far the shield moves forward from the block position (meters).", new AcceptableValueRange<float>(0f, 1f)));
        BodyTwist = Config.Bind("Animation", "BodyTwist", 35f, new ConfigDescription("Body rotation during the bash (degrees; half as much in the opposite direction while winding up).", new AcceptableValueRange<float>(0f, 90f)));
        UpperHeight = Config.Bind("Animation", "StrikeHeight", 0.35f, new ConfigDescription("How far above the shoulder the shield is at the moment of impact (fraction of arm length; 0.35 = about head height).", new AcceptableValueRange<float>(-0.3f, 1f)));
        UpperLow = Config.Bind("Animation", "WindupLowness", 0.6f, new ConfigDescription("How far below the shoulder the shield drops while winding up (fraction of arm length; 0.6 = about hip height).", new AcceptableValueRange<float>(0f, 1f)));
        UpperCross = Config.Bind("Animation", "CrossAmount", 0.25f, new ConfigDescription("How far the shield crosses in front of the body to the right at impact (fraction of arm length; 0 = in front of the left shoulder).", new AcceptableValueRange<float>(-0.5f, 1f)));
        SweepLeft = Config.Bind("Animation", "SweepLeft", 0.7f, new ConfigDescription("How far the shield sweeps to the left after the impact, accelerating (fraction of arm length; 0 = no sweep).", new AcceptableValueRange<float>(0f, 1.5f)));
        DebugLog = Config.Bind("Debug", "DetailedLog", false, "Write who each bash hit to the log.");

        // Must run after every Bind. BepInEx moves an entry out of the orphan list when it is
        // bound, so calling this earlier would delete current settings.
        ClearOldSettings();
        gameObject.AddComponent<PoseFix>();
        _harmony = new Harmony(PluginGUID);
        // Applies every [HarmonyPatch] class in the assembly, including the StartAttack prefix and
        // the Player.Update postfix.
        _harmony.PatchAll();
        Jotunn.Logger.LogInfo("[ShieldBash] " + PluginVersion + " loaded. Key: " + BashKey.Value);
    }

    /// <summary>Removes settings entries nothing reads anymore (e.g. left over from older versions).</summary>
    private void ClearOldSettings()
    {
        try
        {
            // OrphanedEntries is read by reflection. If it is missing or empty, nothing is
            // changed.
            var prop = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries");
            var orphans = prop != null ? prop.GetValue(Config, null) as System.Collections.IDictionary : null;
            if (orphans == null || orphans.Count == 0) return;
            int removed = orphans.Count;
            // Clearing the orphans and then saving rewrites the file without those entries.
            orphans.Clear();
            Config.Save();
            Jotunn.Logger.LogInfo("[ShieldBash] removed " + removed + " unused old settings from the config file");
        }
        catch (System.Exception e)
        {
            // A failure only logs a warning; loading continues.
            Jotunn.Logger.LogWarning("[ShieldBash] Could not remove old settings: " + e.Message);
        }
    }

    private void OnDestroy()
    {
        // Stops any running bash before the patches that drive it are removed.
        Bash.Shutdown();
        _harmony?.UnpatchSelf();
    }
}
