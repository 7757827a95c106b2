// Stand-in for the maker's hierarchical parameter storage, which cannot be had: named values and
// named sub-keys in memory. A storage made from a context that is no storage (null included) starts
// empty.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Lornevia.CommonAndInterfaces.Utility
{
    public interface IHierarchicalParameterStg
    {
        T GetValue<T>(string name, T defaultValue);
        void SetValue(string name, object value);
        object OpenKey(string name);
    }

    public class ParamStg : IHierarchicalParameterStg
    {
        private readonly Dictionary<string, object> values;

        /// <summary>Works on the same values as the storage given as context, or on new empty ones.</summary>
        public ParamStg(object context)
        {
            ParamStg storage = context as ParamStg;
            values = storage != null ? storage.values : new Dictionary<string, object>();
        }

        public T GetValue<T>(string name, T defaultValue)
        {
            object value;
            if (!values.TryGetValue(name, out value) || value is ParamStg)
                return defaultValue;
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        public void SetValue(string name, object value)
        {
            values[name] = value;
        }

        /// <summary>The sub-key of that name, made empty if it is not there yet.</summary>
        public object OpenKey(string name)
        {
            object key;
            if (!values.TryGetValue(name, out key) || !(key is ParamStg))
                values[name] = key = new ParamStg(null);
            return key;
        }

        public int GetLongValue(string name, int defaultValue) { return GetValue(name, defaultValue); }
        public double GetDoubleValue(string name, double defaultValue) { return GetValue(name, defaultValue); }
        public string GetStrValue(string name, string defaultValue) { return GetValue(name, defaultValue); }
        public bool GetBoolValue(string name, bool defaultValue) { return GetValue(name, defaultValue); }

        public void SetLongValue(string name, int value) { SetValue(name, value); }
        public void SetDoubleValue(string name, double value) { SetValue(name, value); }
        public void SetStrValue(string name, string value) { SetValue(name, value); }
        public void SetBoolValue(string name, bool value) { SetValue(name, value); }
    }
}
