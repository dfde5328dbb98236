using System;
using System.Collections.Generic;
using System.Linq;

namespace CALBEREL.Atlas.UserPresence.CalendarSync
{
    /// <summary>Takes a calendar list; false when it was not taken.</summary>
    internal delegate bool ProcessNewAppointmentsDelegate(CalendarAppointmentListData a_data);

    /// <summary>Registers one user for calendar synchronization; false when that failed.</summary>
    internal delegate bool RegisterUserCallback(ATGuid a_userGuid);

    /// <summary>
    /// Hands calendar lists to the module's two consumers: the presence synchronization (new-appointments event,
    /// the list's Appointments) and the calendar database (new-complex-appointments event, its
    /// ComplexAppointments). Lists reach it through UpdateAppointments (a client's UpdateAppointments2); there is
    /// no groupware server behind it. It keeps the newest list per user and source, and registering or updating a
    /// user (e.g. after a change of the user's presence configuration) hands that user's kept lists to the presence
    /// synchronization again, which applies them with the current settings. Lists are handed on only between
    /// Startup and Shutdown, on the caller's thread (both consumers only queue them).
    /// </summary>
    internal class CalendarSyncDispatcher
    {
        private static readonly object s_lock = new object();
        private static ProcessNewAppointmentsDelegate s_newAppointments;
        private static ProcessNewAppointmentsDelegate s_newComplexAppointments;
        /// <summary>The newest list by CreateId (user and source).</summary>
        private static readonly Dictionary<string, CalendarAppointmentListData> s_lastLists = new Dictionary<string, CalendarAppointmentListData>();
        private static bool s_started;

        public static CalendarSyncDispatcher Instance { get; } = new CalendarSyncDispatcher();

        protected CalendarSyncDispatcher()
        {
        }

        /// <summary>Adds the presence consumer; a handler already added is not added twice.</summary>
        public static void RegisterNewAppointmentsEvent(ProcessNewAppointmentsDelegate a_handler)
        {
            lock (s_lock)
            {
                s_newAppointments -= a_handler;
                s_newAppointments += a_handler;
            }
        }

        /// <summary>Adds the calendar database consumer; a handler already added is not added twice.</summary>
        public static void RegisterNewComplexAppointmentsEvent(ProcessNewAppointmentsDelegate a_handler)
        {
            lock (s_lock)
            {
                s_newComplexAppointments -= a_handler;
                s_newComplexAppointments += a_handler;
            }
        }

        public static void UnregisterNewComplexAppointmentsEvent(ProcessNewAppointmentsDelegate a_handler)
        {
            lock (s_lock)
            {
                s_newComplexAppointments -= a_handler;
            }
        }

        /// <summary>
        /// Hands a list to both consumers and keeps it as the user's newest for its source. A null list, a list
        /// without user, or a list that arrives while the dispatcher is not started is dropped.
        /// </summary>
        public static void UpdateAppointments(CalendarAppointmentListData a_data)
        {
            ProcessNewAppointmentsDelegate newAppointments;
            ProcessNewAppointmentsDelegate newComplexAppointments;
            lock (s_lock)
            {
                if (a_data == null || a_data.UserGuid.IsEmptyGuid || !s_started)
                {
                    Log.CalendarSync.LOG_WARNING(nameof(CalendarSyncDispatcher) + ".UpdateAppointments",
                        a_data == null ? "No list" : s_started ? "List without user" : "Dispatcher not started, list of " + a_data.UserGuid + " dropped");
                    return;
                }
                s_lastLists[a_data.CreateId()] = a_data;
                newAppointments = s_newAppointments;
                newComplexAppointments = s_newComplexAppointments;
            }

            Log.CalendarSync.TRACE(() => $"{nameof(CalendarSyncDispatcher)}: list {a_data.CreateId()} with {a_data.Appointments.Count} appointments, {a_data.ComplexAppointments?.Count.ToString() ?? "no"} definitions");
            Deliver(newAppointments, a_data);
            Deliver(newComplexAppointments, a_data);
        }

        /// <summary>True (a sync process is available): the dispatcher takes lists from now on.</summary>
        public bool Startup()
        {
            lock (s_lock)
            {
                s_started = true;
            }
            return true;
        }

        /// <summary>Stops handing on lists and forgets the kept ones.</summary>
        public void Shutdown()
        {
            lock (s_lock)
            {
                s_started = false;
                s_lastLists.Clear();
            }
        }

        /// <summary>Hands the user's kept lists to the presence consumer again (none for a user without lists).</summary>
        public void RegisterOrUpdateUser(ATGuid a_userGuid)
        {
            List<CalendarAppointmentListData> lists;
            ProcessNewAppointmentsDelegate newAppointments;
            lock (s_lock)
            {
                if (!s_started)
                    return;
                lists = s_lastLists.Values.Where(list => list.UserGuid == a_userGuid).ToList();
                newAppointments = s_newAppointments;
            }

            Log.CalendarSync.LOG_DEBUG(nameof(CalendarSyncDispatcher) + ".RegisterOrUpdateUser", "{0}: {1} kept lists", a_userGuid, lists.Count);
            foreach (CalendarAppointmentListData list in lists)
                Deliver(newAppointments, list);
        }

        /// <summary>Forgets the user's kept lists.</summary>
        public void UnregisterUser(ATGuid a_userGuid)
        {
            lock (s_lock)
            {
                foreach (string id in s_lastLists.Where(entry => entry.Value.UserGuid == a_userGuid).Select(entry => entry.Key).ToList())
                    s_lastLists.Remove(id);
            }
        }

        /// <summary>Calls each handler; one that fails or refuses is logged and does not stop the others.</summary>
        private static void Deliver(ProcessNewAppointmentsDelegate a_handlers, CalendarAppointmentListData a_data)
        {
            if (a_handlers == null)
                return;

            foreach (ProcessNewAppointmentsDelegate handler in a_handlers.GetInvocationList().Cast<ProcessNewAppointmentsDelegate>())
            {
                try
                {
                    if (!handler(a_data))
                        Log.CalendarSync.LOG_WARNING(nameof(CalendarSyncDispatcher) + ".Deliver", "List " + a_data.CreateId() + " not taken by " + handler.Method.Name);
                }
                catch (Exception ex)
                {
                    Log.CalendarSync.LOG_WARNING(nameof(CalendarSyncDispatcher) + ".Deliver", ex);
                }
            }
        }
    }
}
