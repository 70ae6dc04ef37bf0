using System;
using System.Collections.Generic;
using UnityEngine;

namespace ShieldBash
{
    /// <summary>
    /// Analytic two-bone inverse kinematics (law of cosines + a pole target).
    /// Used to put a wrist where we want it without authoring any animations.
    /// </summary>
    public static class TwoBoneIK
    {
        /// <summary>
        /// Solve upper/lower so the end reaches <paramref name="target"/>, bending toward
        /// <paramref name="hint"/>. <paramref name="weight"/> blends the solution with the
        /// pose already baked into the bones (0 = keep animation, 1 = full IK).
        /// </summary>
        public static void Solve(Transform upper, Transform lower, Transform end, Vector3 target, Vector3 hint, float weight)
        {
            // Nothing to do with missing bones or negligible weight; the pose stays as animated.
            if (upper == null || lower == null || end == null || weight <= 0.0001f) return;

            // Original rotations are saved for the final blend by weight.
            Quaternion qU = upper.rotation, qL = lower.rotation;
            Vector3 uPos = upper.position, lPos = lower.position, ePos = end.position;

            float lenU = (lPos - uPos).magnitude;
            float lenL = (ePos - lPos).magnitude;
            // A zero-length bone would divide by zero in the law of cosines below.
            if (lenU < 1e-5f || lenL < 1e-5f) return;

            // Reach is kept just short of full extension and above zero so the cosines stay inside
            // -1..1 and the arm never locks straight. With bones 0.3 and 0.28 the maximum is
            // 0.579.
            float reach = Mathf.Clamp((target - uPos).magnitude, 0.001f, lenU + lenL - 0.001f);

            Vector3 dirToEnd = (ePos - uPos).normalized;
            Vector3 dirToLower = (lPos - uPos).normalized;
            Vector3 dirLowerToUpper = (uPos - lPos).normalized;
            Vector3 dirLowerToEnd = (ePos - lPos).normalized;
            Vector3 dirToTarget = (target - uPos).sqrMagnitude > 1e-10f ? (target - uPos).normalized : dirToEnd;

            // Current shoulder angle between the upper bone and the shoulder-to-end line, and
            // current elbow angle.
            float aCurrent = Mathf.Acos(Mathf.Clamp(Vector3.Dot(dirToEnd, dirToLower), -1f, 1f));
            float bCurrent = Mathf.Acos(Mathf.Clamp(Vector3.Dot(dirLowerToUpper, dirLowerToEnd), -1f, 1f));
            // Angle still needed to swing the end line onto the target direction.
            float aTarget = Mathf.Acos(Mathf.Clamp(Vector3.Dot(dirToEnd, dirToTarget), -1f, 1f));

            // Law of cosines for the triangle upper, lower, and target at the clamped reach.
            float aDesired = Mathf.Acos(Mathf.Clamp((lenL * lenL - lenU * lenU - reach * reach) / (-2f * lenU * reach), -1f, 1f));
            float bDesired = Mathf.Acos(Mathf.Clamp((reach * reach - lenU * lenU - lenL * lenL) / (-2f * lenU * lenL), -1f, 1f));

            // Pole plane = the plane that contains both joints and the hint point
            Vector3 bendAxis = Vector3.Cross(ePos - uPos, hint - uPos);
            // Fallbacks when the hint lies on the shoulder-to-end line: use the arm's own bend
            // plane, then world up.
            if (bendAxis.sqrMagnitude < 1e-10f) bendAxis = Vector3.Cross(ePos - uPos, lPos - uPos);
            if (bendAxis.sqrMagnitude < 1e-10f) bendAxis = Vector3.Cross(ePos - uPos, Vector3.up);
            bendAxis.Normalize();

            // Rotation that swings the end effector onto the target
            Vector3 swingAxis = Vector3.Cross(ePos - uPos, target - uPos);
            // No swing when the end already points at or away from the target along the same line.
            bool hasSwing = swingAxis.sqrMagnitude > 1e-10f;
            if (hasSwing) swingAxis.Normalize();

            // Elbow first, then the shoulder, then aim the end effector
            lower.rotation = Quaternion.AngleAxis((bDesired - bCurrent) * Mathf.Rad2Deg, bendAxis) * lower.rotation;
            Quaternion qBend = Quaternion.AngleAxis((aDesired - aCurrent) * Mathf.Rad2Deg, bendAxis);
            Quaternion qSwing = hasSwing ? Quaternion.AngleAxis(aTarget * Mathf.Rad2Deg, swingAxis) : Quaternion.identity;
            upper.rotation = qSwing * qBend * qU;

            // Partial weight slerps both bones between the saved and solved rotations.
            if (weight < 0.9999f)
            {
                Quaternion qU2 = upper.rotation, qL2 = lower.rotation;
                upper.rotation = Quaternion.Slerp(qU, qU2, weight);
                lower.rotation = Quaternion.Slerp(qL, qL2, weight);
            }
        }
    }

