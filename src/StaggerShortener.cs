/*
 * Attach adds or reuses one component per character. Begin captures the speeds of the character's
 * child Animators, LateUpdate multiplies them while the character staggers, and Restore puts them
 * back when it ends or is destroyed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ShieldBash
{
    // Scales a character's animation playback briefly while it staggers so
    // the hit-reaction resolves faster, then restores the original speeds.
    internal class StaggerShortener : MonoBehaviour
    {
        /// <summary>
        /// Parallel lists: _orig[i] is the speed _anims[i] had when Begin ran.
        /// </summary>
        private readonly List<Animator> _anims = new List<Animator>();
        private readonly List<float> _orig = new List<float>();
        private const float StartGrace = 0.25f;   // seconds to wait for hit-reaction
        private const float MaxTime = 3f;         // absolute safety cap

        private Character _c;
        private float _speed;
        private float _t;
        private bool _seen;

        public static void Attach(Character c, float ratio)
        {
            // A ratio of about 1 or more leaves speeds unchanged, so nothing is added.
            if (c == null || ratio >= 0.999f) return;
            StaggerShortener s = c.GetComponent<StaggerShortener>();
            if (s == null) s = c.gameObject.AddComponent<StaggerShortener>();
            // Speed is the inverse of the clamped ratio: 0.5 gives 2x, and 0.1 is clamped to 0.2,
            // giving 5x.
            s.Begin(c, 1f / Mathf.Clamp(ratio, 0.2f, 1f));
        }

        private void Begin(Character c, float speed)
        {
            // Restoring first stops a repeat Attach from capturing already-scaled speeds as the
            // new originals.
            Restore();
            _c = c;
            _speed = speed;
            _t = 0f;
            _seen = false;
            _anims.Clear();
            _orig.Clear();
            foreach (Animator a in c.GetComponentsInChildren<Animator>())
            {
                _anims.Add(a);
                _orig.Add(a.speed);
            }
        }

        private void LateUpdate()
        {
            _t += Time.deltaTime;
            bool stag = _c != null && !_c.IsDead() && _c.IsStaggering();
            if (stag) _seen = true;
            // Ends when the character is gone, after MaxTime, or when it is not staggering once a
            // stagger was seen or StartGrace passed without one.
            bool ended = _c == null || _t >= MaxTime || (!stag && (_seen || _t >= StartGrace));
            if (ended) { Restore(); Destroy(this); return; }
            if (stag)
                for (int i = 0; i < _anims.Count; i++)
                    if (_anims[i] != null) _anims[i].speed = _orig[i] * _speed;
        }

        private void Restore()
        {
            for (int i = 0; i < _anims.Count; i++)
                if (_anims[i] != null) _anims[i].speed = _orig[i];
        }

        private void OnDestroy() { Restore(); }
    }
}
