// Stand-in for Unity's Unity.Collections types: a plain working replacement, not Unity's code.
using System;

namespace Unity.Collections
{
    /// <summary>
    /// NativeArray and NativeList are thin structs over one shared managed NativeStorage, so struct
    /// copies, AsArray views and the list all read and write the same elements; allocators and
    /// options are accepted and ignored.
    /// </summary>
    public enum Allocator
    {
        Persistent
    }

    public enum NativeArrayOptions
    {
        ClearMemory
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class ReadOnlyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class WriteOnlyAttribute : Attribute
    {
    }

    // Shared storage behind NativeArray and NativeList, so struct copies and views see the same elements.
    internal sealed class NativeStorage<T> where T : struct
    {
        public T[] items;
        public int length;

        public NativeStorage(int capacity, int length)
        {
            items = new T[capacity];
            this.length = length;
        }
    }

    public struct NativeArray<T> where T : struct
    {
        private NativeStorage<T> m_Storage;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(length), "Length must be >= 0.");
            }
            m_Storage = new NativeStorage<T>(length, length);
        }

        internal NativeArray(NativeStorage<T> storage)
        {
            m_Storage = storage;
        }

        public int Length => m_Storage == null ? 0 : m_Storage.length;

        public T this[int index]
        {
            get
            {
                CheckIndex(index);
                return m_Storage.items[index];
            }
            set
            {
                CheckIndex(index);
                m_Storage.items[index] = value;
            }
        }

        private void CheckIndex(int index)
        {
            if (m_Storage == null)
            {
                throw new ObjectDisposedException("NativeArray", "The NativeArray has not been created or was disposed.");
            }
            if ((uint)index >= (uint)m_Storage.length)
            {
                throw new IndexOutOfRangeException($"Index {index} is out of range of '{m_Storage.length}' Length.");
            }
        }

        /// <summary>
        /// Drops only this copy's reference, so other copies and views keep working, unlike Unity,
        /// where access through any copy after Dispose throws under the safety checks.
        /// </summary>
        public void Dispose()
        {
            m_Storage = null;
        }

        public T[] ToArray()
        {
            T[] result = new T[Length];
            if (result.Length > 0)
            {
                Array.Copy(m_Storage.items, result, result.Length);
            }
            return result;
        }
    }

    public struct NativeList<T> where T : unmanaged
    {
        private NativeStorage<T> m_Storage;

        public NativeList(Allocator allocator)
            : this(1, allocator)
        {
        }

        public NativeList(int initialCapacity, Allocator allocator)
        {
            if (initialCapacity < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(initialCapacity), "Capacity must be >= 0.");
            }
            m_Storage = new NativeStorage<T>(initialCapacity, 0);
        }

        public int Length => Storage.length;

        private NativeStorage<T> Storage
        {
            get
            {
                if (m_Storage == null)
                {
                    throw new ObjectDisposedException("NativeList", "The NativeList has not been created or was disposed.");
                }
                return m_Storage;
            }
        }

        public T this[int index]
        {
            get
            {
                NativeStorage<T> s = Storage;
                if ((uint)index >= (uint)s.length)
                {
                    throw new IndexOutOfRangeException($"Index {index} is out of range of '{s.length}' Length.");
                }
                return s.items[index];
            }
        }

        public void Add(in T value)
        {
            NativeStorage<T> s = Storage;
            if (s.length == s.items.Length)
            {
                Array.Resize(ref s.items, Math.Max(4, s.items.Length * 2));
            }
            s.items[s.length++] = value;
        }

        public void Clear()
        {
            Storage.length = 0;
        }

        public NativeArray<T> AsArray() => new NativeArray<T>(Storage);
        public NativeArray<T> AsDeferredJobArray() => new NativeArray<T>(Storage);

        public static implicit operator NativeArray<T>(NativeList<T> list) => list.AsArray();

        public void Dispose()
        {
            m_Storage = null;
        }
    }
}
