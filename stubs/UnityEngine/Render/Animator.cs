// Stand-in for UnityEngine, written for this plug-in: Animator.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// Keeps parameters, speed and the state of its one (base) layer. The states are the controller's clips by name;
    /// Play and CrossFade move between them and Update advances time (a cross-fade finishes after its share of the
    /// current state's length). Nothing is posed.
    /// </summary>
    public class Animator : Behaviour
    {
        [Serializable]
        private class Param
        {
            public string name;
            public int hash;
            public AnimatorControllerParameterType type;
            public float value;
        }

        private const string BaseLayer = "Base Layer";
        private static readonly uint[] s_crc = MakeCrcTable();
        private List<Param> m_params = new List<Param>();
        private RuntimeAnimatorController m_controller;
        private int m_state;
        private float m_time;
        private int m_next;
        private float m_nextTime;
        private float m_fade;
        private float m_fadeLength;
        private bool m_inTransition;

        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public Avatar avatar { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get { return m_controller; }
            set
            {
                m_controller = value;
                ResetState();
            }
        }

        public bool isHuman
        {
            get { return avatar != null && avatar.isHuman; }
        }

        public int layerCount
        {
            // This is always 1 here, whatever the controller holds. Unity reports the number of
            // layers the assigned controller defines.
            get { return 1; }
        }

        public AnimatorControllerParameter[] parameters
        {
            get
            {
                AnimatorControllerParameter[] r = new AnimatorControllerParameter[m_params.Count];
                for (int i = 0; i < r.Length; i++) r[i] = new AnimatorControllerParameter { name = m_params[i].name, type = m_params[i].type };
                return r;
            }
        }

        /// <summary>CRC-32 of the UTF-8 text, as a signed int.</summary>
        public static int StringToHash(string name)
        {
            uint c = 0xffffffffu;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? ""))
            {
                c = s_crc[(c ^ b) & 0xff] ^ (c >> 8);
            }
            return (int)(c ^ 0xffffffffu);
        }

        private static uint[] MakeCrcTable()
        {
            uint[] t = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xedb88320u ^ (c >> 1) : c >> 1;
                t[i] = c;
            }
            return t;
        }

        // ---- parameters ----

        private Param Find(int hash, string name, AnimatorControllerParameterType type, bool create)
        {
            foreach (Param p in m_params)
            {
                if (p.hash != hash) continue;
                if (p.name == "" && name != null) p.name = name;
                return p;
            }
            if (!create) return null;
            // A parameter that has never been set is created on its first set and then listed by
            // parameters. Unity lists only the parameters the controller defines, and for an
            // unknown name it logs a warning and changes nothing.
            Param n = new Param { name = name ?? "", hash = hash, type = type };
            m_params.Add(n);
            return n;
        }

        private void Set(string name, AnimatorControllerParameterType type, float value)
        {
            Find(StringToHash(name), name, type, true).value = value;
        }

        private void Set(int id, AnimatorControllerParameterType type, float value)
        {
            Find(id, null, type, true).value = value;
        }

        private float Get(int id)
        {
            Param p = Find(id, null, 0, false);
            return p != null ? p.value : 0f;
        }

        public void SetFloat(string name, float value) { Set(name, AnimatorControllerParameterType.Float, value); }
        public float GetFloat(string name) { return Get(StringToHash(name)); }
        public float GetFloat(int id) { return Get(id); }
        public void SetInteger(string name, int value) { Set(name, AnimatorControllerParameterType.Int, value); }
        public int GetInteger(string name) { return (int)Get(StringToHash(name)); }
        public int GetInteger(int id) { return (int)Get(id); }
        public void SetBool(string name, bool value) { Set(name, AnimatorControllerParameterType.Bool, value ? 1f : 0f); }
        public void SetBool(int id, bool value) { Set(id, AnimatorControllerParameterType.Bool, value ? 1f : 0f); }
        public bool GetBool(string name) { return Get(StringToHash(name)) != 0f; }
        public void SetTrigger(string name) { Set(name, AnimatorControllerParameterType.Trigger, 1f); }
        public void ResetTrigger(string name) { Set(name, AnimatorControllerParameterType.Trigger, 0f); }

        // ---- states ----

        private AnimationClip ClipOf(int stateHash)
        {
            if (m_controller == null || stateHash == 0) return null;
            foreach (AnimationClip c in m_controller.animationClips)
            {
                if (c != null && StringToHash(c.name) == stateHash) return c;
            }
            return null;
        }

        private float LengthOf(int stateHash)
        {
            AnimationClip c = ClipOf(stateHash);
            return c != null && c.length > 0f ? c.length : 1f;
        }

        /// <summary>Back to the default state (the controller's first clip), at its start, with no transition.</summary>
        private void ResetState()
        {
            AnimationClip[] clips = m_controller != null ? m_controller.animationClips : new AnimationClip[0];
            m_state = clips.Length > 0 && clips[0] != null ? StringToHash(clips[0].name) : 0;
            m_time = 0f;
            m_inTransition = false;
        }

        private AnimatorStateInfo Info(int stateHash, float time)
        {
            AnimationClip c = ClipOf(stateHash);
            float len = LengthOf(stateHash);
            return new AnimatorStateInfo
            {
                shortNameHash = stateHash,
                fullPathHash = c != null ? StringToHash(BaseLayer + "." + c.name) : stateHash,
                length = len,
                loop = c != null && c.isLooping,
                normalizedTime = time / len,
            };
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            return Info(m_state, m_time);
        }

        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex)
        {
            return m_inTransition ? Info(m_next, m_nextTime) : default(AnimatorStateInfo);
        }

        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex)
        {
            AnimationClip c = ClipOf(m_state);
            if (c == null) return new AnimatorClipInfo[0];
            float w = m_inTransition && m_fadeLength > 0f ? 1f - Math.Min(1f, m_fade / m_fadeLength) : 1f;
            return new AnimatorClipInfo[] { new AnimatorClipInfo { clip = c, weight = w } };
        }

        public AnimatorClipInfo[] GetNextAnimatorClipInfo(int layerIndex)
        {
            AnimationClip c = m_inTransition ? ClipOf(m_next) : null;
            if (c == null) return new AnimatorClipInfo[0];
            float w = m_fadeLength > 0f ? Math.Min(1f, m_fade / m_fadeLength) : 1f;
            return new AnimatorClipInfo[] { new AnimatorClipInfo { clip = c, weight = w } };
        }

        public AnimatorTransitionInfo GetAnimatorTransitionInfo(int layerIndex)
        {
            if (!m_inTransition) return default(AnimatorTransitionInfo);
            return new AnimatorTransitionInfo { normalizedTime = m_fadeLength > 0f ? Math.Min(1f, m_fade / m_fadeLength) : 1f };
        }

        public bool IsInTransition(int layerIndex)
        {
            return m_inTransition;
        }

        public bool HasState(int layerIndex, int stateID)
        {
            return layerIndex == 0 && ClipOf(stateID) != null;
        }

        public string GetLayerName(int layerIndex)
        {
            return layerIndex == 0 ? BaseLayer : "";
        }

        public float GetLayerWeight(int layerIndex)
        {
            return layerIndex == 0 ? 1f : 0f;
        }

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            Play(StringToHash(stateName), layer, normalizedTime);
        }

        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            // An unknown state hash is taken as the current state here, and ClipOf then finds no
            // clip for it. Unity logs that the state could not be found and leaves the current
            // state unchanged.
            bool same = stateNameHash == m_state;
            m_state = stateNameHash;
            m_inTransition = false;
            if (!float.IsNegativeInfinity(normalizedTime)) m_time = normalizedTime * LengthOf(stateNameHash);
            else if (!same) m_time = 0f;
        }

        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity)
        {
            CrossFade(StringToHash(stateName), normalizedTransitionDuration, layer, normalizedTimeOffset);
        }

        /// <summary>Fades to the state over the given share of the current state's length.</summary>
        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity)
        {
            float offset = float.IsNegativeInfinity(normalizedTimeOffset) ? 0f : normalizedTimeOffset;
            float fade = normalizedTransitionDuration * LengthOf(m_state);
            if (fade <= 0f || stateHashName == m_state)
            {
                Play(stateHashName, layer, offset);
                return;
            }
            m_next = stateHashName;
            m_nextTime = offset * LengthOf(stateHashName);
            m_fade = 0f;
            m_fadeLength = fade;
            m_inTransition = true;
        }

        /// <summary>Advances the state (and a running cross-fade) by deltaTime at this animator's speed.</summary>
        public void Update(float deltaTime)
        {
            float dt = deltaTime * speed;
            m_time += dt;
            if (!m_inTransition) return;
            m_nextTime += dt;
            m_fade += dt;
            if (m_fade < m_fadeLength) return;
            m_state = m_next;
            m_time = m_nextTime;
            m_inTransition = false;
        }

        /// <summary>Parameters back to zero and the state back to the default.</summary>
        public void Rebind()
        {
            foreach (Param p in m_params) p.value = 0f;
            ResetState();
        }

        /// <summary>
        /// The body is empty here. In Unity, this sets the humanoid look-at IK weight while
        /// OnAnimatorIK runs.
        /// </summary>
        public void SetLookAtWeight(float weight)
        {
        }

        // ---- humanoid bones ----

        private static readonly Dictionary<HumanBodyBones, string[]> s_boneNames = new Dictionary<HumanBodyBones, string[]>
        {
            { HumanBodyBones.Hips, new[] { "Hips", "Pelvis" } },
            { HumanBodyBones.LeftUpperLeg, new[] { "LeftUpperLeg", "LeftUpLeg", "LeftThigh" } },
            { HumanBodyBones.RightUpperLeg, new[] { "RightUpperLeg", "RightUpLeg", "RightThigh" } },
            { HumanBodyBones.LeftLowerLeg, new[] { "LeftLowerLeg", "LeftLeg", "LeftCalf" } },
            { HumanBodyBones.RightLowerLeg, new[] { "RightLowerLeg", "RightLeg", "RightCalf" } },
            { HumanBodyBones.LeftFoot, new[] { "LeftFoot" } },
            { HumanBodyBones.RightFoot, new[] { "RightFoot" } },
            { HumanBodyBones.LeftToes, new[] { "LeftToes", "LeftToeBase" } },
            { HumanBodyBones.RightToes, new[] { "RightToes", "RightToeBase" } },
        };

        /// <summary>
        /// The transform the avatar maps the bone to; without a map entry, the first transform under the animator whose
        /// name ends with a usual name for that bone. Null for a rig that is not humanoid.
        /// </summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!isHuman) return null;
            string mapped;
            string[] names = avatar.m_humanBones.TryGetValue(humanBoneId, out mapped) ? new[] { mapped } : null;
            // Searching by name when the avatar has no entry for the bone is this stub's own
            // behaviour. Unity resolves bones only through the avatar's human mapping and returns
            // null for a bone that is not mapped.
            if (names == null && !s_boneNames.TryGetValue(humanBoneId, out names)) return null;
            foreach (string n in names)
            {
                foreach (Transform t in GetComponentsInChildren<Transform>(true))
                {
                    if (mapped != null ? t.name == n : t.name.EndsWith(n, StringComparison.OrdinalIgnoreCase)) return t;
                }
            }
            return null;
        }
    }
}
