// Stand-in for the maker's parameter user library, which cannot be had: proxies for parameters
// held elsewhere, subscribed by path through an IParameterServerDN. Only the members that
// EchoSounderViews calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using Lornevia.CommonAndInterfaces.Interop.Parameter2;

namespace Lornevia.CommonAndInterfaces.Utility.Parameter.User
{
    /// <summary>Result codes of the parameter server calls.</summary>
    public static class Constants
    {
        public const int S_OK = 0;
    }

    public interface IParameterProxy
    {
        string Path { get; }
        bool HasChanged();
        void SetChanged();
        void AcceptChanges();
        void RejectChanges();
    }

    public interface IIntParameterProxy : IParameterProxy { int GetValue(); }
    public interface IDoubleParameterProxy : IParameterProxy { double GetValue(); }
    public interface IBoolParameterProxy : IParameterProxy { bool GetValue(); }
    public interface IStringParameterProxy : IParameterProxy { string GetValue(); }

    /// <summary>One attribute of a subscribed parameter.</summary>
    public class ParameterAttribute
    {
        public ParameterAttribute(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public object Value { get; private set; }
    }

    /// <summary>
    /// The local copy of one parameter on the server. Subscribing delivers the parameter's
    /// attributes and value as an attribute change, then its value as an actual change; each later
    /// change on the server comes as an actual change. SetValue changes only the local copy, raises
    /// a requested change and marks the proxy changed, until AcceptChanges writes it to the server
    /// or RejectChanges takes back the server's value.
    /// </summary>
    public class ParameterProxy : IParameterProxy, IParameterSubscriber2
    {
        /// <summary>Where a change comes from.</summary>
        public enum ChangeType
        {
            Attribute = 0,
            Actual = 1,
            Requested = 2,
        }

        public enum ChildPatternType
        {
        }

        public class AttribChangeEventArgs : EventArgs
        {
        }

        public class ValueChangeEventArgs : EventArgs
        {
            public object parameterValue;
            public ulong parameterTime;
            public ChangeType changeType;
            public Dictionary<string, ParameterAttribute> Attributes;
        }

        public delegate void ValueChangeEventHandler(object sender, ValueChangeEventArgs args);

        public event ValueChangeEventHandler ValueChangeEvent;

        /// <summary>The attributes a subscription reads from the server.</summary>
        private static readonly string[] AttributeNames = { "Minimum", "Maximum", "Default", "Description", "ValueList" };

        private readonly Dictionary<string, ParameterAttribute> attributes = new Dictionary<string, ParameterAttribute>();
        private IParameterServerDN server;
        private string serverPath;
        private int cookie;
        private object serverValue;
        private object value;
        private bool changed;

        public string Path { get; private set; }
        public ulong Time { get; private set; }

        public ParameterProxy Initialize(string path)
        {
            Path = path;
            return this;
        }

        public object GetObjectValue()
        {
            return value;
        }

        /// <summary>Converts a value from the server to the proxy's own type.</summary>
        protected virtual object Convert(object newValue)
        {
            return newValue;
        }

        protected void SetObjectValue(object newValue)
        {
            newValue = Convert(newValue);
            if (Equals(value, newValue))
                return;
            value = newValue;
            changed = true;
            Raise(ChangeType.Requested);
        }

        public bool HasChanged()
        {
            return changed;
        }

        public void SetChanged()
        {
            changed = true;
        }

        public void AcceptChanges()
        {
            if (server != null)
            {
                int result = 0;
                server.SetParameterNC_r(serverPath, value, ref result);
            }
            serverValue = value;
            changed = false;
        }

        public void RejectChanges()
        {
            value = serverValue;
            changed = false;
        }

        /// <summary>Subscribes at the path below the data source named by the prefix.</summary>
        internal void Subscribe(IParameterServerDN parameterServer, string serverApplicationPrefix)
        {
            server = parameterServer;
            if (server == null)
                return;
            serverPath = string.IsNullOrEmpty(serverApplicationPrefix) ? Path : serverApplicationPrefix + "/" + Path;
            object current;
            int result;
            server.SubscribeEx1_r(serverPath, this, out cookie, out current, out result);
            if (result < 0)
                return;
            foreach (string name in AttributeNames)
            {
                object attribute;
                server.GetParameterAttribute_r(serverPath, name, out attribute, out result);
                if (result >= 0)
                    attributes[name] = new ParameterAttribute(name, attribute);
            }
            serverValue = value = Convert(current);
            // The value comes without its time: a time kept from an earlier subscription is not its.
            Time = 0;
            Raise(ChangeType.Attribute);
            Raise(ChangeType.Actual);
        }

