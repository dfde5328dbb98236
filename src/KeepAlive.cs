/*
 * Tracks one keep-alive entry: a fresh id, an associated appointment id, a timeout and the UTC
 * time of the last Touch. An entry reads as expired once more than the timeout has passed since
 * its last touch, unless its id is in a process-wide static set, which exempts it indefinitely.
 * That static set is shared by all instances and guarded by a lock on the set itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.Security;
using CALBEREL.Atlas.User;
using CALBEREL.Atlas.User.ATUserServices;

namespace CALBEREL.Atlas.UserPresence
{
    internal class KeepAlive
    {

        #region Construction

            /// <summary>
            /// The clock starts at construction, so a new entry is not expired until the timeout
            /// passes; the appointment id starts empty and auto-signed-on starts true.
            /// </summary>
            public KeepAlive(TimeSpan a_timeout)
            {
                m_guid = ATGuid.NewGuid();
                m_appGuid = ATGuid.EmptyGuid();
                m_timeout = a_timeout;
                m_lastTouch = DateTime.UtcNow;
                m_isAutoSignedOn = true;
            }

        #endregion

        #region Public API

            public ATGuid Guid
            {
                get { return m_guid; }
            }

            public ATGuid AppointmentGuid
            {
                get { return m_appGuid; }
                set { m_appGuid = value; }
            }

            public bool IsExpired
            {
                // The comparison is strict: with a 30 s timeout and last touch at 10:00:00, it is
                // still live at exactly 10:00:30 and expired at 10:00:31, unless its Guid is in
                // the static set.
                get { return m_lastTouch.Ticks + m_timeout.Ticks < DateTime.UtcNow.Ticks ? IsStatic(Guid) == false : false; }
            }

            public bool IsAutoSignedOn
            {
                get { return m_isAutoSignedOn; }
                set { m_isAutoSignedOn = value; }
            }

            public void Touch()
            {
                // Restarts the expiry window from now.
                m_lastTouch = DateTime.UtcNow;
            }

        #endregion

        #region Static KeepAlives

            private static readonly HashSet<ATGuid> StaticKeepAlives = new HashSet<ATGuid>();

            public static bool IsStatic(ATGuid a_guid)
            {
                lock (StaticKeepAlives)
                {
                    return StaticKeepAlives.Contains(a_guid);
                }
            }


            public static bool StaticAdd(ATGuid a_guid)
            {
                lock (StaticKeepAlives)
                {
                    // Returns false when the id is already present, so adding the same id twice
                    // has no further effect.
                    return StaticKeepAlives.Add(a_guid);
                }
            }


            public static bool StaticRemove(ATGuid a_guid)
            {
                lock (StaticKeepAlives)
                {
                    return StaticKeepAlives.Remove(a_guid);
                }
            }

            /// <summary>
            /// A null sequence returns 0; the count includes only ids actually removed, so for the
            /// set {a} and input {a, a, b} the result is 1.
            /// </summary>
            public static int StaticRemove(IEnumerable<ATGuid> a_guids)
            {
                int removed = 0;
                if (a_guids == null)
                {
                    return 0;
                }

                lock (StaticKeepAlives)
                {
                    foreach (ATGuid g in a_guids)
                    {
                        if (StaticKeepAlives.Remove(g))
                            removed++;
                    }
                }

                return removed;
            }

        #endregion

        #region Variables

        private ATGuid m_guid;
        private ATGuid m_appGuid;
        private DateTime m_lastTouch;
        private TimeSpan m_timeout;
        private bool m_isAutoSignedOn;
        #endregion

    }
}
