/*
 * Drives the imp, quasit, pseudodragon and sprite familiar forms. Tick is called with the player
 * and the familiar's model. It hides the model while a Chain-pact warlock crouches with a form
 * that hides, and for the local player it calls Strike at most every six seconds. Strike scales
 * damage with level and rolls the target's Constitution save. On a failed save it applies a
 * condition. It then moves the model beside the target and logs a line. Strikes, LastStrike,
 * TestForceFail and the strike timer are static state shared by every caller.
 */
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// Pact of the Chain familiars: tinting, hiding while the warlock crouches, and periodic strikes.
    public static class FefChainFamiliar
    {
        /// <summary>
        /// Running count of strikes; LastStrike below keeps the text of the most recent one.
        /// </summary>
        public static int Strikes;
        /// <summary>
        /// When true, the save call is skipped and every strike counts as a failed save.
        /// </summary>
        public static bool TestForceFail;
        public static string LastStrike = "";
        /// <summary>
        /// Time.time at which the next automatic strike may fire. It is a single value shared by
        /// all players and familiars.
        /// </summary>
        private static float s_next;

        public static bool IsChainForm(string form)
        {
            return form == "imp" || form == "quasit" || form == "pseudodragon" || form == "sprite";
        }

        private static bool Hides(string form)
        {
            return form == "imp" || form == "quasit" || form == "sprite";
        }

        public static void Dress(GameObject model, FairyFamiliar.FormDef def)
        {
            // A property block recolours each renderer without creating material instances. Forms
            // without a Tint are left as they are.
            if (model == null || !def.Tint.HasValue) return;
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true))
            {
                r.GetPropertyBlock(block);
                block.SetColor("_Color", def.Tint.Value);
                r.SetPropertyBlock(block);
            }
        }

        public static void Tick(Player p, GameObject model, string form)
        {
            if (p == null || model == null || !IsChainForm(form)) return;
            bool chain = FefClassFeatures.Pact(p) == "Chain";
            bool hidden = chain && Hides(form) && p.IsCrouching();
            foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true))
            {
                // Writes enabled only when it has to change, so an unchanged renderer is not
                // touched every tick.
                if (r.enabled == hidden) r.enabled = !hidden;
            }
            // Hiding applies to any player's familiar, but automatic strikes happen only for the
            // local player's Chain familiar.
            if (!chain || p != Player.m_localPlayer || Time.time < s_next) return;
            // The timer advances even when Strike finds no target, so the enemy search also runs
            // at most once every six seconds.
            s_next = Time.time + 6f;
            Strike(p, model, form, null);
        }

        public static string Strike(Player p, GameObject model, string form, Character target)
        {
            if (target == null)
            {
                // With no target given, picks the nearest living, untamed, non-player enemy of p
                // within 12 m whose AI is alerted. If there is none, nothing happens and null is
                // returned.
                target = Character.GetAllCharacters()
                    .Where(c => c != null && !c.IsPlayer() && !c.IsDead() && !c.IsTamed() && BaseAI.IsEnemy(p, c)
                        && Vector3.Distance(c.transform.position, p.transform.position) < 12f
                        && (c.GetBaseAI()?.IsAlerted() ?? false))
                    .OrderBy(c => Vector3.Distance(c.transform.position, p.transform.position))
                    .FirstOrDefault();
            }
            if (target == null) return null;

            int level = Mathf.Max(1, PlayerLevel.Level(p));
            // Integer division: levels 1 to 4 give a scale of 1, level 5 gives 2 and level 10
            // gives 3. The invocation then doubles the result.
            float scale = 1f + level / 5f;
            if (FefClassFeatures.HasInvocation(p, "VoiceOfTheChainMaster")) scale *= 2f;

            HitData hit = new HitData
            {
                m_point = target.GetCenterPoint(),
                m_dir = (target.transform.position - p.transform.position).normalized
            };
            hit.SetAttacker(p);
            int dc = form == "imp" || form == "pseudodragon" ? 11 : 10;
            Cond cond = form == "imp" || form == "quasit" ? Cond.Poisoned : Cond.Unconscious;
            // The integer overload of Random.Range excludes its maximum, so roll is 1 to 4.
            // Example: a pseudodragon at level 5 deals (roll + 2) × 2, which is 6 to 12 pierce.
            float roll = UnityEngine.Random.Range(1, 5);
            if (form == "quasit")
            {
                hit.m_damage.m_slash = (roll + 3f) * scale;
            }
            else
            {
                hit.m_damage.m_pierce = (roll + (form == "sprite" ? 0f : form == "pseudodragon" ? 2f : 3f)) * scale;
            }

            string saveLine;
            bool saved = !TestForceFail && FefSaves.Creature(target, Abil.CON, dc, false, NameOf(form), out saveLine, null);
            if (!saved && form == "imp")
            {
                // Extra poison on a failed imp save: Range(3, 19) gives 3 to 18, which is halved
                // and then scaled.
                hit.m_damage.m_poison = UnityEngine.Random.Range(3, 19) * scale * 0.5f;
            }
            target.Damage(hit);
            if (!saved && !target.IsDead())
            {
                // Applied only if the target survived the hit. Sleep lasts 6 s and poison 30 s,
                // using the same DC and ability as the save.
                FefCond.Apply(target, cond, cond == Cond.Unconscious ? 6f : 30f, dc, Abil.CON);
            }
            if (model != null)
            {
                // Places the model 0.8 m short of the target, on the line from the player.
                model.transform.position = target.transform.position - hit.m_dir * 0.8f;
            }
            Strikes++;
            string name = Localization.instance != null ? Localization.instance.Localize(target.m_name) : target.m_name;
            LastStrike = "Your " + NameOf(form).ToLowerInvariant() + " "
                + (form == "sprite" ? "shoots" : form == "quasit" ? "claws" : "stings")
                + " the " + name + " (" + hit.GetTotalDamage().ToString("0") + ")"
                + (saved ? "" : cond == Cond.Unconscious ? " - it falls asleep!" : " - it's poisoned!");
            FefDiceLog.Add(LastStrike);
            return LastStrike;
        }

        private static string NameOf(string form)
        {
            return FairyFamiliar.NameOf(form);
        }
    }
}
