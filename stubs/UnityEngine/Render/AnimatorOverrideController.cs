// Stand-in for UnityEngine, written for this plug-in: AnimatorOverrideController.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>The clips of another controller, each replaced by its override where one is set.</summary>
    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        public RuntimeAnimatorController runtimeAnimatorController;
        private Dictionary<AnimationClip, AnimationClip> m_overrides = new Dictionary<AnimationClip, AnimationClip>();

        public AnimatorOverrideController(RuntimeAnimatorController controller)
        {
            runtimeAnimatorController = controller;
        }

        private AnimationClip[] Originals()
        {
            return runtimeAnimatorController != null ? runtimeAnimatorController.animationClips : new AnimationClip[0];
        }

        public override AnimationClip[] animationClips
        {
            get
            {
                AnimationClip[] r = Originals();
                for (int i = 0; i < r.Length; i++)
                {
                    AnimationClip o;
                    if (r[i] != null && m_overrides.TryGetValue(r[i], out o) && o != null) r[i] = o;
                }
                return r;
            }
        }

        public void GetOverrides(List<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            overrides.Clear();
            foreach (AnimationClip c in Originals())
            {
                if (c == null) continue;
                AnimationClip o;
                m_overrides.TryGetValue(c, out o);
                overrides.Add(new KeyValuePair<AnimationClip, AnimationClip>(c, o));
            }
        }

        public void ApplyOverrides(IList<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            foreach (KeyValuePair<AnimationClip, AnimationClip> kv in overrides)
            {
                if (kv.Key != null) m_overrides[kv.Key] = kv.Value;
            }
        }
    }
}
