/*
 * Checks the procedural arm motion and its parts: the bash pose on Scene's skeleton and its undo,
 * the springs settling, the two-bone IK with its bone layer, and the bone anchor with the baked
 * surface queries. J6 goes through the plugin and frames; the other tests build their own rig or
 * mesh, call the parts directly and destroy the root at the end.
 */
using ShieldBash;
using UnityEngine;
using Xunit;

namespace Tests;

public class MotionTests
{
    /// <summary>
    /// Removes v's part along axis; axis must be unit length for the result to be perpendicular to
    /// it.
    /// </summary>
    static Vector3 Across(Vector3 v, Vector3 axis)
    {
        return v - axis * Vector3.Dot(v, axis);
    }

    [Fact]
    public void J6_ShieldRisesToTheStrikePoseByHitDelayAndTheBonesComeBackAfter()
    {
        using var scene = new Scene("[General]\nBashKey = F\n");
        GameObject root = scene.Player.gameObject;
        Transform[] bones = root.GetComponentsInChildren<Transform>();
        // Local pose of every bone before the bash, matched by index afterwards.
        var before = bones.Select(b => (b.localPosition, b.localRotation)).ToArray();
        Transform shoulder = ProcAnim.FindByName(root, "LeftArm"), hand = ProcAnim.FindByName(root, "LeftHand");
        Vector3 start = shoulder.position;

        scene.Bash(KeyCode.F);
        scene.Run(Plugin.HitTime.Value - Scene.Frame);
        // At HitDelay the hand is 0.88 of the arm's reach (0.28 + 0.26) forward, StrikeHeight (0.35)
        // up and CrossAmount (0.25) right of where the shoulder was.
        Vector3 high = start + new Vector3(0.25f, 0.35f, 0.88f) * 0.54f;
        Assert.True(Vector3.Distance(hand.position, high) < 0.02f, hand.position + " vs " + high);

        // Frames of 0.1 s leave the last one of the bash mid-fade, with the bones still moved.
        for (int k = 0; k < 10; k++) Engine.Frame(0.1f);
        // Every bone must be back at its recorded local pose: position within 1e-6 m and rotation
        // with a dot above 0.9999999.
        for (int i = 0; i < bones.Length; i++)
        {
            Assert.True((bones[i].localPosition - before[i].localPosition).sqrMagnitude < 1e-12f, bones[i].name);
            Assert.True(Quaternion.Dot(bones[i].localRotation, before[i].localRotation) > 0.9999999f, bones[i].name);
        }
    }

    [Fact]
    public void J8_SpringsSettleOnTheirTargetAsDamped()
    {
        // s and loose differ only in the third argument of Step, 1 against 0.1, and both run 180
        // steps of 1/60 s, three seconds.
        var s = new Spring();
        var loose = new Spring();
        var v = new SpringV3();
        s.Reset(0f);
        v.Reset(Vector3.zero);
        float peak = 0f, loosePeak = 0f;
        for (int i = 0; i < 180; i++)
        {
            peak = Mathf.Max(peak, s.Step(1f, 2f, 1f, 1f / 60f));
            loosePeak = Mathf.Max(loosePeak, loose.Step(1f, 2f, 0.1f, 1f / 60f));
            v.Step(new Vector3(1f, 2f, 3f), 2f, 1f, 1f / 60f);
        }
        Assert.Equal(1f, s.Value, 3);
        Assert.True(Vector3.Distance(v.Value, new Vector3(1f, 2f, 3f)) < 0.001f);
        // With 1 the value never passes 1.01; with 0.1 it swings past 1.5 on the way to 1.
        Assert.True(peak < 1.01f);
        Assert.True(loosePeak > 1.5f);
    }

