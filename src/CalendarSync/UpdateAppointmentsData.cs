/*
 * Holds the result of one synchronization pass for a user: GUIDs of appointments to delete and
 * appointment objects to add or update. The synchronization worker fills it and passes both lists
 * to the user presence service. CreateDebugString renders the lists as text for logging.
 */
using System.Collections.Generic;
using System.Text;
using CALBEREL.Atlas;
using CALBEREL.Atlas.UserPresence;

namespace CALBEREL.Atlas.UserPresence.CalendarSync
{
    public class UpdateAppointmentsData
    {
        public List<ATGuid> DeletedAppointments { get; private set; }

        public List<AUPAppointment> AddOrUpdatedAppointments { get; private set; }

        public UpdateAppointmentsData()
        {
            // Both lists are created up front and their setters are private, so callers fill the
            // existing lists and never replace them.
            DeletedAppointments = new List<ATGuid>();
            AddOrUpdatedAppointments = new List<AUPAppointment>();
        }

        public string CreateDebugString()
        {
            var result = new StringBuilder();

            result.AppendLine();
            result.AppendLine("Deleted Appointments:");
            foreach (ATGuid guid in this.DeletedAppointments)
            {
                result.AppendLine("   " + guid.ToString());
            }

            result.AppendLine("Added or Updated Appointments:");
            foreach (AUPAppointment app in this.AddOrUpdatedAppointments)
            {
                result.AppendFormat("   Appointment: {0} OriginItemID: {1}", app.ToFlatString(), app.OriginItemID);
                result.AppendLine();
            }

            return result.ToString();
        }
    }
}
