using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Data;
using CALBEREL.Atlas.Host;
using CALBEREL.Atlas.Security;
using CALBEREL.Atlas.UserPresence;

namespace UserPresence.Tests
{
    /// <summary>A connected client's callback that counts the status changes it hears of.</summary>
    public sealed class StatusCallback : IAUPClientCallbackContract
    {
        public int StatusChanges;
        public void OnStatusChanged() => StatusChanges++;
        public void OnConfigChanged() { }
    }

    /// <summary>The module started by the host stand-in on a fresh database file, as the example does; stopped on dispose.</summary>
    public sealed class StartedModule : IDisposable
    {
        private readonly TestDatabase m_database = new TestDatabase();
        private readonly TextWriter m_console = Console.Out;
        private readonly StringWriter m_log = new StringWriter();
        private readonly TextWriter m_logWriter;

        /// <param name="a_beforeLoad">the host's own setup before it loads the module</param>
        public StartedModule(Action<ATHost> a_beforeLoad = null)
        {
            m_logWriter = TextWriter.Synchronized(m_log);
            Console.SetOut(m_logWriter);
            Host = ATHost.Start(ATDataServices.DatabaseFile);
            a_beforeLoad?.Invoke(Host);
            Module = new UserPresenceModuleInfo();
            Host.Load(Module);
        }

        public ATHost Host { get; }

        /// <summary>What the module logged (to the console) since it was started.</summary>
        public string Log
        {
            get { lock (m_logWriter) { return m_log.ToString(); } }
        }

        public UserPresenceModuleInfo Module { get; }
        public IAUPUserPresenceServices Services => (IAUPUserPresenceServices)Module.GetObject("AUPUserPresenceServices");
        public IAUPConfigManager ConfigManager => (IAUPConfigManager)Module.GetObject("AUPConfigManager");

        /// <summary>A new config group whose users get a new presence template (saved by the system).</summary>
        public ATGuid AddGroupWithTemplate(out ATGuid a_templateGuid, Action<AUPUserPresenceTemplateSerial> a_change = null)
        {
            AUPUserPresenceTemplateSerial template = AsSystem(() => ConfigManager.CreateTemplate());
            template.Name = "Template " + Guid.NewGuid().ToString("N");
            a_change?.Invoke(template);
            a_templateGuid = AsSystem(() => ConfigManager.SaveTemplate(template));
            ATGuid group = Host.UserManager.ConfigGroupAdd(template.Name);
            Host.TemplateManager.TemplateAssign(group, "Presence", a_templateGuid);
            return group;
        }

        /// <summary>A new user of the host with the Presence function, in a new group with its own template.</summary>
        public ATGuid AddUser(string a_name = "Anna") => AddUser(a_name, AddGroupWithTemplate(out _));

        public ATGuid AddUser(string a_name, ATGuid a_group) =>
            Host.UserManager.UserAdd(a_name, "Test", a_name.ToLowerInvariant() + Guid.NewGuid().ToString("N").Substring(0, 6),
                a_name.ToLowerInvariant() + "@example.test", a_group, "030111", "0170222", new[] { "Presence" });

        /// <summary>The user's presence, fetched by the system.</summary>
        public IAUPUserPresence Presence(ATGuid a_user) => AsSystem(() => Services.GetUserPresence(a_user));

        /// <summary>An appointment from the user's (default) pattern of the status, for the period.</summary>
        public AUPAppointment Appointment(ATGuid a_user, ATGuid a_status, DateTime a_start, DateTime a_end)
        {
            IAUPUserPresence presence = Presence(a_user);
            AUPAppointmentPattern pattern = AsSystem(() => presence.GetDefaultAppointmentPattern(a_status)
                ?? presence.AppointmentPatterns.Cast<AUPAppointmentPattern>().First(p => p.StatusGuid == a_status));
            return new AUPAppointment(pattern, new AUPPeriod(a_start, a_end));
        }

        /// <summary>Runs a_action with the host's system token, as the host's own calls do.</summary>
        public static T AsSystem<T>(Func<T> a_action)
        {
            ATAuthenticationServices.PushSystemToken();
            try { return a_action(); }
            finally { ATAuthenticationServices.PopAuthenticationToken(); }
        }

        public static void AsSystem(Action a_action) => AsSystem(() => { a_action(); return 0; });

        /// <summary>Runs a_action as the user (a signed-in client's token).</summary>
        public static T AsUser<T>(ATGuid a_user, Func<T> a_action)
        {
            ATAuthenticationServices.PushAuthenticationToken(ATSecurityAccessToken.CreateUserToken(a_user));
            try { return a_action(); }
            finally { ATAuthenticationServices.PopAuthenticationToken(); }
        }

        /// <summary>Waits until the condition holds (the module's workers run on their own threads).</summary>
        public static bool WaitUntil(Func<bool> a_condition, int a_milliseconds = 10000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!a_condition())
            {
                if (watch.ElapsedMilliseconds > a_milliseconds)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }

        public void Dispose()
        {
            Module.Stop();
            m_database.Dispose();
            Console.SetOut(m_console);
        }
    }
}
