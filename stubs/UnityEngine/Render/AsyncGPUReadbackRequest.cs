// Stand-in for UnityEngine, written for this plug-in: AsyncGPUReadbackRequest.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

using System.Runtime.InteropServices;
using Unity.Collections;

namespace UnityEngine.Rendering
{
    /// <summary>A finished readback: the bytes were copied when the request was made.</summary>
    public struct AsyncGPUReadbackRequest
    {
        private byte[] m_data;

        internal AsyncGPUReadbackRequest(byte[] data)
        {
            m_data = data;
        }

        public bool hasError
        {
            get { return m_data == null; }
        }

        public void WaitForCompletion()
        {
        }

        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (m_data == null) throw new InvalidOperationException("The readback has failed.");
            T[] r = MemoryMarshal.Cast<byte, T>(new ReadOnlySpan<byte>(m_data)).ToArray();
            return new NativeArray<T>(r, Allocator.Temp);
        }
    }
}
