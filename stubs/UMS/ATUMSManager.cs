// Stand-in for the host's unified messaging module (CALBEREL.Atlas.UMS), loader object "UMS.UMSManagerServer" of
// module "UMSModule": knows the voice-mail number of each user, as the host set it.
using System.Collections.Concurrent;

namespace CALBEREL.Atlas.UMS
{
    public interface IUMSManagerConfig
    {
        IUMSUserManager ManagerUMSUser { get; }
    }

    public interface IUMSUserManager
    {
        /// <summary>Whether the user has a voice-mail number, and the number.</summary>
        (bool Found, string VoiceMailNumber) QueryVoiceMailNumber(ATGuid a_userGuid);
    }

    /// <summary>The host's UMS manager; register it with ATLoaderServices.SetObject("UMSModule", "UMS.UMSManagerServer", ...).</summary>
    public class ATUMSManager : IUMSManagerConfig, IUMSUserManager
    {
        private readonly ConcurrentDictionary<ATGuid, string> m_voiceMailNumbers = new ConcurrentDictionary<ATGuid, string>();

        public IUMSUserManager ManagerUMSUser => this;

        /// <summary>Host setup: a user's voice-mail number (null removes it).</summary>
        public void SetVoiceMailNumber(ATGuid a_userGuid, string a_number)
        {
            if (a_number == null)
                m_voiceMailNumbers.TryRemove(a_userGuid, out _);
            else
                m_voiceMailNumbers[a_userGuid] = a_number;
        }

        public (bool Found, string VoiceMailNumber) QueryVoiceMailNumber(ATGuid a_userGuid)
        {
            return m_voiceMailNumbers.TryGetValue(a_userGuid, out string number) ? (true, number) : (false, null);
        }
    }
}
