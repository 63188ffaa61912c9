using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
namespace FairyRace
{
/// <summary>The Imp / Quasit / Pseudodragon / Sprite familiar of a Chain warlock strikes the nearest alerted enemy within 12 m of the warlock every 6 s. Damage scales with character
/// level and is doubled by Voice of the Chain Master; a failed CON save poisons the target or puts it to sleep. The imp, quasit and sprite hide while the warlock crouches.</summary>
public static class FefChainFamiliar
{
    public static int Strikes;
    public static bool TestForceFail;
    /// <summary>
    /// Shared by every familiar and starts at zero, so the first local tick strikes at once and one
    /// 6 s cooldown covers all of them.
    /// </summary>
    private static float s_next;
    public static bool IsChainForm(string form) => form == "imp" || form == "quasit" || form == "pseudodragon" || form == "sprite";
    private static bool Hides(string form) => form == "imp" || form == "quasit" || form == "sprite";

    /// <summary>Tints every renderer of a familiar model with the form's colour.</summary>
    public static void Dress(UnityEngine.GameObject model, FairyFamiliar.FormDef def)
    {
        // Without a tint the model keeps its own colours.
        if (model == null || !def.Tint.HasValue) return;
        // One block is reused: GetPropertyBlock refills it from each renderer, so that renderer's
        // other overrides survive and no material is instanced.
        MaterialPropertyBlock mb = new MaterialPropertyBlock();
        foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true)) { r.GetPropertyBlock(mb); mb.SetColor("_Color", def.Tint.Value); r.SetPropertyBlock(mb); }
    }

    /// <summary>Chain stealth: while the warlock crouches the hidden forms disappear; for the local player the familiar also strikes a creature every 6 s.</summary>
    public static void Tick(Player p, UnityEngine.GameObject model, string form)
    {
        if (p == null || model == null || !IsChainForm(form)) return;
        bool chain = FefClassFeatures.Pact(p) == "Chain";
        bool invisible = chain && Hides(form) && p.IsCrouching();
        // Only renderers whose state differs are written. Outside the Chain pact, or for the
        // pseudodragon, invisible is false, so the model is shown again.
        foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true)) if (r.enabled == invisible) r.enabled = !invisible;
        // Visibility runs for every player's familiar, but strikes only for the local player's.
        if (!chain || p != Player.m_localPlayer || Time.time < s_next) return;
        // The cooldown restarts even when no target is found, so an empty search waits another 6
        // s.
        s_next = Time.time + 6f;
        Strike(p, model, form, null);        // the familiar engages an alerted enemy within 12 m of the warlock
    }

    /// <summary>The familiar's strike (auto range strike, or the Chain command): damage by character level (Voice magnifier), DC 10/11 CON save — failure poisons the target (imp, quasit)
    /// or puts it to sleep (pseudodragon, sprite).</summary>
    public static string Strike(Player p, UnityEngine.GameObject model, string form, Character target)
    {
        if (target == null)
        {
            List<Character> all = Character.GetAllCharacters();
            // Range is measured from the warlock, not the familiar. A creature without base AI
            // counts as not alerted, and the nearest match wins.
            target = all.Where(c => c != null && !c.IsPlayer() && !c.IsDead() && !c.IsTamed() && BaseAI.IsEnemy(p, c) && Vector3.Distance(c.transform.position, p.transform.position) < 12f && (c.GetBaseAI()?.IsAlerted() ?? false))
                .OrderBy(c => Vector3.Distance(c.transform.position, p.transform.position)).FirstOrDefault();
        }
        if (target == null) return null;
        int level = Mathf.Max(1, PlayerLevel.Level(p));
        // This is float division: level 10 gives 1 + 10/5 = 3, or 6 with Voice, and level 1 gives
        // 1.2.
        float mult = 1f + level / 5f;
        if (FefClassFeatures.HasInvocation(p, "VoiceOfTheChainMaster")) mult *= 2f;
        Cond via = form == "imp" || form == "quasit" ? Cond.Poisoned : Cond.Unconscious;
        HitData hit = new HitData();
        hit.m_point = target.GetCenterPoint();
        hit.m_dir = (target.transform.position - p.transform.position).normalized;
        hit.SetAttacker(p);
        int dc = form == "imp" || form == "pseudodragon" ? 11 : 10;
        // The int overload excludes the maximum, so this is 1 to 4.
        float roll = UnityEngine.Random.Range(1, 5);
        // The quasit slashes d4+3; the imp pierces d4+3, the pseudodragon d4+2 and the sprite d4.
        // An imp rolling 2 at mult 3 deals (2+3)*3 = 15.
        if (form == "quasit") hit.m_damage.m_slash = (roll + 3f) * mult;
        else hit.m_damage.m_pierce = (roll + (form == "sprite" ? 0f : form == "pseudodragon" ? 2f : 3f)) * mult;
        // With TestForceFail the save is never rolled and always counts as failed.
        bool saved = !TestForceFail && FefSaves.Creature(target, Abil.CON, dc, false, NameOf(form), out _);
        // Only the imp gets this: 3 to 18 times half the multiplier, so 10 at mult 3 gives 15.
        if (!saved && form == "imp") hit.m_damage.m_poison = UnityEngine.Random.Range(3, 19) * mult * 0.5f;  // the inflicted poison's immediate bite
        target.Damage(hit);
        // Damage lands first, so a killed target gets no condition. Sleep lasts 6 s and poison 30
        // s.
        if (!saved && !target.IsDead()) FefCond.Apply(target, via, via == Cond.Unconscious ? 6f : 30f, dc, Abil.CON);
        if (model != null) model.transform.position = target.transform.position - hit.m_dir * 0.8f;   // the small familiar darts in
        // Counts only strikes that found a target.
        ++Strikes;
        string targetName = Localization.instance != null ? Localization.instance.Localize(target.m_name) : target.m_name;
        // The shown total includes the imp's poison damage.
        LastStrike = "Your " + NameOf(form).ToLowerInvariant() + " " + (form == "sprite" ? "shoots" : form == "quasit" ? "claws" : "stings") + " the " + targetName + " (" + hit.GetTotalDamage().ToString("0") +
            ")" + (saved ? "" : via == Cond.Unconscious ? " - it falls asleep!" : " - it's poisoned!");
        FefDiceLog.Add(LastStrike);
        return LastStrike;
    }
    private static string NameOf(string form) => FairyFamiliar.NameOf(form);
    public static string LastStrike = "";
}
}
