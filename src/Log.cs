/*
 * Hands out lazily created, process-wide loggers, one per log category, all under the
 * "UserPresence" name. Each property uses double-checked locking with its own lock object, so each
 * logger is built at most once, on its first use. Categories never block each other while being
 * created.
 */
using CALBEREL.Atlas.Log;

namespace CALBEREL.Atlas.UserPresence
{
	internal sealed class Log
	{
		public static IATLoggingEx Module
		{
			get
			{
				// The unlocked check keeps the common path, where the logger already exists, free
				// of locking.
				if (m_logModule == null)
				{
					lock (m_csModule)
					{
						// Checked again inside the lock because another thread may have created
						// the logger between the first check and acquiring the lock.
						if (m_logModule == null)
							m_logModule = new ATLoggingEx("UserPresence", "UserPresence.LogCategory.Module");
					}
				}
				return m_logModule;
			}
		}
		private static ATLoggingEx m_logModule = null;
		/// <summary>
		/// A boxed int used only as a lock target. Each category has its own, so creating one
		/// logger never waits on another.
		/// </summary>
		private static object m_csModule = new int();

		public static IATLoggingEx CalendarSync
		{
			get
			{
				if (m_logCalendar == null)
				{
					lock (m_csCalendar)
					{
						if (m_logCalendar == null)
							m_logCalendar = new ATLoggingEx("UserPresence", "UserPresence.LogCategory.CalendarSync");
					}
				}
				return m_logCalendar;
			}
		}
		private static ATLoggingEx m_logCalendar = null;
		private static object m_csCalendar = new int();

		public static IATLoggingEx CategorySync
		{
			get
			{
				if (m_logCategory == null)
				{
					lock (m_csCategory)
					{
						if (m_logCategory == null)
							m_logCategory = new ATLoggingEx("UserPresence", "UserPresence.LogCategory.CategorySync");
					}
				}
				return m_logCategory;
			}
		}
		private static ATLoggingEx m_logCategory = null;
		private static object m_csCategory = new int();

		public static IATLoggingEx CalendarSyncOffice365
		{
			get
			{
				if (m_logCalendarSyncOffice365 == null)
				{
					lock (m_csCalendarSyncOffice365)
					{
						if (m_logCalendarSyncOffice365 == null)
							m_logCalendarSyncOffice365 = new ATLoggingEx("UserPresence", "UserPresence.LogCategory.CalendarSyncOffice365");
					}
				}
				return m_logCalendarSyncOffice365;
			}
		}
		private static ATLoggingEx m_logCalendarSyncOffice365 = null;
		private static object m_csCalendarSyncOffice365 = new int();

		public static IATLoggingEx CalendarSyncExchange
		{
			get
			{
				if (m_logCalendarSyncExchange == null)
				{
					lock (m_csCalendarSyncExchange)
					{
						if (m_logCalendarSyncExchange == null)
							m_logCalendarSyncExchange = new ATLoggingEx("UserPresence", "UserPresence.LogCategory.CalendarSyncExchange");
					}
				}
				return m_logCalendarSyncExchange;
			}
		}
		private static ATLoggingEx m_logCalendarSyncExchange = null;
		private static object m_csCalendarSyncExchange = new int();

		public static IATLoggingEx CalendarDb
		{
			get
			{
				if (m_logCalendarDb == null)
				{
					lock (m_csCalendarDb)
					{
						if (m_logCalendarDb == null)
							m_logCalendarDb = new ATLoggingEx("UserPresence", "UserPresence.LogCategory.CalendarDb");
					}
				}
				return m_logCalendarDb;
			}
		}
		private static ATLoggingEx m_logCalendarDb = null;
		private static object m_csCalendarDb = new int();
	};
}