    /// <summary>
    /// The mod's own bone layer. Rotations are applied RELATIVE to whatever the bone is
    /// this frame, so the animation keeps driving everything else.
    ///
    ///   Never compare with Quaternion == : it is component-wise exact equality and a
    ///   bone that came back "essentially" the written value never matched, so the
    ///   restore silently never ran and the pose stuck. We compare with Dot instead.
    ///
    /// Bones added with holdLength are put back to their rest local position every frame.
    /// </summary>
    public class BoneLayer
    {
        /// <summary>
        /// Parallel lists, one entry per bone, all indexed together; Add and Clear must touch every
        /// list.
        /// </summary>
        private readonly List<Transform> _bones = new List<Transform>();
        private readonly List<Quaternion> _base = new List<Quaternion>();
        private readonly List<Quaternion> _written = new List<Quaternion>();
        private readonly List<Vector3> _basePos = new List<Vector3>();
        private readonly List<Vector3> _writtenPos = new List<Vector3>();
        /// <summary>
        /// True once End has recorded a write for that bone; before that Begin and Restore leave it
        /// alone.
        /// </summary>
        private readonly List<bool> _has = new List<bool>();
        private readonly List<bool> _hold = new List<bool>();
        private readonly List<Vector3> _rest = new List<Vector3>();

        public void Add(Transform bone, bool holdLength = false)
        {
            // Null or duplicate bones are ignored so indices stay aligned.
            if (bone == null || _bones.Contains(bone)) return;
            _hold.Add(holdLength);
            _rest.Add(bone.localPosition);
            _bones.Add(bone);
            _base.Add(bone.localRotation);
            _written.Add(bone.localRotation);
            _basePos.Add(bone.localPosition);
            _writtenPos.Add(bone.localPosition);
            _has.Add(false);
        }

        public int Count { get { return _bones.Count; } }

        public void Clear()
        {
            _bones.Clear(); _base.Clear(); _written.Clear();
            _basePos.Clear(); _writtenPos.Clear(); _has.Clear(); _hold.Clear(); _rest.Clear();
        }

        /// <summary>Call once per frame before rotations. Where a bone still holds our
        /// previous write it is put back to its base pose, so deltas never compound;
        /// then the current pose is recorded as the new base.</summary>
        public void Begin()
        {
            for (int i = 0; i < _bones.Count; i++)
            {
                Transform t = _bones[i];
                if (t == null) continue;
                // Undo only when the bone still holds exactly what we wrote; if the animator
                // overwrote it, the new value is kept as the base.
                if (_has[i] && Same(t.localRotation, _written[i]))
                    t.localRotation = _base[i];
                if (_has[i] && (t.localPosition - _writtenPos[i]).sqrMagnitude < 1e-12f)
                    t.localPosition = _basePos[i];
                _base[i] = t.localRotation;
                _basePos[i] = t.localPosition;
            }
            // Held bones are snapped to the local position captured in Add, after the base capture
            // above.
            for (int i = 0; i < _bones.Count; i++)
                if (_hold[i] && _bones[i] != null) _bones[i].localPosition = _rest[i];
        }

        /// <summary>Remember what we wrote so the next frame can tell our values from the clip's.</summary>
        public void End()
        {
            for (int i = 0; i < _bones.Count; i++)
            {
                Transform t = _bones[i];
                if (t == null) continue;
                _written[i] = t.localRotation;
                _writtenPos[i] = t.localPosition;
                _has[i] = true;
            }
        }

        /// <summary>Restore the authored pose (on player swap / shutdown).</summary>
        public void Restore()
        {
            for (int i = 0; i < _bones.Count; i++)
            {
                Transform t = _bones[i];
                if (t == null || !_has[i]) continue;
                // A bone the animator has already overwritten is left alone rather than forced
                // back.
                if (Same(t.localRotation, _written[i])) t.localRotation = _base[i];
                if ((t.localPosition - _writtenPos[i]).sqrMagnitude < 1e-12f)
                    t.localPosition = _basePos[i];
                // Cleared so a later Begin does not undo a write that is no longer there.
                _has[i] = false;
            }
        }

        private static bool Same(Quaternion a, Quaternion b)
        {
            // q and -q are the same rotation, hence the absolute value
            return Mathf.Abs(Quaternion.Dot(a, b)) > 0.999999f;
        }
    }

    /// <summary>Shoulder, forearm and wrist of one arm: what a two-bone solve needs.</summary>
    public class ArmChain
    {
        public Transform Upper, Lower, Hand;
        /// <summary>
        /// A chain counts as usable only with all three bones.
        /// </summary>
        public bool Valid { get { return Upper != null && Lower != null && Hand != null; } }

