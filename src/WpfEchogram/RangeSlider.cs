// The project's own RangeSlider control, missing from the first commit; written from
// its caller, BottomDetectorViewModel (Initialize, SetValues).
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Lornevia.CommonAndInterfaces.Utility;
using Lornevia.CommonAndInterfaces.Utility.Parameter.User;

namespace Lornevia.EchoSounderViews.WpfEchogram
{
    /// <summary>
    /// A titled slider that picks a depth from a table of steps in the display unit and writes it,
    /// in internal units, to a double parameter proxy. The value of the proxy is shown beside it.
    /// </summary>
    public class RangeSlider : UserControl
    {
        private readonly Label titleLabel = new Label();
        private readonly Slider slider = new Slider();
        private readonly Label valueLabel = new Label();
        private DoubleParameterProxy parameter;
        private double[] steps;
        private IEngineeringUnit unit;
        private bool updating;

        public RangeSlider()
        {
            slider.Minimum = 0;
            slider.Maximum = 0;
            slider.TickFrequency = 1;
            slider.IsSnapToTickEnabled = true;
            slider.ValueChanged += new RoutedPropertyChangedEventHandler<double>(slider_ValueChanged);

            DockPanel panel = new DockPanel();
            DockPanel.SetDock(titleLabel, Dock.Left);
            DockPanel.SetDock(valueLabel, Dock.Right);
            valueLabel.MinWidth = 60;
            panel.Children.Add(titleLabel);
            panel.Children.Add(valueLabel);
            panel.Children.Add(slider);
            Content = panel;
        }

        /// <summary>
        /// Sets the title and the parameter the slider reads and writes.
        /// </summary>
        internal void Initialize(string title, DoubleParameterProxy limit)
        {
            titleLabel.Content = title;
            if (parameter != null)
            {
                parameter.ValueChangeEvent -= new ParameterProxy.ValueChangeEventHandler(parameter_ValueChangeEvent);
            }
            parameter = limit;
            if (parameter != null)
            {
                parameter.ValueChangeEvent += new ParameterProxy.ValueChangeEventHandler(parameter_ValueChangeEvent);
            }
            ShowParameterValue();
        }

        /// <summary>
        /// Sets the selectable steps, in the display unit of depthUnit, and moves the slider to the
        /// step nearest the parameter's value.
        /// </summary>
        internal void SetValues(double[] values, IEngineeringUnit depthUnit)
        {
            steps = values;
            unit = depthUnit;
            updating = true;
            slider.Maximum = (steps != null && steps.Length > 0) ? steps.Length - 1 : 0;
            updating = false;
            ShowParameterValue();
        }

        private void parameter_ValueChangeEvent(object sender, ParameterProxy.ValueChangeEventArgs args)
        {
            // Parameter changes may come from another thread.
            if (Dispatcher.CheckAccess())
            {
                ShowParameterValue();
            }
            else
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(ShowParameterValue));
            }
        }

        private void slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (updating || parameter == null || steps == null || steps.Length == 0)
            {
                return;
            }
            int index = Math.Max(0, Math.Min(steps.Length - 1, (int)Math.Round(e.NewValue)));
            double internalValue = unit != null ? unit.InternalValue(steps[index]) : steps[index];
            parameter.SetValue(internalValue);
            valueLabel.Content = FormatValue(internalValue);
        }

        /// <summary>
        /// Shows the parameter's value and puts the slider on the nearest step, without writing
        /// the parameter back.
        /// </summary>
        private void ShowParameterValue()
        {
            if (parameter == null)
            {
                return;
            }
            double internalValue = parameter.GetValue();
            valueLabel.Content = FormatValue(internalValue);
            if (steps == null || steps.Length == 0)
            {
                return;
            }
            double displayValue = unit != null ? ((IEngineeringUnitDisplayValue)unit).DisplayValue(internalValue) : internalValue;
            int nearest = 0;
            for (int i = 1; i < steps.Length; i++)
            {
                if (Math.Abs(steps[i] - displayValue) < Math.Abs(steps[nearest] - displayValue))
                {
                    nearest = i;
                }
            }
            updating = true;
            slider.Value = nearest;
            updating = false;
        }

        private string FormatValue(double internalValue)
        {
            if (unit != null)
            {
                return unit.DisplayValueWithUnit(internalValue);
            }
            return internalValue.ToString("F0", System.Globalization.CultureInfo.CurrentCulture);
        }
    }
}
