// Stand-in for the maker's menu-management library, which cannot be had: the top-bar value item
// that EchoSounderViews registers with the window manager.
using System;

namespace Lornevia.MenuManagement
{
    /// <summary>A value offered to the top bar: the bar shows the parameter at Key under a title.</summary>
    public class TopValueItem
    {
        /// <summary>How the value is shown.</summary>
        public enum ValueType
        {
            StringValue,
        }

        /// <summary>The kind of engineering unit of the value.</summary>
        public enum UnitType
        {
            Distance,
        }

        /// <param name="name">Registration name ("Depth 38 kHz"), the key in the registered items.</param>
        /// <param name="title">Untranslated title ("Depth").</param>
        /// <param name="key">Path of the parameter that holds the value.</param>
        /// <param name="valueType">How the value is shown.</param>
        /// <param name="unitType">Kind of unit of the value.</param>
        /// <param name="visible">Whether the bar shows the item before the user picks it (inferred).</param>
        public TopValueItem(string name, string title, string key, ValueType valueType, UnitType unitType, bool visible)
        {
            Name = name;
            Title = title;
            Key = key;
            Type = valueType;
            Unit = unitType;
            Visible = visible;
        }

        public string Name { get; private set; }
        public string Title { get; private set; }
        public string Key { get; private set; }
        public ValueType Type { get; private set; }
        public UnitType Unit { get; private set; }
        public bool Visible { get; private set; }

        /// <summary>An already translated title, shown instead of the translation of Title; null if none.</summary>
        public string ForceTitleTranslate { get; set; }
    }
}
