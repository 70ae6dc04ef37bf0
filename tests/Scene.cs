using HarmonyLib;
using ShieldBash;
using UnityEngine;
using Xunit;

// The mod's state is static and Harmony's patches are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// The loader's and the game's part, as the tests play it: loads Plugin on a GameObject, builds a
/// local player with a shield and a skeleton, places characters, plays frames and keeps the console.
/// Dispose removes all of it.
/// </summary>
internal sealed class Scene : IDisposable
{
    public const float Frame = 1f / 60f;
    public static readonly string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", Plugin.PluginGUID + ".cfg");

    private readonly List<GameObject> _made = new List<GameObject>();
    private readonly StringWriter _log = new StringWriter();
    private readonly TextWriter _console = Console.Out;
    public readonly GameObject Loader;
    public readonly Player Player;

    /// Starts with the given config file, or with none.
    public Scene(string config = null)
    {
        Console.SetOut(_log);
        // Moves time past any earlier test's cooldown.
        Engine.Frame(5f);
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        if (config == null) File.Delete(ConfigPath);
        else File.WriteAllText(ConfigPath, config);
        Loader = Make("BepInEx_Manager");
        Loader.AddComponent<Plugin>();

        GameObject go = Make("Player");
        Player = go.AddComponent<Player>();
        Player.m_localPlayer = Player;
        Player.m_skillLevels[Skills.SkillType.Blocking] = 50f;
        Player.m_leftItem = new ItemDrop.ItemData();
        Player.m_leftItem.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Shield;
        Player.m_leftItem.m_shared.m_blockPower = 40f;
        Player.m_leftItem.m_shared.m_blockEffect = new EffectList();
        Skeleton(go);
    }

    public string Log => _log.ToString();

    /// True when the mod's Harmony has a patch on the method.
    public static bool Patched(Type type, string method)
    {
        Patches info = Harmony.GetPatchInfo(AccessTools.Method(type, method));
        return info != null && info.Owners.Contains(Plugin.PluginGUID);
    }

    public GameObject Make(string name)
    {
        var go = new GameObject(name);
        _made.Add(go);
        return go;
    }

    public Character Enemy(string name, float x, float z, float y = 0f)
    {
        GameObject go = Make(name);
        go.transform.position = new Vector3(x, y, z);
        Character c = go.AddComponent<Character>();
        c.m_name = name;
        go.AddComponent<Animator>();
        return c;
    }

    public void Run(float seconds)
    {
        for (int i = 0, n = (int)Math.Round(seconds / Frame); i < n; i++) Engine.Frame(Frame);
    }

    /// Presses the key while blocking and plays the frame that takes it.
    public void Bash(KeyCode key)
    {
        Input.Hold(KeyCode.Mouse1);
        Input.Press(key);
        Engine.Frame(Frame);
    }

    /// A humanoid skeleton under a child holding its Animator: hips 1 m up, spine, chest and two
    /// arms whose elbows bend with the forearm forward.
    public static Animator Skeleton(GameObject root)
    {
        var visual = new GameObject("Visual");
        visual.transform.SetParent(root.transform);
        Animator anim = visual.AddComponent<Animator>();
        Transform hips = Bone(anim, HumanBodyBones.Hips, "Hips", visual.transform, 0f, 1f, 0f);
        Transform spine = Bone(anim, HumanBodyBones.Spine, "Spine", hips, 0f, 0.1f, 0f);
        Transform chest = Bone(anim, HumanBodyBones.Chest, "Spine1", spine, 0f, 0.15f, 0f);
        Transform lUpper = Bone(anim, HumanBodyBones.LeftUpperArm, "LeftArm", chest, -0.2f, 0.2f, 0f);
        Transform lLower = Bone(anim, HumanBodyBones.LeftLowerArm, "LeftForeArm", lUpper, 0f, -0.28f, 0f);
        Bone(anim, HumanBodyBones.LeftHand, "LeftHand", lLower, 0f, -0.1f, 0.24f);
        Transform rUpper = Bone(anim, HumanBodyBones.RightUpperArm, "RightArm", chest, 0.2f, 0.2f, 0f);
        Transform rLower = Bone(anim, HumanBodyBones.RightLowerArm, "RightForeArm", rUpper, 0f, -0.28f, 0f);
        Bone(anim, HumanBodyBones.RightHand, "RightHand", rLower, 0f, -0.1f, 0.24f);
        return anim;
    }

    private static Transform Bone(Animator anim, HumanBodyBones human, string name, Transform parent, float x, float y, float z)
    {
        Transform t = new GameObject(name).transform;
        t.SetParent(parent);
        t.localPosition = new Vector3(x, y, z);
        anim.MapBone(human, t);
        return t;
    }

    public void Dispose()
    {
        Input.Release(KeyCode.Mouse1);
        Engine.Frame(Frame);
        foreach (GameObject go in _made) UnityEngine.Object.Destroy(go);
        Player.m_localPlayer = null;
        Console.SetOut(_console);
    }
}
