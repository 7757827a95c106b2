// Stand-in for the host's status message list, which is part of the host and not here: it writes
// each message as "level: message" to the console and keeps the latest ones.
using System;
using System.Collections.Generic;
using Lornevia.CommonAndInterfaces.Interop.StatusMessageManagement;

namespace Lornevia.EchoSounderViews.HostServices
{
    public class StatusMessageSink : IStatusMessageSink3
    {
        /// <summary>How many messages are kept.</summary>
        private const int MaxMessages = 200;

        private readonly List<string> messages = new List<string>();

        /// <summary>A copy of the kept messages, oldest first.</summary>
        public IReadOnlyList<string> Messages
        {
            get
            {
                lock (messages)
                {
                    return messages.ToArray();
                }
            }
        }

        public void AddMessage(string level, string message)
        {
            string line = level + ": " + message;
            Console.WriteLine(line);
            lock (messages)
            {
                messages.Add(line);
                if (messages.Count > MaxMessages)
                    messages.RemoveAt(0);
            }
        }
    }
}
