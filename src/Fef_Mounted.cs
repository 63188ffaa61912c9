using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FairyRace;

/// <summary>5e mounted combat for Valheim's riding lox: attacking with a melee weapon while
/// riding strikes the foe in front of you from the saddle instead of throwing you out of it
/// (bows, crossbows and staffs still dismount, as before). Climbing on takes an Animal
/// Handling check (DC 10; a failure hops you back off). A heavy hit while riding needs a
/// Dexterity save DC 10 or you fall off, and you fall prone if your mount dies under you.</summary>
public static class FefMounted
{
    public static bool Mounted;
    static bool s_was;
    static float s_next;
    public static string Last = "";
    public static ConfigEntry<bool> SaddleStrikes;
    public static ConfigEntry<bool> DismountRules;
    public static int TestRoll = -1;
    static Character s_mount;
    static float s_nextStrike;
    public static string LastStrike = "";
    public static int Strikes, Throws;

    public static void Init(ConfigFile cfg)
    {
        SaddleStrikes = cfg.Bind("2 Rules", "SaddleStrikes", true, FairyRacePlugin.AdminOnly("Attacking with a melee weapon while riding a lox strikes the nearest foe in front of you instead of throwing you out of the saddle (vanilla). Bows, crossbows and staffs still dismount you."));
        DismountRules = cfg.Bind("2 Rules", "DismountRules", true, FairyRacePlugin.AdminOnly("5e mounted rules: a heavy hit while riding needs a DC 10 Dexterity save or you fall off (prone 2 s), and you fall prone if your mount dies under you."));
    }

    public static void Tick(Player p)
    {
        if (p == null || Time.time < s_next) return;
        s_next = Time.time + 0.5f;
        bool now = p.IsRiding();
        // A failed check has already put the rider back down: no mount to fall from.
        if (now && !s_was) { OnMount(p); now = p.IsRiding(); }
        // The mount is noted while riding, so once the player is down it can be checked whether
        // the mount died.
        if (now) s_mount = MountOf(p);
        if (!now && s_was)
        {
            // The lox died under you.
            if ((s_mount == null || s_mount.IsDead()) && DismountRules != null && DismountRules.Value && !p.IsDead()) { Throw(p, "Your mount goes down and you hit the ground."); }
            s_mount = null;
        }
        s_was = now; Mounted = now;
    }

    public static Character MountOf(Player p)
    {
        try { var d = p?.GetDoodadController(); return (d as Sadle)?.GetCharacter(); }
        catch { return null; }
    }

    public static void Throw(Player p, string why)
    {
        if (p == null) return;
        try { if (p.IsRiding()) p.StopDoodadControl(); } catch { }
        try { FefCond.Apply(p, Cond.Prone, 2f); } catch { }
        Throws++;
        Last = why;
        p.Message(MessageHud.MessageType.Center, FefLoc.L(why));
    }

    /// <summary>A melee weapon you can swing from a saddle (not a bow, crossbow or
    /// staff).</summary>
    public static bool SaddleWeapon(ItemDrop.ItemData w)
    {
        if (w?.m_shared == null) return false;
        var a = w.m_shared.m_attack;
        if (a == null || a.m_attackType == Attack.AttackType.Projectile || a.m_attackType == Attack.AttackType.TriggerProjectile || a.m_attackType == Attack.AttackType.None) return false;
        var t = w.m_shared.m_skillType;
        // Staffs are shut out by their magic skill, so a staff that swings in melee still
        // dismounts.
        return t != Skills.SkillType.Bows && t != Skills.SkillType.Crossbows && t != Skills.SkillType.ElementalMagic && t != Skills.SkillType.BloodMagic;
    }

    public static float Reach(ItemDrop.ItemData w)
    {
        float r = Mathf.Max(1.5f, w?.m_shared?.m_attack?.m_attackRange ?? 1.5f);
        // Reach is the weapon's range with a floor of 1.5 m, plus 1.5 m: a 2 m spear reaches 3.5
        // m.
        return r + 1.5f;
    }

