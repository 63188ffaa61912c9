using System.Linq;
using UnityEngine;
using Jotunn.Entities;
using Jotunn.Managers;

namespace FairyRace
{
    /// <summary>
    /// A downed fairy that poses itself.
    /// </summary>
    public class FefCorpse : MonoBehaviour
    {
        public string ClipName;
        public const float SinkSeconds = 1.5f;
        public float VanillaMass;

        public float Played => Time.time - m_t0;

        // everything before this instant is the downing; everything after it is
        // the corpse holding still
        public bool Frozen => m_clip == null || Played >= m_clip.length;

        public AnimationClip Clip => m_clip;
        public bool Ragdolled => m_rag;
        public GameObject Model => m_model;

        // captured the instant the Character frees its body joints, which is
        // the beginning of the make-or-break frames
        private bool m_rag;
        public FefCorpseRagdoll.State RagState;

        private void Awake()
        {
            // Taken in Awake, before Start runs, so the state is read the moment the corpse is
            // spawned.
            m_rag = FefCorpseRagdoll.Capture(this);
        }

        private void FixedUpdate()
        {
            if(m_rag)
                FefCorpseRagdoll.Tick(this, RagState, Played);
        }

        private AnimationClip m_clip;
        private GameObject m_model;
        private float m_t0;
        private float m_sinkDepth;
        private Vector3 m_basePos;

        private void Start()
        {
            m_t0 = Time.time;

            // the player was upright and walking: its body is a physics ragdoll
            if(m_rag)
            {
                // A successful build returns before the model, clip and sink depth are set, so
                // LateUpdate neither samples nor sinks this corpse.
                if(FefCorpseRagdoll.Build(this))
                    return;
                m_rag = false;    // no usable joints, so back to the clip
            }

            Animator anim = GetComponentInChildren<Animator>(true);
            // Falls back from the Animator's object to the first child, then to the corpse itself,
            // so m_model is never null past this point.
            m_model = anim != null ? anim.gameObject
                    : (transform.childCount > 0 ? transform.GetChild(0).gameObject : gameObject);
            // May be null. Frozen is then true from the first frame, and only the sink runs.
            m_clip = FindClip(anim, ClipName);

            // nothing may run during the clip but our own sampling
            if(anim != null)
                anim.enabled = false;

            // The vanilla corpses are ground-level props that do nothing, which
            // is what makes them look glued: the model sits high against the
            // ragdoll's root. Ours stands in the ground, so it sinks by the last
            // part of its life and is gone at the end of it.
            float height = FefCreatureModels.WorldHeight(m_model);
            // At least 0.3 m: a 2 m model sinks 1.2 m, and a 0.4 m one sinks 0.3 m rather than
            // 0.24 m.
            m_sinkDepth = Mathf.Max(0.3f, height * 0.6f);
            // Taken before the first sample. The sink writes base minus depth, so during the sink
            // any localPosition the clip sets on the model itself is overwritten.
            m_basePos = m_model.transform.localPosition;

            // no need to wait a rendered frame: the clip is ours and deterministic
            if(m_clip != null)
                m_clip.SampleAnimation(m_model, 0f);
        }

        public static AnimationClip FindClip(Animator anim, string name)
        {
            // A missing Animator or controller gives an empty list, and so a null result.
            AnimationClip[] clips = anim != null && anim.runtimeAnimatorController != null
                ? anim.runtimeAnimatorController.animationClips : new AnimationClip[0];
            // An exact name wins. Otherwise it takes the first clip named Death or ending in
            // _Death, in controller order.
            return clips.FirstOrDefault(c => c != null && c.name == name)
                ?? clips.FirstOrDefault(c => c != null && (c.name == "Death" || c.name.EndsWith("_Death")));
        }

        private void LateUpdate()
        {
            // a real ragdoll poses itself, and a generated body declares no clip
            if(m_rag || m_model == null)
                return;

            float t = Played;
            if(m_clip != null)
                m_clip.SampleAnimation(m_model, Mathf.Min(t, m_clip.length));

            // With the default Ttl of 8, the sink runs from 6.5 s to 8 s.
            float sinkAt = Ttl - SinkSeconds;
            if(t > sinkAt)
            {
                // Squaring f eases the sink in: halfway through, the model is down a quarter of
                // m_sinkDepth. A lossy scale of 2 turns a 1.2 m world depth into 0.6 local units,
                // and the 0.01 floor keeps a zero scale from dividing by zero.
                float f = Mathf.Clamp01((t - sinkAt) / SinkSeconds);
                // the sink is in the corpse's own numbers, so the parent's scale
                // has to come back off
                m_model.transform.localPosition = m_basePos
                    - Vector3.up * (m_sinkDepth * f * f / Mathf.Max(0.01f, transform.lossyScale.y));
            }
        }

        // --- building the corpses -------------------------------------------

        // the Ragdoll is what Character.OnDeath instantiates with the animation
        // switched off, and the only reason a death looked like a prop was that
        // its body was never visible

