/*
 * Plain data holders for what the calendar synchronization knows of a user and of that user's
 * groupware presence settings; both ToString overrides build one-line log text, and the user's
 * text embeds the settings' text.
 */
namespace CALBEREL.Atlas.UserPresence.CalendarSync
{
    /// <summary>What the calendar synchronization needs to know of a user.</summary>
    internal class CalendarUserData
    {
        public ATGuid UserGuid { get; set; }
        public UserPresenceSettings UserPresenceSettings { get; set; }
        public string FullDisplayName { get; set; }
        public string Mail { get; set; }
        public string Sid { get; set; }
        public string Username { get; set; }

        public override string ToString()
        {
            // Null properties print as empty text inside their quotes; a null UserPresenceSettings
            // leaves the part after the semicolon empty.
            return $"{UserGuid} '{FullDisplayName}' <{Mail}> account '{Username}' SID '{Sid}'; {UserPresenceSettings}";
        }
    }

    /// <summary>The groupware settings of a user's presence configuration, and the names of the user's profiles.</summary>
    internal class UserPresenceSettings
    {
        public bool GroupWareAutoEnabled { get; set; }
        public AUPGroupWareFlags GroupWareFlags { get; set; }
        public int GroupWareSyncDays { get; set; }
        public bool GroupWareSyncMethodeByServer { get; set; }
        public string[] Profiles { get; set; }

        public override string ToString()
        {
            // A null Profiles prints as nothing after "profiles: " instead of making string.Join
            // throw.
            return $"auto {GroupWareAutoEnabled}, flags {GroupWareFlags}, {GroupWareSyncDays} days, by server {GroupWareSyncMethodeByServer}, " +
                   $"profiles: {string.Join(", ", Profiles ?? new string[0])}";
        }
    }
}
