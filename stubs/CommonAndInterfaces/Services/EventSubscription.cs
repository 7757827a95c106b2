// Stand-in for the maker's event-subscription arguments, which cannot be had: what a subscription
// server (for example an engineering unit) passes to its subscribers.
using System;

namespace Lornevia.CommonAndInterfaces.Utility
{
    /// <summary>An event of a subscription server: its name ("UnitChange") and a value as text.</summary>
    public class EventSubscriptionArgs : EventArgs
    {
        public EventSubscriptionArgs(string name, string value)
        {
            Name = name;
            Value = value;
        }

        /// <summary>The event's name.</summary>
        public string Name { get; private set; }

        /// <summary>The event's value as text; empty when it carries none.</summary>
        public string Value { get; private set; }
    }
}
