using System;

namespace FairyRace
{
    /// <summary>
    /// Marks a self-test scope: a static Run(Player, FefSelfTest120.StepFn, Action&lt;string&gt;, string filter)
    /// that FefScopes finds and runs by its name, its number (vNNN) or one of its other names.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class FefScopeAttribute : Attribute
    {
        public string Name { get; }
        public string Number { get; }
        public string[] Aliases { get; }
        /// <summary>What the scope checks, and what its filter means.</summary>
        public string Doc { get; set; }
        /// <summary>The scope's state must survive into the next scope: no reset before it.</summary>
        public bool KeepState { get; set; }

        public FefScopeAttribute(string name, string number, string[] aliases = null)
        {
            Name = name;
            Number = number;
            Aliases = aliases ?? new string[0];
        }
    }
}
