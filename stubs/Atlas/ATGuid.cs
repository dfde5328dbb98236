// Stand-in for the host platform's CALBEREL.Atlas.ATGuid: a value over System.Guid, written in the "D" form.
using System;

namespace CALBEREL.Atlas
{
    [Serializable]
    public struct ATGuid : IEquatable<ATGuid>
    {
        private readonly Guid m_guid;

        public static readonly ATGuid Empty = new ATGuid(Guid.Empty);

        public ATGuid(Guid a_guid)
        {
            m_guid = a_guid;
        }

        /// <summary>A null or empty text gives the empty GUID.</summary>
        public ATGuid(string a_guid)
        {
            m_guid = string.IsNullOrEmpty(a_guid) ? Guid.Empty : Guid.Parse(a_guid);
        }

        public static ATGuid EmptyGuid() => Empty;
        public static ATGuid NewGuid() => new ATGuid(Guid.NewGuid());

        public bool IsEmptyGuid => m_guid == Guid.Empty;
        public Guid Guid => m_guid;

        public static bool operator ==(ATGuid a_left, ATGuid a_right) => a_left.m_guid == a_right.m_guid;
        public static bool operator !=(ATGuid a_left, ATGuid a_right) => a_left.m_guid != a_right.m_guid;
        public bool Equals(ATGuid a_other) => m_guid == a_other.m_guid;
        public override bool Equals(object a_obj) => a_obj is ATGuid other && Equals(other);
        public override int GetHashCode() => m_guid.GetHashCode();
        public override string ToString() => m_guid.ToString("D");
    }
}
