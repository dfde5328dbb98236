// Stand-in for the telephony server's remote client (CALBEREL.Atlas.Telephony): the telephony server is not rebuilt.
// It serves a module only with the module's telephony licence, which it asks of the licence server; the licence
// server stand-in (stubs/License) refuses every licence, so this remote never connects and every call fails as a
// telephony remote without licence does (ATTCallException). Nothing grants the licence: no setting, key, date,
// token or host call.
using System.Threading.Tasks;
using CALBEREL.Atlas.License;

namespace CALBEREL.Atlas.Telephony
{
    public class ATTRemote
    {
        private readonly ATTLicense m_license;
        private readonly ATSingleLicenseClient m_licenseClient;

        /// <summary>Asks the licence server for the module's telephony licence, as the telephony server does.</summary>
        public ATTRemote(object a_serverObjects, ATTLicense a_license)
        {
            m_license = a_license;
            m_licenseClient = ATLicenseServices.CreateLicenseClient(a_license.ModuleId, a_license.LicenseName);
        }

        /// <summary>Connected only while the licence server grants the licence: the licence client holds none.</summary>
        public bool IsConnected
        {
            get
            {
                return m_licenseClient.LicenseState != ATSingleLicenseClient.enumLicenseState.enumNotRequested;
            }
        }

        public string GetLineAddress(ATGuid a_userGuid, string a_line)
        {
            throw Refused();
        }

        public void AccessCheck(ATGuid a_userGuid, string a_line, string[] a_rights, out bool[] a_results)
        {
            throw Refused();
        }

        public string TranslateNumber(ATGuid a_userGuid, string a_line, string a_number, enumCallNumberFormat a_format)
        {
            throw Refused();
        }

        public void SetLineFeatureForward(ATGuid a_userGuid, string a_line, ATTForwardDataList a_forwardData)
        {
            throw Refused();
        }

        public void GetLineFeatureForward(ATGuid a_userGuid, string a_line, ref ATTForwardDataList a_forwardData,
            ref enumFeatureForwardFlags a_flags, ref bool a_readOnly)
        {
            throw Refused();
        }

        public void GetLineFeatureForwardCaps(ATGuid a_userGuid, string a_line, ref enumFeatures a_features,
            ref enumFeatureForwardFlags a_flags, ref bool a_readOnly)
        {
            throw Refused();
        }

        public Task<(enumFeatures, enumFeatureForwardFlags, bool)> GetLineFeatureForwardCapsAsync(ATGuid a_userGuid)
        {
            return Task.FromException<(enumFeatures, enumFeatureForwardFlags, bool)>(Refused());
        }

        public enumAgentStates GetAgentState(ATGuid a_userGuid, string a_line, string a_agentId, ref bool a_readOnly)
        {
            throw Refused();
        }

        public enumAgentStates GetAgentStateEx(ATGuid a_userGuid, string a_line, string a_agentId, ref bool a_readOnly,
            ref string a_currentAgentId, ref string a_currentAgentPin)
        {
            throw Refused();
        }

        public enumAgentStates GetAgentCaps(ATGuid a_userGuid, string a_line, ref bool a_readOnly)
        {
            throw Refused();
        }

        public Task<(enumAgentStates, bool)> GetAgentCapsAsync(ATGuid a_userGuid, string a_line)
        {
            return Task.FromException<(enumAgentStates, bool)>(Refused());
        }

        public void AgentLogin(ATGuid a_userGuid, string a_line, string a_agentId, string a_agentPin)
        {
            throw Refused();
        }

        public void AgentLogoff(ATGuid a_userGuid, string a_line, string a_agentId)
        {
            throw Refused();
        }

        private ATTCallException Refused()
        {
            return new ATTCallException($"The telephony server does not serve {m_license.ModuleId}: the licence server refused the licence {m_license.LicenseName}.");
        }
    }
}
