/*
 * Declares a registry set root for user presence configuration templates and offers a static
 * lookup of an owner's current template guid, delegated to the config manager singleton, yielding
 * an empty guid on failure.
 */
using CALBEREL.Atlas;
using CALBEREL.Atlas.Registry;

namespace CALBEREL.Atlas.UserPresence
{
    /// <summary>
    /// This class
    /// </summary>
    [ATRegistrySetAttribute("UserPresenceCfgTemplate", "UserPresence/CFG")]
    public class AUPUserPresenceTemplate : ATRegistrySetRoot
    {
        /// <summary>
        /// This constructor 
        /// </summary>
        public AUPUserPresenceTemplate()
        {
        }

        /// <summary>
        /// This method
        /// </summary>
        /// <param name="a_ownerGuid"></param>
        public static ATGuid GetCurrentTemplateGuid(ATGuid a_ownerGuid)
        {
            // Any exception from the manager lookup is swallowed, so callers always receive a
            // guid.
            try
            {
                return AUPConfigManager.Instance.GetCurrentTemplateGuid(a_ownerGuid);
            }
            catch { }

            // Reached only when the lookup threw.
            return ATGuid.EmptyGuid();
        }
    }
}
