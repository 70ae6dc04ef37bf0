/*
 * Provides small animation helpers: spring smoothers for floats and vectors, and static skeleton
 * utilities. The springs keep Value and Velocity between calls, so a caller must hold one instance
 * and call Step every frame. The bone helpers look up transforms by humanoid mapping, exact name,
 * name fragment or distance, and apply extra world rotations on top of whatever pose the bones
 * already have.
 */
using System;
using UnityEngine;

namespace ShieldBash
{
    // ------------------------------------------------------------------
    // Numeric smoothing primitives
    // ------------------------------------------------------------------

    /// <summary>Second-order dynamics with a timing you can reason about.</summary>
    public struct Spring
    {
        public float Value;
        public float Velocity;

        /// <summary>
        /// freq is in cycles per second and damping runs from 0 (undamped) to 1 (critical); a zero
        /// or negative dt leaves the state unchanged.
        /// </summary>
        public float Step(float target, float freq, float damping, float dt)
        {
            if (dt <= 0f) return Value;
            // Example: freq 1 gives w ≈ 6.28 and a stiffness w² ≈ 39.5; freq is floored at 0.01 so
            // w never reaches zero.
            float w = 2f * Mathf.PI * Mathf.Max(0.01f, freq);
            float accel = w * w * (target - Value) - 2f * Mathf.Clamp01(damping) * w * Velocity;
            // Velocity is updated before position, and the new velocity moves the value in the
            // same step.
            Velocity += accel * dt;
            Value += Velocity * dt;
            return Value;
        }

        /// <summary>
        /// Snaps to a value with no motion, so the next Step starts at rest.
        /// </summary>
        public void Reset(float value)
        {
            Value = value;
            Velocity = 0f;
        }
    }

    /// <summary>Vector3 version of <see cref="Spring"/>.</summary>
    public struct SpringV3
    {
        public Vector3 Value;
        public Vector3 Velocity;

        /// <summary>
        /// Same integration as Spring, applied to all three components with one shared frequency
        /// and damping.
        /// </summary>
        public Vector3 Step(Vector3 target, float freq, float damping, float dt)
        {
            if (dt <= 0f) return Value;
            float w = 2f * Mathf.PI * Mathf.Max(0.01f, freq);
            Vector3 accel = w * w * (target - Value) - 2f * Mathf.Clamp01(damping) * w * Velocity;
            Velocity += accel * dt;
            Value += Velocity * dt;
            return Value;
        }

        public void Reset(Vector3 value)
        {
            Value = value;
            Velocity = Vector3.zero;
        }
    }

    // ------------------------------------------------------------------
    // Skeleton helpers
    // ------------------------------------------------------------------

    public static class ProcAnim
    {
        /// <summary>True when an animator advances inside FixedUpdate (AnimatePhysics).</summary>
        public static bool UpdatesInPhysics(Animator a)
        {
            return a != null && a.updateMode == AnimatorUpdateMode.AnimatePhysics;
        }

        public static bool UpdatesInPhysics(GameObject root)
        {
            // Only the first Animator found under the root is checked.
            return root != null && UpdatesInPhysics(root.GetComponentInChildren<Animator>());
        }

        /// <summary>Smooth signed noise in [-1, 1], cheap and stable across frames.</summary>
        public static float Wobble(float seed, float time, float freq)
        {
            // The seed picks a row of the noise field and time×freq moves along it, so nearby
            // times give nearby values; output is remapped from about 0..1 to about -1..1.
            return (Mathf.PerlinNoise(seed * 13.37f, time * freq) * 2f) - 1f;
        }

        /// <summary>Rotate a bone by an extra world-space rotation, preserving its animation.</summary>
        public static void Rotate(Transform bone, Vector3 worldAxis, float degrees)
        {
            if (bone == null || Mathf.Abs(degrees) < 0.0001f || worldAxis.sqrMagnitude < 1e-8f)
                return;
            // Pre-multiplying applies the extra turn in world space on top of the current pose;
            // near-zero angles or axes are skipped.
            bone.rotation = Quaternion.AngleAxis(degrees, worldAxis.normalized) * bone.rotation;
        }

