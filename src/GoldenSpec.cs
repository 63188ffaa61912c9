/*
 * Holds the serializable description of one reference shot: the subject asset and pose, its
 * placement, the camera and image size, time of day, wind, weather, biome, backdrop, stage, and
 * where the shot came from. It is plain data with no behavior. Its fields are public, so Unity's
 * serializer includes them.
 */
using System;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Beschreibung einer Referenzaufnahme: Motiv, Pose, Kamera, Umgebung und Herkunft.
    /// </summary>
    [Serializable]
    public class GoldenSpec
    {
        /// <summary>
        /// Starts at 1 for new records.
        /// </summary>
        public int version = 1;
        public string asset = "";
        public string preset = "";
        public string kind = "prefab";
        public string subject = "";
        public string pose = "rest";
        /// <summary>
        /// Fixed default seed, so two specs built without setting it get the same value.
        /// </summary>
        public int seed = 1234;
        public Vector3 subjectPos;
        public float subjectYaw;
        public Vector3 camPos, camTarget, camEuler;
        public float fov = 34f;
        public int width = 1024, height = 1024;
        public float timeOfDay = 0.5f;
        public float windAngle, windIntensity;
        public string weather = "Clear";
        public string biome = "Meadows";
        /// <summary>
        /// Default backdrop is an opaque blue-gray.
        /// </summary>
        public Color backdrop = new Color(0.55f, 0.60f, 0.66f, 1f);
        public Vector3 spot;
        public string stage = "studio";
        public string commit = "";
        public string created = "";
        public string image = "";
        public string realm = "";
        /// <summary>
        /// Defaults to -1, beside an empty realm.
        /// </summary>
        public int realmSlot = -1;
    }
}