    /// <summary>The nearest real enemy right where the rider is pointing, within the
    /// weapon's reach and a 70 degree cone either side.</summary>
    public static Character StrikeTarget(Player p, float reach)
    {
        if (p == null) return null;
        var mount = MountOf(p);
        Vector3 look = p.GetLookDir(); look.y = 0f;
        if (look.sqrMagnitude < 0.01f) look = p.transform.forward;
        look.Normalize();
        Character best = null;
        float bd = float.MaxValue;
        foreach (var c in Character.GetAllCharacters())
        {
            if (c == null || c == p || c == mount || c.IsDead() || c.IsTamed()) continue;
            if (!BaseAI.IsEnemy(p, c)) continue;
            Vector3 to = c.GetCenterPoint() - p.transform.position;
            // Distance is flat, to the target's edge, so large foes can be struck from farther
            // away; the height gap is allowed 2 m more than the reach.
            float dist = new Vector2(to.x, to.z).magnitude - c.GetRadius();
            if (dist > reach || Mathf.Abs(to.y) > reach + 2f) continue;
            Vector3 flat = new(to.x, 0f, to.z);
            // A target nearly straight overhead has no flat direction and skips the cone test.
            if (flat.sqrMagnitude > 0.01f && Vector3.Angle(look, flat) > 70f) continue;
            if (dist < bd) { bd = dist; best = c; }
        }
        return best;
    }

    /// <summary>A hit on a rider: heavy enough to stagger means a mounted save. (Called
    /// from the Character.ApplyDamage postfix when the local player takes a blow.)</summary>
    public static void OnRiderHit(Player p, HitData hit)
    {
        if (p == null || hit == null || DismountRules == null || !DismountRules.Value || !p.IsRiding() || p.IsDead()) return;
        // A hit is heavy at 15% of max health or a push force of 60 or more; with 200 max health
        // that is 30 damage.
        bool heavy = hit.GetTotalDamage() >= p.GetMaxHealth() * 0.15f || hit.m_pushForce >= 60f;
        if (!heavy) return;
        if (FefSaves.PlayerSave(p, Abil.DEX, 10, false, "Stay in the saddle", out string roll))
        { Last = "You keep your seat (" + roll + ")."; p.Message(MessageHud.MessageType.TopLeft, FefLoc.L(Last)); }
        else Throw(p, "The blow knocks you out of the saddle (" + roll + ").");
    }

    /// <summary>Mounting a lox and holding on: an Animal Handling check (DC 10, Ranger +1).
    /// A failure hops you back off. Called once, the frame you mount.</summary>
    public static bool OnMount(Player p)
    {
        bool pass;
        string roll;
        if (TestRoll >= 0) { pass = TestRoll >= 10; roll = "Animal Handling " + TestRoll + " vs DC 10"; }
        else pass = FefSkills.Check(p, Skill.AnimalHandling, 10, "Mounting", out roll, (PlayerClass.Get(p) == "Ranger") ? 1 : 0);
        if (pass) { Last = "Your mount settles under you (" + roll + ")."; p.Message(MessageHud.MessageType.TopLeft, FefLoc.L(Last)); return true; }
        Last = "The lox balks and you slide off (" + roll + ").";
        p.Message(MessageHud.MessageType.Center, FefLoc.L(Last));
        // With a test roll set, the failed rider stays on, so tests can keep riding.
        if (TestRoll < 0) { try { p.StopDoodadControl(); } catch { } }
        return false;
    }

