// Stand-in for Unity's Unity.Collections (NativeArray<T>, Allocator; the engine cannot be had here): a managed array behind the
// NativeArray shape.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public enum Allocator
    {
        Temp = 2,
    }

    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        T[] m_Buffer;

        public NativeArray(T[] array, Allocator allocator)
        {
            m_Buffer = (T[])array.Clone();
        }

        public T this[int index]
        {
            get => m_Buffer[index];
            set => m_Buffer[index] = value;
        }

        public void Dispose() => m_Buffer = null;

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(m_Buffer ?? Array.Empty<T>())).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
