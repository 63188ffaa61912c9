// Stand-in for UnityEngine, written for this plug-in: NativeArray.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    /// <summary>A plain managed array behind the engine's native buffer type.</summary>
    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        private T[] m_Array;

        public NativeArray(T[] array, Allocator allocator)
        {
            // The allocator is ignored, so Invalid or None is accepted here, while Unity rejects
            // them; the data is a managed copy of the array.
            m_Array = (T[])array.Clone();
        }

        public int Length { get { return m_Array != null ? m_Array.Length : 0; } }

        public T this[int index]
        {
            get { return m_Array[index]; }
            set { m_Array[index] = value; }
        }

        public T[] ToArray() { return m_Array != null ? (T[])m_Array.Clone() : new T[0]; }

        public void CopyTo(T[] array) { Array.Copy(m_Array, array, Length); }

        public void Dispose() { m_Array = null; }

        public IEnumerator<T> GetEnumerator() { return ((IEnumerable<T>)(m_Array ?? new T[0])).GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4,
    }
}
