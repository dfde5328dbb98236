// Stand-in for the telephony server's client types (CALBEREL.Atlas.Telephony): line features, forwarding data,
// agent states, call numbers, the licence descriptor, the tick clock and the call error.
using System;
using System.Collections;
using System.Collections.Generic;

namespace CALBEREL.Atlas.Telephony
{
    [Flags]
    public enum enumFeatures
    {
        CALLFORWARD = 1,
        /// <summary>Busy for every caller.</summary>
        CALLRINGBACK = 2,
    }

    public enum enumFeatureStates
    {
        STATE_DISABLE,
        /// <summary>The feature is switched on.</summary>
        STATE_FORWARD_BUSY,
    }

    [Flags]
    public enum enumFeatureForwardFlags
    {
        FORWARD_INTERNAL = 1,
        FORWARD_EXTERNAL = 2,
        FORWARD_IMMEDIATE = 4,
        FORWARD_DELAYED = 8,
    }

    /// <summary>AGENT_STATE_UNKNOWN (no bit) also means a line without agent support.</summary>
    [Flags]
    public enum enumAgentStates
    {
        AGENT_STATE_UNKNOWN = 0,
        AGENT_STATE_LOGGED_OFF = 1,
        AGENT_STATE_LOGGED_ON = 2,
    }

    public enum enumCallNumberFormat
    {
        NUMBER,
        COMPACT,
    }

    public class ATTCallNumber
    {
        private readonly string m_number;

        public ATTCallNumber(string a_number)
        {
            m_number = a_number?.Trim() ?? string.Empty;
        }

        public string GetCallNumber(enumCallNumberFormat a_format) => m_number;
    }

    /// <summary>The state of one feature of a line.</summary>
    public class ATTForwardData
    {
        public ATTForwardData(enumFeatures a_type, enumFeatureStates a_state)
        {
            Type = a_type;
            State = a_state;
        }

        public enumFeatures Type { get; }
        public enumFeatureStates State { get; }
        public enumFeatureForwardFlags Flags { get; set; }
        public ATTCallNumber ForwardNumber { get; set; }
    }

    public class ATTForwardDataList : IEnumerable<ATTForwardData>
    {
        private readonly List<ATTForwardData> m_items = new List<ATTForwardData>();

        public void Add(ATTForwardData a_data) => m_items.Add(a_data);

        public IEnumerator<ATTForwardData> GetEnumerator() => m_items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Names the licence a module reaches the telephony server with.</summary>
    public class ATTLicense
    {
        public ATTLicense(string a_moduleId, string a_licenseName)
        {
            ModuleId = a_moduleId;
            LicenseName = a_licenseName;
        }

        public string ModuleId { get; }
        public string LicenseName { get; }
    }

    public static class ATTCltRoot
    {
        /// <summary>Milliseconds since the system started.</summary>
        public static long TickCount => Environment.TickCount64;
    }

    [Serializable]
    public class ATTCallException : Exception
    {
        public ATTCallException(string a_message)
            : base(a_message)
        {
        }
    }
}
