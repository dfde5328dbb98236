// Stand-in for the host platform's module base class (CALBEREL.Atlas.Loader.ATModuleInfo): the host calls Init,
// Start, Stop and GetObject; the module supplies the *Internal parts. The setup id of each start is kept in the
// host database (ATDataServices version "<ModuleId>.SetupId"), so SetupIdOld tells a module which setup ran before.
using System;
using System.Reflection;
using CALBEREL.Atlas.Data;
using CALBEREL.Atlas.Resource;

namespace CALBEREL.Atlas.Loader
{
    public enum ATModuleInitResult
    {
        Succeeded,
    }

    public enum ATModuleState
    {
        Created,
        Initialized,
        Started,
        Stopped,
        Failed,
    }

    public abstract class ATModuleInfo
    {
        public abstract string ModuleId { get; }
        public abstract string ModuleName { get; }

        /// <summary>The setup id of this module's version.</summary>
        public abstract int SetupIdCurrent { get; }

        /// <summary>The setup id stored at the previous start; 0 where the module never started on this database.</summary>
        public int SetupIdOld { get; private set; }

        public ATModuleState State { get; private set; } = ATModuleState.Created;

        private string SetupIdKey => ModuleId + ".SetupId";

        public ATModuleInitResult Init()
        {
            ATModuleInitResult result = Run(InitInternal);
            State = result == ATModuleInitResult.Succeeded ? ATModuleState.Initialized : ATModuleState.Failed;
            return result;
        }

        /// <summary>Runs the module's start; once it succeeded the module is Started and its setup id is stored.</summary>
        public void Start()
        {
            SetupIdOld = ATDataServices.GetVersion(SetupIdKey);
            Run(() => { StartInternal(); return 0; });
            ATDataServices.SetVersion(SetupIdKey, SetupIdCurrent);
            State = ATModuleState.Started;
        }

        public void Stop()
        {
            Run(() => { StopInternal(); return 0; });
            State = ATModuleState.Stopped;
        }

        /// <summary>One of the module's objects by name; null where it has none of that name.</summary>
        public object GetObject(string a_name) => GetObjectInternal(a_name);

        /// <summary>Hands the module's assemblies to the host: their resource tables become known.</summary>
        protected void DistributeAssemblyInfos(Assembly[] a_assemblies)
        {
            foreach (Assembly assembly in a_assemblies)
                ATResourceServices.AddResourceTables(assembly);
        }

        protected abstract ATModuleInitResult InitInternal();
        protected abstract void StartInternal();
        protected abstract void StopInternal();
        protected abstract object GetObjectInternal(string a_name);

        private T Run<T>(Func<T> a_step)
        {
            try
            {
                return a_step();
            }
            catch
            {
                State = ATModuleState.Failed;
                throw;
            }
        }
    }
}
