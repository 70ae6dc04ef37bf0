/*
 * Adds a procedural shield-arm uppercut on top of the local player's animated pose while
 * Bash.Active is true. Apply runs once per frame, in Update or LateUpdate depending on the
 * animator's update mode. It binds to the player's skeleton, opens the BoneLayer, twists the
 * torso, solves the left arm toward a moving target, then closes the layer so the next frame can
 * undo these writes. When the bash ends the layer restores the authored pose, and any exception
 * turns the motion off for the rest of the component's life.
 */
using System;
using UnityEngine;

namespace ShieldBash
{
    /// Procedural shield-arm motion layered over the animated player skeleton.
    [DefaultExecutionOrder(30000)]
    internal class PoseFix : MonoBehaviour
    {
        /// <summary>
        /// Cached so Bind can tell when the player's Animator changed and InPhysics can pick the
        /// update phase.
        /// </summary>
        Animator _anim;
        Transform _hips, _spine, _chest;
        ArmChain _arm;                       // only the LEFT arm: it holds the shield
        /// <summary>
        /// _layered is true while bones may still hold this component's writes; _disabled latches
        /// after an exception and is never cleared here.
        /// </summary>
        bool _layered, _disabled;

        // ------------------------------------ lifecycle

        readonly BoneLayer _layer = new BoneLayer();

        /// <summary>
        /// With AnimatePhysics the pose is written in Update; otherwise in LateUpdate, after the
        /// animator has posed the bones for the frame.
        /// </summary>
        void Update() { if (InPhysics()) Apply(); }
        void LateUpdate() { if (!InPhysics()) Apply(); }

        bool InPhysics()
        {
            return _anim != null && _anim.updateMode == AnimatorUpdateMode.AnimatePhysics;
        }

        // ---- layer management ----

        bool Bind(Player p)
        {
            Animator a = p.GetComponentInChildren<Animator>();
            // Same animator and an existing chain means the bones are already registered, so the
            // cached validity is reused.
            if (a == _anim && _arm != null) return _arm.Valid;
            // Puts back the previously bound skeleton before its bones are dropped from the layer,
            // so no leftover twist stays on it.
            if (_layered) { try { _layer.Restore(); } catch { } }
            _anim = a;
            GameObject root = p.gameObject;
            _hips = ProcAnim.FindBone(root, HumanBodyBones.Hips, "Hips");
            _spine = ProcAnim.FindBone(root, HumanBodyBones.Spine, "Spine");
            _chest = ProcAnim.FindBone(root, HumanBodyBones.Chest, "Spine1");
            _arm = ArmChain.Left(root);      // the mod owns one arm only
            _layer.Clear();
            // Torso bones are only rotated, so their local positions are not held; the arm bones
            // are held at rest length.
            _layer.Add(_hips);
            _layer.Add(_spine);
            _layer.Add(_chest);
            if (_arm.Valid) _arm.AddTo(_layer);
            _layered = false;
            return _arm.Valid;
        }

        void Apply()
        {
            try
            {
                Player p = Player.m_localPlayer;
                if (p == null || _disabled) return;
                if (!Bash.Active)
                {
                    // Restores once when the bash stops and then stays idle until the next bash.
                    if (_layered) { _layer.Restore(); _layered = false; }
                    return;
                }
                if (!Bind(p)) return;
                // Begin must come before any rotation and End after all of them, or deltas
                // compound frame over frame.
                _layer.Begin();
                _layered = true;
                CodeMotion(p);
                _layer.End();
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("[ShieldBash] Shield motion disabled: " + e.Message);
                try { _layer.Restore(); } catch { }
                _layered = false;
                // Disabled permanently, so a failing skeleton logs one warning instead of throwing
                // every frame.
                _disabled = true;
            }
        }

        // ------------------------------------ shaping primitives

        static float S(float a, float b, float t)
        {
            // Smoothstep of t's position between a and b, clamped to 0 at a and 1 at b.
            return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(a, b, t));
        }

        // ------------------------------------ code-driven shield choreography

