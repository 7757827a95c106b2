// Stand-in for the host's integrator, which is part of the host and not here: it hands out the
// services that the host example registers.
using System;
using System.Collections.Generic;

namespace Lornevia.EchoSounderViews.HostServices
{
    public class Integrator : IServiceProvider
    {
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public void Add<T>(T service)
        {
            services[typeof(T)] = service;
        }

        public object GetService(Type serviceType)
        {
            object service;
            return services.TryGetValue(serviceType, out service) ? service : null;
        }
    }
}
