// Stand-in for the telephony server's conference scheduling (CALBEREL.Atlas.Telephony.Conference): not rebuilt.
// ATTConferenceServer keeps the conference schedule that modules send through ISyncConference; the host registers
// it as the ISyncConference server object and can read the schedule back.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CALBEREL.Atlas.Telephony.Conference
{
    /// <summary>A scheduled conference: its first (or only) occurrence.</summary>
    public class ATTSetupConference
    {
        public ATTSetupConference(ATGuid a_dbGuid)
        {
            DBGuid = a_dbGuid;
        }

        public ATGuid DBGuid { get; }
        public DateTime StartTime { get; set; }
        public DateTime ExpectedEndTime { get; set; }
        public string Subject { get; set; }
    }

    public interface ISyncConference
    {
        /// <summary>
        /// Removes the conferences a_removedConferences and stores a_changedConferences, each with the start and end
        /// times of its further occurrences (null for a single conference).
        /// </summary>
        Task UpdateAsync(List<ATGuid> a_removedConferences, Dictionary<ATTSetupConference, SortedDictionary<DateTime, DateTime>> a_changedConferences);
    }

    public class ATTConferenceServer : ISyncConference
    {
        private readonly object m_lock = new object();
        private readonly Dictionary<ATGuid, (ATTSetupConference, SortedDictionary<DateTime, DateTime>)> m_conferences =
            new Dictionary<ATGuid, (ATTSetupConference, SortedDictionary<DateTime, DateTime>)>();

        public Task UpdateAsync(List<ATGuid> a_removedConferences, Dictionary<ATTSetupConference, SortedDictionary<DateTime, DateTime>> a_changedConferences)
        {
            lock (m_lock)
            {
                foreach (ATGuid guid in a_removedConferences ?? new List<ATGuid>())
                    m_conferences.Remove(guid);
                foreach (KeyValuePair<ATTSetupConference, SortedDictionary<DateTime, DateTime>> changed in
                         a_changedConferences ?? new Dictionary<ATTSetupConference, SortedDictionary<DateTime, DateTime>>())
                {
                    var conference = new ATTSetupConference(changed.Key.DBGuid)
                    {
                        StartTime = changed.Key.StartTime,
                        ExpectedEndTime = changed.Key.ExpectedEndTime,
                        Subject = changed.Key.Subject,
                    };
                    var serial = changed.Value == null ? null : new SortedDictionary<DateTime, DateTime>(changed.Value);
                    m_conferences[conference.DBGuid] = (conference, serial);
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>The stored conference (null for none) and its further occurrences (null for a single one).</summary>
        public ATTSetupConference GetConference(ATGuid a_dbGuid, out SortedDictionary<DateTime, DateTime> a_serial)
        {
            lock (m_lock)
            {
                if (m_conferences.TryGetValue(a_dbGuid, out var entry))
                {
                    a_serial = entry.Item2 == null ? null : new SortedDictionary<DateTime, DateTime>(entry.Item2);
                    return entry.Item1;
                }
                a_serial = null;
                return null;
            }
        }
    }
}
