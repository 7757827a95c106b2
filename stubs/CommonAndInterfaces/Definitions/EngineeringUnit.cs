// Stand-in for the maker's engineering-unit utility, which cannot be had: a unit that turns the
// internal values of the view (depths in metres, distances in nautical miles) into values in the
// selected display unit and back, formats them with the unit, and tells its subscribers when the
// selected unit changes. Only the members that EchoSounderViews calls, plus a setter on Unit so
// that the selection can change.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Lornevia.CommonAndInterfaces.Utility
{
    /// <summary>Called by a subscription server for each event (EventSubscriptionArgs is in Services/).</summary>
    public delegate void SubscriptionDataChanged(object sender, EventSubscriptionArgs eventArgs);

    /// <summary>Something that calls its subscribers when its data changes.</summary>
    public interface ISubscriptionServer
    {
        void Subscribe(SubscriptionDataChanged subscriber);
        void CloseSubscription(SubscriptionDataChanged subscriber);
    }

    /// <summary>Conversion of internal values to the selected display unit.</summary>
    public interface IEngineeringUnitDisplayValue
    {
        /// <summary>The internal value in the display unit.</summary>
        double DisplayValue(double internalValue);

        /// <summary>The internal value in the display unit, formatted and followed by the unit.</summary>
        string DisplayValueWithUnit(double internalValue);
    }

    /// <summary>A unit of one kind of quantity ("Depth", "Distance"), with a selectable display unit.</summary>
    public interface IEngineeringUnit : ISubscriptionServer, IEngineeringUnitDisplayValue
    {
        /// <summary>The display unit, e.g. "m", "ft", "ftm", "nmi".</summary>
        string Unit { get; }

        /// <summary>A value in the display unit, as an internal value.</summary>
        double InternalValue(double displayValue);

        /// <summary>
        /// Round display values (1, 2 or 5 times a power of ten apart) from <paramref name="from"/>
        /// to <paramref name="to"/> (internal values), at most about <paramref name="wanted"/> steps.
        /// The values come back as internal values; the return is their number (the array holds
        /// at least one entry even when the number is 0).
        /// </summary>
        short NiceValues(double from, double to, short wanted, out double[] values);
    }

    /// <summary>
    /// A depth or distance unit. Depths are held in metres and distances in nautical miles; the
    /// display unit starts as metres and is changed through <see cref="Unit"/>, which tells the
    /// subscribers with a "UnitChange" event.
    /// </summary>
    public class EngineeringUnit : IEngineeringUnit
    {
        /// <summary>Metres per internal unit, by unit type.</summary>
        private static readonly Dictionary<string, double> InternalMetres = new Dictionary<string, double>
        {
            { "Depth", 1.0 },
            { "Distance", 1852.0 },
        };

        /// <summary>Metres per display unit, by unit type.</summary>
        private static readonly Dictionary<string, Dictionary<string, double>> UnitMetres = new Dictionary<string, Dictionary<string, double>>
        {
            { "Depth", new Dictionary<string, double> { { "m", 1.0 }, { "ft", 0.3048 }, { "ftm", 1.8288 } } },
            { "Distance", new Dictionary<string, double> { { "m", 1.0 }, { "nmi", 1852.0 } } },
        };

        private readonly List<SubscriptionDataChanged> subscribers = new List<SubscriptionDataChanged>();
        private string unit = "m";

        /// <param name="unitType">"Depth" or "Distance".</param>
        /// <param name="integrator">The host's services; the stand-in knows no unit setting there, so it is not used.</param>
        /// <param name="format">The numeric format of displayed values, e.g. "F1".</param>
        public EngineeringUnit(string unitType, IServiceProvider integrator, string format)
        {
            if (unitType == null || !InternalMetres.ContainsKey(unitType))
                throw new ArgumentException("Unknown unit type: " + unitType, "unitType");
            UnitType = unitType;
            Format = format;
        }

        /// <summary>"Depth" or "Distance".</summary>
        public string UnitType { get; private set; }

        /// <summary>The numeric format of displayed values.</summary>
        public string Format { get; set; }

        /// <summary>The display unit; setting another known unit tells the subscribers.</summary>
        public string Unit
        {
            get { return unit; }
            set
            {
                if (value == null || !UnitMetres[UnitType].ContainsKey(value))
                    throw new ArgumentException("Unknown " + UnitType + " unit: " + value, "value");
                if (value == unit)
                    return;
                unit = value;
                foreach (SubscriptionDataChanged subscriber in subscribers.ToArray())
                    subscriber(this, new EventSubscriptionArgs("UnitChange", unit));
            }
        }

        public void Subscribe(SubscriptionDataChanged subscriber)
        {
            if (subscriber != null && !subscribers.Contains(subscriber))
                subscribers.Add(subscriber);
        }

        public void CloseSubscription(SubscriptionDataChanged subscriber)
        {
            subscribers.Remove(subscriber);
        }

        public double DisplayValue(double internalValue)
        {
            return internalValue * InternalMetres[UnitType] / UnitMetres[UnitType][unit];
        }

        public double InternalValue(double displayValue)
        {
            return displayValue * UnitMetres[UnitType][unit] / InternalMetres[UnitType];
        }

        public string DisplayValueWithUnit(double internalValue)
        {
            string text = DisplayValue(internalValue).ToString(Format, CultureInfo.InvariantCulture);
            // A value that rounds to zero is shown without a sign: -0.04 with "F1" gives "0.0".
            double shown;
            if (text.StartsWith("-", StringComparison.Ordinal)
                && double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out shown) && shown == 0.0)
                text = text.Substring(1);
            return text + " " + unit;
        }

        public short NiceValues(double from, double to, short wanted, out double[] values)
        {
            double low = DisplayValue(Math.Min(from, to));
            double high = DisplayValue(Math.Max(from, to));
            if (wanted < 1)
                wanted = 1;
            // The array is never empty, so a caller may index it even when no value is found.
            if (high <= low)
            {
                values = new double[] { InternalValue(low) };
                return 0;
            }
            // The step is the smallest of 1, 2 or 5 times a power of ten that is at least
            // span / wanted: 0 to 100 in 5 gives a step of 20 (0, 20, 40, 60, 80, 100).
            double rawStep = (high - low) / wanted;
            double power = Math.Pow(10.0, Math.Floor(Math.Log10(rawStep)));
            double step = power;
            foreach (double factor in new double[] { 1.0, 2.0, 5.0, 10.0 })
            {
                step = factor * power;
                if (step >= rawStep * (1.0 - 1e-9))
                    break;
            }
            List<double> found = new List<double>();
            double first = Math.Ceiling(low / step - 1e-9);
            // Adding 0.0 turns a negative zero (from Math.Ceiling of a tiny negative) into 0.
            for (double k = first; k * step <= high + step * 1e-9; k++)
                found.Add(InternalValue(k * step + 0.0));
            short count = (short)found.Count;
            if (found.Count == 0)
                found.Add(InternalValue(low));
            values = found.ToArray();
            return count;
        }
    }
}
