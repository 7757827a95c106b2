// Stand-in for the maker's component interfaces, which cannot be had: only the members that
// EchoSounderViews calls or implements.
using System;

namespace Lornevia.CommonAndInterfaces.Interop.ComponentManagement
{
    /// <summary>The integrator's look-up of services offered by named components.</summary>
    public interface IComponentIntegrator2
    {
        /// <summary>
        /// Writes the interface riid (typeof(T).GUID) of the component named componentName to
        /// service; null when there is no such component or interface.
        /// </summary>
        void QueryComponentService(string componentName, ref Guid riid, out object service);
    }
}

namespace Lornevia.CommonAndInterfaces.ManagedInterfaces
{
    /// <summary>Marks a layer (region) of a view; the view reaches its members through other interfaces.</summary>
    public interface IBaseRegion
    {
    }
}
