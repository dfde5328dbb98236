/*
 * A singleton that, once started, waits one minute and then, on a single run, looks up users by
 * name with the value "demo". For the first match it writes five short appointments built from the
 * booked status's default pattern, each tagged with SetupConference data. StartTimer does nothing
 * while a timer exists, and the timer does not repeat, so each timer instance produces at most one
 * run.
 */
using System;
using System.Collections.Generic;
using CALBEREL.Atlas.User;
using CALBEREL.Atlas.User.ATUserServices;
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.Security;

namespace CALBEREL.Atlas.UserPresence
{
    internal class SyncConferenceTester
    {
        static public readonly SyncConferenceTester Instance = new SyncConferenceTester();

        private static IATUserManager s_userManager = null;

        private System.Timers.Timer m_timer;

        private SyncConferenceTester()
        {
        }

        /// <summary>
        /// 60000 ms is one minute; with AutoReset false the Elapsed handler fires only once.
        /// </summary>
        internal void StartTimer()
        {
            if (null == m_timer)
            {
                m_timer = new System.Timers.Timer(60000);
                m_timer.AutoReset = false;
                m_timer.Elapsed += new System.Timers.ElapsedEventHandler(Timer_Elapsed);
                m_timer.Enabled = true;
            }
        }

        /// <summary>
        /// Clearing m_timer lets StartTimer create a new timer; detaching with a new delegate works
        /// because delegate equality compares target and method.
        /// </summary>
        private void StopTimer()
        {
            if (null != m_timer)
            {
                m_timer.Enabled = false;
                m_timer.Elapsed -= new System.Timers.ElapsedEventHandler(Timer_Elapsed);
                m_timer = null;
            }
        }

        private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The authentication call context is cleared before any work on the timer thread.
            CALBEREL.Atlas.Security.AuthenticationCallContext.DeleteContext();
            try
            {
                System.Collections.ArrayList list = UserManager.UserGetAll3("", ATUserServices.User.Filter.Name, "demo");
                if (null != list && 0 < list.Count)
                {
                    // Only the first user returned is used, even when several match.
                    ATUserSerial user = list[0] as ATUserSerial;
                    if (null != user)
                    {
                        IAUPUserPresence presence = IntUserPresenceServices.Instance.GetUserPresence(user.ObjectGuid);
                        if (null != presence)
                        {
                            List<ATGuid> oldGuids = new List<ATGuid>();
                            // The list holds one newly generated id, not any of the user's
                            // existing appointment ids.
                            oldGuids.Add(ATGuid.NewGuid());
                            List<AUPAppointment> newItems = new List<AUPAppointment>();

                            AUPAppointmentPattern pattern = presence.GetDefaultAppointmentPattern(IntUserPresenceServices.Instance.StdBookedStatusGuid);
                            if (null != pattern)
                            {
                                // Joins a fixed id and the user's id with a semicolon.
                                string code = "719d4530-6a2b-4415-a5a3-d84fea040485;" + user.ObjectGuid.ToString();
                                // Starting at 12:00, the five slots are 12:03–12:05, 12:08–12:10,
                                // 12:13–12:15, 12:18–12:20 and 12:23–12:25, each start five
                                // minutes after the previous one.
                                DateTime dtFrom = DateTime.UtcNow.AddMinutes(3);
                                DateTime dtTo = dtFrom.AddMinutes(2);
                                for (int i = 0; i < 5; ++i)
                                {
                                    AUPAppointment item = new AUPAppointment(pattern, new AUPPeriod(dtFrom, dtTo));
                                    AUPAppointmentData data = AUPAppointmentData.CreateData("SetupConference");
                                    data.Value = code;
                                    item.SetData(data);
                                    newItems.Add(item);

                                    dtFrom = dtFrom.AddMinutes(5);
                                    dtTo = dtFrom.AddMinutes(2);
                                }
                                presence.UpdateAppointments(oldGuids, newItems, false);
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                // Exceptions are logged and not rethrown, so a failed run simply ends.
                Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.SyncConferenceTester.Timer_Elapsed", ex);
            }
        }

        /// <summary>
        /// Cached like the Services managers; a failed lookup is retried on the next access.
        /// </summary>
        private static IATUserManager UserManager
        {
            get
            {
                if (s_userManager == null)
                {
                    s_userManager = ATLoaderServices.GetObject(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameUserManager) as IATUserManager;
                }
                return s_userManager;
            }
        }

    }
}
