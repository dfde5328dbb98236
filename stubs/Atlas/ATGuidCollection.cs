// Stand-in for the host platform's CALBEREL.Atlas.ATGuidCollection: an ordered list of ATGuid values.
using System.Collections;
using System.Collections.Generic;

namespace CALBEREL.Atlas
{
    [System.Serializable]
    public class ATGuidCollection : IEnumerable<ATGuid>
    {
        private readonly List<ATGuid> m_guids;

        public ATGuidCollection()
        {
            m_guids = new List<ATGuid>();
        }

        public ATGuidCollection(IEnumerable<ATGuid> a_guids)
        {
            m_guids = new List<ATGuid>(a_guids);
        }

        public ATGuidCollection(params string[] a_guids)
        {
            m_guids = new List<ATGuid>();
            foreach (string guid in a_guids)
                m_guids.Add(new ATGuid(guid));
        }

        public int Count => m_guids.Count;
        public ATGuid this[int a_index] => m_guids[a_index];
        public object SyncRoot => ((ICollection)m_guids).SyncRoot;

        public void Add(ATGuid a_guid) => m_guids.Add(a_guid);
        public void Clear() => m_guids.Clear();
        public bool Contains(ATGuid a_guid) => m_guids.Contains(a_guid);
        public void Remove(ATGuid a_guid) => m_guids.Remove(a_guid);
        public ATGuidCollection Clone() => new ATGuidCollection(m_guids);

        public IEnumerator<ATGuid> GetEnumerator() => m_guids.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