        public static ArmChain Left(GameObject root)
        {
            ArmChain a = new ArmChain();
            a.Upper = ProcAnim.FindBone(root, HumanBodyBones.LeftUpperArm, "LeftArm");
            a.Lower = ProcAnim.FindBone(root, HumanBodyBones.LeftLowerArm, "LeftForeArm");
            a.Hand = ProcAnim.FindBone(root, HumanBodyBones.LeftHand, "LeftHand");
            return a;
        }

        public static ArmChain Right(GameObject root)
        {
            ArmChain a = new ArmChain();
            a.Upper = ProcAnim.FindBone(root, HumanBodyBones.RightUpperArm, "RightArm");
            a.Lower = ProcAnim.FindBone(root, HumanBodyBones.RightLowerArm, "RightForeArm");
            a.Hand = ProcAnim.FindBone(root, HumanBodyBones.RightHand, "RightHand");
            return a;
        }

        /// <summary>
        /// Register the chain's bones with a layer, holding their rest local positions.
        /// </summary>
        public void AddTo(BoneLayer layer)
        {
            layer.Add(Upper, true);
            layer.Add(Lower, true);
            layer.Add(Hand, true);
        }

        /// <summary>
        /// Leg chains reuse Upper, Lower and Hand as thigh, shin and foot.
        /// </summary>
        public static ArmChain LeftLeg(GameObject root)
        {
            ArmChain a = new ArmChain();
            a.Upper = ProcAnim.FindBone(root, HumanBodyBones.LeftUpperLeg, "LeftUpLeg");
            a.Lower = ProcAnim.FindBone(root, HumanBodyBones.LeftLowerLeg, "LeftLeg");
            a.Hand = ProcAnim.FindBone(root, HumanBodyBones.LeftFoot, "LeftFoot");
            return a;
        }

        public static ArmChain RightLeg(GameObject root)
        {
            ArmChain a = new ArmChain();
            a.Upper = ProcAnim.FindBone(root, HumanBodyBones.RightUpperLeg, "RightUpLeg");
            a.Lower = ProcAnim.FindBone(root, HumanBodyBones.RightLowerLeg, "RightLeg");
            a.Hand = ProcAnim.FindBone(root, HumanBodyBones.RightFoot, "RightFoot");
            return a;
        }

        /// <summary>Pin the end bone to a target position and rotation.</summary>
        public void Pin(Vector3 target, Quaternion endRotation, Vector3 hint, float weight)
        {
            if (!Valid) return;
            TwoBoneIK.Solve(Upper, Lower, Hand, target, hint, weight);
            // The hand is turned after the solve, blended by the same weight.
            Hand.rotation = Quaternion.Slerp(Hand.rotation, endRotation, weight);
        }
    }

    /// <summary>
    /// A point that lives on a bone. Recorded in that bone's LOCAL space so the attachment
    /// keeps moving with the animation.
    /// </summary>
    public class BoneAnchor
    {
        public Transform Bone;
        public Vector3 Local;

        public static BoneAnchor At(GameObject root, Vector3 worldPoint, params string[] prefer)
        {
            Transform bone = ProcAnim.NearestBone(root, worldPoint, prefer);
            // With no skinned bones the anchor falls back to the root, and with no root it stores
            // the world point as given.
            if (bone == null && root != null) bone = root.transform;
            return new BoneAnchor
            {
                Bone = bone,
                Local = bone != null ? bone.InverseTransformPoint(worldPoint) : worldPoint
            };
        }

        public Vector3 World { get { return Bone != null ? Bone.TransformPoint(Local) : Local; } }
    }

    /// <summary>
    /// The visible body surface of a character as world points with normals.
    /// </summary>
    public class SurfaceSampler
    {
        private Vector3[] _points;
        private Vector3[] _normals;   // outward surface normal at each sample (unit)

        public int Count { get { return _points == null ? 0 : _points.Length; } }
        public string Source { get; private set; }

