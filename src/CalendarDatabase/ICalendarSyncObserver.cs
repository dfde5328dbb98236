using System;
using CALBEREL.Atlas.UserPresence.CalendarSync;

namespace CALBEREL.Atlas.UserPresence.CalendarDatabase
{
    /// <summary>
    /// Follows one synchronization of a source calendar into the calendar database. Registered through
    /// <see cref="SyncStartedEventArgs.RegisterObserver"/>; a_state is the value given there.
    /// </summary>
    public interface ICalendarSyncObserver
    {
        void OnSyncStarted(CalendarSyncSource a_source, CalendarSyncMethod a_method, ATGuid a_calendarOwner, CalendarAppointmentListData a_data, object a_state);

        /// <summary>a_key is the item's key in the database (the hash of its entry id).</summary>
        void OnItemSynced(string a_key, CalendarSourceAppointment a_item, CalendarItemSyncResult_t a_result, object a_state);

        /// <summary>a_entryId is null where only the key was known.</summary>
        void OnItemDeleted(string a_key, string a_entryId, object a_state);

        void OnSyncFinished(CalendarSyncResult_t a_result, object a_state);
    }

    /// <summary>
    /// Raised when a synchronization starts; a handler that wants to follow it registers an observer on the
    /// arguments before the handler returns.
    /// </summary>
    public abstract class SyncStartedEventArgs : EventArgs
    {
        protected SyncStartedEventArgs(CalendarSyncSource a_source, CalendarSyncMethod a_method, ATGuid a_calendarOwner, CalendarAppointmentListData a_data)
        {
            SyncSource = a_source;
            SyncMethod = a_method;
            CalendarOwner = a_calendarOwner;
            SyncData = a_data;
        }

        public CalendarSyncSource SyncSource { get; }
        public CalendarSyncMethod SyncMethod { get; }
        /// <summary>The user whose calendar is synchronized.</summary>
        public ATGuid CalendarOwner { get; }
        public CalendarAppointmentListData SyncData { get; }

        public abstract void RegisterObserver(ICalendarSyncObserver a_observer, object a_state = null);
    }

    /// <summary>The calendar database as other modules see it (GetObject "AUPObservableCalendarDb").</summary>
    public interface IObservableCalendarDb
    {
        event EventHandler<SyncStartedEventArgs> CalendarSyncStart;
    }
}
