/*
 * Runs a shield bash for the local player. Each frame, Tick (called from the Player.Update
 * postfix) tries to start a bash on a key press, then advances a timer, applies one hit at HitTime
 * and ends the bash at _duration. When the bash key is left click, the StartAttack prefix calls
 * BlockVanillaAttack instead, so that click starts the bash and the vanilla attack is skipped. All
 * state is held in static fields shared by both paths. The first exception in either path sets
 * _broken, which turns off both paths for the rest of the session.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ShieldBash;

internal static class Bash
{
    /// <summary>
    /// Never cleared once set, so after one failure the bash stays off until the game restarts.
    /// </summary>
    private static bool _broken;
    private static bool _active;
    private static bool _hitDone;
    private static float _t;
    private static float _duration;
    /// <summary>
    /// For this many seconds after a bash starts, BlockVanillaAttack keeps swallowing left-click
    /// attacks even though no new bash can start.
    /// </summary>
    private const float SuppressTime = 0.5f;

    public static void Tick(Player p)
    {
        if (_broken || !Plugin.Enabled.Value) return;

        try
        {
            float dt = Time.deltaTime;
            // A press only counts while idle, so key presses during a running bash are ignored.
            if (!_active) TryStart(p);

            if (_active)
            {
                _t += dt;
                // The hit fires once per bash, on the first frame where elapsed time reaches
                // HitTime. At 60 fps with HitTime 0.3, that is about the 18th frame.
                if (!_hitDone && _t >= Plugin.HitTime.Value)
                {
                    _hitDone = true;
                    DoHit(p);
                }
                // Begin makes _duration at least HitTime + 0.2, so the hit always lands before the
                // bash ends.
                if (_t >= _duration) _active = false;
            }
        }
        catch (Exception e)
        {
            _broken = true;
            Jotunn.Logger.LogError("[ShieldBash] Error, shield bash disabled for this session: " + e);
            Shutdown();
        }
    }

    private static void TryStart(Player p)
    {
        if (!Input.GetKeyDown(Plugin.BashKey.Value)) return;
        if (CanStart(p)) Begin(p);
    }

    private static bool CanStart(Player p)
    {
        // The cooldown is measured from the last start. _lastStart begins at -999, so the first
        // bash is never held back.
        if (Time.time - _lastStart < Plugin.Cooldown.Value) return false;
        if (p.IsDead() || !Safe.Bool(p, "TakeInput", true) || !Safe.Bool(p, "IsBlocking", false)) return false;
        if (Safe.Bool(p, "InAttack", false) || Safe.Bool(p, "InDodge", false) || Safe.Bool(p, "IsStaggering", false) || Safe.Bool(p, "IsKnockedBack", false)) return false;
        if (Shield(p) == null) return false;
        // Stamina is only checked here; it is spent in Begin.
        return Safe.Get(p, "HaveStamina", true, Plugin.StaminaCost.Value);
    }

    /// Prefix for Humanoid.StartAttack, handles the left click when the bash key is the mouse button.
    public static bool BlockVanillaAttack(Humanoid h, bool secondary)
    {
        if (_broken || !Plugin.Enabled.Value) return false;
        // Only the local player's primary attack is affected; other characters and secondary
        // attacks pass through.
        if (h is not Player p || p != Player.m_localPlayer || secondary) return false;
        if (Plugin.BashKey.Value != KeyCode.Mouse0) return false;

        try
        {
            // Returning true makes the prefix skip the vanilla attack.
            if (Time.time - _lastStart < SuppressTime) return true;
            if (CanStart(p))
            {
                Begin(p);
                return true;
            }
        }
        catch (Exception e)
        {
            _broken = true;
            Jotunn.Logger.LogError("[ShieldBash] Error, shield bash disabled for this session: " + e);
            Shutdown();
        }
        // False lets the vanilla attack run, for example when not blocking or without a shield.
        return false;
    }

    private static void Begin(Player p)
    {
        Safe.Call(p, "UseStamina", Plugin.StaminaCost.Value);
        _active = true;
        _hitDone = false;
        _t = 0f;
        _lastStart = Time.time;
        // With HitTime 0.3 and Duration 0.75: max(0.5, 0.75) = 0.75 s. With HitTime 1.5: max(1.7,
        // 0.75) = 1.7 s.
        _duration = Mathf.Max(Plugin.HitTime.Value + 0.2f, Plugin.CodeDuration.Value);
    }

    private static float _lastStart = -999f;

    /// Read live from the config, so changes take effect without a restart.
    private static float RangeNow => Plugin.Range.Value;
    private static float AngleNow => Plugin.HalfAngle.Value;

    // ---------------- Shield ----------------

    private static ItemDrop.ItemData Shield(Player p)
    {
        var li = Safe.Field<ItemDrop.ItemData>(p, "m_leftItem", null);
        if (li == null || li.m_shared == null || li.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) return null;
        return li;
    }

    private static bool IsEnemy(Player p, Character c)
    {
        // Fallback verdict if the BaseAI.IsEnemy call gives nothing: a character counts as an
        // enemy when it is neither a player nor tamed.
        bool vanilla = !c.IsPlayer() && !c.IsTamed();
        return Safe.Static(typeof(BaseAI), "IsEnemy", vanilla, p, c);
    }

    // ---------------- Hit ----------------

    private static void DoHit(Player p)
    {
        Vector3 fwd = p.transform.forward;
        fwd.y = 0f;
        // If forward is nearly vertical, world forward is used so the cone always has a direction.
        if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.forward;
        fwd.Normalize();

        Vector3 origin = p.transform.position;
        var list = new List<KeyValuePair<float, Character>>();

        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c == p || c.IsDead() || !IsEnemy(p, c)) continue;

            Vector3 d = c.transform.position - origin;
            d.y = 0f;
            float dist = d.magnitude;
            // The target's radius extends the reach. With Range 2.2 and the 0.5 default radius, a
            // target up to 2.7 m away horizontally is hit.
            if (dist > RangeNow + Safe.Get(c, "GetRadius", 0.5f)) continue;
            // Targets closer than 5 cm skip the angle test, because their direction is undefined.
            if (dist > 0.05f && Vector3.Angle(fwd, d) > AngleNow) continue;
            if (Mathf.Abs(c.transform.position.y - origin.y) > 2.5f) continue;

            list.Add(new KeyValuePair<float, Character>(dist, c));
        }

        // Sorting nearest first means MaxTargets keeps the closest enemies.
        list.Sort((a, b) => a.Key.CompareTo(b.Key));
        int n = Mathf.Min(list.Count, Plugin.MaxTargets.Value);
        for (int i = 0; i < n; i++) Push(p, list[i].Value, fwd);

        // Blocking skill gain, only when something was hit.
        if (n > 0 && Plugin.SkillGain.Value > 0f)
            Safe.Call(p, "RaiseSkill", Skills.SkillType.Blocking, Plugin.SkillGain.Value);

        // The effect plays 1 m ahead and 1.2 m up, whether or not anything was hit.
        PlayEffect(p, origin + fwd * 1.0f + Vector3.up * 1.2f);

        if (Plugin.DebugLog.Value) Jotunn.Logger.LogInfo(
            "[ShieldBash] Bash: blunt " + BluntDamage(p).ToString("0.#") + ", knockback x" + PushMultiplier(p).ToString("0.00")
            + " (Blocking skill " + (BlockSkill(p) * 100f).ToString("0") + "), " + n + " targets" + (n > 0 ? " (" + string.Join(", ", NamesOf(list, n)) + ")" : ""));
    }

    private static IEnumerable<string> NamesOf(List<KeyValuePair<float, Character>> l, int n)
    {
        for (int i = 0; i < n; i++) yield return l[i].Value.m_name + " " + l[i].Key.ToString("0.0") + "m";
    }

    private static void Push(Player p, Character c, Vector3 fwd)
    {
        Vector3 dir = c.transform.position - p.transform.position;
        dir.y = 0f;
        // Knockback points away from the player. It falls back to the facing direction when the
        // two overlap.
        dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : fwd;

        bool boss = Safe.Bool(c, "IsBoss", false);
        var hit = new HitData();
        hit.m_dir = dir;
        hit.m_point = Safe.Get(c, "GetCenterPoint", c.transform.position + Vector3.up);
        // Bosses take 30% knockback and are never force-staggered. Example: 40 × 1.75 (full skill,
        // SkillPush 0.75) = 70, or 21 for a boss.
        hit.m_pushForce = Plugin.PushForce.Value * PushMultiplier(p) * (boss ? 0.3f : 1f);
        hit.m_attacker = p.GetZDOID();
        hit.m_damage.m_blunt = BluntDamage(p);

        c.Damage(hit);

        // Full stagger, only if the config asks for it.
        if (Plugin.Stagger.Value && !boss)
        {
            Safe.Call(c, "Stagger", dir);
            StaggerShortener.Attach(c, Plugin.StaggerRatio.Value);
        }
    }

    /// Blunt damage = the shield's block power x the Blocking skill.
    public static float BluntDamage(Player p)
    {
        var shield = Shield(p);
        float power = shield != null ? shield.m_shared.m_blockPower : 0f;
        // Example: block power 40 × ratio 0.25 = 10 (above the minimum of 3). At skill 0.5 with
        // SkillDamage 1, this gives 10 × 1.5 = 15.
        return Mathf.Max(Plugin.BluntMin.Value, power * Plugin.BluntRatio.Value) * (1f + BlockSkill(p) * Plugin.SkillDamage.Value);
    }

    /// Blocking skill as a 0..1 factor; this is the game's own skill level.
    public static float BlockSkill(Player p)
    {
        return Mathf.Clamp01(Safe.Get(p, "GetSkillFactor", 0f, Skills.SkillType.Blocking));
    }

    /// Knockback multiplier from the Blocking skill.
    public static float PushMultiplier(Player p)
    {
        return 1f + BlockSkill(p) * Plugin.SkillPush.Value;
    }

    private static void PlayEffect(Player p, Vector3 pos)
    {
        try
        {
            var shield = Shield(p);
            if (shield == null) return;
            var f = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), "m_blockEffect");
            var fx = f != null ? f.GetValue(shield.m_shared) as EffectList : null;
            // Any error here is swallowed, so it never reaches Tick's handler and cannot disable
            // the bash.
            if (fx != null) fx.Create(pos, Quaternion.identity);
        }
        catch { }
    }

    // ---------------- Status ----------------

    public static bool Active => _active;
    public static float Elapsed => _t;
    public static float Duration => _duration;

    public static void Shutdown()
    {
        // Only stops the running bash; the timer, cooldown and _broken keep their values.
        _active = false;
    }
}