        /// <summary>
        /// Bake the active skinned mesh with the most vertices in its current pose
        /// and record its vertices and normals in world space.
        /// </summary>
        public static SurfaceSampler Bake(GameObject root)
        {
            if (root == null) return null;
            SkinnedMeshRenderer armor = null;
            int best = 0;
            foreach (SkinnedMeshRenderer smr in root.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                // Only visible meshes count; the densest one is taken as the body surface.
                if (smr == null || !smr.enabled || !smr.gameObject.activeInHierarchy) continue;
                if (smr.sharedMesh == null) continue;
                int verts = smr.sharedMesh.vertexCount;
                if (verts > best) { armor = smr; best = verts; }
            }
            if (armor == null) return null;
            Mesh baked = new Mesh();
            try
            {
                armor.BakeMesh(baked);
                Vector3[] v = baked.vertices;
                // Normals may be missing or mismatched; each point then gets world up as its
                // normal.
                Vector3[] n = baked.normals;
                if (v == null || v.Length == 0) return null;
                SurfaceSampler s = new SurfaceSampler();
                s.Source = armor.name;
                s._points = new Vector3[v.Length];
                s._normals = new Vector3[v.Length];
                Transform t = armor.transform;
                bool hasN = n != null && n.Length == v.Length;
                for (int i = 0; i < v.Length; i++)
                {
                    s._points[i] = t.TransformPoint(v[i]);
                    s._normals[i] = hasN ? t.TransformDirection(n[i]).normalized : Vector3.up;
                }
                return s;
            }
            catch (Exception)
            {
                return null;   // bake unavailable: the caller falls back to bone points
            }
            finally { UnityEngine.Object.Destroy(baked); }
        }

        /// Closest cloud point to <paramref name="p"/> and its normal; false on an empty cloud.
        public bool Closest(Vector3 p, out Vector3 point, out Vector3 normal)
        {
            point = p;
            normal = Vector3.up;
            if (Count == 0) return false;
            // Linear scan over every vertex; cost grows with mesh size.
            int bi = 0;
            float best = float.MaxValue;
            for (int i = 0; i < _points.Length; i++)
            {
                float d = (_points[i] - p).sqrMagnitude;
                if (d < best) { best = d; bi = i; }
            }
            point = _points[bi];
            normal = _normals[bi];
            return true;
        }

        /// <summary>Cloud point farthest along <paramref name="dir"/> from
        /// <paramref name="origin"/> within <paramref name="lateralTol"/> of the line.</summary>
        public bool Farthest(Vector3 origin, Vector3 dir, float lateralTol, out Vector3 point, out Vector3 normal)
        {
            point = origin;
            normal = dir;
            if (Count == 0 || dir.sqrMagnitude < 1e-8f) return false;
            dir.Normalize();
            // Starting at zero means only points ahead of the origin along dir are accepted.
            float bestAlong = 0f;
            float tolSq = lateralTol * lateralTol;
            bool any = false;
            for (int i = 0; i < _points.Length; i++)
            {
                Vector3 rel = _points[i] - origin;
                float along = Vector3.Dot(rel, dir);
                if (along <= bestAlong) continue;
                if ((rel - dir * along).sqrMagnitude > tolSq) continue;
                bestAlong = along;
                point = _points[i];
                normal = _normals[i];
                any = true;
            }
            return any;
        }

        /// <summary>Nearest cloud point along <paramref name="dir"/> from
        /// <paramref name="origin"/>, at least <paramref name="minAlong"/> ahead and within
        /// <paramref name="lateralTol"/> of the line.</summary>
        public bool FirstAlong(Vector3 origin, Vector3 dir, float lateralTol, float minAlong, out Vector3 point, out Vector3 normal)
        {
            point = origin;
            normal = dir;
            if (Count == 0 || dir.sqrMagnitude < 1e-8f) return false;
            dir.Normalize();
            float bestAlong = float.MaxValue;
            float tolSq = lateralTol * lateralTol;
            bool any = false;
            for (int i = 0; i < _points.Length; i++)
            {
                Vector3 rel = _points[i] - origin;
                float along = Vector3.Dot(rel, dir);
                // Points closer than minAlong are skipped, so a start inside the surface can step
                // past it.
                if (along < minAlong || along >= bestAlong) continue;
                if ((rel - dir * along).sqrMagnitude > tolSq) continue;
                bestAlong = along;
                point = _points[i];
                normal = _normals[i];
                any = true;
            }
            return any;
        }

        /// <summary>Cloud point farthest from <paramref name="center"/> along
        /// <paramref name="dir"/> that stays within a height band around the centre and
        /// close to the centreline horizontally.</summary>
        public bool Outermost(Vector3 center, Vector3 dir, float heightTol, out Vector3 point)
        {
            point = center;
            if (Count == 0 || dir.sqrMagnitude < 1e-8f) return false;
            dir.Normalize();
            float bestAlong = float.MinValue;
            bool any = false;
            for (int i = 0; i < _points.Length; i++)
            {
                Vector3 rel = _points[i] - center;
                // heightTol bounds the vertical band and, times 1.5, the horizontal distance from
                // the line.
                if (Mathf.Abs(rel.y) > heightTol) continue;
                float along = Vector3.Dot(rel, dir);
                Vector3 lateral = rel - dir * along;
                lateral.y = 0f;
                if (lateral.magnitude > heightTol * 1.5f) continue;
                if (along > bestAlong) { bestAlong = along; point = _points[i]; any = true; }
            }
            return any;
        }
    }
}
