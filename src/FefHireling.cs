/*
 * Runs a hired companion on top of the game's Humanoid and MonsterAI: typed getters read its state
 * from the networked ZDO, and the caches for settings and job orders are re-parsed when the ZDO's
 * DataRevision changes. Setup writes that state once at recruitment and sets ZDone last; the
 * once-a-second owner work in Update does nothing until ZDone is set. Update runs on every client
 * for the downed pose, looks and revive progress, but only the owner steers the AI, regenerates,
 * rescues a stranded follower, casts class actions and gives up a long-downed companion. Downed
 * state, death saves, revives and healing all write through the ZDO, which moves ownership to the
 * client that writes. Pack items live in one Container whose inventory Link makes the Humanoid's
 * own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace;

/// <summary>The hired companion: a Humanoid AI that follows (and escorts) its owner,
/// stands guard or fights tactically, plus the dying/dead handling.</summary>
public class FefHireling : MonoBehaviour, Interactable
{
    public Humanoid Hum;
    public MonsterAI Ai;
    public ZNetView View;
    /// <summary>
    /// The Container whose inventory Link installs as the Humanoid's inventory, so equipping,
    /// dropping and Pack.Save all act on the same item list.
    /// </summary>
    public Container Pack;
    /// <summary>
    /// Cached unpacked settings; they stay valid only while m_settingsRev equals the ZDO's current
    /// DataRevision.
    /// </summary>
    private HireSettings m_settings;
    /// <summary>
    /// Countdown to the once-a-second owner work in Update. It starts at zero, so the first owner
    /// frame runs that work at once.
    /// </summary>
    private float m_tick;
    /// <summary>
    /// Earliest Time.time for the next attack spell: CastCantripAt sets it 3 s ahead, and
    /// ClassActions sets 3.5 s or a per-class cooldown.
    /// </summary>
    private float m_spellAt;
    /// <summary>
    /// When nobody needs healing it is pushed 0.5 s ahead, so the ally scan in ClassActions runs at
    /// most twice a second.
    /// </summary>
    private float m_healAt;        // healers' next heal
    /// <summary>
    /// Set by Hurt. Regeneration in Update waits until more than 10 s have passed since this time.
    /// </summary>
    private float m_lastHurt;      // for out-of-combat regeneration
    /// <summary>
    /// ReviveProgress measures the remaining time against a 2 s window.
    /// </summary>
    private float m_reviveUntil;   // a player is helping this downed companion up
    /// <summary>
    /// True once the reflection swap in Link succeeds; while false, Update calls Link again each
    /// frame.
    /// </summary>
    private bool m_linked;
    /// <summary>
    /// Guards the one-time body scale and FairyRaceLooks setup in ApplyLooks.
    /// </summary>
    private bool m_looked;
    /// <summary>
    /// Compared with Downed each frame, so the animator parameters are only touched when the downed
    /// state flips.
    /// </summary>
    private bool m_restAnim;       // dying pose applied
    /// <summary>
    /// Starts at the largest uint so the first read cannot match a stored revision; the null cache
    /// forces a parse anyway.
    /// </summary>
    private uint m_settingsRev = 0xFFFFFFFF;
    /// <summary>
    /// Non-null while a player is helping this companion up; Update then runs TickRevive every
    /// frame.
    /// </summary>
    private Player m_reviver;
    /// <summary>
    /// The looks string last pushed to VisEquipment, so the owner re-applies looks only when the
    /// stored string differs.
    /// </summary>
    private string m_lookApplied;
    /// <summary>
    /// The creature's own idle and alert sounds, captured the first time ApplyMute runs so unmuting
    /// can restore them.
    /// </summary>
    private EffectList m_idleSnd;
    private EffectList m_alertSnd;
    /// <summary>
    /// Negative means the creature's own sounds have not been captured yet.
    /// </summary>
    private float m_idleChance = -1f;
    private bool m_muteApplied;
    /// <summary>
    /// One shared empty effect list. ApplyMute checks by reference whether it is still installed.
    /// </summary>
    private static readonly EffectList s_silent = new EffectList();
    /// <summary>
    /// Every live companion on this client: Awake adds it and OnDestroy removes it.
    /// </summary>
    public static readonly List<FefHireling> All = new List<FefHireling>();
    /// <summary>
    /// Reads Settings, so it may re-parse the settings string when the ZDO has changed.
    /// </summary>
    public bool Muted => Settings.Mute;

    /// <summary>The companion the local player is currently helping up.</summary>
    public static FefHireling LocalRevive;

    public bool Reviving => m_reviver != null;
    /// <summary>
    /// Maps the last 2 s before m_reviveUntil onto 0..1. With 0.5 s left, 1 - 0.5/2 = 0.75, shown
    /// as 75% in the hover text; the result is 0 when nobody is reviving.
    /// </summary>
    public float ReviveProgress => m_reviver == null ? 0f : Mathf.Clamp01(1f - (m_reviveUntil - Time.time) / 2f);

    /// <summary>
    /// Cached hirer and its expiry time for the Hirer lookup.
    /// </summary>
    private Player m_hirer;
    private float m_hirerAt;

    public FefCompanionWorker Worker;
    /// <summary>
    /// Cached job orders, valid while m_jobRev matches the ZDO's DataRevision.
    /// </summary>
    private JobConfig m_job;
    private uint m_jobRev = 0xFFFFFFFF;
    public int PackHash;
    public int Reloads;
    /// <summary>
    /// The reviver's position and health when the revive started. TickRevive aborts if the player
    /// moves more than 1.5 m from this spot or loses more than 1 HP.
    /// </summary>
    private Vector3 m_reviveFrom;
    private float m_reviveHp;

    /// <summary>
    /// ZDOID.None when the view is missing or invalid, so roster matches in Rename then compare
    /// against that value.
    /// </summary>
    public ZDOID Id => View != null && View.IsValid() ? View.GetZDO().m_uid : ZDOID.None;
    /// <summary>
    /// Null whenever the view is gone. Every typed getter below then falls back to its default
    /// value.
    /// </summary>
    private ZDO Z => View != null && View.IsValid() ? View.GetZDO() : null;

    // typed view of the ZDO, so the rest of the feature doesn't keep getting the keys right
    public long OwnerId => Z?.GetLong(FefHire.ZOwner) ?? 0;
    public string OwnerName => Z?.GetString(FefHire.ZOwnerName, "") ?? "";
    public string Name => Z?.GetString(FefHire.ZName, "Companion") ?? "Companion";
    /// <summary>The companion's race, or "Human" when none is stored.</summary>
    public string Race => Z?.GetString(FairyRaceLooks.ZdoRaceKey, "Human") ?? "Human";
    public string Class => Z?.GetString(FefHire.ZClass, "Fighter") ?? "Fighter";
    public string Sub => Z?.GetString(FefHire.ZSub, "") ?? "";
    public int Level => Z?.GetInt(FefHire.ZLevel, 1) ?? 1;
    public int Tier => Z?.GetInt(FefHire.ZTier, 0) ?? 0;
    public bool Female => Z?.GetBool(FefHire.ZFemale, false) ?? false;
    /// <summary>
    /// ZDowned holds the network time in seconds at which they went down; GoDown stores at least 1,
    /// and 0 means they are up.
    /// </summary>
    public bool Downed => (Z?.GetLong(FefHire.ZDowned, 0) ?? 0) != 0;
    public bool IsBrawler => Z != null && Z.GetBool(FefHire.ZBrawler, false);
    /// <summary>
    /// A non-empty value marks an escort: GiveUp hands the loss to the quest, and Interact refuses
    /// orders.
    /// </summary>
    public string EscortQuest => Z?.GetString(FefHire.ZEscort, "") ?? "";
    /// <summary>
    /// Set by GiveUp and cleared by Rejoin. While it is set the companion neither follows nor takes
    /// orders.
    /// </summary>
    public bool Waiting => Z?.GetBool(FefHire.ZWaiting, false) ?? false;
    public bool IsOwner => View != null && View.IsValid() && View.IsOwner();
    /// <summary>
    /// The subclass appears in parentheses only when Sub is non-empty.
    /// </summary>
    public string Title => FefHire.RaceName(Race) + " " + FefHire.ClassName(Class) +
                          (string.IsNullOrEmpty(Sub) ? "" : " (" + FefHire.SubName(Sub) + ")") + ", level " + Level;

    /// <summary>Armor Class: unarmored it is 10 + Dex (Barbarian/Monk unarmored defence may be higher);
    /// in armor 10 + a Dex bonus capped by the heaviest piece's weight. Worn armor adds a bonus from
    /// its total value, and a shield adds 2.</summary>
    public int AC
    {
        get
        {
            try
            {
                // Index 1 of the score array feeds the Dex modifier; indices 2 and 4 feed the
                // Barbarian and Monk unarmored bonuses below.
                var raw = FefHire.Scores(Race, Class);
                int dexMod = FefHire.Mod(raw[1]);
                float armorValue = 0f;
                // Stays at -1 unless some non-shoulder armor piece with positive armor is worn,
                // and -1 selects the unarmored formula.
                float body = -1f;
                bool shield = false;
                var inv = Hum != null ? Hum.GetInventory() : null;
                if (inv != null)
                    foreach (var it in inv.GetEquippedItems())
                    {
                        var t = it.m_shared.m_itemType;
                        // A shield only flags the +2 at the end; it adds nothing to the armor
                        // value.
                        if (t == ItemDrop.ItemData.ItemType.Shield) { shield = true; continue; }
                        if (t == ItemDrop.ItemData.ItemType.Helmet ||
                            t == ItemDrop.ItemData.ItemType.Shoulder ||
                            t == ItemDrop.ItemData.ItemType.Chest ||
                            t == ItemDrop.ItemData.ItemType.Legs)
                        {
                            // Base armor plus a per-level bonus for each quality step above 1. For
                            // example, armor 8, armorPerLevel 2 and quality 3 give 8 + 2*2 = 12.
                            float a = it.m_shared.m_armor +
                                      Mathf.Max(0, it.m_quality - 1) * it.m_shared.m_armorPerLevel;
                            armorValue += a;
                            // A shoulder piece adds armor value, but its weight never decides the
                            // Dex cap.
                            if (a > 0 && t != ItemDrop.ItemData.ItemType.Shoulder)
                                body = Mathf.Max(body, it.m_shared.m_weight);
                        }
                    }
                // Square root of the total, times 0.75, rounded and clamped to 0..10. A total of
                // 64 gives 8*0.75 = 6; a total of 200 gives about 10.6, rounded to 11 and clamped
                // to 10.
                int bonus = Mathf.Clamp(Mathf.RoundToInt(Mathf.Sqrt(Mathf.Max(0f, armorValue)) * 0.75f), 0, 10);
                int ac;
                if (body < 0f)
                {
                    int dex = 10 + dexMod;
                    // Whichever is higher wins, so a negative extra modifier never lowers the AC
                    // below 10 + Dex.
                    if (Class == "Barbarian") dex = Mathf.Max(dex, 10 + dexMod + FefHire.Mod(raw[2]));
                    if (Class == "Monk" && !shield)  dex = Mathf.Max(dex, 10 + dexMod + FefHire.Mod(raw[4]));
                    ac = dex + bonus;
                }
                else
                {
                    // If the heaviest piece weighs 12 or more, Dex adds nothing; from 6 up to 12,
                    // Dex adds at most 2, and a negative modifier still passes through Min;
                    // lighter armor takes full Dex. With dexMod 3 and weight 8, the cap is 2.
                    int cap = body >= 12f ? 0 : body >= 6f ? Mathf.Min(2, dexMod) : dexMod;
                    ac = 10 + bonus + cap;
                }
                if (shield) ac += 2;
                // The result is clamped to 5..30, and any exception on the way yields 10.
                return Mathf.Clamp(ac, 5, 30);
            }
            catch { return 10; }
        }
    }

    public HireSettings Settings
    {
        get
        {
            var z = Z;
            // Without a ZDO it returns the cached object, or a fresh default that is not stored.
            if (z == null) return m_settings ?? new HireSettings();
            // Re-parses whenever the ZDO's DataRevision differs from the one last parsed, not only
            // when the settings key itself changes.
            if (m_settings == null || z.DataRevision != m_settingsRev)
            {
                m_settings = HireSettings.Unpack(z.GetString(FefHire.ZSettings, ""));
                m_settingsRev = z.DataRevision;
            }
            return m_settings;
        }
    }

    public void SaveSettings(HireSettings s)
    {
        // Clamps before caching and storing, so readers never see out-of-range values. Without a
        // valid view the change lives only in m_settings.
        s.Clamp(); m_settings = s;
        if (View != null && View.IsValid())
        {
            // Ownership is claimed before the write so the ZDO change is this client's to make.
            if (!View.IsOwner()) View.ClaimOwnership();
            View.GetZDO().Set(FefHire.ZSettings, s.Pack());
            m_settingsRev = View.GetZDO().DataRevision; // our own write - don't re-parse next frame
        }
    }

    /// <summary>The hiring player, when loaded; looked up again at most once a second.</summary>
    public Player Hirer
    {
        get
        {
            // A cache hit needs an unexpired entry whose player ID still equals OwnerId, so an
            // owner change bypasses the cache at once.
            if (m_hirer != null && Time.time < m_hirerAt && m_hirer.GetPlayerID() == OwnerId) return m_hirer;
            // The expiry is set even when no player is found, so a hirer who is not loaded is
            // searched for at most once a second.
            long id = OwnerId; m_hirer = null; m_hirerAt = Time.time + 1f;
            foreach (var p in Player.GetAllPlayers())
                if (p != null && p.GetPlayerID() == id) { m_hirer = p; break; }
            return m_hirer;
        }
    }

    /// <summary>Their job orders, cached per ZDO revision.</summary>
    public JobConfig Job
    {
        get
        {
            var z = Z;
            // Without a ZDO, unlike Settings, the default job is stored in the cache.
            if (z == null) return m_job ?? (m_job = new JobConfig());
            if (m_job == null || z.DataRevision != m_jobRev)
            {
                m_job = JobConfig.Unpack(z.GetString(FefJobs.ZJob, ""));
                m_jobRev = z.DataRevision;
            }
            return m_job;
        }
    }
    public void SaveJob(JobConfig j)
    {
        // Unlike SaveSettings, nothing is clamped before the job is stored.
        m_job = j;
        if (View != null && View.IsValid())
        {
            if (!View.IsOwner()) View.ClaimOwnership();
            View.GetZDO().Set(FefJobs.ZJob, j.Pack());
            m_jobRev = View.GetZDO().DataRevision; // our own write - don't re-parse next frame
        }
    }
    /// <summary>Actively at their chest (not walking there).</summary>
    public bool Working => Worker != null && Worker.Working;

    /// <summary>Give them a new name: the stored name, their character, the owner's roster entry
    /// (matched by id or old name) and their job chest's default label follow; a chest renamed
    /// by hand is left alone. Returns an error text, or null.</summary>
    public string Rename(string newName)
    {
        // CleanName returns null for input it rejects, which produces the error text.
        string n = FefHire.CleanName(newName);
        if (n == null) return "Type a name (letters, numbers, spaces, ' and -).";
        string old = Name;
        // An unchanged name succeeds at once, even when the view is out of range.
        if (n == old) return null;
        if (View == null || !View.IsValid()) return "They're too far away.";
        if (!View.IsOwner()) View.ClaimOwnership();
        // The ZDO name is authoritative: Update copies Name into Hum.m_name every frame, and the
        // next line only makes it immediate.
        View.GetZDO().Set(FefHire.ZName, n);
        if (Hum != null) Hum.m_name = n;
        try
        {
            var me = Player.m_localPlayer;
            // Only the owner's client updates the roster. Every entry that matches either the
            // companion's ID or the old name is renamed.
            if (me != null && OwnerId == me.GetPlayerID())
            {
                var roster = FefHire.Roster(me);
                foreach (var r in roster)
                    if (r.Id == Id.ToString() || r.Name == old) r.Name = n;
                FefHire.SaveRoster(me, roster);
            }
        }
        catch { }
        try
        {
            var j = Job;
            if (j.HasChest)
            {
                var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(j.Chest) : null;
                var c = go != null ? go.GetComponent<Container>() : null;
                string cn = c != null ? FefChestTags.NameOf(c) : "";
                // The chest is relabelled only if it has no name or still carries the default
                // label for the old name, so a hand-chosen name survives.
                if (c != null && (cn.Length == 0 || cn == FefHire.ChestNameFor(old)))
                    FefChestTags.SetName(c, FefHire.ChestNameFor(n));
            }
        }
        catch { }
        Log(old + " is now called " + n + ".");
        return null;
    }

    /// <summary>Where this companion ought to be: their work site (when working), their owner (per the
    /// settings), or their patrol spot - and how close they may stretch to get there.</summary>
    public Vector3 Anchor(HireSettings s, out float chase)
    {
        // The owner-follow case uses the plain chase distance from the settings.
        chase = s.Chase;
        if (Working)
        {
            var j = Job;
            // For example, Chase 20 with a job range of 15 gives 25.
            chase = Mathf.Max(s.Chase, j.Range + 10f); // on the job: get to the chest and stay around it
            return j.ChestPos;
        }
        var hirer = Hirer;
        // When staying, waiting or without a loaded hirer, the anchor is the AI's patrol point if
        // it has one, otherwise where they stand now.
        if (s.Stay || Waiting || hirer == null)
            return (Ai != null && Ai.GetPatrolPoint(out var pp)) ? pp : transform.position;
        return hirer.transform.position;
    }

    /// <summary>
    /// Caches the sibling components, making sure a worker exists, and registers the companion in
    /// All.
    /// </summary>
    private void Awake()
    {
        Hum = GetComponent<Humanoid>();
        Ai = GetComponent<MonsterAI>();
        View = GetComponent<ZNetView>();
        Pack = GetComponent<Container>();
        Worker = GetComponent<FefCompanionWorker>() ?? gameObject.AddComponent<FefCompanionWorker>();
        All.Add(this);
        FefHireRunner.Ensure();
    }

    /// <summary>
    /// Clears every static reference to this companion so nothing keeps using a destroyed object.
    /// </summary>
    private void OnDestroy()
    {
        All.Remove(this);
        if (Hum != null) FefHire.DownedSet.Remove(Hum);
        if (LocalRevive == this) LocalRevive = null;
        if (FefHirelingWindow.Target == this) FefHirelingWindow.Close();
    }

    /// <summary>Silence the idle and alert sounds while muted; restore the creature's own when not.</summary>
    private void ApplyMute()
    {
        // Returns before capturing anything if there is no AI, so the originals are captured on
        // the first call that has one.
        if (Ai == null) return;
        if (m_idleChance < 0f) // first pass: remember the creature's own voice
        {
            m_idleSnd = Ai.m_idleSound;
            m_alertSnd = Ai.m_alertedEffects;
            m_idleChance = Ai.m_idleSoundChance;
        }
        bool mute = Muted;
        // Skips the work when the wanted state is already applied and the idle-sound field still
        // holds what was set; if something else replaced it, the sounds are set again.
        if (mute == m_muteApplied && (mute ? Ai.m_idleSound == s_silent : Ai.m_idleSound == m_idleSnd)) return;
        m_muteApplied = mute;
        Ai.m_idleSound = mute ? s_silent : m_idleSnd;
        Ai.m_alertedEffects = mute ? s_silent : m_alertSnd;
        // Muting also drops the idle chance to 0; unmuting restores the captured chance.
        Ai.m_idleSoundChance = mute ? 0f : m_idleChance;
    }

    /// <summary>A message in their voice - unless they've been told to keep quiet.</summary>
    public void Say(Player to, MessageHud.MessageType type, string text)
    {
        // Nothing is sent when muted or when there is no recipient.
        if (!Muted && to != null) to.Message(type, text);
    }

    /// <summary>A line for the dice log, unless they've been told to keep quiet.</summary>
    public void Log(string text)
    {
        if (!Muted) FefDiceLog.Add(text);
    }

    /// <summary>
    /// Awake does not link the pack; Start does the first attempt, and Update keeps retrying until
    /// m_linked is set.
    /// </summary>
    private void Start() { Link(); SkipWakeUp(); }

    /// <summary>Spawned companions can start in the prefab's "Standing Up" wake-up clip, during which
    /// they can't move. Advance it instantly.</summary>
    private void SkipWakeUp()
    {
        // Any exception from the animator is swallowed, leaving the clip to play out normally.
        try
        {
            var anim = GetComponentInChildren<Animator>();
            if (anim == null || !anim.isActiveAndEnabled) return;
            // Clears the wakeup parameter only when the controller defines it as a bool, which
            // avoids setting a parameter that does not exist.
            foreach (var p in anim.parameters)
                if (p.name == "wakeup" && p.type == AnimatorControllerParameterType.Bool)
                    anim.SetBool("wakeup", false);
            var clips = anim.GetCurrentAnimatorClipInfo(0);
            // Only a current clip whose name contains "Standing Up" is fast-forwarded, by stepping
            // the animator 6 s and then 1 s twice.
            if (clips.Length > 0 && clips[0].clip != null && clips[0].clip.name.IndexOf("Standing Up", StringComparison.OrdinalIgnoreCase) >= 0)
            { anim.Update(6f); anim.Update(1f); anim.Update(1f); }
        }
        catch { }
    }

    /// <summary>Make their Humanoid's inventory BE their pack container (inventory == on-disk items).</summary>
    private void Link()
    {
        // Replaces the Humanoid's private m_inventory field by reflection. On failure it logs a
        // warning and leaves m_linked false, so Update tries again.
        if (m_linked || Hum == null || Pack == null) return;
        var inv = Pack.GetInventory();
        if (inv == null) return;
        try { AccessTools.Field(typeof(Humanoid), "m_inventory").SetValue(Hum, inv); m_linked = true; }
        catch (Exception e) { Jotunn.Logger.LogWarning("Companions: couldn't link the pack: " + e.Message); }
    }

    /// <summary>
    /// Writes every ZDO field for a new hire, then looks, kit, stats and follow target. It does
    /// nothing without a ZDO.
    /// </summary>
    public void Setup(Player hirer, HireSpec s, Vector3 home)
    {
        var z = Z;
        if (z == null) return;
        // Linking first makes the kit items below land in the pack container.
        Link();
        z.Set(FefHire.ZOwner, hirer.GetPlayerID());
        z.Set(FefHire.ZOwnerName, hirer.GetPlayerName());
        z.Set(FefHire.ZName, s.Name ?? "Companion");
        z.Set(FefHire.ZFemale, s.Female);
        // Human, or no race at all, is written as an empty string.
        z.Set(FairyRaceLooks.ZdoRaceKey, string.IsNullOrEmpty(s.Race) || s.Race == "Human" ? "" : s.Race);
        z.Set(FefHire.ZClass, s.Class ?? "Fighter");
        z.Set(FefHire.ZSub, s.Subclass ?? "");
        // The companion starts at the hirer's own level.
        z.Set(FefHire.ZLevel, PlayerLevel.Level(hirer));
        int tier = FefHire.Tier();
        z.Set(FefHire.ZTier, tier);
        z.Set(FefHire.ZHome, home);
        z.Set(FefHire.ZSettings, new HireSettings { Mute = FefHire.MuteByDefault != null && FefHire.MuteByDefault.Value }.Pack());
        // Beard and hair styles come from item prefabs by name prefix, leaving out the None
        // entries.
        var beards = ObjectDB.instance.m_items.Where(i => i != null && i.name.StartsWith("Beard") && i.name != "BeardNone").Select(i => i.name).ToList();
        var hairs = ObjectDB.instance.m_items.Where(i => i != null && i.name.StartsWith("Hair") && i.name != "HairNone").Select(i => i.name).ToList();
        // Falls back to "Hair1" when no hair prefab is found.
        string hair = hairs.Count > 0 ? hairs[UnityEngine.Random.Range(0, hairs.Count)] : "Hair1";
        // The index range is at least 0..1, so Random.Range stays valid when the beard list is
        // empty; PickBeard then returns none anyway.
        string beard = PickBeard(s, beards, UnityEngine.Random.value, UnityEngine.Random.Range(0, Mathf.Max(1, beards.Count)));
        // One random value is used for all three channels of the default skin colour.
        float t = UnityEngine.Random.Range(0.35f, 1f);
        Vector3 color = new Vector3(t, t, t);
        Color hairC = UnityEngine.Random.ColorHSV(0.02f, 0.12f, 0.3f, 0.9f, 0.1f, 0.9f);
        var lk = RaceLooks.Get(string.IsNullOrEmpty(s.Race) || s.Race == "Human" ? null : s.Race);
        // A race with its own skin or hair colour overrides the random picks.
        if (lk != null && lk.Skin.HasValue)
        {
            Color skin = lk.Skin.Value;
            color = new Vector3(skin.r, skin.g, skin.b);
        }
        if (lk != null && lk.Hair.HasValue)
            hairC = lk.Hair.Value;
        // Stored as hair|beard|skin|hairColour, for example
        // "Hair3|Beard2|0.5,0.5,0.5|0.41,0.3,0.12", and read back by ApplyLooks.
        z.Set(FefHire.ZLooks, hair + "|" + beard + "|" + V(color) + "|" + V(new Vector3(hairC.r, hairC.g, hairC.b)));
        ApplyLooks(true);
        // Items whose prefab cannot be found, or that cannot be added, are skipped. Added
        // equipables and ammo are equipped straight away.
        foreach (var (prefab, q) in FefHire.Kit(s.Class, tier))
        {
            var it0 = ObjectDB.instance.GetItemPrefab(prefab);
            if (it0 == null) continue;
            var added = Hum.GetInventory().AddItem(it0.name, q, 1, 0, hirer.GetPlayerID(), hirer.GetPlayerName());
            if (added == null) continue;
            if (added.IsEquipable() || added.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo) Hum.EquipItem(added, false);
        }
        // Set only after the kit is in, which opens the once-a-second owner upkeep in Update.
        z.Set(FefHire.ZDone, true);
        ApplyStats(true);
        // Health is filled after ApplyStats has set the new maximum.
        Hum.SetHealth(Hum.GetMaxHealth());
        Ai.SetFollowTarget(hirer.gameObject);
    }

    /// <summary>Picks a beard at recruitment: women get none; dwarven races always get one;
    /// anyone else goes clean-shaven on a roll under 0.25, otherwise gets the picked style.</summary>
    /// <param name="roll">0..1 chance roll; <paramref name="pick"/> is the style index.</param>
    public static string PickBeard(HireSpec s, List<string> beards, float roll, int pick)
    {
        // A null spec, a female companion or an empty beard list all give no beard.
        if (s == null || s.Female || beards == null || beards.Count == 0) return "BeardNone";
        // A roll under 0.25 goes clean-shaven unless the race is always bearded, so a roll of 0.1
        // shaves a Human but not a Dwarf.
        if (roll < 0.25f && !AlwaysBearded(s.Race)) return "BeardNone";
        // Clamped so that an out-of-range pick still selects a valid style.
        return beards[Mathf.Clamp(pick, 0, beards.Count - 1)];
    }

    /// <summary>Dwarven peoples are always bearded.</summary>
    public static bool AlwaysBearded(string race)
    {
        // True for exactly "Duergar" or any name containing "Dwarf" in any case, for example "hill
        // dwarf".
        return !string.IsNullOrEmpty(race) && (race == "Duergar"
            || race.IndexOf("Dwarf", StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>Invariant-culture form for the looks string (PV reads it back, 0.8 on a bad parse).</summary>
    private static string V(Vector3 v) => v.x.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "," +
        v.y.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "," +
        v.z.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
    private static Vector3 PV(string s)
    {
        string[] f = (s ?? "").Split(',');
        // A missing or unparsable field becomes 0.8, so an empty string gives (0.8, 0.8, 0.8).
        float P(int i) { return f.Length > i && float.TryParse(f[i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0.8f; }
        return new Vector3(P(0), P(1), P(2));
    }

    /// <summary>Look (owner, whenever the stored looks change) and body scale (once).
    /// <paramref name="force"/> re-applies after recruitment.</summary>
    private void ApplyLooks(bool force)
    {
        var z = Z;
        if (z == null) return;
        string look = z.GetString(FefHire.ZLooks, "");
        // Only the owner touches VisEquipment, and only when forced or when the stored looks
        // differ from the last applied string.
        VisEquipment vis = (force || look != m_lookApplied) && IsOwner ? GetComponent<VisEquipment>() : null;
        if (vis != null)
        {
            var p = look.Split('|');
            vis.SetModel(Female ? 1 : 0);
            // With fewer than four fields only the model is set, yet the string is still recorded
            // as applied, so it is not retried until it changes.
            if (p.Length >= 4)
            {
                // The None names map to item hash 0; other names go through the stable hash of
                // their prefab name.
                vis.SetHairItem(p[0] == "HairNone" ? 0 : p[0].GetStableHashCode());
                vis.SetBeardItem(p[1] == "BeardNone" ? 0 : p[1].GetStableHashCode());
                vis.SetSkinColor(PV(p[2]));
                vis.SetHairColor(PV(p[3]));
            }
            m_lookApplied = look;
        }
        if (!m_looked)
        {
            m_looked = true;
            // Fairies get 0.6; other races use the race definition's multiplier, or 1. Scale is
            // only written when it differs from 1 by more than 0.01.
            float scale = Race == "Fairy" ? 0.6f : (RaceDefs.Get(Race)?.ScaleMultiplier ?? 1f);
            if (Mathf.Abs(scale - 1f) > 0.01f) transform.localScale = Vector3.one * scale;
            if (GetComponent<FairyRaceLooks>() == null) gameObject.AddComponent<FairyRaceLooks>();
        }
    }

    /// <summary>Level up, recompute max HP and set the AI's skill factor by level.</summary>
    private void ApplyStats(bool force)
    {
        var z = Z;
        if (z == null || Hum == null) return;
        var hirer = Hirer;
        // Only the hirer's own client raises the stored level and tier. Tier never goes down, and
        // any change forces the HP recomputation.
        if (hirer != null && hirer == Player.m_localPlayer)
        {
            int l = PlayerLevel.Level(hirer);
            if (l != Level) { z.Set(FefHire.ZLevel, l); force = true; }
            int q = FefHire.Tier();
            if (q > Tier) { z.Set(FefHire.ZTier, q); force = true; }
        }
        float want = FefHire.MaxHp(Race, Class, Level, Tier);
        // Recomputes when forced or when the current maximum is more than 0.5 off the target.
        if (force || Mathf.Abs(Hum.GetMaxHealth() - want) > 0.5f)
        {
            // Keeps the health fraction. For example, 30 of 60 is 0.5, so with a new maximum of 80
            // health becomes 40, clamped to at least 1.
            float ratio = Hum.GetMaxHealth() > 0 ? Hum.GetHealth() / Hum.GetMaxHealth() : 1f;
            Hum.SetMaxHealth(want);
            // A downed companion's health is left alone, so it stays at 1 HP.
            if (!Downed) Hum.SetHealth(Mathf.Clamp(want * ratio, 1f, want));
        }
        // 0.75 + 0.025 per level, clamped to 0.75..1.3; level 10 gives 1.0, and level 22 reaches
        // the cap.
        float level = Mathf.Clamp(0.75f + 0.025f * Level, 0.75f, 1.3f);
        // Written only on a real change, so the per-second upkeep does not keep producing ZDO
        // writes.
        if (Mathf.Abs(z.GetFloat(ZDOVars.s_randomSkillFactor, 1f) - level) > 0.001f)
            z.Set(ZDOVars.s_randomSkillFactor, level);
    }

    /// <summary>
    /// Runs on every client: name, downed flags, pose, looks and revive come first; from the owner
    /// check on, only the owner continues.
    /// </summary>
    private void Update()
    {
        var z = Z;
        if (z == null || Hum == null) return;
        if (!m_linked) Link();
        if (Hum.m_name != Name) Hum.m_name = Name;
        bool down = Downed;

        // keep the AI from targeting them while down
        if (Hum.m_aiSkipTarget != down) Hum.m_aiSkipTarget = down;
        // The shared downed set lets healing scans skip anyone who is down.
        if (down) FefHire.DownedSet.Add(Hum); else FefHire.DownedSet.Remove(Hum);
        ApplyMute();
        var anim = Hum.m_animator;
        if (anim != null && down != m_restAnim)
        {
            m_restAnim = down;
            try
            {
                // Going down sets the rest emote; getting up clears it and fires the stop trigger.
                // Animator errors are swallowed.
                if (down) { anim.ResetTrigger("emote_stop"); anim.SetBool("emote_rest", true); }
                else { anim.SetBool("emote_rest", false); anim.SetTrigger("emote_stop"); }
            }
            catch { }
        }
        // Non-owners call it once for scale and race looks; the owner calls it every frame to pick
        // up changed looks.
        if (!m_looked || IsOwner) ApplyLooks(false);
        // Only the client that started the revive has a reviver, so the revive ticks there.
        if (m_reviver != null) TickRevive();
        if (!IsOwner) return;

        // hold them at the test pin while it lasts
        if (Time.time < TestPinUntil)
        {
            transform.position = TestPin;
            var body = Hum.m_body;
            if (body != null) { body.position = TestPin; body.linearVelocity = Vector3.zero; }
        }

        // Brawlers skip following, regeneration, rescues and class actions; they only get the stat
        // upkeep once a second.
        if (z.GetBool(FefHire.ZBrawler, false))
        {
            // A brawler fights on its own: hostile and untamed, with only the stat upkeep.
            if (Hum.m_faction != Character.Faction.ForestMonsters) Hum.m_faction = Character.Faction.ForestMonsters;
            if (Hum.IsTamed()) Hum.SetTamed(false);
            m_tick -= Time.deltaTime;
            if (m_tick <= 0f)
            {
                m_tick = 1f;
                if (z.GetBool(FefHire.ZDone, false)) ApplyStats(false);
            }
            return;
        }
        // A normal companion is forced back to the Players faction and tamed on every owner frame.
        if (Hum.m_faction != Character.Faction.Players) Hum.m_faction = Character.Faction.Players;
        if (!Hum.IsTamed()) Hum.SetTamed(true);

        m_tick -= Time.deltaTime;
        if (m_tick <= 0f)
        {
            m_tick = 1f;
            // Nothing of the upkeep runs before Setup has marked the companion done.
            if (!z.GetBool(FefHire.ZDone, false)) return;
            ApplyStats(false);
            ReconcileGear();
            var hirer = Hirer;
            var s = Settings;
            bool onJob = Working;
            // Follows the hirer only when not staying, not waiting, not down, not on the job and
            // the hirer is loaded; otherwise the follow target is cleared.
            GameObject target = !s.Stay && !Waiting && !down && hirer != null && !onJob ? hirer.gameObject : null;
            if (Ai.GetFollowTarget() != target) Ai.SetFollowTarget(target);
            if (target == null && (s.Stay || Waiting))
            {
                // Valheim pulls tamed monsters back toward their patrol point; refresh it to where we stopped.
                if (!onJob) Ai.SetPatrolPoint();
            }
            // passive regeneration out of combat so they heal between fights (owner only)
            if (!down && Time.time - m_lastHurt > 10f && Hum.GetHealth() < Hum.GetMaxHealth()
                && Ai.m_targetCreature == null && !FefRoundHeal.InTbFight(Hum))
                Hum.Heal(Hum.GetMaxHealth() * 0.01f, false);
            // Too far, or left behind on a boat, a cart, in a dungeon or by the planner: bring them
            // to the hirer; otherwise try grappling aboard, then the stuck check.
            float dist = hirer != null ? Vector3.Distance(transform.position, hirer.transform.position) : 0f;
            // Beyond max(100, 4×TravelMax) always counts as out of reach; beyond max(60,
            // 4×TravelMax) it counts only if the hirer is attached, on the other side of an
            // interior boundary, or the planner allows a catch-up. With TravelMax 10 the limits
            // are 100 m and 60 m.
            bool outOfReach = hirer != null && dist > Mathf.Max(100f, s.TravelMax * 4f)
                              || hirer != null && dist > Mathf.Max(60f, s.TravelMax * 4f)
                                 && (hirer.IsAttached() || hirer.InInterior() != Hum.InInterior()
                                     || FefCompanionNav.MayCatchUp(this));
            // Only while following and not fighting a target.
            if (target != null && outOfReach && Ai.m_targetCreature == null)
            {
                string why = "came to you from " + dist.ToString("0") + " m (" +
                             (dist > Mathf.Max(100f, s.TravelMax * 4f) ? "too far" :
                              FefCompanionNav.MayCatchUp(this) ? "the planner gave up" :
                              "a boat, a cart or a dungeon") + ")";
                // Records the starting point before the jump; the companion lands 2 m behind the
                // hirer.
                Nav.At = transform.position;
                TeleportTo(hirer.transform.position - hirer.transform.forward * 2f);
                Nav.Note(why);
            }
            else if (target != null && !down && !FefCompanionGrapple.Riding(this)
                     && !FefCompanionGrapple.TryGrapple(this, hirer))
                StuckCheck(hirer, s);
            else m_stuckTicks = 0;
            // After 1800 s of network time down, the companion gives up.
            if (down && ZNet.instance != null
                && ZNet.instance.GetTimeSeconds() - z.GetLong(FefHire.ZDowned, 0L) > 1800)
                GiveUp();
        }

        // Runs every frame, not per tick, since heal and spell timers do their own gating.
        if (!down && Ai.m_targetCreature != null && !FefRoundHeal.InTbFight(Hum)) ClassActions();

        // The worker ticks after follow and AI decisions for this frame, and only on the owner.
        if (Worker != null) { Worker.Tick(); Worker.LateTick(); }
    }

    /// <summary>Record that they were hurt (drives out-of-combat regeneration).</summary>
    public void Hurt() => m_lastHurt = Time.time;

    /// <summary>Diagnostic summary.</summary>
    public string Debug()
    {
        var vis = GetComponent<VisEquipment>();
        // Counts renderers that are both enabled and active in the hierarchy.
        int vr = GetComponentsInChildren<UnityEngine.Renderer>().Count(x => x.enabled && x.gameObject.activeInHierarchy);
        return Name + " owner " + IsOwner + ", pos " + transform.position + ", scale " + transform.localScale.x.ToString("0.00") +
               "\n  worn: R " + Hum.m_rightItem?.m_shared.m_name + ", L " + Hum.m_leftItem?.m_shared.m_name + ", chest " + Hum.m_chestItem?.m_shared.m_name +
               ", legs " + Hum.m_legItem?.m_shared.m_name + ", helmet " + Hum.m_helmetItem?.m_shared.m_name + ", cape " + Hum.m_shoulderItem?.m_shared.m_name +
               (vis != null ? "\n  vis: model " + vis.m_modelIndex + ", chest '" + vis.m_chestItem + "', legs '" + vis.m_legItem + "', helmet '" + vis.m_helmetItem + "', right '" + vis.m_rightItem + "', hair " + vis.m_hairItem + ", beard " + vis.m_beardItem + ", isPlayer " + vis.m_isPlayer : "\n  no VisEquipment") +
               "\n  renderers on: " + vr + ", pack items " + (Hum.GetInventory()?.NrOfItems() ?? -1) + ", pack reloads " + Reloads + ", linked " + m_linked;
    }

    /// <summary>Unequip anything no longer in inventory; equip any pack item flagged equipped.</summary>
    private void ReconcileGear()
    {
        // Unequips slot items that left the inventory, then equips items still flagged equipped
        // that the Humanoid does not wear.
        var inv = Hum.GetInventory();
        if (inv == null) return;
        // Covers every equipment slot, including utility and ammo.
        foreach (var slot in new[] { Hum.m_rightItem, Hum.m_leftItem, Hum.m_chestItem, Hum.m_legItem, Hum.m_helmetItem, Hum.m_shoulderItem, Hum.m_utilityItem, Hum.m_ammoItem })
            if (slot != null && !inv.ContainsItem(slot)) Hum.UnequipItem(slot, false);
        // Iterates over a copy of the item list while items are being equipped.
        foreach (var it in inv.GetAllItems().ToList())
            if (it.m_equipped && !Hum.IsItemEquiped(it)) Hum.EquipItem(it, false);
    }

    /// <summary>Equip/unequip from the hirer's contract box, then save.</summary>
    public void ToggleEquip(ItemDrop.ItemData it)
    {
        // Claims ownership so the equipment change and the pack save come from this client.
        if (!IsOwner) View.ClaimOwnership();
        if (Hum.IsItemEquiped(it)) Hum.UnequipItem(it, false);
        else
        {
            Hum.EquipItem(it, false);
            if (it.IsWeapon() && !FefCompanionWorker.IsTool(it)) FefHire.RememberWeapon(this, it); // a work tool is not a loadout weapon
            if (it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo) FefHire.RememberAmmo(this, it);
        }
        // Persists the pack so the equipped flags survive a reload, which ReconcileGear then
        // honours.
        Pack.Save();
    }

    // class spell/heal actions
    public bool IsHealer => Class == "Cleric" || Class == "Druid" || Class == "Bard" || Class == "Paladin";
    /// <summary>
    /// Only the Paladin's heal is logged as Lay on Hands; the others are logged as Healing Word.
    /// </summary>
    public bool HealIsBonus => Class != "Paladin";
    public float HealRange => Class == "Paladin" ? 2.2f : 18f;

    /// <summary>
    /// (4.5 + casting modifier, at least 0) × 3 × (1 + 0.1 × Level). With a modifier of 3 at level
    /// 5: 7.5 × 3 × 1.5 = 33.75.
    /// </summary>
    public float HealAmount()
    {
        float casting = Mathf.Max(0, FefHire.CastingMod(Race, Class));
        return (4.5f + casting) * 3f * (1f + 0.1f * Level);
    }

    /// <summary>Classes with an attack cantrip.</summary>
    public bool HasCantrip
    {
        get
        {
            switch (Class)
            {
                case "Wizard": case "Sorcerer": case "Warlock": case "Cleric": case "Druid": case "Bard": return true;
                default: return false; // no attack cantrips
            }
        }
    }

    /// <summary>Wizards, Sorcerers and Warlocks.</summary>
    public bool PureCaster => Class == "Wizard" || Class == "Sorcerer" || Class == "Warlock";

    /// <summary>Cantrip range: Druid 9 m, Cleric and Bard 18 m, the pure casters 30 m.</summary>
    public float CantripRange
    {
        get
        {
            switch (Class)
            {
                case "Cleric": case "Bard": return 18f;
                case "Druid": return 9f;
                // The default branch covers the pure casters; classes without a cantrip never get
                // here through CastCantripAt.
                default: return 30f;
            }
        }
    }

    /// <summary>
    /// Heals at once and starts no cooldown, unlike the automatic heal in ClassActions.
    /// </summary>
    public void HealTarget(Character worst)
    {
        if (worst == null) return;
        float amount = HealAmount();
        try { Hum.m_zanim.SetTrigger("staff_shield"); } catch { }
        worst.Heal(amount, true);
        FefFocus.Pulse(Hum);
        FefVisuals.Burst(worst.GetCenterPoint(), Dmg5.Radiant, 1.2f, false);
        var pl = worst as Player;
        if (pl != null && pl == Player.m_localPlayer) Say(pl, MessageHud.MessageType.TopLeft, Name + " heals you (" + Mathf.RoundToInt(amount) + ")");
        FefCombatLog.Local("heal", Name + (HealIsBonus ? " casts Healing Word on " : " uses Lay on Hands on ") + (pl != null ? pl.GetPlayerName() : worst.GetHoverName()) + " (" + Mathf.RoundToInt(amount) + ")");
    }

    /// <summary>Cast a companion spell or the class attack cantrip at a foe. Returns false when
    /// the foe is out of range or unseen.</summary>
    public bool CastCantripAt(Character tgt)
    {
        // A companion spell is tried first; the built-in cantrip is only the fallback.
        if (tgt == null || !HasCantrip) return false;
        if (FefCompanionSpells.TryCast(this, tgt, true, false)) return true;
        string cls = Class;
        int lvl = Level;
        Dmg5 dmg; float baseDice; string label;
        switch (cls)
        {
            case "Wizard": dmg = Dmg5.Fire; baseDice = 5.5f; label = "Fire Bolt"; break;
            case "Sorcerer": dmg = Dmg5.Lightning; baseDice = 5.5f; label = "Chromatic bolt"; break;
            case "Warlock": dmg = Dmg5.Force; baseDice = 5.5f + Mathf.Max(0, FefHire.CastingMod(Race, cls)); label = "Eldritch Blast"; break;
            case "Cleric": dmg = Dmg5.Radiant; baseDice = 4.5f; label = "Sacred Flame"; break;
            case "Druid": dmg = Dmg5.Fire; baseDice = 4.5f; label = "Produce Flame"; break;
            // Since HasCantrip has passed, the default branch is reached only by the Bard.
            default: dmg = Dmg5.Psychic; baseDice = 2.5f; label = "Vicious Mockery"; break;
        }
        // The range includes the target's radius, and the target must be visible; otherwise
        // nothing is cast and false is returned.
        if (Vector3.Distance(tgt.transform.position, transform.position) > CantripRange + tgt.GetRadius()
            || !Ai.CanSeeTarget(tgt)) return false;
        // Levels 1–4 give 1 tier, 5–10 give 2, 11–16 give 3, and 17 and up give 4.
        int tiers = lvl >= 17 ? 4 : lvl >= 11 ? 3 : lvl >= 5 ? 2 : 1;
        // For example, a level-5 Wizard at Tier 1: 5.5 × 2 × 1.6 × 1.25 = 22.
        float dice = baseDice * tiers * 1.6f * (1f + 0.25f * Tier);
        var hit = new HitData { m_point = tgt.GetCenterPoint(), m_dir = (tgt.transform.position - transform.position).normalized, m_skill = Skills.SkillType.ElementalMagic };
        hit.m_damage = FefDamage.Make(dmg, dice);
        hit.SetAttacker(Hum);
        Ai.LookAt(tgt.GetCenterPoint());
        try { Hum.m_zanim.SetTrigger(dmg == Dmg5.Lightning ? "staff_lightningshot" : "staff_fireball"); } catch { }
        FefCombatLog.Local("spell", Name + " casts " + label + " at " + tgt.GetHoverName());
        FefFocus.Pulse(Hum);
        tgt.Damage(hit);
        FefVisuals.Burst(hit.m_point, dmg, 0.8f, false);
        // Pushes the automatic spell timer 3 s ahead so ClassActions does not cast right after.
        m_spellAt = Time.time + 3.0f;
        return true;
    }

    // death saves, packed in one int: successes (bits 0-1), failures (bits 2-3), stable (bit 4)
    public int DeathSuccesses => (Z?.GetInt(FefHire.ZDeathSaves, 0) ?? 0) % 4;
    public int DeathFailures => (Z?.GetInt(FefHire.ZDeathSaves, 0) ?? 0) / 4 % 4;
    public bool DeathStable => ((Z?.GetInt(FefHire.ZDeathSaves, 0) ?? 0) & 16) != 0;

    private void SetSaves(int su, int fa, bool stable)
    {
        if (Z == null) return;
        if (!IsOwner) View.ClaimOwnership();
        // Each count is clamped to 0..3 before packing, so one field cannot spill into the next.
        Z.Set(FefHire.ZDeathSaves, Mathf.Clamp(su, 0, 3) + Mathf.Clamp(fa, 0, 3) * 4 + (stable ? 16 : 0));
    }

    public void ResetSaves()
    {
        // Writes only when something is stored, avoiding a needless ownership claim and ZDO write.
        if (Z != null && Z.GetInt(FefHire.ZDeathSaves, 0) != 0) SetSaves(0, 0, false);
    }

    /// <summary>Roll a death save (d20 unless <paramref name="roll"/> is given): 20 gets them up,
    /// 1 counts two failures, 10+ succeeds. Three successes: stable; three failures: carried off.</summary>
    public string RollDeathSave(int roll = 0)
    {
        if (!Downed) return Name + " isn't down.";
        if (DeathStable) return Name + " is stable (no saves needed).";
        // The upper bound of the integer Random.Range is exclusive, so rolls are 1..20.
        if (roll <= 0) roll = UnityEngine.Random.Range(1, 21);
        int successes = DeathSuccesses;
        int failures = DeathFailures;
        string line;
        // A natural 20 clears downed and saves, and health becomes at least 1.
        if (roll == 20)
        {
            Z.Set(FefHire.ZDowned, 0L);
            ResetSaves();
            Hum.SetHealth(Mathf.Max(1f, Hum.GetHealth()));
            line = Name + " death save: natural 20 - back on their feet!";
        }
        else
        {
            // From 1 success and 1 failure, a roll of 1 makes 3 failures and the companion is
            // carried off.
            if (roll == 1) failures += 2;
            else if (roll >= 10) successes++;
            else failures++;
            // Failures are checked first, so a third failure wins even if successes also reach 3.
            if (failures >= 3)
            {
                line = Name + " death save " + roll + ": third failure - " + Name + " is carried off the field.";
                SetSaves(0, 0, false);
                Log(line);
                FefCombatLog.Local("save", line);
                GiveUp();
                return line;
            }
            // Three successes store only the stable flag; the companion stays downed but rolls no
            // more saves.
            if (successes >= 3)
            {
                SetSaves(0, 0, true);
                line = Name + " death save " + roll + ": third success - stable.";
            }
            else
            {
                SetSaves(successes, failures, false);
                line = Name + " death save " + roll +
                       (roll == 1 ? ": natural 1, two failures" : roll >= 10 ? ": success" : ": failure") +
                       " (" + successes + " successes, " + failures + " failures)";
            }
        }
        Log(line);
        FefCombatLog.Local("save", line);
        var h = Hirer;
        // The text message goes only to the hirer's own client.
        if (h != null && h == Player.m_localPlayer) h.Message(MessageHud.MessageType.TopLeft, FefLoc.L(line));
        return line;
    }

    /// <summary>Hit while down: a failed death save, two when the attacker is in melee reach.</summary>
    public void DamagedWhileDown(Character attacker)
    {
        // Only the owner counts hits, so one hit cannot be tallied on several clients.
        if (!Downed || !IsOwner) return;
        // Within 2.5 m plus the attacker's radius counts as melee and costs two failures.
        bool close = attacker != null
                     && Vector3.Distance(attacker.transform.position, transform.position) <= 2.5f + attacker.GetRadius();
        int successes = DeathSuccesses;
        // For example, 1 earlier failure plus a melee hit makes 3, and the companion gives up.
        int failures = DeathFailures + (close ? 2 : 1);
        string line = Name + " is hit while down: " + (close ? "two failed death saves (critical)" : "a failed death save") +
                      " (" + failures + " failures)";
        if (failures >= 3)
        {
            SetSaves(0, 0, false);
            Log(line);
            FefCombatLog.Local("save", line);
            GiveUp();
            return;
        }
        SetSaves(successes, failures, false);
        Log(line);
        FefCombatLog.Local("save", line);
    }

    /// <summary>In a real-time fight: healers patch up the most hurt ally nearby (under half health),
    /// otherwise casters throw a companion spell or their cantrip at the current target.</summary>
    private void ClassActions()
    {
        string cls = Class;
        Character tgt = Ai.m_targetCreature;
        int lvl = Level;
        if (IsHealer && Time.time >= m_healAt)
        {
            Character worst = null;
            // Starting at 0.5 means only allies under half health qualify, and the lowest fraction
            // wins.
            float worstPct = 0.5f;
            foreach (var c in Character.GetAllCharacters())
            {
                // Skips the dead, anyone more than 20 m away and anyone who is down.
                if (c == null || c.IsDead() || Vector3.Distance(c.transform.position, transform.position) > 20f
                    || FefHire.DownedSet.Contains(c)) continue;
                // Only players and other companions are healed.
                if (!(c is Player) && !c.TryGetComponent<FefHireling>(out _)) continue;
                // Max(1) guards against a zero maximum.
                float pct = c.GetHealth() / Mathf.Max(1f, c.GetMaxHealth());
                if (pct < worstPct) { worstPct = pct; worst = c; }
            }
            if (worst == null) m_healAt = Time.time + 0.5f;
            else
            {
                // Clerics heal again after 8 s, the other healers after 12 s.
                m_healAt = Time.time + (cls == "Cleric" ? 8f : 12f);
                float amount = HealAmount();
                try { Hum.m_zanim.SetTrigger("staff_shield"); } catch { }
                worst.Heal(amount, true);
                FefVisuals.Burst(worst.GetCenterPoint(), Dmg5.Radiant, 1.2f, false);
                var pl = worst as Player;
                if (pl != null && pl == Player.m_localPlayer) Say(pl, MessageHud.MessageType.TopLeft, Name + " heals you (" + Mathf.RoundToInt(amount) + ")");
                // A heal uses up this frame, so no spell follows it.
                return;
            }
        }
        // Spells wait for the target, the spell timer and the end of any attack animation.
        if (tgt == null || Time.time < m_spellAt || Hum.InAttack()) return;
        // A companion spell that fires resets the timer to 3.5 s and replaces the built-in
        // cantrip.
        if (FefCompanionSpells.TryCast(this, tgt, false, false)) { m_spellAt = Time.time + 3.5f; return; }
        Dmg5 dmg; float baseDice; float cooldown;
        switch (cls)
        {
            case "Wizard": dmg = Dmg5.Fire; baseDice = 5.5f; cooldown = 3.5f; break;
            case "Sorcerer": dmg = Dmg5.Lightning; baseDice = 5.5f; cooldown = 3.5f; break;
            case "Warlock": dmg = Dmg5.Force; baseDice = 5.5f + Mathf.Max(0, FefHire.CastingMod(Race, cls)); cooldown = 3.5f; break;
            case "Cleric": dmg = Dmg5.Radiant; baseDice = 4.5f; cooldown = 6f; break;
            case "Druid": dmg = Dmg5.Fire; baseDice = 4.5f; cooldown = 6f; break;
            case "Bard": dmg = Dmg5.Psychic; baseDice = 2.5f; cooldown = 6f; break;
            // Classes without a cantrip leave it there.
            default: return;
        }
        // Uses a fixed 25 m and ignores the target's radius, unlike CastCantripAt.
        if (Vector3.Distance(tgt.transform.position, transform.position) > 25f || !Ai.CanSeeTarget(tgt)) return;
        // The cooldown is set before the damage is dealt.
        m_spellAt = Time.time + cooldown;
        int tiers = lvl >= 17 ? 4 : lvl >= 11 ? 3 : lvl >= 5 ? 2 : 1;
        float dice = baseDice * tiers * 1.6f * (1f + 0.25f * Tier);
        var hit = new HitData { m_point = tgt.GetCenterPoint(), m_dir = (tgt.transform.position - transform.position).normalized, m_skill = Skills.SkillType.ElementalMagic };
        hit.m_damage = FefDamage.Make(dmg, dice);
        hit.SetAttacker(Hum);
        Ai.LookAt(tgt.GetCenterPoint());
        try { Hum.m_zanim.SetTrigger(dmg == Dmg5.Lightning ? "staff_lightningshot" : "staff_fireball"); } catch { }
        tgt.Damage(hit);
        FefVisuals.Burst(hit.m_point, dmg, 0.8f, false);
    }

    /// <summary>Put them down at 1 HP and ping the patron. Returns true if newly downed.</summary>
    public bool GoDown()
    {
        if (Downed || Z == null || ZNet.instance == null) return false;
        // Uses at least 1, so the stored time is never 0, which would read as up.
        Z.Set(FefHire.ZDowned, Math.Max(1L, (long)ZNet.instance.GetTimeSeconds()));
        Z.Set(FefHire.ZDeathSaves, 0); // fresh death saves
        Hum.SetHealth(1f);
        Ai.m_targetCreature = null;
        // Clearing the target and stopping keeps them in place for the dying pose.
        Ai.StopMoving(); // freeze in place for the dying pose
        var h = Hirer;
        if (h != null && h == Player.m_localPlayer) h.Message(MessageHud.MessageType.Center, FefLoc.L(Name + " is down! Go to them and press E"));
        Log(Name + " is down.");
        return true;
    }

    /// <summary>Start helping a downed companion up: about 2 s standing still, or the player's
    /// Action on their turn in a turn-based fight.</summary>
    public void StartRevive(Player p)
    {
        // One reviver at a time; a second call while a revive runs is ignored.
        if (m_reviver != null || p == null) return;
        // The turn rules apply only to the local player while they are a combatant in a turn-based
        // fight.
        bool inFight = p == Player.m_localPlayer && FefRoundHeal.InTbFight(p) && FefCombat.IAmCombatant;
        if (inFight && !FefCombat.MyTurn)
        {
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Helping " + Name + " up takes your action - wait for your turn"));
            return;
        }
        // When the turn budget cannot pay for an action, the revive does not start.
        if (inFight && FefTurnBudget.Local != null && !FefTurnBudget.CanPay(FefTurnBudget.Cost.Action, "help up")) return;
        if (inFight) FefTurnBudget.Pay(FefTurnBudget.Cost.Action, "Help up " + Name);
        m_reviver = p; m_reviveFrom = p.transform.position; m_reviveHp = p.GetHealth();
        if (inFight) FefCombatLog.Local("help", p.GetPlayerName() + " uses their action to help " + Name + " up");
        // In a fight the paid action finishes the revive at once, with no 2 s wait.
        if (inFight) { FinishRevive(); return; }
        // Outside a fight, TickRevive finishes the revive after 2 s if nothing aborts it.
        m_reviveUntil = Time.time + 2f;
        if (p == Player.m_localPlayer) LocalRevive = this;
        p.Message(MessageHud.MessageType.Center, FefLoc.L("Helping " + Name + " up..."));
    }

    private void TickRevive()
    {
        var r = m_reviver;
        string abort = null;
        // An empty abort text cancels silently: the reviver is gone or dead, or the companion is
        // already up.
        if (r == null || r.IsDead()) abort = "";
        else if (!Downed) abort = "";
        else if (Vector3.Distance(r.transform.position, transform.position) > 4f
                 || Vector3.Distance(r.transform.position, m_reviveFrom) > 1.5f) abort = "You moved - stopped helping " + Name + " up";
        else if (r.GetHealth() < m_reviveHp - 1f) abort = "You were hit - stopped helping " + Name + " up";
        if (abort != null)
        {
            m_reviver = null;
            if (LocalRevive == this) LocalRevive = null;
            if (abort.Length > 0)
            {
                if (r != null) r.Message(MessageHud.MessageType.Center, FefLoc.L(abort));
                Jotunn.Logger.LogInfo("Companions: " + abort + " (moved " + (r != null ? Vector3.Distance(r.transform.position, m_reviveFrom).ToString("0.00") : "-") + " m)");
            }
            return;
        }
        if (Time.time >= m_reviveUntil) FinishRevive();
    }

    private void FinishRevive()
    {
        // The reviver is cleared first, so an early return cannot leave a revive running.
        var r = m_reviver; m_reviver = null;
        if (LocalRevive == this) LocalRevive = null;
        // The distance is checked again: beyond 4 m the revive fails with a message.
        if (r == null || Vector3.Distance(r.transform.position, transform.position) > 4f)
        { if (r != null) r.Message(MessageHud.MessageType.Center, FefLoc.L("Too far away")); return; }
        if (!IsOwner) View.ClaimOwnership();
        Z.Set(FefHire.ZDowned, 0L);
        ResetSaves();
        // A revived companion gets back a quarter of its maximum health.
        Hum.SetHealth(Hum.GetMaxHealth() * 0.25f);
        r.Message(MessageHud.MessageType.Center, FefLoc.L(Name + " is back on their feet"));
        Log(Name + " is back up.");
    }

    /// <summary>Owner-side result of another player's revive.</summary>
    public void HelpedUp(string by)
    {
        if (!Downed || View == null || !View.IsValid()) return;
        if (!IsOwner) View.ClaimOwnership();
        Z.Set(FefHire.ZDowned, 0L);
        ResetSaves();
        // Takes the higher of current health and a quarter of the maximum, so an earlier heal is
        // not lost.
        Hum.SetHealth(Mathf.Max(Hum.GetHealth(), Hum.GetMaxHealth() * 0.25f));
        Log(by + " helped " + Name + " back up.");
    }

    /// <summary>Healing from any player path: wake at once if it's a real shot, shrug off chip healing.</summary>
    public void OnHealed(float hp)
    {
        if (!Downed || !IsOwner) return;
        // A heal counts only if it is at least max(5, 5% of maximum); at 200 max HP that is 10.
        // Smaller heals are undone back to 1 HP.
        if (hp < Mathf.Max(5f, Hum.GetMaxHealth() * 0.05f)) { if (Hum.GetHealth() > 1f) Hum.SetHealth(1f); return; }
        Z.Set(FefHire.ZDowned, 0L);
        ResetSaves();
        Log(Name + " is healed back up.");
    }

    /// <summary>Left for dead: an escort's quest is lost, anyone else leaves a grave and goes home.</summary>
    public void GiveUp()
    {
        // An escort's loss is handed to the quest, and nothing else here runs.
        if (EscortQuest.Length > 0) { FefRealmPlus.EscortLost(this); return; }
        // With grave set, the pack goes into a tombstone when the prefab exists.
        DropAll(true);
        Z.Set(FefHire.ZDowned, 0L);
        // Waiting keeps them at home instead of following, until Rejoin.
        Z.Set(FefHire.ZWaiting, true);
        Hum.SetHealth(Hum.GetMaxHealth());
        var home = Z.GetVec3(FefHire.ZHome, transform.position);
        // They arrive 2 m along world x from their stored home, at full health.
        TeleportTo(home + Vector3.right * 2f);
        Log(Name + " gave up and went back to their trader.");
    }

    /// <summary>Drop every pack item near the companion (or into a tombstone with their name/owner on it).</summary>
    private void DropAll(bool grave)
    {
        var inv = Hum.GetInventory();
        if (inv == null || inv.NrOfItems() == 0) return;
        // Everything is unequipped first so that worn items move or drop too.
        Hum.UnequipAllItems();
        if (grave)
        {
            var tomb = ZNetScene.instance.GetPrefab("Player_tombstone");
            if (tomb != null)
            {
                var g = UnityEngine.Object.Instantiate(tomb, transform.position, transform.rotation);
                var con = g.GetComponent<Container>(); var ts = g.GetComponent<TombStone>();
                if (con != null)
                {
                    con.GetInventory().MoveAll(inv); // inv == Pack inventory; empty now
                    // Tombstone setup errors are ignored; the items are already moved.
                    try { ts?.Setup(Name, OwnerId); } catch { }
                    return;
                }
            }
        }
        // Walks over a copy of the list because each item is removed inside the loop.
        foreach (var it in inv.GetAllItems().ToList())
        {
            // An item without a drop prefab gets the first ObjectDB item with the same shared
            // name.
            if (it.m_dropPrefab == null && ObjectDB.instance != null)
                it.m_dropPrefab = ObjectDB.instance.m_items.FirstOrDefault(i => i != null && i.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name == it.m_shared?.m_name);
            if (it.m_dropPrefab != null)
            {
                try { ItemDrop.DropItem(it, it.m_stack, transform.position + Vector3.up + UnityEngine.Random.insideUnitSphere * 0.5f, Quaternion.identity); }
                catch (Exception e) { UnityEngine.Debug.LogWarning("[FEF] couldn't drop " + it.m_shared?.m_name + ": " + e.Message); }
            }
            // Each item is removed from the pack whether or not a drop was made.
            inv.RemoveItem(it);
        }
    }

    /// <summary>Permanently gone (owner "Let them go"): drop everything, forget them on our side, destroy. Call on the owner's client.</summary>
    public void Quit(string why)
    {
        // Nothing happens without a valid view; otherwise ownership is claimed so the destroy is
        // allowed.
        if (View == null || !View.IsValid()) return;
        if (!IsOwner) View.ClaimOwnership();
        // Chest errors are logged and do not stop the dismissal.
        try { FefCompanionChest.OnDismissed(this); }
        catch (Exception e) { Jotunn.Logger.LogWarning("Companion's Chest on dismissal: " + e); }
        // Items are dropped loose, with no tombstone.
        DropAll(false);
        var me = Player.m_localPlayer;
        // The roster entry is forgotten only on the owner's own client.
        if (me != null && me.GetPlayerID() == OwnerId) FefHire.Forget(me, Id);
        FefCampaign.Log("PARTY", Name + " left (" + why + ")");
        FefVisuals.Burst(transform.position + Vector3.up, Dmg5.Force, 1f, false);
        View.Destroy();
    }

    /// <summary>Pick a waiting companion back up.</summary>
    public void Rejoin(Player p)
    {
        // Clears both waiting and the Stay setting so the next tick follows again.
        if (!IsOwner) View.ClaimOwnership();
        Z.Set(FefHire.ZWaiting, false);
        var s = Settings; s.Stay = false; SaveSettings(s);
        FefHire.Rejoined(p, this);
        p.Message(MessageHud.MessageType.Center, FefLoc.L(Name + " rejoins you"));
    }

    /// <summary>A follower that makes no progress toward its hirer for several ticks, while the hirer
    /// stands on open ground and nobody fights, is brought to a spot near the hirer.</summary>
    private int m_stuckTicks;
    /// <summary>
    /// The closest distance seen since the last reset; progress is measured against it.
    /// </summary>
    private float m_stuckBest = float.MaxValue;

    private void StuckCheck(Player hirer, HireSettings s)
    {
        float dist = Vector3.Distance(transform.position, hirer.transform.position);
        // For example, TravelMax 20 gives 26 m; TravelMax 5 gives the 14 m floor.
        float engage = Mathf.Max(14f, s.TravelMax + 6f); // below this the follow path usually does the job
        bool fighting = Ai.m_targetCreature != null
                        || FefCombat.Active && FefCombat.InFight(transform.position)
                        || FefFreeze.IsHeld(Hum);
        // Any of these resets the counter and records the current distance as the best.
        if (dist < engage || fighting || !hirer.IsOnGround() || hirer.IsSwimming() || hirer.IsAttached()
            || hirer.InInterior() != Hum.InInterior())
        { m_stuckTicks = 0; m_stuckBest = dist; return; } // only a stationary stranding may be cut loose
        // Closing in by more than 1 m counts as progress and restarts the count.
        if (dist < m_stuckBest - 1f) { m_stuckBest = dist; m_stuckTicks = 0; return; } // they move: the path recalcs, live and let live
        // With the 1 s upkeep tick this is about four seconds without progress.
        if (++m_stuckTicks < 4) return; // four ticks without progress (deltas under a metre don't count)
        // If the planner refuses, the counter is kept, so the check tries again on the next tick.
        if (!FefCompanionNav.MayCatchUp(this)) return;
        m_stuckTicks = 0;
        m_stuckBest = float.MaxValue;
        var spot = FefCompanionNav.SpotNear(hirer, 0);
        StuckCatchUps++;
        // Ends any test pin so that Update does not pull them back after the jump.
        TestPinUntil = 0f;
        Nav.Teleports++;
        Nav.At = transform.position;
        Nav.Note("stuck " + dist.ToString("0") + " m off, gave up - came to you");
        Jotunn.Logger.LogInfo("Companions: " + Name + " was stuck " + dist.ToString("0") +
            " m away (" + Nav.LastNote + ") - comes to " + hirer.GetPlayerName());
        TeleportTo(spot);
    }

    public int StuckCatchUps;
    /// <summary>
    /// While Time.time is before TestPinUntil, the owner's Update holds the companion at TestPin.
    /// </summary>
    public Vector3 TestPin;
    public float TestPinUntil;
    private FefNavState m_nav;
    /// <summary>
    /// Created on first use.
    /// </summary>
    public FefNavState Nav => m_nav ??= new FefNavState();

    /// <summary>Move them to a spot, snapped to the ground below, and stop the AI.</summary>
    public void TeleportTo(Vector3 pos)
    {
        // Claims ownership so the position change is this client's to make.
        if (!IsOwner) View.ClaimOwnership();
        int mask = LayerMask.GetMask("terrain", "static_solid", "Default", "piece");
        // First casts 4 m down from 1.5 m above the spot, ignoring triggers, and lands 0.2 m above
        // the hit.
        if (Physics.Raycast(pos + Vector3.up * 1.5f, Vector3.down, out var gh, 4f, mask, QueryTriggerInteraction.Ignore))
            pos.y = gh.point.y + 0.2f; // settled pose right at the spot (avoids dropping from any clearance)
        else if (Physics.Raycast(pos + Vector3.up * 30f, Vector3.down, out var gh2, 80f, mask))
            pos.y = gh2.point.y + 0.2f; // hovering over a boat/void: snap to whatever's under
        // Sets both the transform and the rigidbody and zeroes the velocity, so physics does not
        // carry them off.
        transform.position = pos;
        var body = Hum.m_body;
        if (body != null) { body.position = pos; body.linearVelocity = Vector3.zero; }
        Ai.StopMoving();
        m_nav?.Clear(); // wherever they go is a fresh walk for the planner and its debug log
    }

    /// <summary>Hover text: their card and what [Use] does.</summary>
    public string HoverText()
    {
        var p = Player.m_localPlayer;
        bool mine = p != null && p.GetPlayerID() == OwnerId;
        // Every viewer sees the card; others also see whose companion it is.
        string card = Name + "\n<size=80%>" + Title + "\nAC " + AC + "   HP " +
                      Mathf.RoundToInt(Hum != null ? Hum.GetHealth() : 0) + " / " +
                      Mathf.RoundToInt(Hum != null ? Hum.GetMaxHealth() : 0) +
                      (mine ? "" : "\n" + OwnerName + "'s companion") + "</size>";
        // The downed state is shown to any player, because anyone may help them up.
        if (Downed)
            return card + "\n<color=#ff8060>Down</color>" +
                   (Reviving ? "\nGetting up... " + Mathf.RoundToInt(ReviveProgress * 100f) + "%"
                             : "\n[<color=yellow><b>$KEY_Use</b></color>] Help them up (" + 2f.ToString("0") + " s)");
        if (!mine) return card;
        if (Waiting) return card + "\n[<color=yellow><b>$KEY_Use</b></color>] Take them back";
        // The worker status is shown only while working or while a rescue target is set.
        string status = Worker != null && !string.IsNullOrEmpty(Worker.Status) && (Working || Worker.RescueTarget != null)
                        ? "\n<size=80%><color=#c8b88a>" + Worker.Status + "</color></size>" : "";
        return card + status + "\n[<color=yellow><b>$KEY_Use</b></color>] Orders, work, gear and pack";
    }

    // Interactable
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Ignores held use and anyone but the local player.
        if (hold || !(user is Player p) || p != Player.m_localPlayer) return false;
        // A brawler never talks, whether it is down or not.
        if (Z != null && Z.GetBool(FefHire.ZBrawler, false))
        { p.Message(MessageHud.MessageType.Center, FefLoc.L(Name + (Downed ? " is out cold." : " wants to fight, not talk!"))); return false; }
        // Comes before the owner check, so any player may start the revive.
        if (Downed) { StartRevive(p); return true; }
        if (p.GetPlayerID() != OwnerId)
        { p.Message(MessageHud.MessageType.Center, FefLoc.L(Name + " only takes orders from " + OwnerName)); return false; }
        if (EscortQuest.Length > 0)
        { p.Message(MessageHud.MessageType.Center, FefLoc.L(Name + ": \"Lead on - I'm right behind you.\"")); return false; }
        // A waiting companion rejoins; otherwise the owner gets the orders window.
        if (Waiting) { Rejoin(p); return true; }
        FefHirelingWindow.Open(this);
        return true;
    }
    /// <summary>
    /// Using an item on the companion is always declined.
    /// </summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
