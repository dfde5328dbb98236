using System;

namespace CALBEREL.Atlas.UserPresence
{
	/// <summary>Validity time of an appointment.</summary>
	public interface IAUPPeriod
	{
		DateTime StartTime { get; }
		DateTime EndTime { get; }
	}

	/// <summary>
	/// Validity time of an appointment: from StartTime (included) to EndTime (excluded). An end of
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

		public bool IsUnlimited => EndTime == DateTime.MaxValue;

		public bool IsDateIncluded(DateTime a_dateTime) => StartTime <= a_dateTime && a_dateTime < EndTime;

		/// <summary>A shorter period is more specific than a longer one.</summary>
		public bool IsMoreSpecificAs(AUPPeriod a_other) => (EndTime - StartTime) < (a_other.EndTime - a_other.StartTime);

		/// <summary>A period without start and end.</summary>
		public static AUPPeriod NewPeriodUnlimited => new AUPPeriod(DateTime.MinValue, DateTime.MaxValue);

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

		public override bool Equals(object a_obj) => a_obj is AUPPeriod other && StartTime == other.StartTime && EndTime == other.EndTime;
		public override int GetHashCode() => HashCode.Combine(StartTime, EndTime);
		public override string ToString() => $"{StartTime:u} - {EndTime:u}";
	}
}
