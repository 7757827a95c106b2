/*
 * Plays the host's part in tests. One ParameterServer is offered as the IParameterServerDN
 * service, and Provider registers parameter sets on it under a path.
 */
using System;
using System.Collections.Generic;
using Lornevia.CommonAndInterfaces.Interop.Parameter2;
using Lornevia.CommonAndInterfaces.Utility.Parameter.Provider;

namespace EchoSounderViews.Tests
{
    /// <summary>The host's part for a test: a parameter server with providers and the services handed out.</summary>
    internal class TestHost : IServiceProvider
    {
        public readonly ParameterServer Server = new ParameterServer();
        public readonly Dictionary<Type, object> Services = new Dictionary<Type, object>();

        public TestHost()
        {
            // Keyed by the interface type that FormBaseViewModel.Initialize asks for, so view
            // models receive this server.
            Services[typeof(IParameterServerDN)] = Server;
        }

        public ParameterProvider Provider(string path, params ParameterBase[] parameters)
        {
            ParameterProvider provider = new ParameterProvider();
            foreach (ParameterBase p in parameters)
                provider.Add(p);
            Server.RegisterProvider(path, provider);
            return provider;
        }

        public object GetService(Type serviceType)
        {
            object service;
            // Unknown service types give null rather than throwing, as IServiceProvider callers
            // expect.
            return Services.TryGetValue(serviceType, out service) ? service : null;
        }
    }
}