    [Fact]
    public void J9_ArmChainReachesBendsTowardTheHintBlendsAndTheLayerUndoesOnlyItsOwnWrites()
    {
        var root = new GameObject("Rig");
        Scene.Skeleton(root);
        // LeftFoot is not mapped in Scene.Skeleton, so the expected hand comes from the name
        // LeftHand.
        ArmChain arm = ArmChain.Left(root);
        Assert.Same(arm.Hand, ProcAnim.FindBone(root, HumanBodyBones.LeftFoot, "LeftHand"));
        Vector3 shoulder = arm.Upper.position, handStart = arm.Hand.position;
        Quaternion lowerStart = arm.Lower.localRotation;
        // The target is 0.412 m from the shoulder (sqrt(0.01 + 0.16)), within the 0.54 m reach;
        // the hint lies below and behind the shoulder.
        Vector3 target = shoulder + new Vector3(0f, -0.1f, 0.4f);
        Vector3 hint = shoulder + new Vector3(0f, -0.3f, -0.3f);

        var layer = new BoneLayer();
        arm.AddTo(layer);
        layer.Begin();
        arm.Pin(target, Quaternion.identity, hint, 1f);
        layer.End();
        Assert.True(Vector3.Distance(arm.Hand.position, target) < 0.001f);
        Vector3 axis = (target - shoulder).normalized;
        // The elbow's offset across the shoulder-to-target line must point the same way as the
        // hint's.
        Assert.True(Vector3.Dot(Across(arm.Lower.position - shoulder, axis), Across(hint - shoulder, axis)) > 0f);

        // The animation writes the upper arm; the layer hands back only what it wrote itself.
        Quaternion animated = Quaternion.AngleAxis(10f, Vector3.right);
        arm.Upper.localRotation = animated;
        layer.Restore();
        Assert.True(Quaternion.Dot(arm.Upper.localRotation, animated) > 0.99999f);
        Assert.True(Quaternion.Dot(arm.Lower.localRotation, lowerStart) > 0.99999f);
        Assert.True(Quaternion.Dot(arm.Hand.localRotation, Quaternion.identity) > 0.99999f);

        arm.Upper.localRotation = Quaternion.identity;
        TwoBoneIK.Solve(arm.Upper, arm.Lower, arm.Hand, target, hint, 0.5f);
        // At weight 0.5 the hand must end at least 1 cm from the target and at least 1 cm closer
        // to it than at the start.
        Assert.InRange(Vector3.Distance(arm.Hand.position, target), 0.01f, Vector3.Distance(handStart, target) - 0.01f);

        // A target off the arm's plane takes a swing after the bend.
        arm.Upper.localRotation = Quaternion.identity;
        arm.Lower.localRotation = lowerStart;
        // 0.287 m from the shoulder (sqrt(0.04 + 0.0025 + 0.04)), within reach.
        Vector3 aside = shoulder + new Vector3(0.2f, 0.05f, 0.2f);
        TwoBoneIK.Solve(arm.Upper, arm.Lower, arm.Hand, aside, hint, 1f);
        Assert.True(Vector3.Distance(arm.Hand.position, aside) < 0.001f, Vector3.Distance(arm.Hand.position, aside).ToString());
        UnityEngine.Object.Destroy(root);
    }

    [Fact]
    public void J10_AnchorFollowsItsPreferredBoneAndTheBakedSurfaceAnswersQueries()
    {
        var root = new GameObject("Body");
        // The root at z 2 puts Spine at (0, 1, 2) and Shield_Attach at (0, 1, 2.5) in world space.
        root.transform.position = new Vector3(0f, 0f, 2f);
        Transform spine = new GameObject("Spine").transform, shield = new GameObject("Shield_Attach").transform;
        spine.SetParent(root.transform);
        shield.SetParent(root.transform);
        spine.localPosition = new Vector3(0f, 1f, 0f);
        shield.localPosition = new Vector3(0f, 1f, 0.5f);
        SkinnedMeshRenderer smr = root.AddComponent<SkinnedMeshRenderer>();
        smr.bones = new[] { spine, shield };
        var corners = new List<Vector3>();
        foreach (float x in new[] { -0.5f, 0.5f }) foreach (float y in new[] { -0.5f, 0.5f }) foreach (float z in new[] { -0.5f, 0.5f }) corners.Add(new Vector3(x, y, z));
        smr.sharedMesh = new Mesh { vertices = corners.ToArray(), normals = corners.Select(c => c.normalized).ToArray() };

        Vector3 point = new Vector3(0f, 1.1f, 2.1f);
        // The point is 0.141 m from Spine and 0.412 m from Shield_Attach, so Spine wins; with
        // "shield" given, the farther Shield_Attach is taken.
        Assert.Same(spine, BoneAnchor.At(root, point).Bone);
        BoneAnchor anchor = BoneAnchor.At(root, point, "shield");
        Assert.Same(shield, anchor.Bone);
        shield.position += new Vector3(0f, 0f, 1f);
        // Moving the bone 1 m along z moves the anchored point by the same metre.
        Assert.True(Vector3.Distance(anchor.World, point + new Vector3(0f, 0f, 1f)) < 1e-5f);

        SurfaceSampler surface = SurfaceSampler.Bake(root);
        // One sample for each corner of the ±0.5 cube, offset by the root's z of 2. The corner
        // nearest (3, 3, 5) is therefore (0.5, 0.5, 2.5), with its corner-direction normal.
        Assert.Equal(8, surface.Count);
        Assert.True(surface.Closest(new Vector3(3f, 3f, 5f), out Vector3 near, out Vector3 normal));
        Assert.True(Vector3.Distance(near, new Vector3(0.5f, 0.5f, 2.5f)) < 1e-5f);
        Assert.True(Vector3.Distance(normal, new Vector3(0.5f, 0.5f, 0.5f).normalized) < 1e-5f);
        // From z -3 along forward, the near corners are met first at z 2 - 0.5 = 1.5 and the far
        // ones last at 2.5.
        Assert.True(surface.FirstAlong(new Vector3(0f, 0f, -3f), Vector3.forward, 1f, 0f, out Vector3 first, out _));
        Assert.Equal(1.5f, first.z, 5);
        Assert.True(surface.Farthest(new Vector3(0f, 0f, -3f), Vector3.forward, 1f, out Vector3 far, out _));
        Assert.Equal(2.5f, far.z, 5);
        UnityEngine.Object.Destroy(root);
    }
}
