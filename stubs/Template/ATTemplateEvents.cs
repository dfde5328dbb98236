// Stand-in for the host platform's template change notifications (CALBEREL.Atlas.Template), raised by the user
// manager (which is also the branch manager).
using System;

namespace CALBEREL.Atlas.Template
{
    /// <summary>The template a function (e.g. "Presence") uses in these config groups is now TemplateGuid (empty: none).</summary>
    public class ATOnTemplateChangedEventArgs : EventArgs
    {
        public ATOnTemplateChangedEventArgs(string a_function, ATGuidCollection a_configGroups, ATGuid a_templateGuid)
        {
            Function = a_function;
            ConfigGroups = a_configGroups;
            TemplateGuid = a_templateGuid;
        }

        public string Function { get; }
        public ATGuidCollection ConfigGroups { get; }
        public ATGuid TemplateGuid { get; }
    }

    public class ATOnUserTemplateChangedEventArgs : EventArgs
    {
        public enum EnAction
        {
            /// <summary>The user was moved to another config group.</summary>
            UserMoved,
            /// <summary>A template was assigned to the user, or the user's assignment removed.</summary>
            TemplateAssigned,
        }

        public ATOnUserTemplateChangedEventArgs(ATGuid a_user, EnAction a_action)
        {
            User = a_user;
            Action = a_action;
        }

        public ATGuid User { get; }
        public EnAction Action { get; }
    }
}
