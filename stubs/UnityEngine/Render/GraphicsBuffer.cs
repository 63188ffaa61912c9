// Stand-in for UnityEngine, written for this plug-in: GraphicsBuffer.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Holds a copy of the bytes it was made from; AsyncGPUReadback hands them back.</summary>
    public class GraphicsBuffer : Object, IDisposable
    {
        public byte[] m_data;
        public int count;
        public int stride;

        public GraphicsBuffer(byte[] data, int count, int stride)
        {
            m_data = data;
            this.count = count;
            this.stride = stride;
        }

        public void Dispose()
        {
            m_data = null;
        }
    }
}
