// The start: does the loader's and the game's part for the mod, and no more. It loads Plugin as
// the loader does, builds a small scene in the game stand-in, plays it at 60 frames a second with
// key presses as a player would make them, and prints what happened.
using System;
using System.Collections.Generic;
using System.Globalization;
using ShieldBash;
using UnityEngine;

internal static class Program
{
    const int Fps = 60;
    /// <summary>
    /// Frame number to the actions that run once that frame has been played. At fills it before the
    /// loop, and actions that share a frame run in the order they were added.
    /// </summary>
    static readonly Dictionary<int, List<Action>> _plan = new Dictionary<int, List<Action>>();
    /// <summary>
    /// Holds the last state that Watch reported for each character. Every character must be in it
    /// before the first frame, because Watch reads it with the indexer, which throws for a missing
    /// key.
    /// </summary>
    static readonly Dictionary<Character, (float health, Vector3 pos, bool stag, float stagStart)> _seen = new Dictionary<Character, (float, Vector3, bool, float)>();
    static Player _player;
    static float _stamina;
    static bool _attacking;

    static void Main()
    {
        // With the invariant culture, ToString prints decimal points, as in 2.00 rather than 2,00.
        // The default covers threads made later, and the next line covers the thread already
        // running.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

        // The loader: the config is read from and written to BepInEx/config/sysarel.ShieldBash.cfg.
        var loader = new GameObject("BepInEx_Manager");
        // AddComponent has already run the plugin's Awake by the time BashKey is read on the next
        // line.
        loader.AddComponent<Plugin>();
        KeyCode key = Plugin.BashKey.Value;

        // The game: the local player with a shield and a humanoid skeleton, and the characters around it.
        _player = MakePlayer();
        Enemy("Enemy A", 0f, 1.2f);
        Enemy("Enemy B", 1.2f, 2.0f);
        Enemy("Enemy C", -1.4f, 2.0f);
        // The player stands at the origin facing +z, so positive z is in front of it: Enemy D is
        // 1.5 m behind and Enemy E is 4 m ahead.
        Enemy("Boss", 0f, 1.9f).m_boss = true;
        Enemy("Enemy D", 0f, -1.5f);
        Enemy("Pet", -0.6f, 0.9f).m_tamed = true;
        Enemy("Enemy E", 0f, 4.0f);
        foreach (Character c in Character.GetAllCharacters()) _seen[c] = (c.m_health, c.transform.position, false, 0f);
        _stamina = _player.m_stamina;

        float hit = Plugin.HitTime.Value;
        // This is the delay from a bash press to the last hand check. If HitTime were 0.3 and
        // CodeDuration 0.6, it would be max(0.5, 0.6) + 0.05 = 0.65 s, which is always at least
        // 0.25 s past the hit.
        float end = Mathf.Max(hit + 0.2f, Plugin.CodeDuration.Value) + 0.05f;

        At(0.5f, () => { Say("press " + key + " without blocking"); Input.Press(key); });
        // Mouse1 is never released, so the bashes at 2.0 and 4.0 s, and every later press, happen
        // while blocking.
        At(1.5f, () => { Say("hold block (Mouse1)"); Input.Hold(KeyCode.Mouse1); });
        BashAt(2.0f, key, hit, end);
        At(2.3f, () => { Say("press " + key + " again, 0.3 s after the bash began"); Input.Press(key); });
        At(2.9f, () => { Say("press " + key + " again, 0.9 s after the bash began"); Input.Press(key); });
        BashAt(4.0f, key, hit, end);
        // Destroying the loader's object removes its Plugin component and runs the plugin's
        // OnDestroy before the press that follows.
        At(6.0f, () => { Say("the loader destroys the plugin"); UnityEngine.Object.Destroy(loader); });
        At(6.5f, () => { Say("press " + key + " once more"); Input.Press(key); });

        for (int frame = 1; frame <= 8 * Fps; frame++)
        {
            Engine.Frame(1f / Fps);
            Watch();
            // Actions run after the frame and its Watch. A press made at frame 120 (2.00 s) is
            // first seen by Update in frame 121, and a Hand call reads the pose that frame 120
            // left.
            if (_plan.TryGetValue(frame, out List<Action> actions)) foreach (Action a in actions) a();
        }
        Say("end: stamina " + _player.m_stamina.ToString("0.#") + ", Blocking skill factor " + _player.GetSkillFactor(Skills.SkillType.Blocking).ToString("0.000"));
    }

    static void BashAt(float t, KeyCode key, float hit, float end)
    {
        At(t, () => { Say("press " + key + " while blocking"); Hand("at the key press"); Input.Press(key); });
        At(t + hit, () => Hand("HitDelay after the key press"));
        At(t + end, () => Hand("after the bash has ended"));
    }

    static void At(float seconds, Action a)
    {
        // Rounding rather than truncating keeps float error from moving an action one frame early:
        // 2.3 s gives frame 138 even when the product comes out a hair under 138.
        int frame = (int)Math.Round(seconds * Fps);
        if (!_plan.ContainsKey(frame)) _plan[frame] = new List<Action>();
        _plan[frame].Add(a);
    }

    static void Say(string line)
    {
        Console.WriteLine("[" + Time.time.ToString("0.00") + "] " + line);
    }

