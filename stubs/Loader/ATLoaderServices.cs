// Stand-in for the host platform's loader services (CALBEREL.Atlas.Loader.ATLoaderServices): hands out the
// objects of the host ("Atlas") and of the loaded modules by module id and object name. The host registers its own
// objects with SetObject and the modules it loaded with AddModule.
using System.Collections.Concurrent;

namespace CALBEREL.Atlas.Loader
{
    public static class ATLoaderServices
    {
        private static readonly ConcurrentDictionary<(string, string), object> s_objects = new ConcurrentDictionary<(string, string), object>();
        private static readonly ConcurrentDictionary<string, ATModuleInfo> s_modules = new ConcurrentDictionary<string, ATModuleInfo>();

        public static string ModuleIdAtlas => "Atlas";

        public static string ObjectNameUserManager => "UserManager";
        public static string ObjectNameTemplateManager => "TemplateManager";
        public static string ObjectNameWorkstationManager => "WorkstationManager";
        public static string ObjectNameUserLanguageManager => "UserLanguageManager";
        public static string ObjectNameNetAuthentication => "NetAuthentication";
        public static string ObjectNameGraphAppPool => "GraphAppPool";

        /// <summary>Host setting: path of the loader's XML configuration file.</summary>
        public static string ConfigFilePath { get; set; }

        /// <summary>Host setup: registers (or, with null, removes) one of the host's own objects (module id ModuleIdAtlas).</summary>
        public static void SetObject(string a_objectName, object a_object) => SetObject(ModuleIdAtlas, a_objectName, a_object);

        /// <summary>Host setup: registers (or, with null, removes) an object under a module id, for the host's modules
        /// that are not loaded as an ATModuleInfo here (e.g. "ClientConfig", "UMSModule").</summary>
        public static void SetObject(string a_moduleId, string a_objectName, object a_object)
        {
            if (a_object == null)
                s_objects.TryRemove((a_moduleId, a_objectName), out _);
            else
                s_objects[(a_moduleId, a_objectName)] = a_object;
        }

        /// <summary>Host setup: makes a loaded module known under its ModuleId (replacing one of the same id).</summary>
        public static void AddModule(ATModuleInfo a_module)
        {
            s_modules[a_module.ModuleId] = a_module;
        }

        /// <summary>A loaded module's object (its GetObject), else the object registered under that module id and name;
        /// null where there is none.</summary>
        public static object GetObject(string a_moduleId, string a_objectName)
        {
            if (s_modules.TryGetValue(a_moduleId, out ATModuleInfo module))
                return module.GetObject(a_objectName);
            return s_objects.TryGetValue((a_moduleId, a_objectName), out object obj) ? obj : null;
        }
    }
}
