// Stand-in for the Unity engine's animation and mesh types, which can't be had here. The Animator
// animates nothing: its speed is held and its humanoid bones come from a map that the host fills.
// The playables, asset bundles, clips and masks only hold the values they are given.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorUpdateMode { Normal, AnimatePhysics }

    public enum HumanBodyBones
    {
        Hips, Spine, Chest,
        LeftUpperArm, LeftLowerArm, LeftHand,
        RightUpperArm, RightLowerArm, RightHand,
        LeftUpperLeg, LeftLowerLeg, LeftFoot,
        RightUpperLeg, RightLowerLeg, RightFoot
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<HumanBodyBones, Transform> _bones = new Dictionary<HumanBodyBones, Transform>();

        public float speed = 1f;
        public AnimatorUpdateMode updateMode = AnimatorUpdateMode.Normal;

        /// Humanoid once the host has mapped a bone.
        public bool isHuman => _bones.Count > 0;

        public Transform GetBoneTransform(HumanBodyBones bone)
        {
            return _bones.TryGetValue(bone, out Transform t) ? t : null;
        }

        /// The host's call: maps a humanoid bone to a transform of the skeleton.
        public void MapBone(HumanBodyBones bone, Transform t) { _bones[bone] = t; }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices;
        public Vector3[] normals;
        public int vertexCount => vertices == null ? 0 : vertices.Length;
    }

    public class SkinnedMeshRenderer : Component
    {
        public bool enabled = true;
        public Transform[] bones;
        public Mesh sharedMesh;

        /// Nothing is skinned here, so the baked mesh is the shared mesh's vertices and normals.
        public void BakeMesh(Mesh mesh)
        {
            mesh.vertices = sharedMesh?.vertices == null ? null : (Vector3[])sharedMesh.vertices.Clone();
            mesh.normals = sharedMesh?.normals == null ? null : (Vector3[])sharedMesh.normals.Clone();
        }
    }

    public class AssetBundle : Object
    {
        /// <summary>
        /// This always returns an empty array, whereas Unity returns the bundle's assets of type T.
        /// </summary>
        public T[] LoadAllAssets<T>() where T : Object { return new T[0]; }
    }

    public class AnimationClip : Object
    {
        public float length;
        public bool isLooping;
        public bool isHumanMotion;
    }

    public enum AvatarMaskBodyPart
    {
        Root, Body, Head, LeftLeg, RightLeg, LeftArm, RightArm, LeftFingers, RightFingers,
        LeftFootIK, RightFootIK, LeftHandIK, RightHandIK, LastBodyPart
    }

    public class AvatarMask : Object
    {
        private readonly bool[] _active = new bool[(int)AvatarMaskBodyPart.LastBodyPart];

        public void SetHumanoidBodyPartActive(AvatarMaskBodyPart part, bool active) { _active[(int)part] = active; }
    }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock, GameTime, UnscaledGameTime, Manual }

    public struct PlayableGraph
    {
        private bool _valid;

        public string Name { get; private set; }
        public DirectorUpdateMode TimeUpdateMode { get; private set; }
        public bool Playing { get; private set; }

        public static PlayableGraph Create(string name) { return new PlayableGraph { _valid = true, Name = name }; }
        public bool IsValid() { return _valid; }
        public void SetTimeUpdateMode(DirectorUpdateMode mode) { TimeUpdateMode = mode; }
        /// <summary>
        /// This links nothing and only reports whether the graph is valid; in Unity it connects the
        /// two playables.
        /// </summary>
        public bool Connect<U, V>(U source, int sourceOutputPort, V destination, int destinationInputPort) { return _valid; }
        public void Play() { Playing = true; }
        public void Destroy() { _valid = false; Playing = false; }
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public struct AnimationClipPlayable
    {
        private double _time;
        private double _speed;

        public AnimationClip Clip { get; private set; }
        public bool ApplyFootIK { get; private set; }
        public bool Done { get; private set; }
        public bool Playing { get; private set; }

        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) { return new AnimationClipPlayable { Clip = clip, _speed = 1.0 }; }
        public void SetApplyFootIK(bool value) { ApplyFootIK = value; }
        public void SetTime(double time) { _time = time; }
        /// <summary>
        /// The time here is only what SetTime set, whereas in Unity a playing clip's time advances
        /// as its graph is evaluated.
        /// </summary>
        public double GetTime() { return _time; }
        public void SetDone(bool value) { Done = value; }
        public void Play() { Playing = true; }
        public void SetSpeed(double speed) { _speed = speed; }
    }

    public struct AnimationLayerMixerPlayable
    {
        private float[] _weights;
        private AvatarMask[] _masks;

        public static AnimationLayerMixerPlayable Create(PlayableGraph graph, int inputCount)
        {
            return new AnimationLayerMixerPlayable { _weights = new float[inputCount], _masks = new AvatarMask[inputCount] };
        }

        public void SetInputWeight(int input, float weight) { _weights[input] = weight; }
        public void SetLayerMaskFromAvatarMask(uint layer, AvatarMask mask) { _masks[layer] = mask; }
    }

    public struct AnimationPlayableOutput
    {
        public string Name { get; private set; }
        public Animator Target { get; private set; }
        public object Source { get; private set; }
        public float Weight { get; private set; }

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            return new AnimationPlayableOutput { Name = name, Target = target };
        }

        public void SetSourcePlayable<T>(T playable) { Source = playable; }
        public void SetWeight(float weight) { Weight = weight; }
    }
}
