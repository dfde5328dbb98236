using System;
using System.Globalization;

namespace CALBEREL.Atlas.UserPresence
{
	/// <summary>Validity time of an appointment.</summary>
	public interface IAUPPeriod
	{
		DateTime StartTime { get; }
		DateTime EndTime { get; }
	}

	/// <summary>
	/// Validity time of an appointment: from StartTime to EndTime, both included. An end of
	/// DateTime.MaxValue means the period never ends.
	/// </summary>
	[Serializable]
	public class AUPPeriod : IAUPPeriod
	{
		public AUPPeriod(DateTime a_startTime, DateTime a_endTime)
		{
			StartTime = a_startTime;
			EndTime = a_endTime;
		}

		public DateTime StartTime { get; }
		public DateTime EndTime { get; }

		public bool IsUnlimited
		{
			get
			{
				return EndTime == DateTime.MaxValue;
			}
		}

		public bool IsDateIncluded(DateTime a_dateTime)
		{
			return StartTime <= a_dateTime && a_dateTime <= EndTime;
		}

		/// <summary>A shorter period is more specific than a longer one.</summary>
		public bool IsMoreSpecificAs(AUPPeriod a_other)
		{
			return (EndTime - StartTime) < (a_other.EndTime - a_other.StartTime);
		}

		/// <summary>A period without start and end.</summary>
		public static AUPPeriod NewPeriodUnlimited
		{
			get
			{
				return new AUPPeriod(DateTime.MinValue, DateTime.MaxValue);
			}
		}

		/// <summary>
		/// A period starting now: unlimited where the durations allow it, otherwise until the end of
		/// the day.
		/// </summary>
		public static AUPPeriod NewPeriod(AUPStatusDurations a_durations)
		{
			if ((a_durations & AUPStatusDurations.Unlimited) != 0)
				return NewPeriodUnlimited;
			return new AUPPeriod(DateTime.UtcNow, DateTime.Today.AddDays(1).ToUniversalTime());
		}

		public override bool Equals(object a_obj)
		{
			return a_obj is AUPPeriod other && StartTime == other.StartTime && EndTime == other.EndTime;
		}

		public override int GetHashCode()
		{
			return HashCode.Combine(StartTime, EndTime);
		}

		public override string ToString()
		{
			return $"{StartTime:u} - {EndTime:u}";
		}
	}

	/// <summary>Texts for showing a validity period to a user.</summary>
	public static class AUPPeriodHelper
	{
		/// <summary>
		/// The period in the language, in local time: "From ..." or "Until ..." where one end is
		/// open, "Today from ... to ...", a whole day, or start and end; empty for a period without
		/// start and end.
		/// </summary>
		public static string GetValidityPeriodDisplayTime(AUPPeriod a_period, string a_language)
		{
			CultureInfo culture = CultureInfo.GetCultureInfo(a_language ?? string.Empty);
			DateTime today = DateTime.Today;
			bool openStart = a_period.StartTime == DateTime.MinValue;
			if (openStart && a_period.IsUnlimited)
				return string.Empty;

			DateTime start = a_period.StartTime.ToLocalTime();
			DateTime end = a_period.EndTime.ToLocalTime();

			string Time(DateTime a_time)
			{
				return a_time.ToString("t", culture);
			}

			string Date(DateTime a_time)
			{
				return a_time.ToString("d", culture);
			}

			string Day(DateTime a_time)
			{
				return culture.DateTimeFormat.GetDayName(a_time.DayOfWeek);
			}

			if (openStart)
				return end.Date == today
					? ResX.Ids_AUPPeriodHelper_EndTime_TodayObj(Time(end)).GetLocalValue(a_language)
					: ResX.Ids_AUPPeriodHelper_EndTime_NotTodayObj(Day(end), Date(end), Time(end)).GetLocalValue(a_language);
			if (a_period.IsUnlimited)
				return start.Date == today
					? ResX.Ids_AUPPeriodHelper_StartTime_TodayObj(Time(start)).GetLocalValue(a_language)
					: ResX.Ids_AUPPeriodHelper_StartTime_NotTodayObj(Day(start), Date(start), Time(start)).GetLocalValue(a_language);
			if (start.TimeOfDay == TimeSpan.Zero && end == start.AddDays(1))
				return ResX.Ids_AUPPeriodHelper_DisplayTime_AllDayLongObj(Date(start)).GetLocalValue(a_language);
			if (start.Date == today && end.Date == today)
				return ResX.Ids_AUPPeriodHelper_DisplayTime_TodayObj(Time(start), Time(end)).GetLocalValue(a_language);
			return ResX.Ids_AUPPeriodHelper_DisplayTimeObj(Date(start), Time(start), Date(end), Time(end)).GetLocalValue(a_language);
		}
	}
}
