/*
 * ClipLibrary loads an asset bundle embedded in the assembly on its first Get and indexes its
 * AnimationClips by lower-cased name. ClipPlayer plays one clip on its own PlayableGraph bound to
 * an Animator. The clip can be limited by an upper- or lower-body mask, and the output weight
 * starts at zero. A caller creates a player with Create, calls Restart for each playback and Tick
 * each frame to fade the weight and set the speed, and finally calls Destroy to free the graph and
 * mask.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace ShieldBash;

/// <summary>Clips loaded from the bundle, keyed by name (lower-cased).</summary>
internal sealed class ClipLibrary
{
    private readonly string _bundleName;
    /// <summary>
    /// Set before loading, so a missing or failing bundle is tried only once; every later Get then
    /// returns null.
    /// </summary>
    private bool _tried;
    private AssetBundle _bundle;
    private readonly Dictionary<string, AnimationClip> _clips = new Dictionary<string, AnimationClip>();

    public ClipLibrary(string bundleName)
    {
        _bundleName = bundleName;
    }

    public AnimationClip Get(string name)
    {
        Load();
        // The name is trimmed and lower-cased to match the keys; a null or empty name gives null.
        return string.IsNullOrEmpty(name) ? null : _clips.TryGetValue(name.Trim().ToLowerInvariant(), out var c) ? c : null;
    }

    private void Load()
    {
        if (_tried) return;
        _tried = true;
        try
        {
            _bundle = Jotunn.Utils.AssetUtils.LoadAssetBundleFromResources(_bundleName, typeof(ClipLibrary).Assembly);
            if (_bundle == null)
            {
                Jotunn.Logger.LogInfo("[ShieldBash] Animasyon paketi yok (" + _bundleName + "): animasyonsuz çalışır");
                return;
            }
            var found = new List<string>();
            foreach (var c in _bundle.LoadAllAssets<AnimationClip>())
            {
                if (c == null) continue;
                // Keys are lower-cased, so clips whose names differ only by case overwrite each
                // other, and the last one loaded wins.
                _clips[c.name.ToLowerInvariant()] = c;
                found.Add(c.name + " (" + c.length.ToString("0.00") + " sn" + (c.isLooping ? ", döngü" : "") + (c.isHumanMotion ? ", insansı" : ", İNSANSI DEĞİL") + ")");
            }
            Jotunn.Logger.LogInfo("[ShieldBash] Animasyon paketi açıldı: " + (found.Count > 0 ? string.Join(", ", found) : "klip yok"));
        }
        catch (Exception e)
        {
            Jotunn.Logger.LogWarning("[ShieldBash] Animasyon paketi açılamadı: " + e.Message);
        }
    }
}

/// <summary>One clip on its own little playable graph: own weight, own mask.</summary>
internal sealed class ClipPlayer
{
    private PlayableGraph _graph;
    private AnimationClipPlayable _clip;
    private AnimationPlayableOutput _output;
    private AvatarMask _mask;
    private float _weight;

    public float Weight => _weight;
    public bool Valid => _graph.IsValid();
    public float Length { get; private set; }

    /// <summary>Creates the graph on game time and starts it playing with the output weight at zero.</summary>
    public static ClipPlayer Create(Animator animator, AnimationClip clip, string name, ClipMask mask = ClipMask.None)
    {
        if (animator == null || clip == null) return null;
        var cp = new ClipPlayer { Length = clip.length };
        cp._graph = PlayableGraph.Create("ShieldBash_" + name);
        // The graph advances with scaled game time, so pausing or slowing the game affects the
        // clip too.
        cp._graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);

        cp._clip = AnimationClipPlayable.Create(cp._graph, clip);
        cp._clip.SetApplyFootIK(true);
        cp._output = AnimationPlayableOutput.Create(cp._graph, name, animator);
        if (mask == ClipMask.None)
        {
            cp._output.SetSourcePlayable(cp._clip);
        }
        else
        {
            cp._mask = MakeMask(mask == ClipMask.UpperBody);
            // A single-input layer mixer is used only to apply the mask to the clip.
            var mixer = AnimationLayerMixerPlayable.Create(cp._graph, 1);
            cp._graph.Connect(cp._clip, 0, mixer, 0);
            mixer.SetInputWeight(0, 1f);
            mixer.SetLayerMaskFromAvatarMask(0, cp._mask);
            cp._output.SetSourcePlayable(mixer);
        }
        // Starting at weight zero lets the clip play without affecting the pose until Tick fades
        // it in.
        cp._output.SetWeight(0f);
        cp._graph.Play();
        return cp;
    }

    private static AvatarMask MakeMask(bool upper)
    {
        var m = new AvatarMask();
        for (int i = 0; i < (int)AvatarMaskBodyPart.LastBodyPart; i++)
        {
            var part = (AvatarMaskBodyPart)i;
            bool isUpper = part == AvatarMaskBodyPart.Body || part == AvatarMaskBodyPart.Head
                 || part == AvatarMaskBodyPart.LeftArm || part == AvatarMaskBodyPart.RightArm
                 || part == AvatarMaskBodyPart.LeftFingers || part == AvatarMaskBodyPart.RightFingers
                 || part == AvatarMaskBodyPart.LeftHandIK || part == AvatarMaskBodyPart.RightHandIK;
            // The upper mask enables body, head, arms, fingers and hand IK. The lower mask is the
            // exact opposite, so root, legs and foot IK end up there.
            m.SetHumanoidBodyPartActive(part, upper ? isUpper : !isUpper);
        }
        return m;
    }

    public void Restart()
    {
        if (!_graph.IsValid()) return;
        _clip.SetTime(0.0);
        _clip.SetDone(false);
        _clip.Play();
    }

    /// <summary>
    /// Reads 0 once the graph has been destroyed.
    /// </summary>
    public double Time => _graph.IsValid() ? _clip.GetTime() : 0f;

    public void Tick(float target, float fade, float speed, float dt)
    {
        if (!_graph.IsValid()) return;
        // fade is the time in seconds for a full 0-to-1 change. With fade 0.2 and dt 0.02, the
        // weight moves 0.1 per frame; a fade of 0.001 or less jumps straight to the target.
        _weight = Mathf.MoveTowards(_weight, Mathf.Clamp01(target), fade > 0.001f ? dt / fade : 1f);
        _output.SetWeight(_weight);
        _clip.SetSpeed(speed);
    }

    public void Destroy()
    {
        if (_graph.IsValid()) _graph.Destroy();
        // The mask was created in MakeMask and is freed separately from the graph; Valid turns
        // false after this.
        if (_mask != null) UnityEngine.Object.Destroy(_mask);
        _weight = 0f;
    }
}