        void CodeMotion(Player p) { UppercutMotion(p); }
        void UppercutMotion(Player p)
        {
            float t = Bash.Elapsed;
            // Example: HitTime 0.4 and Duration 1.0 give cyc 1.0, rise 0.18, strikeB 0.73 and
            // strikeE 1.0.
            float hit = Mathf.Max(0.1f, Plugin.HitTime.Value);
            float cyc = Mathf.Max(hit + 0.2f, Bash.Duration);
            float rise = hit * 0.45f;              // winding up
            float strikeB = hit + (cyc - hit) * 0.55f;
            float strikeE = cyc;
            // Overall weight: fades in over the first 60% of the rise and out between strikeB and
            // the cycle end; at zero the pose is left untouched.
            float ph = S(0f, rise * 0.6f, t) * (1f - S(strikeB, strikeE, t));
            if (ph <= 0.001f) return;
            float wind = S(0f, rise, t);            // hold -> wind-up within the rise
            float raise = S(rise, hit, t);          // ease into the strike pose
            float reach = Mathf.Clamp01(Mathf.InverseLerp(hit, strikeB, t));
            float edge = reach * reach;             // ease-in

            Vector3 fwd = p.transform.forward, right = p.transform.right, up = Vector3.up;
            // Shoulder and target points are taken before the torso rotations below, so the twist
            // moves the arm but not the target.
            Vector3 shoulder = _arm.Upper.position;
            float reachLen = Vector3.Distance(_arm.Upper.position, _arm.Lower.position)
                            + Vector3.Distance(_arm.Lower.position, _arm.Hand.position);
            float H = Plugin.UpperHeight.Value;
            float lo = Plugin.UpperLow.Value;
            float cross = Plugin.UpperCross.Value;

            Vector3 heldPos = _arm.Hand.position;          // captured hand frame: shield on body
            // Offsets scale with arm length, so the poses fit any skeleton; -right is toward the
            // left side of the shield arm.
            Vector3 low = shoulder + reachLen * (fwd * 0.25f - up * lo - right * 0.25f);
            Vector3 high = shoulder + reachLen * (fwd * 0.88f + up * H + right * cross);
            float sweep = Plugin.SweepLeft.Value;
            Vector3 over = shoulder + reachLen * (fwd * 0.45f + up * (H + 0.05f) - right * sweep);

            // hold -> crouch -> high -> sweep over
            Vector3 strikePos = Vector3.Lerp(heldPos, low, wind);
            // Blends held → low by wind, → high by raise, → over by edge, each stage starting from
            // the previous blend.
            Vector3 target = Vector3.Lerp(Vector3.Lerp(strikePos, high, raise), over, edge);

            // a single torso twist: back while gathering, through neutral to a short
            // forward turn as the punch lands
            float twistRange = Plugin.BodyTwist.Value;
            // Traced: at wind 1 and raise 0 the twist is -0.5×range; at raise 1 and edge 0 it is
            // +range; at edge 1 it is -0.8×range.
            float twist = (-twistRange * 0.5f * wind) * (1f - raise)
                        + twistRange * raise * (1f - edge) - twistRange * 0.8f * edge;
            float lean = 6f * wind * (1f - raise) - 8f * raise;   // gathering, then the punch

            // the torso joins the lift and the turn, so the body reads as one motion
            if (_spine != null) { ProcAnim.Rotate(_spine, up, twist * 0.4f * ph);
                                  ProcAnim.Rotate(_spine, right, lean * 0.5f * ph); }
            if (_chest != null) { ProcAnim.Rotate(_chest, up, twist * 0.6f * ph);
                                  ProcAnim.Rotate(_chest, right, lean * 0.5f * ph); }
            // The pole point sits below the shoulder and to the left, so the elbow bends down and
            // outward; ph also weights the solve.
            TwoBoneIK.Solve(_arm.Upper, _arm.Lower, _arm.Hand, target,
                            shoulder - right * 0.35f - up * 0.3f, ph);
        }
    }
}
