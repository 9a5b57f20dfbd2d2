/*
 * Wraps one value as a fixed-size, read-only list that implements the generic and non-generic
 * collection and list interfaces explicitly, so it can be passed to code that expects any of them.
 * Count is always 1, index 0 is the only valid index, and every mutating member throws
 * NotSupportedException. Equality checks use EqualityComparer<T>.Default. Enumeration goes through
 * a small nested enumerator that yields the item once.
 */
using System.Collections;
using System.Collections.Generic;

namespace App;

/// <summary>A read-only list that holds exactly one item.</summary>
internal sealed class SingleItemList<T> : IEnumerable, ICollection, IList, IEnumerable<T>, IReadOnlyCollection<T>, IReadOnlyList<T>, ICollection<T>, IList<T>
{
    private readonly T item;

    public SingleItemList(T item)
    {
        this.item = item;
    }

    IEnumerator IEnumerable.GetEnumerator() => new SingleItemEnumerator(item);

    int ICollection.Count => 1;

    bool ICollection.IsSynchronized => false;

    /// <summary>
    /// Returns the list itself as the lock object; nothing in this class locks on it.
    /// </summary>
    object ICollection.SyncRoot => this;

    /// <summary>
    /// Writes the one item at index; Array.SetValue reports an out-of-range index or an
    /// incompatible element type.
    /// </summary>
    void ICollection.CopyTo(Array array, int index) => array.SetValue(item, index);

    object IList.this[int index]
    {
        get
        {
            // Only 0 is valid; any other index, negatives included, throws.
            if (index != 0) throw new IndexOutOfRangeException();
            return item;
        }
        set => throw new NotSupportedException();
    }

    bool IList.IsFixedSize => true;

    bool IList.IsReadOnly => true;

    int IList.Add(object value) => throw new NotSupportedException();

    void IList.Clear() => throw new NotSupportedException();

    /// <summary>
    /// The value is cast to T before comparing, so an object of another type throws
    /// InvalidCastException instead of returning false.
    /// </summary>
    bool IList.Contains(object value) => EqualityComparer<T>.Default.Equals(item, (T)value);

    int IList.IndexOf(object value) => EqualityComparer<T>.Default.Equals(item, (T)value) ? 0 : -1;

    void IList.Insert(int index, object value) => throw new NotSupportedException();

    void IList.Remove(object value) => throw new NotSupportedException();

    void IList.RemoveAt(int index) => throw new NotSupportedException();

    IEnumerator<T> IEnumerable<T>.GetEnumerator() => new SingleItemEnumerator(item);

    int IReadOnlyCollection<T>.Count => 1;

    T IReadOnlyList<T>.this[int index]
    {
        get
        {
            if (index != 0) throw new IndexOutOfRangeException();
            return item;
        }
    }

    int ICollection<T>.Count => 1;

    bool ICollection<T>.IsReadOnly => true;

    void ICollection<T>.Add(T value) => throw new NotSupportedException();

    void ICollection<T>.Clear() => throw new NotSupportedException();

    bool ICollection<T>.Contains(T value) => EqualityComparer<T>.Default.Equals(item, value);

    /// <summary>
    /// The array needs room for one element at index, otherwise the array access throws.
    /// </summary>
    void ICollection<T>.CopyTo(T[] array, int index) => array[index] = item;

    bool ICollection<T>.Remove(T value) => throw new NotSupportedException();

    T IList<T>.this[int index]
    {
        get
        {
            if (index != 0) throw new IndexOutOfRangeException();
            return item;
        }
        set => throw new NotSupportedException();
    }

    int IList<T>.IndexOf(T value) => EqualityComparer<T>.Default.Equals(item, value) ? 0 : -1;

    void IList<T>.Insert(int index, T value) => throw new NotSupportedException();

    void IList<T>.RemoveAt(int index) => throw new NotSupportedException();

    /// <summary>
    /// Starts before the item; the first MoveNext sets moved and returns true, and each later call
    /// returns false until Reset clears it.
    /// </summary>
    private sealed class SingleItemEnumerator : IDisposable, IEnumerator, IEnumerator<T>
    {
        private readonly T item;
        private bool moved;

        public SingleItemEnumerator(T item)
        {
            this.item = item;
        }

        /// <summary>
        /// Returns the item whatever the position, even before the first MoveNext.
        /// </summary>
        object IEnumerator.Current => item;

        T IEnumerator<T>.Current => item;

        bool IEnumerator.MoveNext()
        {
            if (!moved) return moved = true;
            return false;
        }

        void IEnumerator.Reset() => moved = false;

        /// <summary>
        /// Holds no resources, so there is nothing to release.
        /// </summary>
        void IDisposable.Dispose() { }
    }
}
