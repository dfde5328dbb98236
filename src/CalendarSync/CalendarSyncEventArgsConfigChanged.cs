using System;

namespace CALBEREL.Atlas.UserPresence.CalendarSync
{
    /// <summary>The presence configuration of these users changed.</summary>
    internal class CalendarSyncEventArgsConfigChanged : EventArgs
    {
        public ATGuidCollection UserGuids { get; set; }
    }
}
