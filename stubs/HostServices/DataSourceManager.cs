// Stand-in for the host's data-source manager, which is part of the host and not here: it keeps
// the observers, and the host changes the active source (an IRemoteApplication) through
// SetActiveSource, which tells each IDataSourceObserver2.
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

        /// <summary>Makes the application the active data source and tells the observers.</summary>
        public void SetActiveSource(IRemoteApplication application)
        {
            foreach (IDataSourceObserver observer in observers.ToArray())
            {
                IDataSourceObserver2 observer2 = observer as IDataSourceObserver2;
                if (observer2 != null)
                    observer2.NotifyActiveSourceApplicationChanged(application);
            }
        }
    }
}
