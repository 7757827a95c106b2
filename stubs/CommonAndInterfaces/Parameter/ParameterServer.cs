// Stand-in for the application's parameter server, which is part of the host and not here: it
// holds the providers that the host registers under a path in memory, and routes each call for a
// full parameter path to the provider registered under the longest matching path. A path may begin
// with the name of a data source ("Local" or one the host adds), which it drops.
using System.Collections.Generic;
using Lornevia.CommonAndInterfaces.Interop.Parameter2;

namespace Lornevia.CommonAndInterfaces.Interop.Parameter2
{
    public class ParameterServer : IParameterServerDN
    {
        private readonly Dictionary<string, IParameterProviderDN> providers = new Dictionary<string, IParameterProviderDN>();
        private readonly List<string> applications = new List<string> { "Local" };

        /// <summary>Registers a provider under a path, for instance "WindowManager/ModeControl/1/UpperEchogram".</summary>
        public void RegisterProvider(string path, IParameterProviderDN provider)
        {
            providers[path] = provider;
        }

        /// <summary>Adds a data source whose name may begin a path, as "Local" does.</summary>
        public void RegisterApplication(string uniqueName)
        {
            applications.Add(uniqueName);
        }

        /// <summary>
        /// Finds the provider of a full path and the parameter name below its path. A path may
        /// begin with the name of a data source, which serves the same providers here.
        /// </summary>
        private IParameterProviderDN Route(string parameterPath, out string name)
        {
            string application = applications.Find(a => parameterPath.StartsWith(a + "/"));
            if (application != null)
                parameterPath = parameterPath.Substring(application.Length + 1);
            IParameterProviderDN provider = null;
            string prefix = null;
            name = null;
            foreach (KeyValuePair<string, IParameterProviderDN> p in providers)
            {
                if (parameterPath.StartsWith(p.Key + "/") && (prefix == null || p.Key.Length > prefix.Length))
                {
                    prefix = p.Key;
                    provider = p.Value;
                }
            }
            if (provider != null)
                name = parameterPath.Substring(prefix.Length + 1);
            return provider;
        }

        public void GetParameter_r(string parameterPath, object subscriber, ref int cookie, ref int result)
        {
            object value;
            SubscribeEx1_r(parameterPath, subscriber, out cookie, out value, out result);
            IParameterSubscriber2 s = subscriber as IParameterSubscriber2;
            if (result >= 0 && s != null)
                s.NotifyValueChanged(cookie, value, 0, null);
        }

        public void SetParameterNC_r(string parameterPath, object parameterValue, ref int result)
        {
            string name;
            IParameterProviderDN provider = Route(parameterPath, out name);
            result = (int)EREPResult.EREP_UNKNOWN;
            if (provider != null)
                provider.SetParameter_r(name, parameterValue, out result);
        }

        public void SubscribeEx1_r(string parameterPath, object notificationCallback, out int cookie, out object parameterValue, out int result)
        {
            string name;
            IParameterProviderDN provider = Route(parameterPath, out name);
            cookie = 0;
            parameterValue = null;
            result = (int)EREPResult.EREP_UNKNOWN;
            if (provider != null)
                provider.SubscribeEx1_r(name, notificationCallback, out cookie, out parameterValue, out result);
        }

        public void CloseSubscriptionEx_r(string parameterPath, int cookie, out int result)
        {
            string name;
            IParameterProviderDN provider = Route(parameterPath, out name);
            result = (int)EREPResult.EREP_UNKNOWN;
            if (provider != null)
                provider.CloseSubscriptionEx_r(name, cookie, out result);
        }

        public void GetParameterAttribute_r(string parameterPath, string attributeName, out object attribute, out int result)
        {
            string name;
            IParameterProviderDN provider = Route(parameterPath, out name);
            attribute = null;
            result = (int)EREPResult.EREP_UNKNOWN;
            if (provider != null)
                provider.GetParameterAttribute_r(name, attributeName, out attribute, out result);
        }
    }
}