        public static bool Rig(GameObject prefab, string id, Transform visualRoot)
        {
            // Any exception is logged and recorded in Problems, and the call reports false.
            try
            {
                var ch = prefab.GetComponent<Character>();

                // Vanilla mobs die through their own ragdoll, and Splitdeath's
                // ghosts and FEF's raptor set no death effects at all, so borrow
                // the boars' ragdoll rather than fall back to a prop
                var death = ch != null ? ch.m_deathEffects?.m_effectPrefabs : null;
                // The first death effect whose prefab carries a Ragdoll is the one redirected
                // below.
                var rd = death?.FirstOrDefault(fx => fx?.m_prefab != null
                                                && fx.m_prefab.GetComponent<Ragdoll>() != null);
                if(rd == null)
                {
                    var borrowed = PrefabManager.Instance.GetPrefab("boar_ragdoll");
                    // Borrowing needs a Character to append the effect to.
                    if(ch == null || borrowed == null)
                    {
                        Problems.Add(id + ": no ragdoll death effect and no boar_ragdoll to borrow");
                        return false;
                    }
                    rd = new EffectList.EffectData { m_prefab = borrowed, m_enabled = true };
                    // Appended, so the creature's other death effects still play.
                    ch.m_deathEffects.m_effectPrefabs = (death ?? new EffectList.EffectData[0])
                                                        .Concat(new[] { rd }).ToArray();
                }

                string name = "FEF_Corpse_" + id;
                // An existing corpse prefab is reused, so a second Rig for the same id only
                // redirects the effect and adds nothing to Built.
                var corpse = PrefabManager.Instance.GetPrefab(name);
                if(corpse == null)
                {
                    corpse = PrefabManager.Instance.CreateClonedPrefab(name, rd.m_prefab);
                    if(corpse == null)
                    {
                        Problems.Add(id + ": couldn't clone " + rd.m_prefab.name);
                        return false;
                    }

                    // Summed from the source prefab, whose bodies the clone loses below.
                    float mass = rd.m_prefab.GetComponentsInChildren<Rigidbody>(true).Sum(r => r.mass);

                    // a death effect is usually a prefab for some other mob's corpse
                    // child ragdoll, so keep none of its far parts
                    foreach(var c in corpse.transform.Cast<Transform>().ToList())
                        Object.DestroyImmediate(c.gameObject);
                    // Joints go before Rigidbodies, as Unity will not remove a Rigidbody that a
                    // Joint still requires. DestroyImmediate strips the clone before it is
                    // registered below.
                    foreach(var j in corpse.GetComponents<Joint>())
                        Object.DestroyImmediate(j);
                    foreach(var r in corpse.GetComponents<Rigidbody>())
                        Object.DestroyImmediate(r);
                    foreach(var c in corpse.GetComponents<Collider>())
                        Object.DestroyImmediate(c);
                    foreach(var le in corpse.GetComponents<LevelEffects>())
                        Object.DestroyImmediate(le);

                    // Parented without keeping world position, then given the visual root's own
                    // local transform.
                    var vis = Object.Instantiate(visualRoot.gameObject, corpse.transform, false);
                    vis.name = "Visual";
                    vis.transform.localPosition = visualRoot.localPosition;
                    vis.transform.localRotation = visualRoot.localRotation;
                    vis.transform.localScale    = visualRoot.localScale;
                    // Every script is stripped from the copy, so none of the live creature's
                    // behaviour runs on the corpse.
                    foreach(var m in vis.GetComponentsInChildren<MonoBehaviour>(true))
                        Object.DestroyImmediate(m);
                    foreach(var c in vis.GetComponentsInChildren<Collider>(true))
                        Object.DestroyImmediate(c);
                    foreach(var r in vis.GetComponentsInChildren<Rigidbody>(true))
                        Object.DestroyImmediate(r);
                    // Particle systems go with their whole GameObject.
                    foreach(var p in vis.GetComponentsInChildren<ParticleSystem>(true))
                        Object.DestroyImmediate(p.gameObject);

                    var rrag = corpse.GetComponent<Ragdoll>();
                    // Null if the visual has no skinned mesh.
                    var check = vis.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault();
                    rrag.m_mainModel = check;
                    rrag.m_lootSpawnJoint = null;

                    var remover = corpse.AddComponent<FefCorpse>();
                    remover.VanillaMass = mass;
                    // show the whole pose, then linger so the corpse reads as a
                    // thing rather than as the pose passing through
                    var clip = FindClip(vis.GetComponentInChildren<Animator>(true), "Death");
                    // The whole clip plus at least 4 s: a 2.5 s clip with a vanilla ttl of 3 gives
                    // 6.5 s, sinking from 5 s.
                    remover.Ttl = (clip != null ? clip.length : 0f) + Mathf.Max(4f, rrag.m_ttl);
                    // The Ragdoll's own ttl is set to match, so its timer and the sink run to the
                    // same end.
                    rrag.m_ttl = remover.Ttl;
                    // The clip's real name is stored, so FindClip in Start finds it by exact
                    // match.
                    remover.ClipName = clip != null ? clip.name : "Death";
                    // Bounds are recalculated each frame, so the posed body isn't culled by its
                    // bind-pose bounds.
                    foreach(var check2 in vis.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                        check2.updateWhenOffscreen = true;

                    PrefabManager.Instance.AddPrefab(new CustomPrefab(corpse, false));
                    Built.Add(id + " (" + rd.m_prefab.name + ", ttl " + remover.Ttl.ToString("0.#")
                              + " s, clip " + (clip != null ? clip.name : "none") + ")");
                }

                // Redirected on every call, including when the prefab already existed.
                rd.m_prefab = corpse;
                rd.m_enabled = true;
                return true;
            }
            catch(System.Exception e)
            {
                Problems.Add(id + ": " + e.GetType().Name + " " + e.Message);
                Jotunn.Logger.LogWarning("FefCorpse: " + id + ": " + e);
                return false;
            }
        }

        /// <summary>
        /// Static and appended to by every Rig call. Nothing here clears them.
        /// </summary>
        public static readonly System.Collections.Generic.List<string> Built = new System.Collections.Generic.List<string>();
        public static readonly System.Collections.Generic.List<string> Problems = new System.Collections.Generic.List<string>();

        /// <summary>
        /// Only a fallback: Rig always sets it on the corpses it builds.
        /// </summary>
        public float Ttl = 8f;
    }
}
