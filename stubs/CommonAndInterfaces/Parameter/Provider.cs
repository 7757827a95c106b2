// Stand-in for the maker's parameter provider library, which cannot be had: typed parameters held
// by a ParameterProvider and reached by name through IParameterProviderDN. Only the members that
// EchoSounderViews and its host example call.
using System;
using System.Collections.Generic;
using System.Linq;
using Lornevia.CommonAndInterfaces.Interop.Parameter2;

namespace Lornevia.CommonAndInterfaces.Interop.Parameter2
{
    /// <summary>Result codes of the *_r calls: 0 and above is success.</summary>
    public enum EREPResult
    {
        EREP_OK = 0,
        EREP_UNKNOWN = -1,
        EREP_NO_ACCESS = -2,
        EREP_INVALID = -3,
        EREP_BUSY = -4,
        EREP_NOT_AVAILABLE = -5,
    }
}

namespace Lornevia.CommonAndInterfaces.Utility.Parameter.Provider
{
    public class ParameterAcquisitionEventArgs : EventArgs
    {
        public string Name { get; set; }
        public object Value { get; set; }
        public int Result { get; set; }
    }

    public class ParameterChangingEventArgs : EventArgs
    {
        public string Name { get; set; }
        public object Value { get; set; }
        public int Result { get; set; }
    }

