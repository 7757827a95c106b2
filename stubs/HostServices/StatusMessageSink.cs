// Stand-in for the host's status message list, which is part of the host and not here: it writes
// each message as "level: message" to the console.
using System;
using Lornevia.CommonAndInterfaces.Interop.StatusMessageManagement;

namespace Lornevia.EchoSounderViews.HostServices
{
    public class StatusMessageSink : IStatusMessageSink3
    {
        public void AddMessage(string level, string message)
        {
            Console.WriteLine(level + ": " + message);
        }
    }
}
