// Stand-in for the host platform's log of administrative actions (CALBEREL.Atlas.Visualization): keeps each entry
// in memory, where the host can read them.
using System.Collections.Generic;

namespace CALBEREL.Atlas.Visualization
{
    public static class ATVisualActionLogging
    {
        /// <summary>One logged administrative action: what was done, where, and the error (empty for none).</summary>
        public sealed class Entry
        {
            internal Entry(string a_action, string a_location, string a_error)
            {
                Action = a_action;
                Location = a_location;
                Error = a_error;
            }

            public string Action { get; }
            public string Location { get; }
            public string Error { get; }
        }

        private static readonly List<Entry> s_entries = new List<Entry>();

        public static void Log(string a_action, string a_admin, string a_text, string a_location, string a_error, bool a_isSuperadmin)
        {
            lock (s_entries)
                s_entries.Add(new Entry(a_action, a_location, a_error));
        }

        /// <summary>Host access: the entries logged so far, oldest first.</summary>
        public static IReadOnlyList<Entry> Entries
        {
            get { lock (s_entries) return s_entries.ToArray(); }
        }
    }
}
