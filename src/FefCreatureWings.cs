using HarmonyLib;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

namespace FairyRace {

// A winged creature's visual may carry TWO wing pieces: '..._Wings' (spread) and
// '..._WingsFold' (tucked). Exactly one is shown at a time, picked by name:
// flying = Spread, walking = Fold. The animator cross-fades between the two states
// so the change never reads as a pop.
[DefaultExecutionOrder(10001)]
public class FefCreatureWings : MonoBehaviour {
    /// <summary>
    /// Attach pairs this with Fold by renderer name, and Swap keeps exactly one of the two enabled.
    /// </summary>
    public SkinnedMeshRenderer Spread;
    public SkinnedMeshRenderer Fold;
    public float W; // 0 folded ... 1 spread; driven by MoveTowards below
    public const float BlendSeconds = 0.3f;
    // Test hook: 1 force-open / 0 force-closed / -1 normal air test.
    public static int Force = -1;
    Character m_ch;
    Animator m_anim;

    // Pair up the kept wing pieces BY RENDERER NAME, never by order.
    // Returns "" when there are no two-piece wings (plain wingless bearer).
    public static string Attach(GameObject visual, Character ch,
        IEnumerable<SkinnedMeshRenderer> kept) {
        // Null entries are dropped first, so the name tests below never touch a missing renderer.
        List<SkinnedMeshRenderer> list = kept
            .Where(r => r != null).ToList();
        // Ordinal EndsWith keeps the names apart, since "_WingsFold" does not end in "_Wings". If
        // a name repeats, the first match wins.
        SkinnedMeshRenderer spread = list.FirstOrDefault(r => r.name.EndsWith("_Wings", System.StringComparison.Ordinal));
        SkinnedMeshRenderer fold = list.FirstOrDefault(r => r.name.EndsWith("_WingsFold", System.StringComparison.Ordinal));
        if (spread == null || fold == null) {
            // A lone piece of either name means a broken prefab - say so rather than
            // silently shipping a wingless-looking creature.
            return (spread == null && fold == null)
                ? "" : "wing pieces incomplete (spread " + (spread != null) + ", fold " + (fold != null) + ")";
        }
        // An existing component is reused, so attaching again does not stack a second driver.
        FefCreatureWings w = visual.GetComponent<FefCreatureWings>()
            ?? visual.AddComponent<FefCreatureWings>();
        w.Spread = spread; w.Fold = fold;
        // Starts folded. The first LateUpdate then eases toward the real flight state.
        w.W = 0f;
        w.Swap();
        return "two-piece wings (fold " + fold.name + ", spread " + spread.name + ")";
    }

    public bool Open {
        get {
            // Force 0 or 1 overrides the air test. Any negative value falls through to it.
            if (Force >= 0) return Force == 1;
            if (m_ch == null) m_ch = GetComponentInParent<Character>();
            return m_ch != null && (m_ch.IsFlying() || FefHippoFlight.Airborne(m_ch));
        }
    }
    public bool FoldShown { get { return Fold != null && Fold.enabled; } }
    public bool SpreadShown { get { return Spread != null && Spread.enabled; } }

    // Drive the creature's own animation poses: spread on takeoff, fold on landing -
    // and CrossFade between the two states so the motion BLENDS instead of snapping.
    // The renderer swap below still applies when there is no animator.
    static readonly int SpreadState = Animator.StringToHash("WingsSpread");
    static readonly int LocoState = Animator.StringToHash("Locomotion");
    int m_lastState = -1; // last animation state written, so we animate only on change
    void PlayState(bool open) {
        int s = open ? 1 : 0;
        // Starting at -1 means the first call always tries a crossfade. After that, repeated calls
        // with the same pose do nothing.
        if (m_lastState == s) return;
        m_lastState = s;
        if (m_anim == null) m_anim = GetComponent<Animator>() ?? GetComponentInChildren<Animator>(true);
        // Animators without a "WingsSpread" state are left alone, and only the renderer swap
        // happens.
        if (m_anim == null || !m_anim.isActiveAndEnabled || !m_anim.HasState(0, SpreadState)) return;
        m_anim.CrossFade(open ? SpreadState : LocoState, 0.25f, 0); // BLENDED change of state
    }

    void Swap() {
        // Spread shows as soon as W passes 0.02. At 60 fps a step is about 0.056, so takeoff shows
        // spread on the first frame, while landing keeps it until W has nearly reached 0, about
        // 0.29 s.
        bool o = W > 0.02f;
        PlayState(o);
        if (Fold != null) Fold.enabled = !o;
        if (Spread != null) Spread.enabled = o;
    }
    // Instant settle on the current flight state.
    public void Snap() { W = Open ? 1f : 0f; Swap(); }

    // W eases toward the flight state over BlendSeconds.
    void LateUpdate() {
        // The step is deltaTime / 0.3, so a full 0-to-1 change takes 0.3 s whatever the frame
        // rate. The execution order of 10001 makes this LateUpdate run after lower-ordered
        // scripts, so its enabled flags are the last written each frame.
        W = Mathf.MoveTowards(W, Open ? 1f : 0f, Time.deltaTime / BlendSeconds);
        Swap();
    }
}
}
