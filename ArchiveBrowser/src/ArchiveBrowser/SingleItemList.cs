/*
 * Presents one fixed value as a read-only list of exactly one element through the non-generic and
 * generic collection interfaces it declares, every member implemented explicitly, so callers reach
 * them only through an interface. Indexed reads accept only index 0 and throw
 * IndexOutOfRangeException otherwise, and every member that would change the list throws
 * NotSupportedException. Equality checks use EqualityComparer<T>.Default, and each enumeration
 * gets its own SingleItemEnumerator that yields the value once.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace ArchiveBrowser;

internal sealed class SingleItemList<T> : IEnumerable, global::System.Collections.ICollection, global::System.Collections.IList, IEnumerable<T>,
    global::System.Collections.Generic.IReadOnlyCollection<T>, global::System.Collections.Generic.IReadOnlyList<T>, ICollection<T>, global::System.Collections.Generic.IList<T>
{
    /// <summary>
    /// The one element; readonly, so the list's content is fixed for its whole lifetime.
    /// </summary>
    private readonly T item;

    public SingleItemList(T value)
    {
        item = value;
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return new SingleItemEnumerator(item);
    }

    int global::System.Collections.ICollection.Count
    {
        get { return 1; }
    }

    bool global::System.Collections.ICollection.IsSynchronized
    {
        get { return false; }
    }

    object global::System.Collections.ICollection.SyncRoot
    {
        // With IsSynchronized false, SyncRoot is the list itself for callers that lock around it.
        get { return this; }
    }

    void global::System.Collections.ICollection.CopyTo(global::System.Array array, System.Int32 index)
    {
        // Writes the element at array[index]; a wrong index or element type surfaces as the
        // exception Array.SetValue raises.
        array.SetValue((object)item, index);
    }

    object global::System.Collections.IList.this[System.Int32 index]
    {
        get
        {
            // Only index 0 exists; any other index, negative or positive, throws.
            if (index != 0)
            {
                throw new global::System.IndexOutOfRangeException();
            }
            return item;
        }
        set
        {
            throw new global::System.NotSupportedException();
        }
    }

    bool global::System.Collections.IList.IsFixedSize
    {
        get { return true; }
    }

    bool global::System.Collections.IList.IsReadOnly
    {
        get { return true; }
    }

    int global::System.Collections.IList.Add(object value)
    {
        throw new global::System.NotSupportedException();
    }

    void global::System.Collections.IList.Clear()
    {
        throw new global::System.NotSupportedException();
    }

    bool global::System.Collections.IList.Contains(object value)
    {
        // The cast to T runs first, so a value of another type throws InvalidCastException, and
        // null throws NullReferenceException when T is a value type.
        return global::System.Collections.Generic.EqualityComparer<T>.Default.Equals(item, (T)value);
    }

    int global::System.Collections.IList.IndexOf(object value)
    {
        // Returns 0 on a match and -1 otherwise, with the same cast as Contains.
        if (global::System.Collections.Generic.EqualityComparer<T>.Default.Equals(item, (T)value) == false)
        {
            return -1;
        }
        return 0;
    }

    void global::System.Collections.IList.Insert(System.Int32 index, object value)
    {
        throw new global::System.NotSupportedException();
    }

    void global::System.Collections.IList.Remove(object value)
    {
        throw new global::System.NotSupportedException();
    }

    void global::System.Collections.IList.RemoveAt(System.Int32 index)
    {
        throw new global::System.NotSupportedException();
    }

    IEnumerator<T> global::System.Collections.Generic.IEnumerable<T>.GetEnumerator()
    {
        return new SingleItemEnumerator(item);
    }

    int global::System.Collections.Generic.IReadOnlyCollection<T>.Count
    {
        get { return 1; }
    }

    T global::System.Collections.Generic.IReadOnlyList<T>.this[System.Int32 index]
    {
        get
        {
            if (index != 0)
            {
                throw new global::System.IndexOutOfRangeException();
            }
            return item;
        }
    }

    int ICollection<T>.Count
    {
        get { return 1; }
    }

    bool ICollection<T>.IsReadOnly
    {
        get { return true; }
    }

    void ICollection<T>.Add(T value)
    {
        throw new global::System.NotSupportedException();
    }

    void ICollection<T>.Clear()
    {
        throw new global::System.NotSupportedException();
    }

    bool ICollection<T>.Contains(T value)
    {
        return global::System.Collections.Generic.EqualityComparer<T>.Default.Equals(item, value);
    }

    void ICollection<T>.CopyTo(T[] array, System.Int32 index)
    {
        // The array's own bounds check rejects an index outside it.
        array[index] = item;
    }

    bool ICollection<T>.Remove(T value)
    {
        throw new global::System.NotSupportedException();
    }

    T global::System.Collections.Generic.IList<T>.this[System.Int32 index]
    {
        get
        {
            if (index != 0)
            {
                throw new global::System.IndexOutOfRangeException();
            }
            return item;
        }
        set
        {
            throw new global::System.NotSupportedException();
        }
    }

    int global::System.Collections.Generic.IList<T>.IndexOf(T value)
    {
        if (global::System.Collections.Generic.EqualityComparer<T>.Default.Equals(item, value) == false)
        {
            return -1;
        }
        return 0;
    }

    void global::System.Collections.Generic.IList<T>.Insert(System.Int32 index, T value)
    {
        throw new global::System.NotSupportedException();
    }

    void global::System.Collections.Generic.IList<T>.RemoveAt(System.Int32 index)
    {
        throw new global::System.NotSupportedException();
    }


    private sealed class SingleItemEnumerator : IEnumerator, IDisposable, global::System.Collections.Generic.IEnumerator<T>
    {
        private readonly T item;

        /// <summary>
        /// False until the first MoveNext; Current returns the element whatever this flag holds.
        /// </summary>
        private bool moved;

        public SingleItemEnumerator(T value)
        {
            item = value;
        }

        object IEnumerator.Current
        {
            get { return item; }
        }

        T global::System.Collections.Generic.IEnumerator<T>.Current
        {
            get { return item; }
        }

        bool IEnumerator.MoveNext()
        {
            if (moved == false)
            {
                // The assignment yields true on the first call, so the element is produced exactly
                // once and every later call returns false.
                return moved = true;
            }
            return false;
        }

        void IEnumerator.Reset()
        {
            // Clearing the flag lets the same enumerator yield the element again.
            moved = false;
        }

        /// <summary>
        /// Holds nothing to release.
        /// </summary>
        void IDisposable.Dispose()
        {
        }
    }
}
