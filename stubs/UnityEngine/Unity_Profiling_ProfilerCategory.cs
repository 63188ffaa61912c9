// Stand-in for UnityEngine, written for this plug-in: ProfilerCategory.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Profiling
{
    public struct ProfilerCategory
    {
        private readonly string m_Name;

        public ProfilerCategory(string categoryName)
        {
            m_Name = categoryName;
        }

        /// <summary>
        /// Only Render and Memory exist here, while Unity defines many more categories.
        /// </summary>
        public static ProfilerCategory Render { get { return new ProfilerCategory("Render"); } }
        public static ProfilerCategory Memory { get { return new ProfilerCategory("Memory"); } }

        public override string ToString() { return m_Name; }
    }
}
