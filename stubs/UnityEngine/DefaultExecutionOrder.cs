// Stand-in for UnityEngine, written for this plug-in: DefaultExecutionOrder.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order)
        {
            this.order = order;
        }

        /// <summary>Lower runs earlier in each frame phase; the engine loop sorts behaviours by it.</summary>
        public int order { get; private set; }
    }
}
