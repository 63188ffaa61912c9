using UnityEngine;

namespace FairyRace;

/// <summary>Forced movement: every push on a character goes through Push, which sends it by RPC to the
/// machine that owns the character, where Apply turns it into a capped positional slide, so the
/// displacement is replicated.</summary>
public static class FefForcedMove
{
    public const string Rpc = "FEF_ForcedMove";

    public static void RegisterRpcs()
    {
        if (ZRoutedRpc.instance == null) return;
        // A second registration throws ArgumentException, which is swallowed so this can be called
        // more than once.
        try { ZRoutedRpc.instance.Register<ZDOID, Vector3>(Rpc, OnPush); }
        catch (System.ArgumentException) { /* already registered */ }
    }

    /// <summary>Apply a push to a rigidbody wherever its character is simulated: a body without a
    /// character gets the velocity change directly; a character is flagged pushed and the push is applied
    /// here when owned locally, otherwise sent to its owner.</summary>
    public static void Push(Rigidbody rb, Vector3 velocityChange)
    {
        if (rb == null) return;
        var c = rb.GetComponent<Character>();
        if (c == null) { rb.AddForce(velocityChange, ForceMode.VelocityChange); return; }
        FefCombatPlus.MarkPushed(c);
        var nview = c.m_nview;
        // The push is applied here when there is no valid network view, this machine owns the
        // character, or there is no routed RPC.
        if (nview == null || !nview.IsValid() || nview.IsOwner() || ZRoutedRpc.instance == null)
        { Apply(c, velocityChange); return; }
        ZRoutedRpc.instance.InvokeRoutedRPC(nview.GetZDO().GetOwner(), Rpc, c.GetZDOID(), velocityChange);
    }

    /// <summary>Owner side of every forced movement: the horizontal velocity change becomes a positional
    /// slide capped at 7 m, and an upward component adds a small, capped vertical velocity.</summary>
    public static void Apply(Character c, Vector3 v)
    {
        FefCombatPlus.MarkPushed(c);
        var hv = new Vector3(v.x, 0f, v.z);
        // The slide is 0.32 m per unit of horizontal change, so 10 gives 3.2 m, and the 7 m cap is
        // reached near 21.9. Slides of 0.2 m or less are skipped.
        float dist = Mathf.Min(7f, hv.magnitude * 0.32f);
        if (dist > 0.2f) FefSlide.Begin(c, hv.normalized * dist, 0.35f);
        var rb = c.GetComponent<Rigidbody>();
        // Only upward change is kept, capped at 4; downward change is dropped.
        if (rb != null && v.y > 0f) rb.AddForce(Vector3.up * Mathf.Min(v.y, 4f), ForceMode.VelocityChange);
    }

    private static void OnPush(long sender, ZDOID id, Vector3 v)
    {
        var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
        var c = go != null ? go.GetComponent<Character>() : null;
        // Ownership may have moved while the RPC was in flight, so only the current owner applies
        // the push.
        if (c == null || c.m_nview == null || !c.m_nview.IsOwner()) return;
        Apply(c, v);
    }
}

/// <summary>Swept positional slide: the offset is spread evenly over the given time, each FixedUpdate
/// step sphere-casts ahead so the slide stops at walls and terrain, and the position is written until
/// the time is spent.</summary>
public class FefSlide : MonoBehaviour
{
    private static int s_mask = -1;
    private Vector3 m_vel;
    private float m_left;
    private Character m_c;
    public static float LastDistance;

    public static void Begin(Character c, Vector3 offset, float seconds)
    {
        if (c == null) return;
        var sl = c.GetComponent<FefSlide>() ?? c.gameObject.AddComponent<FefSlide>();
        sl.m_c = c;
        // The 0.05 s floor prevents division by zero, while m_left keeps the raw seconds, so a
        // zero or negative time ends the slide on the next step. Calling Begin again replaces any
        // running slide.
        sl.m_vel = offset / Mathf.Max(0.05f, seconds);
        sl.m_left = seconds;
        sl.enabled = true;
        // The distance is static, so it tracks only the most recently started slide.
        LastDistance = 0f;
    }

    private void FixedUpdate()
    {
        if (m_c == null || m_left <= 0f) { enabled = false; return; }
        if (s_mask < 0) s_mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        // The last step is shortened to the remaining time, so the total movement equals the
        // offset.
        float dt = Mathf.Min(Time.fixedDeltaTime, m_left);
        m_left -= dt;
        var step = m_vel * dt;
        float r = Mathf.Clamp(m_c.GetRadius() * 0.8f, 0.2f, 1.2f);
        // The cast starts r + 0.4 m above the position and ignores hits on the character's own
        // body. Any other hit cancels the rest of the slide.
        if (Physics.SphereCast(m_c.transform.position + Vector3.up * (r + 0.4f), r, step.normalized,
            out var hit, step.magnitude + 0.05f, s_mask) && hit.collider != null && hit.collider.attachedRigidbody != m_c.m_body)
        { m_left = 0f; enabled = false; return; }
        var rb = m_c.m_body;
        if (rb != null) rb.position += step;
        m_c.transform.position += step;
        LastDistance += step.magnitude;
        FefCombatPlus.MarkPushed(m_c);
    }
}
