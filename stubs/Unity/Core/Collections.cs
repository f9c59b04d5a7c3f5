// Stand-in for Unity's Unity.Collections (NativeArray<T>, Allocator; the engine cannot be had here): a managed array behind the
// NativeArray shape.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4,
    }

    public enum NativeArrayOptions
    {
        UninitializedMemory = 0,
        ClearMemory = 1,
    }

    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        T[] m_Buffer;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            m_Buffer = new T[length];
        }

        public NativeArray(T[] array, Allocator allocator)
        {
            m_Buffer = (T[])array.Clone();
        }

        public int Length => m_Buffer?.Length ?? 0;

        public bool IsCreated => m_Buffer != null;

        public T this[int index]
        {
            get => m_Buffer[index];
            set => m_Buffer[index] = value;
        }

        public T[] ToArray() => (T[])(m_Buffer ?? Array.Empty<T>()).Clone();

        public void CopyFrom(T[] array) => Array.Copy(array, m_Buffer, Length);

        public void CopyTo(T[] array) => Array.Copy(m_Buffer, array, Length);

        public void Dispose() => m_Buffer = null;

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(m_Buffer ?? Array.Empty<T>())).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