        /// <summary>Humanoid bone from the animator, falling back to a name search.</summary>
        public static Transform FindBone(GameObject root, HumanBodyBones human, params string[] names)
        {
            if (root == null) return null;
            Animator a = root.GetComponentInChildren<Animator>();
            if (a != null && a.isHuman)
            {
                // Humanoid mapping wins whenever it has the bone; names are searched only for
                // generic rigs or unmapped bones.
                Transform t = a.GetBoneTransform(human);
                if (t != null) return t;
            }
            return FindByName(root, names);
        }

        /// <summary>Depth-first search for a transform with exact (case-insensitive) name.</summary>
        public static Transform FindByName(GameObject root, params string[] names)
        {
            if (root == null || names == null) return null;
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            // Names are tried in the order given, so an earlier name beats a transform that
            // appears earlier in the hierarchy; inactive transforms are included.
            for (int n = 0; n < names.Length; n++)
            {
                for (int i = 0; i < all.Length; i++)
                {
                    if (string.Equals(all[i].name, names[n], StringComparison.OrdinalIgnoreCase))
                        return all[i];
                }
            }
            return null;
        }

        /// <summary>First bone whose name contains the given fragment, skipping end/tip helpers.</summary>
        public static Transform FindContaining(GameObject root, string part)
        {
            if (root == null) return null;
            string p = part.ToLowerInvariant();
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                string n = all[i].name.ToLowerInvariant();
                // Case-insensitive substring match, skipping any name that contains "end" or
                // "point".
                if (n.Contains(p) && !n.Contains("end") && !n.Contains("point"))
                    return all[i];
            }
            return null;
        }

        /// <summary>
        /// Closest bone to a point, preferring bones whose name contains one of the given
        /// fragments (e.g. "shield", "weapon", "equip"). Falls back to any bone.
        /// </summary>
        public static Transform NearestBone(GameObject root, Vector3 point, params string[] prefer)
        {
            if (root == null) return null;
            // Two passes: nearest bone whose name matches a fragment, and only if none match,
            // nearest bone of any name.
            if (prefer != null && prefer.Length > 0)
            {
                Transform nearPref = NearestBoneWhere(root, point, prefer);
                if (nearPref != null) return nearPref;
            }
            return NearestBoneWhere(root, point, null);
        }

        private static Transform NearestBoneWhere(GameObject root, Vector3 point, string[] prefer)
        {
            Transform best = null;
            float bestDist = float.MaxValue;
            // Only bones referenced by skinned mesh renderers are candidates, so the result is
            // null when the root has no renderer with bones.
            SkinnedMeshRenderer[] smrs = root.GetComponentsInChildren<SkinnedMeshRenderer>();
            for (int s = 0; s < smrs.Length; s++)
            {
                SkinnedMeshRenderer smr = smrs[s];
                if (smr == null || smr.bones == null) continue;
                for (int b = 0; b < smr.bones.Length; b++)
                {
                    Transform t = smr.bones[b];
                    if (t == null) continue;
                    if (prefer != null)
                    {
                        string n = t.name.ToLowerInvariant();
                        bool match = false;
                        for (int p = 0; p < prefer.Length; p++)
                        {
                            // Names are lowercased but fragments are not, so a fragment holding
                            // capitals never matches.
                            if (n.Contains(prefer[p])) { match = true; break; }
                        }
                        if (!match) continue;
                    }
                    // Squared distance is enough for comparison; a bone shared by several
                    // renderers is simply checked again.
                    float d = (t.position - point).sqrMagnitude;
                    if (d < bestDist) { bestDist = d; best = t; }
                }
            }
            return best;
        }
    }
}