    public static bool TryStrike(Player p, bool secondary)
    {
        if (p == null || SaddleStrikes == null || !SaddleStrikes.Value || !p.IsRiding()) return false;
        var w = p.GetCurrentWeapon();
        if (!SaddleWeapon(w)) return false;
        // Inside the cooldown the input is still claimed, so a held button can't fall through to
        // the dismount.
        if (Time.time < s_nextStrike) return true;   // still swinging: eat the input
        var a = secondary && w.HaveSecondaryAttack() ? w.m_shared.m_secondaryAttack : w.m_shared.m_attack;
        float cost = a?.m_attackStamina ?? 10f;
        // Too little stamina still claims the input and waits half a second before the next try.
        if (!p.HaveStamina(cost)) { p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Not enough stamina to strike.")); s_nextStrike = Time.time + 0.5f; return true; }
        s_nextStrike = Time.time + (secondary ? 1.6f : 1.1f);
        var target = StrikeTarget(p, Reach(w));
        // Stamina is spent even when nothing is hit.
        p.UseStamina(cost);
        if (target == null) { LastStrike = "a swing at nothing"; return true; }
        var hit = StrikeHit(p, w, target, secondary);
        try { w.m_shared.m_hitEffect.Create(hit.m_point, Quaternion.LookRotation(-hit.m_dir), null); } catch { }
        target.Damage(hit);
        p.RaiseSkill(w.m_shared.m_skillType, 1f);
        Strikes++;
        LastStrike = (w.m_shared.m_name ?? "weapon") + " -> " + target.m_name;
        return true;
    }

    public static HitData StrikeHit(Player p, ItemDrop.ItemData w, Character target, bool secondary)
    {
        var s = w.m_shared;
        var a = secondary && w.HaveSecondaryAttack() ? s.m_secondaryAttack : s.m_attack;
        var hit = new HitData { m_damage = w.GetDamage() };
        // The attack multiplier has a floor of 0.1, so an attack set to zero still does some
        // damage.
        hit.m_damage.Modify(Mathf.Max(0.1f, a.m_damageMultiplier));
        hit.m_damage.Modify(p.GetRandomSkillFactor(s.m_skillType));
        hit.m_toolTier = (short)s.m_toolTier;
        hit.m_pushForce = s.m_attackForce * Mathf.Max(0.1f, a.m_forceMultiplier);
        hit.m_backstabBonus = s.m_backstabBonus;
        hit.m_staggerMultiplier = a.m_staggerMultiplier;
        hit.m_skill = s.m_skillType;
        hit.m_skillRaiseAmount = a.m_raiseSkillAmount;
        hit.m_blockable = s.m_blockable;
        hit.m_dodgeable = s.m_dodgeable;
        hit.m_point = target.GetCenterPoint();
        Vector3 d = target.GetCenterPoint() - p.GetCenterPoint(); d.y = 0f;
        hit.m_dir = d.sqrMagnitude > 0.01f ? d.normalized : p.transform.forward;
        hit.m_hitType = HitData.HitType.PlayerHit;
        hit.SetAttacker(p);
        return hit;
    }

    /// <summary>A blow is heavier mounted (a charge): +10%, or +20% for a Paladin or
    /// Fighter. Only active while riding.</summary>
    public static float HitMul(Player p, Character target)
    {
        if (p == null || target == null || (!Mounted && !(TestRoll >= 0 && FefMountedTest.Riding))) return 1f;
        // Bosses and foes with 1500+ max health shrug a charge off.
        if (target.IsBoss() || target.GetMaxHealth() >= 1500f) return 1f;
        string c = PlayerClass.Get(p) ?? "";
        return (c == "Paladin" || c == "Fighter") ? 1.2f : 1.1f;
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
public static class FefMounted_Hit_Patch
{
    static void Prefix(Character __instance, HitData hit)
    {
        try
        {
            if (hit == null || __instance is Player) return;
            var p = hit.GetAttacker() as Player;
            // The bonus is applied only on the local attacker's client, so it isn't counted twice.
            if (p == null || p != Player.m_localPlayer) return;
            float mul = FefMounted.HitMul(p, __instance);
            if (mul > 1f) hit.m_damage.Modify(mul);
        }
        catch { }
    }
}

/// <summary>Attack with a melee weapon while riding: Valheim dismounts on any attack, so
/// swallow the swing (attack input) and strike the foe before you instead. Bows, crossbows
/// and staffs fall through to the vanilla dismount.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
public static class FefMounted_Controls_Patch
{
    // Runs before Valheim's own handling, so attacks are intercepted.
    [HarmonyPriority(200)]
    static void Prefix(Player __instance, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold)
    {
        try
        {
            if (__instance != Player.m_localPlayer || (!attack && !secondaryAttack) || !__instance.IsRiding()) return;
            bool secondary = !attack && secondaryAttack;
            // When the strike is declined, for instance with a bow, the input is left alone and
            // Valheim's own dismount runs.
            if (!FefMounted.TryStrike(__instance, secondary)) return;
            // We handled it: stop Valheim from seeing an attack at all.
            attack = attackHold = secondaryAttack = secondaryAttackHold = false;
        }
        catch (System.Exception e) { Jotunn.Logger.LogWarning($"fef mounted strike: {e.Message}"); }
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
public static class FefMounted_RiderHit_Patch
{
    static void Postfix(Character __instance, HitData hit)
    {
        try { if (__instance is Player p && p == Player.m_localPlayer) FefMounted.OnRiderHit(p, hit); } catch { }
    }
}
