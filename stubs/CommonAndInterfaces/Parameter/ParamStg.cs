// Stand-in for the maker's hierarchical parameter storage, which cannot be had: named values and
// named sub-keys in memory, kept between runs in the plainest file form (XML, each value with its
// type). A storage made from a context that is no storage (null included) starts empty.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;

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

        /// <summary>Writes the values and sub-keys to the file.</summary>
        public void Save(string fileName)
        {
            ToXml("State").Save(fileName);
        }

        /// <summary>The storage kept in the file; an empty one when the file is missing or unreadable.</summary>
        public static ParamStg Load(string fileName)
        {
            ParamStg storage = new ParamStg(null);
            try
            {
                storage.FromXml(XElement.Load(fileName));
                return storage;
            }
            catch (Exception)
            {
                return new ParamStg(null);
            }
        }

        private XElement ToXml(string name)
        {
            XElement element = new XElement("Key", new XAttribute("Name", name));
            foreach (KeyValuePair<string, object> v in values)
            {
                ParamStg key = v.Value as ParamStg;
                if (key != null)
                    element.Add(key.ToXml(v.Key));
                else if (v.Value != null)
                    element.Add(new XElement("Value", new XAttribute("Name", v.Key), new XAttribute("Type", v.Value.GetType().FullName),
                        Convert.ToString(v.Value, CultureInfo.InvariantCulture)));
            }
            return element;
        }

        private void FromXml(XElement element)
        {
            foreach (XElement child in element.Elements())
            {
                string name = (string)child.Attribute("Name");
                if (child.Name == "Key")
                    ((ParamStg)OpenKey(name)).FromXml(child);
                else
                    values[name] = Convert.ChangeType(child.Value, Type.GetType((string)child.Attribute("Type"), true), CultureInfo.InvariantCulture);
            }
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
