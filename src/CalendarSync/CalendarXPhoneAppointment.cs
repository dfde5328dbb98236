using System;
using System.Text;
using CALBEREL.Atlas;

namespace CALBEREL.Atlas.UserPresence.CalendarSync
{
    /// <summary>
    /// DTO Structure for transferring appointment data from/to CALBEREL.
    /// This is not an object from the XPhone terminology with any behaviour, but a structure without data and functions.
    /// </summary>
    public class CalendarXPhoneAppointment
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public string Subject { get; set; }
        public string ProfileGuid { get; set; }
        public string ProfileName { get; set; }
        public bool IsPrivate { get; set; }
        public bool Own { get; set; }

        /// <summary>
        /// EntryID of the Appointment from the last synchronization.
        /// </summary>
        public string OriginalEntryId { get; set; }

        /// <summary>
        /// EntryID of the Appointment in the current synchronization.
        /// </summary>
        public string EntryId { get; set; }

        /// <summary>
        /// Last modified time of the original appointment in Outlook.
        /// </summary>
        public DateTime LastModificationTime { get; set; }

        /// <summary>
        /// Is set in matching process to indicate if it matches an Outlook record.
        /// </summary>
        /// <remarks>
        /// The synchronization reads its data from Outlook and compares it.
        /// XPhone database records are "matched" and, if not matched, are then deleted,
        /// then remaining Outlook records are syncrhonized if not matched.
        /// </remarks>
        public bool Matched { get; set; }

        /// <summary>
        /// Link to a conference, if set
        /// </summary>
        public ATGuid ConferenceGuid { get; set; }
        /// <summary>
        /// Owner of the conference, only valid if ConferenceGuid is not empty.
        /// </summary>
        public ATGuid ConferenceOwnerGuid { get; set; }

        public string Location { get; set; }
        public string OrganizerName { get; set; }
        public string OrganizerEmail { get; set; }
        /// <summary>
        /// an int with set or unset flags of <see cref="eCalendarAuxiliaryFlags"/>
        /// </summary>
        public int AuxiliaryFlags { get; set; }

        public CalendarXPhoneAppointment()
        {
            Matched = false;
        }

        public string ToDisplayString()
        {

            StringBuilder result = new StringBuilder();
            string propString;

            propString = toLog("Subject", Subject);
            result.AppendLine(propString);

            propString = toLog("ProfileName", ProfileName);
            result.AppendLine(propString);

            propString = toLog("ProfileGuid", ProfileGuid);
            result.AppendLine(propString);

            propString = toLog("StartTime", StartTime);
            result.AppendLine(propString);

            propString = toLog("EndTime", EndTime);
            result.AppendLine(propString);

            propString = toLog("LastModificationTime", LastModificationTime);
            result.AppendLine(propString);

            propString = toLog("ConferenceGuid", ConferenceGuid);
            result.AppendLine(propString);

            propString = toLog("ConferenceOwnerGuid", ConferenceOwnerGuid);
            result.AppendLine(propString);

            propString = toLog("Location", Location);
            result.AppendLine(propString);

            propString = toLog("OrganizerName", OrganizerName);
            result.AppendLine(propString);

            propString = toLog("OrganizerEmail", OrganizerEmail);
            result.AppendLine(propString);

            propString = toLog("AuxiliaryFlags", AuxiliaryFlags);
            result.AppendLine(propString);

            propString = toLog("Matched", Matched);
            result.AppendLine(propString);

            return result.ToString();
        }

        /// <summary>
        /// True when any bit of the flag is present in the value; a flag value that combines
        /// several bits is matched by any one of them.
        /// </summary>
        public static bool IsFlagSet(eCalendarAuxiliaryFlags a_Flag, int a_Value)
        {
            if ((a_Value & (int)a_Flag) != 0) return true;
            return false;
        }

        public bool IsAuxiliaryFlagSet(eCalendarAuxiliaryFlags a_Flag)
        { 
            return IsFlagSet(a_Flag, this.AuxiliaryFlags);
        }

        /// <summary>
        /// OR-ing in the flag leaves other flags unchanged, so adding the same flag twice has no
        /// further effect.
        /// </summary>
        public void AddAuxiliaryFlag(eCalendarAuxiliaryFlags a_flag)
        {
            this.AuxiliaryFlags |= (int)a_flag;
        }


        /// <summary>
        /// A null or empty property is logged as "null"; an empty name yields an empty line in the
        /// display string.
        /// </summary>
        private static string toLog(string a_name, string a_prop)
        {
            if (string.IsNullOrEmpty(a_name))
                return "";

            if (string.IsNullOrEmpty(a_prop))
            { 
                return string.Format("{0}: null", a_name);
            }
            return string.Format("{0}: {1}", a_name, a_prop);
       
        }
        private static string toLog(string a_name, DateTime a_prop)
        {
            if (string.IsNullOrEmpty(a_name))
                return "";
            try
            {
                return string.Format("{0}: {1}", a_name, a_prop.ToString());
            }
            catch
            {
            }
            return "";
        }
        private static string toLog(string a_name, ATGuid a_prop)
        {
            if (string.IsNullOrEmpty(a_name))
                return "";
            try
            {
                // The empty GUID is shown as "empty" instead of its digits.
                if (a_prop.IsEmptyGuid)
                {
                    return string.Format("{0}: empty", a_name);
                }
                return string.Format("{0}: {1}", a_name, a_prop.ToString());
            }
            catch
            {
            }
            return "";
        }
        private static string toLog(string a_name, bool a_prop)
        {
            if (string.IsNullOrEmpty(a_name))
                return "";
            try
            {
                return string.Format("{0}: {1}", a_name, a_prop.ToString());
            }
            catch
            {
            }
            return "";
        }
        private static string toLog(string a_name, int a_prop)
        {
            if (string.IsNullOrEmpty(a_name))
                return "";
            try
            {
                return string.Format("{0}: {1}", a_name, a_prop.ToString());
            }
            catch
            {
            }
            return "";
        }
    }
}
