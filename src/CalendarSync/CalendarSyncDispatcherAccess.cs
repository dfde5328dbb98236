/*
 * Returns CalendarSyncDispatcher.Instance through a static accessor; the private constructor
 * prevents creating this subclass directly.
 */
namespace CALBEREL.Atlas.UserPresence.CalendarSync
{
    internal class CalendarSyncDispatcherAccess : CalendarSyncDispatcher
    {
        private CalendarSyncDispatcherAccess()
        {
        }

        public static CalendarSyncDispatcher GetInstance() 
        {
            return CalendarSyncDispatcher.Instance;
        }
    }
}
