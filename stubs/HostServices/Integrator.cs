// Stand-in for the host's integrator, which is part of the host and not here: it hands out the
// services that the host example registers, and the named components (for example
// "FishingGearManager") that views look up through IComponentIntegrator2.
using System;
using System.Collections.Generic;
using System.Linq;
using Lornevia.CommonAndInterfaces.Interop.ComponentManagement;

namespace Lornevia.EchoSounderViews.HostServices
{
    public class Integrator : IServiceProvider, IComponentIntegrator2
    {
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();
        private readonly Dictionary<string, object> components = new Dictionary<string, object>();

        /// <summary>Registers the service under the interface T.</summary>
        public void Add<T>(T service)
        {
            services[typeof(T)] = service;
        }

        /// <summary>Registers a component under its name, replacing one of the same name.</summary>
        public void AddComponent(string name, object component)
        {
            components[name] = component;
        }

        public object GetService(Type serviceType)
        {
            object service;
            return services.TryGetValue(serviceType, out service) ? service : null;
        }

        /// <summary>The component of that name when it implements the interface riid; null otherwise.</summary>
        public void QueryComponentService(string componentName, ref Guid riid, out object service)
        {
            Guid id = riid;
            object component;
            service = null;
            if (componentName != null && components.TryGetValue(componentName, out component)
                && component != null && component.GetType().GetInterfaces().Any(i => i.GUID == id))
            {
                service = component;
            }
        }
    }
}
