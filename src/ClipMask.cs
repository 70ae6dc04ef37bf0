/*
 * Names which body region a clip targets: none, upper or lower.
 */
using UnityEngine;
using UnityEngine.Playables;

namespace ShieldBash
{
    internal enum ClipMask { None = 0, UpperBody = 1, LowerBody = 2 }
}
