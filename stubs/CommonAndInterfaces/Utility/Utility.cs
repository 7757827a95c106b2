// Stand-in for the maker's utility library, which cannot be had: only the members that
// EchoSounderViews calls.
using System;
using Lornevia.CommonAndInterfaces.ManagedInterfaces;

namespace Lornevia.CommonAndInterfaces.ManagedInterfaces
{
    /// <summary>A component whose screen opacity the host controls.</summary>
    public interface IScreenOpacity
    {
    }
}

namespace Lornevia.CommonAndInterfaces.Utility
{
    /// <summary>Ties a component to the host's screen opacity (dimming); the host stand-in does not dim.</summary>
    public class ScreenOpacity
    {
        public ScreenOpacity(IServiceProvider integrator, IScreenOpacity owner)
        {
            Integrator = integrator;
            Owner = owner;
        }

        public IServiceProvider Integrator { get; private set; }
        public IScreenOpacity Owner { get; private set; }
    }
}
