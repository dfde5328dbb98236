// Stand-in for the host platform's pool of Microsoft Graph app registrations (CALBEREL.Atlas.GraphAppPool, with
// the entity CALBEREL.Atlas.EfDataModel.EfGraphApp), loader object ATLoaderServices.ObjectNameGraphAppPool: keeps
// the apps that the host set and tells listeners when one changes. Nothing here calls out of the machine.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using CALBEREL.Atlas.EfDataModel;

namespace CALBEREL.Atlas.EfDataModel
{
    /// <summary>An app registration: its id (a GUID in "D" form), name, secret, tenant and redirect URL.</summary>
    public class EfGraphApp
    {
        public string AppId { get; set; }
        public string Displayname { get; set; }
        public string ClientSecret { get; set; }
        public string Tenant { get; set; }
        public string AuthorizationRedirectUrl { get; set; }
    }
}

namespace CALBEREL.Atlas.GraphAppPool
{
    public enum AppChangeType
    {
        App,
    }

    public class AppChangedEventArgs : EventArgs
    {
        public AppChangedEventArgs(Guid a_guid, AppChangeType a_change)
        {
            Guid = a_guid;
            Change = a_change;
        }

        /// <summary>The app's id.</summary>
        public Guid Guid { get; }
        public AppChangeType Change { get; }
    }

    public interface IGraphAppPool
    {
        IEnumerable<EfGraphApp> GetApps();
        event EventHandler<AppChangedEventArgs> AppChanged;
    }

    /// <summary>The host's pool; register it with ATLoaderServices.SetObject(ATLoaderServices.ObjectNameGraphAppPool, ...).</summary>
    public class ATGraphAppPool : IGraphAppPool
    {
        private readonly ConcurrentDictionary<string, EfGraphApp> m_apps = new ConcurrentDictionary<string, EfGraphApp>();

        public event EventHandler<AppChangedEventArgs> AppChanged;

        public IEnumerable<EfGraphApp> GetApps() => m_apps.Values;

        /// <summary>Host setup: adds or replaces an app (by AppId) and raises AppChanged.</summary>
        public void SetApp(EfGraphApp a_app)
        {
            m_apps[a_app.AppId] = a_app;
            AppChanged?.Invoke(this, new AppChangedEventArgs(Guid.Parse(a_app.AppId), AppChangeType.App));
        }
    }
}
