// Stand-in for the host platform's CALBEREL.Atlas.ATServices: the fixed accounts of the host. The GUIDs are the
// stand-in's own.
namespace CALBEREL.Atlas
{
    public static class ATServices
    {
        /// <summary>The host's system account: the identity of the system token.</summary>
        public static ATGuid UserXSSystemGuid { get; } = new ATGuid("00000000-0000-0000-0000-000000000001");

        /// <summary>The account under which external systems reach the host.</summary>
        public static ATGuid UserXSExternalSystemAccessGuid { get; } = new ATGuid("00000000-0000-0000-0000-000000000002");
    }
}