    public class ParameterChangedEventArgs : EventArgs
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }

    public class ParameterValueChangedEventArgs<T> : EventArgs
    {
        public T OldValue { get; set; }
        public T NewValue { get; set; }
    }

    public delegate void ParameterAcquisitionEventHandler(object sender, ParameterAcquisitionEventArgs args);
    public delegate void ParameterChangingEventHandler(object sender, ParameterChangingEventArgs args);
    public delegate void ParameterChangedEventHandler(object sender, ParameterChangedEventArgs args);
    public delegate void ParameterValueChangedEventHandler<TParameter, T>(TParameter sender, ParameterValueChangedEventArgs<T> args);

    /// <summary>
    /// One named value with its attributes ("Description", "Default", "Minimum", "Maximum" and any
    /// the owner adds) and its subscribers, who are told of each change of value or attribute.
    /// </summary>
    public abstract class ParameterBase
    {
        private readonly Dictionary<int, IParameterSubscriber2> subscribers = new Dictionary<int, IParameterSubscriber2>();
        /// <summary>Cookies handed out here start far above the fixed cookies that owners pass to Subscribe_r.</summary>
        private static int nextCookie = 1 << 20;

        protected ParameterBase()
        {
            Attributes = new Dictionary<string, object>();
        }

        public string Name { get; protected set; }
        public ulong Time { get; protected set; }
        public bool IsLocked { get; private set; }
        internal ParameterProvider Owner { get; set; }
        public Dictionary<string, object> Attributes { get; private set; }

        public abstract object ObjectValue { get; }

        /// <summary>Stores a value given from outside, converted to the parameter's type.</summary>
        internal abstract void SetObjectValue(object value, ulong time);

        public void Lock() { IsLocked = true; }
        public void Unlock() { IsLocked = false; }

        public void AddAttribute(string name, object value)
        {
            SetAttribute(name, value);
        }

        public void SetAttribute(string name, object value)
        {
            Attributes[name] = value;
            foreach (KeyValuePair<int, IParameterSubscriber2> s in subscribers.ToList())
                s.Value.NotifyAttributeChanged(s.Key, name, value, null);
        }

        public bool GetAttribute(string name, out object value)
        {
            return Attributes.TryGetValue(name, out value);
        }

        public void GetAttribute_r(string name, out object value, out int result, out string description)
        {
            result = GetAttribute(name, out value) ? (int)EREPResult.EREP_OK : (int)EREPResult.EREP_UNKNOWN;
            description = result == 0 ? string.Empty : "No attribute " + name;
        }

        /// <summary>Subscribes with the caller's cookie; the cookie and the name come back.</summary>
        public void Subscribe_r(int cookie, object subscriber, out int subscriptionCookie, out string name)
        {
            subscribers[cookie] = (IParameterSubscriber2)subscriber;
            subscriptionCookie = cookie;
            name = Name;
        }

        public void CloseSubscription_r(int cookie, object subscriber, out int result, out string description)
        {
            result = subscribers.Remove(cookie) ? (int)EREPResult.EREP_OK : (int)EREPResult.EREP_UNKNOWN;
            description = string.Empty;
        }

        internal int Subscribe(IParameterSubscriber2 subscriber)
        {
            int cookie = nextCookie++;
            subscribers[cookie] = subscriber;
            return cookie;
        }

        internal bool Unsubscribe(int cookie)
        {
            return subscribers.Remove(cookie);
        }

        internal void ClearSubscribers()
        {
            subscribers.Clear();
        }

        /// <summary>Tells the subscribers and the owner of the current value.</summary>
        public void NotifyChanged()
        {
            foreach (KeyValuePair<int, IParameterSubscriber2> s in subscribers.ToList())
                s.Value.NotifyValueChanged(s.Key, ObjectValue, Time, null);
            if (Owner != null)
                Owner.OnParameterChanged(this);
        }
    }

    /// <summary>A parameter of type T.</summary>
    public abstract class Parameter<T> : ParameterBase
    {
        protected T value;

        public T Value { get { return value; } }
        public T DefaultValue { get; protected set; }
        public override object ObjectValue { get { return value; } }

        public T GetValue()
        {
            return value;
        }

        public void Set(T newValue)
        {
            SetValue(newValue, (ulong)DateTime.UtcNow.ToFileTimeUtc());
        }

        /// <summary>Stores the value stamped with the given time; subscribers hear of it only when it changed.</summary>
        public virtual void SetValue(T newValue, ulong time)
        {
            Time = time;
            if (EqualityComparer<T>.Default.Equals(value, newValue))
                return;
            T oldValue = value;
            value = newValue;
            OnValueChanged(oldValue, newValue);
            NotifyChanged();
        }

        protected virtual void OnValueChanged(T oldValue, T newValue)
        {
        }

        internal override void SetObjectValue(object newValue, ulong time)
        {
            SetValue((T)Convert.ChangeType(newValue, typeof(T), System.Globalization.CultureInfo.InvariantCulture), time);
        }

        protected void Init(string name, string description, T defaultValue)
        {
            Name = name;
            DefaultValue = defaultValue;
            value = defaultValue;
            Attributes["Description"] = description;
            Attributes["Default"] = defaultValue;
        }

        public static implicit operator T(Parameter<T> parameter)
        {
            return parameter.value;
        }
    }

    /// <summary>A parameter with a lower and an upper limit, kept in the Minimum and Maximum attributes.</summary>
    public abstract class RangeParameter<T> : Parameter<T> where T : IComparable<T>
    {
        public T MinValue
        {
            get { return (T)Attributes["Minimum"]; }
            set { SetAttribute("Minimum", value); }
        }

        public T MaxValue
        {
            get { return (T)Attributes["Maximum"]; }
            set { SetAttribute("Maximum", value); }
        }

        protected void Init(string name, string description, T defaultValue, T minimum, T maximum)
        {
            Init(name, description, defaultValue);
            Attributes["Minimum"] = minimum;
            Attributes["Maximum"] = maximum;
        }

        /// <summary>A value outside the limits is brought to the nearest limit.</summary>
        public override void SetValue(T newValue, ulong time)
        {
            if (newValue.CompareTo(MinValue) < 0)
                newValue = MinValue;
            if (newValue.CompareTo(MaxValue) > 0)
                newValue = MaxValue;
            base.SetValue(newValue, time);
        }
    }

    public class IntParameter : RangeParameter<int>
    {
        public IntParameter Initialize(string name, string description, int defaultValue)
        {
            return Initialize(name, description, defaultValue, int.MinValue, int.MaxValue, defaultValue);
        }

        public IntParameter Initialize(string name, string description, int defaultValue, int minimum, int maximum, int startValue)
        {
            Init(name, description, defaultValue, minimum, maximum);
            value = startValue;
            return this;
        }
    }

    public class DoubleParameter : RangeParameter<double>
    {
        public DoubleParameter Initialize(string name, string description, double defaultValue)
        {
            return Initialize(name, description, defaultValue, double.MinValue, double.MaxValue, defaultValue);
        }

        public DoubleParameter Initialize(string name, string description, double defaultValue, double minimum, double maximum, double startValue)
        {
            Init(name, description, defaultValue, minimum, maximum);
            value = startValue;
            return this;
        }
    }

    public class BoolParameter : Parameter<bool>
    {
        public event ParameterValueChangedEventHandler<BoolParameter, bool> ParameterValueChanged;

        public BoolParameter Initialize(string name, string description, bool defaultValue)
        {
            Init(name, description, defaultValue);
            return this;
        }

        protected override void OnValueChanged(bool oldValue, bool newValue)
        {
            if (ParameterValueChanged != null)
                ParameterValueChanged(this, new ParameterValueChangedEventArgs<bool> { OldValue = oldValue, NewValue = newValue });
        }
    }

    public class StringParameter : Parameter<string>
    {
        public StringParameter Initialize(string name, string description, string defaultValue)
        {
            Init(name, description, defaultValue);
            return this;
        }
    }

    /// <summary>An array parameter: its owner fills the array and calls Update or NotifyChanged.</summary>
    public class ArrayParameter<T> : Parameter<T[]>
    {
        /// <summary>One element, changed in place; the owner tells of the change with NotifyChanged.</summary>
        public T this[int index]
        {
            get { return value[index]; }
            set { this.value[index] = value; }
        }

        public void Update(T[] newValue)
        {
            value = newValue;
            Time = (ulong)DateTime.UtcNow.ToFileTimeUtc();
            NotifyChanged();
        }

        internal override void SetObjectValue(object newValue, ulong time)
        {
            Time = time;
            Update((T[])newValue);
        }
    }

    public class IntArrayParameter : ArrayParameter<int>
    {
        public IntArrayParameter Initialize(string name, string description, int[] defaultValue)
        {
            Init(name, description, defaultValue);
            return this;
        }
    }

    public class DoubleArrayParameter : ArrayParameter<double>
    {
        public DoubleArrayParameter Initialize(string name, string description, double[] defaultValue)
        {
            Init(name, description, defaultValue);
            return this;
        }
    }

    public class ByteArrayParameter : ArrayParameter<byte>
    {
        public ByteArrayParameter Initialize(string name, string description, byte[] defaultValue)
        {
            Init(name, description, defaultValue);
            return this;
        }
    }

    public class StringArrayParameter : ArrayParameter<string>
    {
        public StringArrayParameter Initialize(string name, string description, string[] defaultValue)
        {
            Init(name, description, defaultValue);
            return this;
        }
    }

    /// <summary>
    /// Holds a component's parameters and answers IParameterProviderDN for them. A name it does
    /// not hold is offered to the ParameterAcquisition (get) and ParameterChanging (set) handlers,
    /// which may answer it; a set of a held parameter first goes through ParameterChanging, whose
    /// handler may refuse it, and each change of value raises ParameterChanged.
    /// </summary>
    public class ParameterProvider : IParameterProviderDN
    {
        private readonly List<ParameterBase> parameters = new List<ParameterBase>();
        private int enumIndex;

        public event ParameterAcquisitionEventHandler ParameterAcquisition;
        public event ParameterChangingEventHandler ParameterChanging;
        public event ParameterChangedEventHandler ParameterChanged;

        public IParameterServerDN ParameterServer { get; private set; }

        public void Initialize(IParameterServerDN parameterServer)
        {
            ParameterServer = parameterServer;
        }

        public void Add(ParameterBase parameter)
        {
            parameter.Owner = this;
            parameters.Add(parameter);
        }

        public void CleanupParameters()
        {
            foreach (ParameterBase p in parameters)
                p.ClearSubscribers();
        }

        public ParameterBase Find(string name)
        {
            return parameters.FirstOrDefault(p => p.Name == name);
        }

        internal void OnParameterChanged(ParameterBase parameter)
        {
            if (ParameterChanged != null)
                ParameterChanged(this, new ParameterChangedEventArgs { Name = parameter.Name, Value = parameter.ObjectValue });
        }

        public void GetParameter_r(string parameterName, out object parameterValue, out int result)
        {
            ParameterBase p = Find(parameterName);
            if (p != null)
            {
                parameterValue = p.ObjectValue;
                result = (int)EREPResult.EREP_OK;
                return;
            }
            ParameterAcquisitionEventArgs args = new ParameterAcquisitionEventArgs { Name = parameterName, Result = (int)EREPResult.EREP_UNKNOWN };
            if (ParameterAcquisition != null)
                ParameterAcquisition(this, args);
            parameterValue = args.Value;
            result = args.Result;
        }

        public void SetParameter_r(string parameterName, object parameterValue, out int result)
        {
            SetParameterByTime_r(parameterName, parameterValue, (ulong)DateTime.UtcNow.ToFileTimeUtc(), out result);
        }

        public void SetParameterByTime_r(string parameterName, object parameterValue, ulong time, out int result)
        {
            ParameterBase p = Find(parameterName);
            ParameterChangingEventArgs args = new ParameterChangingEventArgs
            {
                Name = parameterName,
                Value = parameterValue,
                Result = p == null ? (int)EREPResult.EREP_UNKNOWN : p.IsLocked ? (int)EREPResult.EREP_NO_ACCESS : (int)EREPResult.EREP_OK,
            };
            if (ParameterChanging != null)
                ParameterChanging(this, args);
            result = args.Result;
            if (p == null || result < 0)
                return;
            try
            {
                p.SetObjectValue(parameterValue, time);
            }
            catch (Exception)
            {
                result = (int)EREPResult.EREP_INVALID;
            }
        }

        public void GetParameterByTime_r(string parameterName, ulong time, out object parameterValue, out int result)
        {
            GetParameter_r(parameterName, out parameterValue, out result);
        }

        public void GetParameterAttribute_r(string parameterName, string attributeName, out object attribute, out int result)
        {
            ParameterBase p = Find(parameterName);
            attribute = null;
            result = p != null && p.GetAttribute(attributeName, out attribute) ? (int)EREPResult.EREP_OK : (int)EREPResult.EREP_UNKNOWN;
        }

        public void SetParameterAttribute_r(string parameterName, string attributeName, object attributeValue, out int result)
        {
            ParameterBase p = Find(parameterName);
            result = (int)EREPResult.EREP_UNKNOWN;
            if (p != null)
            {
                p.SetAttribute(attributeName, attributeValue);
                result = (int)EREPResult.EREP_OK;
            }
        }

        public void SubscribeEx_r(string parameterName, object notificationCallback, int cookie, out int result)
        {
            ParameterBase p = Find(parameterName);
            result = (int)EREPResult.EREP_UNKNOWN;
            if (p != null)
            {
                int c;
                string n;
                p.Subscribe_r(cookie, notificationCallback, out c, out n);
                result = (int)EREPResult.EREP_OK;
            }
        }

        public void SubscribeEx1_r(string parameterName, object notificationCallback, out int cookie, out object parameterValue, out int result)
        {
            ParameterBase p = Find(parameterName);
            cookie = 0;
            parameterValue = null;
            result = (int)EREPResult.EREP_UNKNOWN;
            if (p != null && notificationCallback is IParameterSubscriber2)
            {
                cookie = p.Subscribe((IParameterSubscriber2)notificationCallback);
                parameterValue = p.ObjectValue;
                result = (int)EREPResult.EREP_OK;
            }
        }

        public void CloseSubscriptionEx_r(string parameterName, int cookie, out int result)
        {
            ParameterBase p = Find(parameterName);
            result = p != null && p.Unsubscribe(cookie) ? (int)EREPResult.EREP_OK : (int)EREPResult.EREP_UNKNOWN;
        }

        public void GetParameterCount_r(out int count, out int result)
        {
            count = parameters.Count;
            result = (int)EREPResult.EREP_OK;
        }

        public void EnumParameters_r(out object enumerator, out int result)
        {
            enumerator = parameters.Select(p => p.Name).ToList().GetEnumerator();
            result = (int)EREPResult.EREP_OK;
        }

        public void FindParameter_r(string parameterName, out object parameter, out int result)
        {
            parameter = Find(parameterName);
            result = parameter != null ? (int)EREPResult.EREP_OK : (int)EREPResult.EREP_UNKNOWN;
        }

        public void GetFirstParameter_r(out string parameterName, out int result)
        {
            enumIndex = 0;
            GetNextParameter_r(out parameterName, out result);
        }

        public void GetNextParameter_r(out string parameterName, out int result)
        {
            parameterName = enumIndex < parameters.Count ? parameters[enumIndex++].Name : null;
            result = parameterName != null ? (int)EREPResult.EREP_OK : (int)EREPResult.EREP_NOT_AVAILABLE;
        }

        public void SerializeParameterInfo_r(string parameterName, object storage, out int result)
        {
            result = (int)EREPResult.EREP_NOT_AVAILABLE;
        }

        public void GetErrorInformation(out string info)
        {
            info = string.Empty;
        }
    }
}
