// Stand-in for the host platform's MAPI detection (CALBEREL.Atlas.Mapi): there is no MAPI on this host, so the
// detection always says Disabled and no MAPI support connector is registered.
namespace CALBEREL.Atlas.Mapi
{
    public static class ATCalendarSyncMapiDetection
    {
        public enum MapiDetection
        {
            Disabled,
            Enabled,
        }

        /// <summary>Gives Disabled: no MAPI here, whatever the configuration file says.</summary>
        public static void TryLoadMapiDetection(string a_configFilePath, out MapiDetection a_detection)
        {
            a_detection = MapiDetection.Disabled;
        }
    }

    /// <summary>Asks a workstation's MAPI support; 0 means supported.</summary>
    public interface IATMapiSupportConnector
    {
        int GetMapiSupport();
    }
}
