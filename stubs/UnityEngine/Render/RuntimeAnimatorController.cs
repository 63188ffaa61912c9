// Stand-in for UnityEngine, written for this plug-in: RuntimeAnimatorController.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A controller is its clips; each clip is also a state of the base layer under the clip's name.</summary>
    public class RuntimeAnimatorController : Object
    {
        private AnimationClip[] m_clips = new AnimationClip[0];

        public virtual AnimationClip[] animationClips
        {
            get { return (AnimationClip[])m_clips.Clone(); }
            set { m_clips = value != null ? (AnimationClip[])value.Clone() : new AnimationClip[0]; }
        }
    }
}
