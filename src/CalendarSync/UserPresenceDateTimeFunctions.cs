/*
 * Trims DateTime values to whole minutes or whole seconds. The minute form is used to append a
 * start-time stamp to an appointment entry ID.
 */
using System;

namespace CALBEREL.Atlas.UserPresence.CalendarSync
{
    public class UserPresenceDateTimeFunctions
    {
        public static DateTime NormalizeToMinutes(DateTime dtSource)
        {
            // Drops the seconds and any sub-second ticks. Kind is not passed to the constructor,
            // so the result is always Unspecified.
            return new DateTime(dtSource.Year, dtSource.Month, dtSource.Day, dtSource.Hour, dtSource.Minute, 0);
        }

        public static DateTime NormalizeToSeconds(DateTime dtSource)
        {
            return new DateTime(dtSource.Year, dtSource.Month, dtSource.Day, dtSource.Hour, dtSource.Minute, dtSource.Second);
        }
        public static string ModifyEntryIdAddNormalizedTimeStamp(DateTime a_dtStartTime, string a_sEntryid)
        {
            try
            {
                DateTime dtNormalized = NormalizeToMinutes(a_dtStartTime);
                // For example, a start time of 09:05:42 gives a suffix of "@" followed by the
                // year, month and day, then "0905".
                string sTimeStamp = String.Format("@{0:yyyyMMddHHmm}", dtNormalized);
                // An ID that already ends with this stamp is returned unchanged, so repeated calls
                // with the same start time never add a second stamp.
                if (a_sEntryid.EndsWith(sTimeStamp))
                    return a_sEntryid;

                return a_sEntryid + sTimeStamp;
            }
            catch (Exception ex)
            {
                CALBEREL.Atlas.UserPresence.Log.CalendarSync.LOG_WARNING("ModifyEntryIdAddNormalizedStartTime", ex);
            }
            // Reached only after a logged exception, for example a null entry ID. The caller then
            // gets an empty string, not the input.
            return "";
        }


    }
}
