// Stand-in for the telephony server (CALBEREL.Atlas.Telephony): not rebuilt. The host gives a user one line here;
// the line keeps its forwarding and agent state, which ATTRemote reads and sets and the host can read back.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace CALBEREL.Atlas.Telephony
{
    public static class ATTServer
    {
        private static readonly ConcurrentDictionary<ATGuid, ATTLine> s_lines = new ConcurrentDictionary<ATGuid, ATTLine>();
        private static readonly ConcurrentDictionary<(ATGuid, ATGuid), HashSet<string>> s_rights = new ConcurrentDictionary<(ATGuid, ATGuid), HashSet<string>>();

        /// <summary>Host setting: whether the telephony server can be reached.</summary>
        public static bool Available { get; set; } = true;

        /// <summary>
        /// Gives the user a line with the forwarding features and flags it supports and, with a_agentSupported, agent
        /// login/logoff. Replaces a line the user had.
        /// </summary>
        public static ATTLine AddLine(ATGuid a_userGuid, string a_address, enumFeatures a_forwardFeatures,
            enumFeatureForwardFlags a_forwardFlags, bool a_agentSupported)
        {
            var line = new ATTLine(a_userGuid, a_address, a_forwardFeatures, a_forwardFlags, a_agentSupported);
            s_lines[a_userGuid] = line;
            return line;
        }

        /// <summary>The user's line, null for none.</summary>
        public static ATTLine GetLine(ATGuid a_userGuid) => s_lines.TryGetValue(a_userGuid, out ATTLine line) ? line : null;

        public static void RemoveLine(ATGuid a_userGuid) => s_lines.TryRemove(a_userGuid, out _);

        /// <summary>Grants a_userGuid a right (e.g. "VirtualLine.SetForwardingExternal") on the owner's line.</summary>
        public static void GrantRight(ATGuid a_ownerGuid, ATGuid a_userGuid, string a_right)
        {
            HashSet<string> rights = s_rights.GetOrAdd((a_ownerGuid, a_userGuid), _ => new HashSet<string>());
            lock (rights)
            {
                rights.Add(a_right);
            }
        }

        internal static bool HasRight(ATGuid a_ownerGuid, ATGuid a_userGuid, string a_right)
        {
            if (!s_rights.TryGetValue((a_ownerGuid, a_userGuid), out HashSet<string> rights))
                return false;
            lock (rights)
            {
                return rights.Contains(a_right);
            }
        }
    }

    /// <summary>A user's line. Forwarding-feature and agent changes are refused while the matching ReadOnly is set.</summary>
    public class ATTLine
    {
        private readonly object m_lock = new object();
        private readonly Dictionary<enumFeatures, ATTForwardData> m_forwarding = new Dictionary<enumFeatures, ATTForwardData>();
        private bool m_agentLoggedOn;
        private string m_agentId;
        private string m_agentPin;

        internal ATTLine(ATGuid a_userGuid, string a_address, enumFeatures a_forwardFeatures, enumFeatureForwardFlags a_forwardFlags, bool a_agentSupported)
        {
            UserGuid = a_userGuid;
            Address = a_address ?? string.Empty;
            ForwardFeatures = a_forwardFeatures;
            ForwardFlags = a_forwardFlags;
            AgentSupported = a_agentSupported;
            foreach (enumFeatures feature in Enum.GetValues<enumFeatures>().Where(f => (a_forwardFeatures & f) != 0))
                m_forwarding[feature] = new ATTForwardData(feature, enumFeatureStates.STATE_DISABLE);
        }

        public ATGuid UserGuid { get; }
        public string Address { get; }
        public enumFeatures ForwardFeatures { get; }
        public enumFeatureForwardFlags ForwardFlags { get; }
        public bool ForwardReadOnly { get; set; }
        public bool AgentSupported { get; }
        public bool AgentReadOnly { get; set; }

        /// <summary>The current state of each forwarding feature of the line (copies).</summary>
        public ATTForwardDataList Forwarding
        {
            get
            {
                lock (m_lock)
                {
                    var list = new ATTForwardDataList();
                    foreach (ATTForwardData data in m_forwarding.Values)
                        list.Add(data.Copy());
                    return list;
                }
            }
        }

        public bool AgentLoggedOn { get { lock (m_lock) { return m_agentLoggedOn; } } }
        public string AgentId { get { lock (m_lock) { return m_agentId; } } }
        public string AgentPin { get { lock (m_lock) { return m_agentPin; } } }

        /// <summary>Sets the given features; a null list switches every feature off. All or nothing.</summary>
        internal void SetForwarding(ATTForwardDataList a_list)
        {
            lock (m_lock)
            {
                if (ForwardReadOnly)
                    throw new ATTCallException($"Forwarding of line {Address} is read-only.");
                List<ATTForwardData> items = a_list?.ToList() ?? m_forwarding.Keys.Select(f => new ATTForwardData(f, enumFeatureStates.STATE_DISABLE)).ToList();
                foreach (ATTForwardData item in items)
                {
                    if (!m_forwarding.ContainsKey(item.Type))
                        throw new ATTCallException($"Line {Address} does not support {item.Type}.");
                    if (item.State == enumFeatureStates.STATE_DISABLE || item.Type != enumFeatures.CALLFORWARD)
                        continue;
                    if ((item.Flags & ~ForwardFlags) != 0)
                        throw new ATTCallException($"Line {Address} does not support forwarding flags {item.Flags}.");
                    if (string.IsNullOrEmpty(item.ForwardNumber?.GetCallNumber(enumCallNumberFormat.COMPACT)))
                        throw new ATTCallException($"Forwarding of line {Address} needs a number.");
                }
                foreach (ATTForwardData item in items)
                {
                    m_forwarding[item.Type] = item.State == enumFeatureStates.STATE_DISABLE
                        ? new ATTForwardData(item.Type, enumFeatureStates.STATE_DISABLE)
                        : item.Copy();
                }
            }
        }

        /// <summary>LOGGED_ON when an agent (a_agentId, or any for an empty one) is logged on, else LOGGED_OFF; UNKNOWN without agent support.</summary>
        internal enumAgentStates GetAgentState(string a_agentId)
        {
            lock (m_lock)
            {
                if (!AgentSupported)
                    return enumAgentStates.AGENT_STATE_UNKNOWN;
                bool loggedOn = m_agentLoggedOn && (string.IsNullOrEmpty(a_agentId) || a_agentId == m_agentId);
                return loggedOn ? enumAgentStates.AGENT_STATE_LOGGED_ON : enumAgentStates.AGENT_STATE_LOGGED_OFF;
            }
        }

        internal void AgentLogin(string a_agentId, string a_agentPin)
        {
            lock (m_lock)
            {
                CheckAgentChange();
                m_agentLoggedOn = true;
                m_agentId = a_agentId;
                m_agentPin = a_agentPin;
            }
        }

        internal void AgentLogoff()
        {
            lock (m_lock)
            {
                CheckAgentChange();
                m_agentLoggedOn = false;
                m_agentId = null;
                m_agentPin = null;
            }
        }

        private void CheckAgentChange()
        {
            if (!AgentSupported)
                throw new ATTCallException($"Line {Address} does not support agents.");
            if (AgentReadOnly)
                throw new ATTCallException($"Agent state of line {Address} is read-only.");
        }
    }
}
