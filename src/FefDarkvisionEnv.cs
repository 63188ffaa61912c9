using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// What darkvision does to the local player's world: a target set by the environment only
    /// (the night's ramp, or 1 underground; shade, storms and firelight change nothing), a level
    /// that eases toward it, a soft light that follows the player, and the ambient light lifted
    /// toward a floor. RawAmbient keeps the game's own ambient, from before the lift.
    /// </summary>
    public static class FefDarkvisionEnv
    {
        /// <summary>The ambient darkvision lifts toward at full level.</summary>
        public static readonly Color Floor = new Color(0.3f, 0.3f, 0.34f, 1f);
        /// <summary>Level change per second, so a full fade takes a second.</summary>
        const float FadeRate = 1f;
        const string LightName = "FEF_Darkvision";

        public static float Target;
        public static float Level;
        public static Color RawAmbient;
        public static bool Active => Level > 0.001f;

        static Color s_written;
        static bool s_lifting;

        /// <summary>One frame for the local player.</summary>
        public static void Tick(Player p, float dt)
        {
            if (p == null) return;
            bool on = (FefRaceTraits.Darkvision == null || FefRaceTraits.Darkvision.Value) && FefRaceTraits.HasDarkvision(p);
            Target = !on ? 0f : FefRaceTraits.Underground(p.transform.position) ? 1f : FefRaceTraits.NightRamp();
            Level = Mathf.MoveTowards(Level, Target, FadeRate * dt);

            // The game sets the ambient itself; anything other than what was written last is its own.
            Color cur = RenderSettings.ambientLight;
            if (!s_lifting || cur != s_written) RawAmbient = cur;
            if (Level > 0f || s_lifting)
            {
                Color lifted = Color.Lerp(RawAmbient, new Color(Mathf.Max(RawAmbient.r, Floor.r), Mathf.Max(RawAmbient.g, Floor.g),
                    Mathf.Max(RawAmbient.b, Floor.b), RawAmbient.a), Level);
                RenderSettings.ambientLight = lifted;
                s_written = lifted;
                s_lifting = Level > 0f;
            }

            Light l = DarkvisionLight(p);
            l.enabled = Level > 0.001f;
            l.intensity = 0.6f * Level;
            int range = FefRaceTraits.DarkvisionRange(Race.Get(p));
            l.range = range > 0 ? range : 18f;
        }

        /// <summary>The player's darkvision light: made once, then only switched on and off.</summary>
        static Light DarkvisionLight(Player p)
        {
            Light own = FefRaceTraits.OwnDarkvisionLight;
            if (own != null && own.transform.parent == p.transform) return own;
            Transform t = p.transform.Find(LightName);
            if (t == null)
            {
                GameObject go = new GameObject(LightName);
                go.transform.SetParent(p.transform, false);
                go.transform.localPosition = Vector3.up * 1.6f;
                t = go.transform;
            }
            Light l = t.GetComponent<Light>() ?? t.gameObject.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = new Color(0.75f, 0.8f, 0.9f);
            l.shadows = LightShadows.None;
            FefRaceTraits.OwnDarkvisionLight = l;
            return l;
        }
    }
}