        internal void Unsubscribe()
        {
            if (server != null && cookie != 0)
            {
                int result;
                server.CloseSubscriptionEx_r(serverPath, cookie, out result);
            }
            cookie = 0;
        }

        public void NotifyValueChanged(int lCookie, object vPar, ulong dwlTime, object pIUnkParam)
        {
            serverValue = Convert(vPar);
            Time = dwlTime;
            if (!changed)
                value = serverValue;
            Raise(ChangeType.Actual);
        }

        public void NotifyAttributeChanged(int lCookie, string bstrAttribName, object vAttribValue, object pIUnkParam)
        {
            attributes[bstrAttribName] = new ParameterAttribute(bstrAttribName, vAttribValue);
            Raise(ChangeType.Attribute);
        }

        private void Raise(ChangeType changeType)
        {
            if (ValueChangeEvent != null)
                ValueChangeEvent(this, new ValueChangeEventArgs
                {
                    parameterValue = value,
                    parameterTime = Time,
                    changeType = changeType,
                    Attributes = new Dictionary<string, ParameterAttribute>(attributes),
                });
        }
    }

    /// <summary>A proxy whose value is of type T.</summary>
    public class ParameterProxy<T> : ParameterProxy
    {
        public T GetValue()
        {
            object v = GetObjectValue();
            return v == null ? default(T) : (T)v;
        }

        public void SetValue(T newValue)
        {
            SetObjectValue(newValue);
        }

        protected override object Convert(object newValue)
        {
            if (newValue == null || newValue is T)
                return newValue;
            return System.Convert.ChangeType(newValue, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    public class IntParameterProxy : ParameterProxy<int>, IIntParameterProxy { }
    public class DoubleParameterProxy : ParameterProxy<double>, IDoubleParameterProxy { }
    public class BoolParameterProxy : ParameterProxy<bool>, IBoolParameterProxy { }
    public class StringParameterProxy : ParameterProxy<string>, IStringParameterProxy { }
    /// <summary>A string proxy that a WPF control binds to through Value.</summary>
    public class WpfStringParameter : ParameterProxy<string>, IStringParameterProxy, System.ComponentModel.INotifyPropertyChanged
    {
        public WpfStringParameter()
        {
            ValueChangeEvent += (s, e) =>
            {
                if (PropertyChanged != null)
                    PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("Value"));
            };
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public string Value
        {
            get { return GetValue(); }
            set { SetValue(value); }
        }
    }
    public class HyperTextParameterProxy : ParameterProxy<string>, IStringParameterProxy { }

    /// <summary>The proxies of one user, subscribed and released together.</summary>
    public class ParameterProxySet
    {
        private readonly IParameterServerDN server;
        private List<IParameterProxy> parameters;

        public ParameterProxySet(object parameterServer)
        {
            server = parameterServer as IParameterServerDN;
        }

        /// <summary>The proxies added so far; null while there are none.</summary>
        public List<IParameterProxy> Parameters
        {
            get { return parameters; }
        }

        public void Add(ParameterProxy proxy)
        {
            if (parameters == null)
                parameters = new List<IParameterProxy>();
            parameters.Add(proxy);
        }

        /// <summary>Subscribes every proxy at the data source that the prefix names ("Local" or another).</summary>
        public void Subscribe(string serverApplicationPrefix)
        {
            if (parameters != null)
                foreach (ParameterProxy p in parameters)
                    p.Subscribe(server, serverApplicationPrefix);
        }

        public void Unsubscribe()
        {
            if (parameters != null)
                foreach (ParameterProxy p in parameters)
                    p.Unsubscribe();
        }

        public void Terminate()
        {
            parameters = null;
        }

        public bool HasChanges()
        {
            return parameters != null && parameters.Exists(p => p.HasChanged());
        }

        public void AcceptChanges()
        {
            if (parameters != null)
                foreach (IParameterProxy p in parameters)
                    if (p.HasChanged())
                        p.AcceptChanges();
        }

        public void RejectChanges()
        {
            if (parameters != null)
                foreach (IParameterProxy p in parameters)
                    p.RejectChanges();
        }
    }
}
