using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// A class entry: its id, display-name token and ward damage kind/effect.
    /// </summary>
    public class ClassDef
    {
        /// <summary>
        /// Id and the name token are fixed at construction; the ward kind and effect may be set
        /// afterwards.
        /// </summary>
        public readonly string Id;
        public readonly string DisplayNameToken;
        public RaceDamageKind WardKind;
        public RaceDamageEffect WardEffect;

        public ClassDef(string id, string displayNameToken)
        {
            Id = id;
            DisplayNameToken = displayNameToken;
        }
    }
}
