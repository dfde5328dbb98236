/*
 * Holds a string value together with a default it can be reset to. The constructor overwrites both
 * field initializers, so nulls passed in are kept as null rather than becoming empty strings.
 */
using System;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.Security;


namespace CALBEREL.Atlas.UserPresence
{
    internal class PresenceInfo
    {
        #region Construction

            public PresenceInfo(string a_defaultValue, string a_newValue)
            {
                m_defaultValue = a_defaultValue;
                m_currentValue = a_newValue;
            }
            
        #endregion

        #region Public API

            public string DefaultValue
            {
                get { return m_defaultValue; }
            }

            public string CurrentValue
            {
                get { return m_currentValue; }
                set { m_currentValue = value; }
            }

            public void Reset()
            {
                // Only the current value changes; the default is fixed at construction.
                m_currentValue = m_defaultValue;
            }

        #endregion

        #region Variables

            private string m_defaultValue = String.Empty;
            private string m_currentValue = String.Empty;

        #endregion

    }
}
