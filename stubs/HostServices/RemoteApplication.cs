// Stand-in for a data source of the host (the local application or a remote one), which is part
// of the host and not here: it has a unique name, which prefixes its parameter paths, and hands out
// its own processing manager as its IProcessedDataPublisher.
using System;
using Lornevia.CommonAndInterfaces.Interop;
using Lornevia.CommonAndInterfaces.Interop.ProcessingManagement;
using Lornevia.CommonAndInterfaces.Interop.RemoteCommandManagement;

namespace Lornevia.EchoSounderViews.HostServices
{
    public class RemoteApplication : IRemoteApplication, IObjectServiceProvider
    {
        private readonly IProcessingManager processingManager;

        public RemoteApplication(string uniqueName, IProcessingManager processingManager)
        {
            UniqueName = uniqueName;
            this.processingManager = processingManager;
        }

        public string UniqueName { get; private set; }

        public void QueryService(ref Guid guidService, ref object service)
        {
            service = guidService == typeof(IProcessedDataPublisher).GUID ? processingManager : null;
        }
    }
}
