// Stand-in for the maker's data-source interfaces (Interop.RemoteCommandManagement, Interop),
// which cannot be had: only the members that EchoSounderViews calls or implements.
using System;

namespace Lornevia.CommonAndInterfaces.Interop.RemoteCommandManagement
{
    /// <summary>Told when the active data source changes, by name.</summary>
    public interface IDataSourceObserver
    {
        void NotifyActiveSourceChanged(string bstrServerApplication);
    }

    /// <summary>Told when the active data source (an IRemoteApplication) or its access level changes.</summary>
    public interface IDataSourceObserver2
    {
        void NotifyActiveSourceApplicationChanged(object serverApplication);

        void NotifyActiveSourceAccessLevelChanged(object serverApplication);
    }

    /// <summary>
    /// The host's data sources (the local application or a remote one). An observer that is also an
    /// IDataSourceObserver2 gets those notifications too.
    /// </summary>
    public interface IDataSourceManager
    {
        void AddDataSourceObserver(IDataSourceObserver observer);
    }

    /// <summary>An application that serves data, local or remote.</summary>
    public interface IRemoteApplication
    {
        /// <summary>The application's name, used as prefix of its parameter paths.</summary>
        string UniqueName { get; }
    }
}

namespace Lornevia.CommonAndInterfaces.Interop
{
    /// <summary>An object that hands out its services by interface id.</summary>
    public interface IObjectServiceProvider
    {
        /// <summary>Writes the service for the interface id (typeof(T).GUID) to service, or null.</summary>
        void QueryService(ref Guid guidService, ref object service);
    }
}
