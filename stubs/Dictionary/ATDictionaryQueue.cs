// Stand-in for the host platform's keyed queue (CALBEREL.Atlas.Dictionary.ATDictionaryQueue): a first-in first-out
// queue of values by key, where a value enqueued under a key that is still waiting replaces the waiting value in its
// place. Readers wait for a value, for their timeout, or until AbortWaiting releases them.
using System;
using System.Collections.Generic;
using System.Threading;

namespace CALBEREL.Atlas.Dictionary
{
    public class ATDictionaryQueue<TKey, TValue>
    {
        private readonly LinkedList<TKey> m_order = new LinkedList<TKey>();
        private readonly Dictionary<TKey, TValue> m_values = new Dictionary<TKey, TValue>();
        private readonly object m_sync = new object();
        private int m_waiting;
        private int m_aborts;

        public void Enqueue(TKey a_key, TValue a_value)
        {
            lock (m_sync)
            {
                if (!m_values.ContainsKey(a_key))
                    m_order.AddLast(a_key);
                m_values[a_key] = a_value;
                Monitor.PulseAll(m_sync);
            }
        }

        /// <summary>The oldest value; default where the timeout passed or the wait was aborted first.</summary>
        public TValue WaitForDequeue(TimeSpan a_timeout)
        {
            DateTime end = DateTime.UtcNow + a_timeout;
            lock (m_sync)
            {
                m_waiting++;
                try
                {
                    while (m_aborts == 0 && m_order.Count == 0)
                    {
                        TimeSpan left = end - DateTime.UtcNow;
                        if (left <= TimeSpan.Zero || !Monitor.Wait(m_sync, left))
                            return default;
                    }
                    if (m_aborts > 0)
                    {
                        m_aborts--;
                        return default;
                    }
                    TKey key = m_order.First.Value;
                    m_order.RemoveFirst();
                    TValue value = m_values[key];
                    m_values.Remove(key);
                    return value;
                }
                finally
                {
                    m_waiting--;
                }
            }
        }

        public void Clear()
        {
            lock (m_sync)
            {
                m_order.Clear();
                m_values.Clear();
            }
        }

        /// <summary>Releases up to a_count of the readers that are waiting now; they get default.</summary>
        public void AbortWaiting(int a_count)
        {
            lock (m_sync)
            {
                m_aborts = Math.Min(m_aborts + a_count, m_waiting);
                Monitor.PulseAll(m_sync);
            }
        }
    }
}
