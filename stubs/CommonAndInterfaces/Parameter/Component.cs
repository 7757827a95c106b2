// Stand-in for the maker's component base classes, which cannot be had: a component that holds
// parameters and is run by the host through IComponentRunControl.
using System;
using System.Collections;
using Lornevia.CommonAndInterfaces.ManagedInterfaces;

namespace Lornevia.CommonAndInterfaces.ManagedInterfaces
{
    /// <summary>The host's calls that run a component: services first, then start, and the reverse.</summary>
    public interface IComponentRunControl
    {
        bool AcquireServices(IServiceProvider integrator);
        bool Start();
        bool Stop();
        bool ReleaseServices();
    }

    /// <summary>A component's name and its child components.</summary>
    public interface IComponentInfo
    {
        string Name { get; set; }
        int Id { get; set; }
        string Description { get; set; }
        IEnumerable Children { get; }
        object GetChildByName(string child);
    }
}

namespace Lornevia.CommonAndInterfaces.Utility.Parameter.Provider
{
    /// <summary>
    /// A parameter provider run by the host: each IComponentRunControl call goes to the matching
    /// On... override, and the services come from the integrator handed to AcquireServices.
    /// </summary>
    public abstract class ParameterProviderComponent : ParameterProvider, IComponentRunControl, IComponentInfo
    {
        private readonly ArrayList children = new ArrayList();

        protected string ComponentName { get; set; }
        protected IServiceProvider Integrator { get; private set; }

        protected T LocateService<T>()
        {
            return Integrator != null ? (T)Integrator.GetService(typeof(T)) : default(T);
        }

        protected virtual bool OnAcquireServices() { return true; }
        protected virtual bool OnStart() { return true; }
        protected virtual bool OnStop() { return true; }
        protected virtual bool OnReleaseServices() { return true; }

        public bool AcquireServices(IServiceProvider integrator)
        {
            Integrator = integrator;
            return OnAcquireServices();
        }

        public bool Start() { return OnStart(); }
        public bool Stop() { return OnStop(); }

        public bool ReleaseServices()
        {
            bool result = OnReleaseServices();
            Integrator = null;
            return result;
        }

        string IComponentInfo.Name { get { return ComponentName; } set { ComponentName = value; } }
        int IComponentInfo.Id { get; set; }
        string IComponentInfo.Description { get; set; }
        IEnumerable IComponentInfo.Children { get { return children; } }
        object IComponentInfo.GetChildByName(string child) { return null; }
    }
}
