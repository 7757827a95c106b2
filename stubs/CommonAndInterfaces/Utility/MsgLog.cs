// Stand-in for the maker's message log, which cannot be had: each message goes to the status
// message sink that the host hands in, or to the debug output before there is one.
using System;
using Lornevia.CommonAndInterfaces.Interop.StatusMessageManagement;

namespace Lornevia.CommonAndInterfaces.Interop.StatusMessageManagement
{
    /// <summary>The host's message list.</summary>
    public interface IStatusMessageSink3
    {
        void AddMessage(string level, string message);
    }
}

namespace Lornevia.CommonAndInterfaces.Utility.Logging
{
    public static class MsgLog
    {
        private static IStatusMessageSink3 sink;

        /// <summary>True once a sink has been handed in.</summary>
        public static bool IsOk
        {
            get { return sink != null; }
        }

        public static void Initialize(IStatusMessageSink3 messageSink)
        {
            sink = messageSink;
        }

        public static void LogDebugMessage(string message) { Log("Debug", message); }
        public static void LogWarningMessage(string message) { Log("Warning", message); }
        public static void LogMaintenanceMessage(string message) { Log("Maintenance", message); }

        /// <summary>Logs the message with the exception's text, at the given level, or as an alarm.</summary>
        public static void LogExMessage(string message, Exception ex, MessageType type = MessageType.Error, bool alarm = false)
        {
            Log(alarm ? "Alarm" : type.ToString(), message + ": " + ex.Message);
        }

        public static void LogSystemAlarmMessageByID(string id, string message, string details)
        {
            Log("Alarm " + id, message + " " + details);
        }

        private static void Log(string level, string message)
        {
            if (sink != null)
                sink.AddMessage(level, message);
            else
                System.Diagnostics.Debug.WriteLine(level + ": " + message);
        }
    }
}
