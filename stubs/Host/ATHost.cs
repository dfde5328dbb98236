// Stand-in for the host platform itself, the program that loads modules: it sets up the host's own objects once per
// process (users, templates, languages, workstations, client configuration, unified messaging, the Graph app pool,
// authentication, the telephony server's conference scheduling) on one SQLite database file, and loads a module as
// the host does: Init, then Start; the host calls Stop when it ends.
using CALBEREL.Atlas.ClientConfig;
using CALBEREL.Atlas.Data;
using CALBEREL.Atlas.GraphAppPool;
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.Security;
using CALBEREL.Atlas.Telephony.Conference;
using CALBEREL.Atlas.Template;
using CALBEREL.Atlas.UMS;
using CALBEREL.Atlas.User;
using CALBEREL.Atlas.User.Language;
using Unity;

namespace CALBEREL.Atlas.Host
{
    public sealed class ATHost
    {
        private static readonly object s_lock = new object();
        private static ATHost s_instance;

        private ATHost()
        {
            UserManager = new ATUserManager();
            TemplateManager = new ATTemplateManager(UserManager);
            LanguageManager = new ATUserLanguageManager(TemplateManager) { DefaultLanguage = "en" };

            ATLoaderServices.SetObject(ATLoaderServices.ObjectNameUserManager, UserManager);
            ATLoaderServices.SetObject(ATLoaderServices.ObjectNameTemplateManager, TemplateManager);
            ATLoaderServices.SetObject(ATLoaderServices.ObjectNameUserLanguageManager, LanguageManager);
            ATLoaderServices.SetObject(ATLoaderServices.ObjectNameWorkstationManager, new ATWorkstationManager(UserManager));
            ATLoaderServices.SetObject(ATLoaderServices.ObjectNameNetAuthentication, new ATNetAuthentication());
            ATLoaderServices.SetObject(ATLoaderServices.ObjectNameGraphAppPool, GraphAppPool);
            ATLoaderServices.SetObject("ClientConfig", "ClientConfig.Manager", ClientConfig);
            ATLoaderServices.SetObject("UMSModule", "UMS.UMSManagerServer", UMS);
            ATObjectFactory.Instance.ServerObjectConfiguration.RegisterInstance<ISyncConference>(Conferences);
        }

        public ATUserManager UserManager { get; }
        public ATTemplateManager TemplateManager { get; }
        public ATUserLanguageManager LanguageManager { get; }
        public ATClientConfigManager ClientConfig { get; } = new ATClientConfigManager();
        public ATUMSManager UMS { get; } = new ATUMSManager();
        public ATGraphAppPool GraphAppPool { get; } = new ATGraphAppPool();
        public ATTConferenceServer Conferences { get; } = new ATTConferenceServer();

        /// <summary>The host, working on the database file from now on; its objects are made on the first call.</summary>
        public static ATHost Start(string a_databaseFile)
        {
            lock (s_lock)
            {
                ATDataServices.DatabaseFile = a_databaseFile;
                return s_instance ??= new ATHost();
            }
        }

        /// <summary>Loads a module: makes it known to the loader, then runs its Init and its Start.</summary>
        public void Load(ATModuleInfo a_module)
        {
            ATLoaderServices.AddModule(a_module);
            a_module.Init();
            a_module.Start();
        }
    }
}
