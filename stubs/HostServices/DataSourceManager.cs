// Stand-in for the host's data-source manager, which is part of the host and not here: the local
// application is the only data source and never changes, so the observers are only kept.
using System.Collections.Generic;
using Lornevia.CommonAndInterfaces.Interop.RemoteCommandManagement;

namespace Lornevia.EchoSounderViews.HostServices
{
    public class DataSourceManager : IDataSourceManager
    {
        private readonly List<IDataSourceObserver> observers = new List<IDataSourceObserver>();

        public void AddDataSourceObserver(IDataSourceObserver observer)
        {
            if (observer != null && !observers.Contains(observer))
                observers.Add(observer);
        }
    }
}
