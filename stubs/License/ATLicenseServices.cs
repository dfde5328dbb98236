// Stand-in for the host platform's licence services (CALBEREL.Atlas.License). No licence server can be had here,
// and this stand-in ALWAYS REFUSES: no licence is ever requested from a server that grants it, so every feature
// client stays in the state enumNotRequested, whatever the feature, user, key, setting, date or token.
namespace CALBEREL.Atlas.License
{
    public enum ATFeature
    {
        enumUserPresence,
    }

    /// <summary>A request for a feature's licence for a user.</summary>
    public class ATLicenseFeatureRequest
    {
        public ATLicenseFeatureRequest(ATFeature a_feature, ATGuid a_userGuid)
        {
        }
    }

    /// <summary>The client side of one licence.</summary>
    public class ATSingleLicenseClient
    {
        public enum enumLicenseState
        {
            /// <summary>No licence was requested from a licence server: the client holds none.</summary>
            enumNotRequested,
        }

        /// <summary>Always enumNotRequested: the stand-in holds no licence.</summary>
        public enumLicenseState LicenseState => enumLicenseState.enumNotRequested;
    }

    /// <summary>The client of a feature's licence for one user.</summary>
    public class ATLicenseFeatureClient : ATSingleLicenseClient
    {
    }

    public static class ATLicenseServices
    {
        /// <summary>A client for the requested feature; it never holds the licence.</summary>
        public static ATLicenseFeatureClient CreateFeatureClient(ATLicenseFeatureRequest a_request) => new ATLicenseFeatureClient();

        /// <summary>A client for a module's named licence (e.g. the telephony licence the telephony server asks for); it never holds it.</summary>
        public static ATSingleLicenseClient CreateLicenseClient(string a_moduleId, string a_licenseName) => new ATSingleLicenseClient();
    }
}