    /// Prints what changed in the last frame.
    static void Watch()
    {
        if (_player.m_stamina != _stamina) Say("stamina " + _stamina.ToString("0.#") + " -> " + _player.m_stamina.ToString("0.#"));
        _stamina = _player.m_stamina;
        if (_player.InAttack() && !_attacking) Say("the game's normal attack starts");
        _attacking = _player.InAttack();
        foreach (Character c in Character.GetAllCharacters())
        {
            var was = _seen[c];
            bool stag = c.IsStaggering();
            if (c.m_health != was.health) Say(c.m_name + " health " + was.health.ToString("0.##") + " -> " + c.m_health.ToString("0.##"));
            float moved = Vector3.Distance(c.transform.position, was.pos);
            // Program never moves a character after creating it, so any displacement is reported
            // as knockback.
            if (moved > 0f) Say(c.m_name + " knocked back " + moved.ToString("0.000") + " m, now at " + c.transform.position);
            if (stag && !was.stag) Say(c.m_name + " staggers");
            if (!stag && was.stag) Say(c.m_name + " stagger ends after " + (Time.time - was.stagStart).ToString("0.00") + " s");
            // The start time is kept from the frame in which the stagger began, so the end line
            // can give its length: one second of stagger at Animator speed 1 prints about 1.00 s.
            _seen[c] = (c.m_health, c.transform.position, stag, stag && !was.stag ? Time.time : was.stagStart);
        }
    }

    static void Hand(string when)
    {
        Transform root = _player.transform;
        // LeftArm is the upper-arm bone, so the vector runs from the upper arm's joint to the
        // hand. FindBone gives null for a name it does not find.
        Transform shoulder = FindBone("LeftArm"), hand = FindBone("LeftHand");
        // At rest, with the player unturned, d is (0, -0.38, 0.24). The y part is world y, so it
        // matches the player's up only while the player stands upright.
        Vector3 d = hand.position - shoulder.position;
        // Relative to the shoulder, in the player's frame: x right, y up, z forward.
        Say("left hand " + when + ": " + new Vector3(Vector3.Dot(d, root.right), d.y, Vector3.Dot(d, root.forward)) + " from the shoulder");
    }

    static Transform FindBone(string name)
    {
        foreach (Transform t in _player.GetComponentsInChildren<Transform>()) if (t.name == name) return t;
        return null;
    }

    static Character Enemy(string name, float x, float z)
    {
        var go = new GameObject(name);
        go.transform.position = new Vector3(x, 0f, z);
        Character c = go.AddComponent<Character>();
        c.m_name = name;
        go.AddComponent<Animator>();
        return c;
    }

    static Player MakePlayer()
    {
        var go = new GameObject("Player");
        Player p = go.AddComponent<Player>();
        p.m_name = "Player";
        // Being the local player makes TakeInput true, so Mouse1 blocks and Mouse0 attacks for
        // this player.
        Player.m_localPlayer = p;
        p.m_stamina = 100f;
        // Level 50 gives a Blocking skill factor of 0.500, which is the value printed at the end
        // unless the skill is raised.
        p.m_skillLevels[Skills.SkillType.Blocking] = 50f;
        p.m_leftItem = new ItemDrop.ItemData();
        p.m_leftItem.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Shield;
        p.m_leftItem.m_shared.m_blockPower = 40f;
        p.m_leftItem.m_shared.m_blockEffect = new EffectList();

        var visual = new GameObject("Visual");
        visual.transform.SetParent(go.transform);
        // The Animator sits on a child rather than the player root, so it is reached through
        // GetComponentInChildren. Its mapped bones make it humanoid.
        Animator anim = visual.AddComponent<Animator>();
        // Offsets are local to the parent: hips at 1.0 m, spine 1.1 and chest 1.25. That puts each
        // collar at 1.45 m and each upper arm 0.2 m to its side.
        Transform hips = Bone(anim, HumanBodyBones.Hips, "Hips", visual.transform, 0f, 1f, 0f);
        Transform spine = Bone(anim, HumanBodyBones.Spine, "Spine", hips, 0f, 0.1f, 0f);
        Transform chest = Bone(anim, HumanBodyBones.Chest, "Spine1", spine, 0f, 0.15f, 0f);
        // x = -1 for the left arm, +1 for the right; the elbow is bent and the forearm points forward.
        foreach (int x in new[] { -1, 1 })
        {
            string side = x < 0 ? "Left" : "Right";
            Transform collar = Bone(anim, null, side + "Shoulder", chest, x * 0.1f, 0.2f, 0f);
            Transform upper = Bone(anim, x < 0 ? HumanBodyBones.LeftUpperArm : HumanBodyBones.RightUpperArm, side + "Arm", collar, x * 0.1f, 0f, 0f);
            Transform lower = Bone(anim, x < 0 ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm, side + "ForeArm", upper, 0f, -0.28f, 0f);
            Bone(anim, x < 0 ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand, side + "Hand", lower, 0f, -0.1f, 0.24f);
        }
        return p;
    }

    static Transform Bone(Animator anim, HumanBodyBones? human, string name, Transform parent, float x, float y, float z)
    {
        Transform t = new GameObject(name).transform;
        t.SetParent(parent);
        t.localPosition = new Vector3(x, y, z);
        if (human.HasValue) anim.MapBone(human.Value, t);
        return t;
    }
}
