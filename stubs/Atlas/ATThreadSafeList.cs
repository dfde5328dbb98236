// Stand-in for the host platform's CALBEREL.Atlas.ATThreadSafeList<T>: a list whose every operation holds the
// list's lock (its SyncRoot); enumeration runs over a copy.
using System;
using System.Collections;
using System.Collections.Generic;

namespace CALBEREL.Atlas
{
    public class ATThreadSafeList<T> : IEnumerable<T>, ICollection
    {
        private readonly List<T> m_items = new List<T>();
        private readonly object m_sync = new object();

        public int Count
        {
            get { lock (m_sync) return m_items.Count; }
        }

        public void Add(T a_item)
        {
            lock (m_sync) m_items.Add(a_item);
        }

        /// <summary>Adds the item unless the list holds it already.</summary>
        public bool TryAdd(T a_item)
        {
            lock (m_sync)
            {
                if (m_items.Contains(a_item))
                    return false;
                m_items.Add(a_item);
                return true;
            }
        }

        public bool Remove(T a_item)
        {
            lock (m_sync) return m_items.Remove(a_item);
        }

        public bool Contains(T a_item)
        {
            lock (m_sync) return m_items.Contains(a_item);
        }

        public void Sort(IComparer<T> a_comparer)
        {
            lock (m_sync) m_items.Sort(a_comparer);
        }

        /// <summary>Appends the items that pass the filter (all where it is null) and are not in the list yet; returns how many were added.</summary>
        public int TryAddRangeEx(IEnumerable<T> a_items, Func<T, bool> a_filter)
        {
            lock (m_sync) return TryInsertRangeEx(m_items.Count, a_items, a_filter, false);
        }

        /// <summary>Inserts at a_index, in their order, the items that pass the filter (all where it is null); an item that is
        /// in the list already is skipped unless a_allowDuplicates. Returns how many were inserted.</summary>
        public int TryInsertRangeEx(int a_index, IEnumerable<T> a_items, Func<T, bool> a_filter, bool a_allowDuplicates)
        {
            lock (m_sync)
            {
                int count = 0;
                foreach (T item in a_items)
                {
                    if ((a_filter != null && !a_filter(item)) || (!a_allowDuplicates && m_items.Contains(item)))
                        continue;
                    m_items.Insert(a_index + count, item);
                    count++;
                }
                return count;
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            lock (m_sync) return new List<T>(m_items).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        bool ICollection.IsSynchronized => true;
        object ICollection.SyncRoot => m_sync;

        void ICollection.CopyTo(Array a_array, int a_index)
        {
            lock (m_sync) ((ICollection)m_items).CopyTo(a_array, a_index);
        }
    }
}
