// Stand-in for the telephony server's remote client (CALBEREL.Atlas.Telephony): reads and sets the lines that
// ATTServer keeps. A user has one line; a_line null and "FindFirstAgentLine" both name it.
using System.Threading.Tasks;
using CALBEREL.Atlas.Security;

namespace CALBEREL.Atlas.Telephony
{
    public class ATTRemote
    {
        /// <summary>The lines are in this process: neither the server objects nor the licence are needed to reach them.</summary>
        public ATTRemote(object a_serverObjects, ATTLicense a_license)
        {
            License = a_license;
        }

        public ATTLicense License { get; }

        public bool IsConnected => ATTServer.Available;

        /// <summary>The address of the user's line; empty when the user has none.</summary>
        public string GetLineAddress(ATGuid a_userGuid, string a_line)
        {
            CheckAvailable();
            return ATTServer.GetLine(a_userGuid)?.Address ?? string.Empty;
        }

        /// <summary>
        /// Whether the caller holds each right on the user's line: a system token and the line's user hold all, others
        /// what ATTServer.GrantRight gave them; a caller without identity holds none.
        /// </summary>
        public void AccessCheck(ATGuid a_userGuid, string a_line, string[] a_rights, out bool[] a_results)
        {
            GetLine(a_userGuid);
            ATClientIdentity caller = ATAuthenticationServices.ClientIdentity;
            bool all = ATAuthenticationServices.SecurityAccessToken?.IsSystem == true || (caller != null && caller.UserGuid == a_userGuid);
            a_results = new bool[a_rights.Length];
            for (int i = 0; i < a_rights.Length; i++)
                a_results[i] = all || (caller != null && ATTServer.HasRight(a_userGuid, caller.UserGuid, a_rights[i]));
        }

        public string TranslateNumber(ATGuid a_userGuid, string a_line, string a_number, enumCallNumberFormat a_format)
        {
            CheckAvailable();
            return new ATTCallNumber(a_number).GetCallNumber(a_format);
        }

        /// <summary>Sets the listed features of the line; a null list switches forwarding and busy off.</summary>
        public void SetLineFeatureForward(ATGuid a_userGuid, string a_line, ATTForwardDataList a_forwardData)
        {
            GetLine(a_userGuid).SetForwarding(a_forwardData);
        }

        /// <summary>The state of each forwarding feature of the line, with the line's forwarding flags and read-only state.</summary>
        public void GetLineFeatureForward(ATGuid a_userGuid, string a_line, ref ATTForwardDataList a_forwardData,
            ref enumFeatureForwardFlags a_flags, ref bool a_readOnly)
        {
            ATTLine line = GetLine(a_userGuid);
            a_forwardData = line.Forwarding;
            a_flags = line.ForwardFlags;
            a_readOnly = line.ForwardReadOnly;
        }

        public void GetLineFeatureForwardCaps(ATGuid a_userGuid, string a_line, ref enumFeatures a_features,
            ref enumFeatureForwardFlags a_flags, ref bool a_readOnly)
        {
            ATTLine line = GetLine(a_userGuid);
            a_features = line.ForwardFeatures;
            a_flags = line.ForwardFlags;
            a_readOnly = line.ForwardReadOnly;
        }

        public Task<(enumFeatures, enumFeatureForwardFlags, bool)> GetLineFeatureForwardCapsAsync(ATGuid a_userGuid)
        {
            return Task.Run(() =>
            {
                enumFeatures features = default;
                enumFeatureForwardFlags flags = default;
                bool readOnly = false;
                GetLineFeatureForwardCaps(a_userGuid, null, ref features, ref flags, ref readOnly);
                return (features, flags, readOnly);
            });
        }

        /// <summary>Whether the agent (any agent for an empty a_agentId) is logged on at the line; a_readOnly: the agent state cannot be changed.</summary>
        public enumAgentStates GetAgentState(ATGuid a_userGuid, string a_line, string a_agentId, ref bool a_readOnly)
        {
            ATTLine line = GetLine(a_userGuid);
            a_readOnly = line.AgentReadOnly;
            return line.GetAgentState(a_agentId);
        }

        /// <summary>As GetAgentState, also giving the logged-on agent's id and PIN.</summary>
        public enumAgentStates GetAgentStateEx(ATGuid a_userGuid, string a_line, string a_agentId, ref bool a_readOnly,
            ref string a_currentAgentId, ref string a_currentAgentPin)
        {
            ATTLine line = GetLine(a_userGuid);
            a_readOnly = line.AgentReadOnly;
            a_currentAgentId = line.AgentId;
            a_currentAgentPin = line.AgentPin;
            return line.GetAgentState(a_agentId);
        }

        /// <summary>The agent states the line supports (UNKNOWN: none).</summary>
        public enumAgentStates GetAgentCaps(ATGuid a_userGuid, string a_line, ref bool a_readOnly)
        {
            ATTLine line = GetLine(a_userGuid);
            a_readOnly = line.AgentReadOnly;
            return line.AgentSupported ? enumAgentStates.AGENT_STATE_LOGGED_ON | enumAgentStates.AGENT_STATE_LOGGED_OFF : enumAgentStates.AGENT_STATE_UNKNOWN;
        }

        public Task<(enumAgentStates, bool)> GetAgentCapsAsync(ATGuid a_userGuid, string a_line)
        {
            return Task.Run(() =>
            {
                bool readOnly = false;
                enumAgentStates states = GetAgentCaps(a_userGuid, a_line, ref readOnly);
                return (states, readOnly);
            });
        }

        public void AgentLogin(ATGuid a_userGuid, string a_line, string a_agentId, string a_agentPin)
        {
            GetLine(a_userGuid).AgentLogin(a_agentId, a_agentPin);
        }

        public void AgentLogoff(ATGuid a_userGuid, string a_line, string a_agentId)
        {
            GetLine(a_userGuid).AgentLogoff();
        }

        private static void CheckAvailable()
        {
            if (!ATTServer.Available)
                throw new ATTCallException("The telephony server is not available.");
        }

        private static ATTLine GetLine(ATGuid a_userGuid)
        {
            CheckAvailable();
            return ATTServer.GetLine(a_userGuid) ?? throw new ATTCallException($"User {a_userGuid} has no line.");
        }
    }
}
