// Stand-in for the game's own classes that the mod calls, directly or by name, which can't be had
// here. A plain stand-in: health, stamina, skills, stagger, attack and knockback are simple numbers,
// and an effect is a line on the console.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct ZDOID
{
    public long m_id;
}

public class Skills
{
    public enum SkillType { None, Blocking }
}

public class HitData
{
    public struct DamageTypes
    {
        public float m_blunt;
    }

    public DamageTypes m_damage;
    public Vector3 m_dir;
    public Vector3 m_point;
    public float m_pushForce;
    public ZDOID m_attacker;
}

public class EffectList
{
    /// Drawing is the renderer's; here an effect is one line on the console.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot)
    {
        System.Console.WriteLine("effect at " + basePos);
        return new GameObject[0];
    }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType { OneHandedWeapon, Shield }

        public class SharedData
        {
            public ItemType m_itemType;
            public float m_blockPower;
            public EffectList m_blockEffect;
        }

        public SharedData m_shared = new SharedData();
    }
}

public class Character : MonoBehaviour
{
    public enum Faction { Players, Monsters }

    private static readonly List<Character> s_characters = new List<Character>();
    private static long s_nextId;

    public string m_name = "";
    public float m_health = 100f;
    public Faction m_faction = Faction.Monsters;
    public bool m_tamed;
    public bool m_boss;
    public float m_radius = 0.5f;
    public bool m_knockedBack;
    private float m_staggerTime;
    private ZDOID m_zdoid;

    public static List<Character> GetAllCharacters() { return s_characters; }

    protected virtual void Awake()
    {
        m_zdoid.m_id = ++s_nextId;
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() { s_characters.Remove(this); }

    /// The stagger counts down with the speed of the character's Animator.
    protected virtual void Update()
    {
        if (m_staggerTime <= 0f) return;
        Animator a = GetComponentInChildren<Animator>();
        m_staggerTime -= Time.deltaTime * (a != null ? a.speed : 1f);
    }

    public bool IsDead() { return m_health <= 0f; }
    public virtual bool IsPlayer() { return false; }
    public bool IsTamed() { return m_tamed; }
    public bool IsBoss() { return m_boss; }
    public ZDOID GetZDOID() { return m_zdoid; }
    public float GetRadius() { return m_radius; }
    public Vector3 GetCenterPoint() { return transform.position + Vector3.up; }
    public bool IsKnockedBack() { return m_knockedBack; }
    public bool IsStaggering() { return m_staggerTime > 0f; }

    /// One second of stagger animation.
    public void Stagger(Vector3 forceDirection) { m_staggerTime = 1f; }

    /// Blunt damage off the health, and the push moves the body pushForce / 100 metres along the
    /// hit's direction.
    public void Damage(HitData hit)
    {
        m_health -= hit.m_damage.m_blunt;
        transform.position += hit.m_dir * (hit.m_pushForce / 100f);
    }
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_leftItem;
    private float m_attackTime;

    protected override void Update()
    {
        base.Update();
        if (m_attackTime > 0f) m_attackTime -= Time.deltaTime;
    }

    /// Starts the normal attack, which lasts 0.5 s.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        m_attackTime = 0.5f;
        return true;
    }

    public bool InAttack() { return m_attackTime > 0f; }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public float m_stamina = 100f;
    public bool m_inDodge;
    public readonly Dictionary<Skills.SkillType, float> m_skillLevels = new Dictionary<Skills.SkillType, float>();

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
    }

    /// The local player attacks with Mouse0.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Update()
    {
        base.Update();
        if (TakeInput() && Input.GetKeyDown(KeyCode.Mouse0)) StartAttack(null, false);
    }

    public override bool IsPlayer() { return true; }
    public bool TakeInput() { return this == m_localPlayer; }

    /// Blocking while Mouse1 is held.
    public bool IsBlocking() { return TakeInput() && Input.GetKey(KeyCode.Mouse1); }

    public bool InDodge() { return m_inDodge; }
    public bool HaveStamina(float amount) { return m_stamina >= amount; }
    public void UseStamina(float amount) { m_stamina = Mathf.Max(0f, m_stamina - amount); }

    public void RaiseSkill(Skills.SkillType skill, float value)
    {
        m_skillLevels[skill] = Mathf.Min(100f, GetSkillLevel(skill) + value);
    }

    public float GetSkillFactor(Skills.SkillType skill) { return GetSkillLevel(skill) / 100f; }

    private float GetSkillLevel(Skills.SkillType skill)
    {
        return m_skillLevels.TryGetValue(skill, out float level) ? level : 0f;
    }
}

public class BaseAI
{
    /// Enemies when their factions differ and neither is tamed.
    public static bool IsEnemy(Character a, Character b)
    {
        return a.m_faction != b.m_faction && !a.IsTamed() && !b.IsTamed();
    }
}
