// Stand-in for the maker's WPF control library, which cannot be had: a number box with up and
// down buttons, its Value kept between Minimum and Maximum.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Lornevia.FormsAndControls.CommonWpfControls
{
    public class NumericUpDown : UserControl
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(double), typeof(NumericUpDown),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, null, CoerceValue));
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register("Minimum", typeof(double), typeof(NumericUpDown),
            new FrameworkPropertyMetadata(0.0, Limits_Changed));
        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register("Maximum", typeof(double), typeof(NumericUpDown),
            new FrameworkPropertyMetadata(100.0, Limits_Changed));
        public static readonly DependencyProperty IncrementProperty = DependencyProperty.Register("Increment", typeof(double), typeof(NumericUpDown),
            new FrameworkPropertyMetadata(1.0));

        public NumericUpDown()
        {
            TextBox text = new TextBox { MinWidth = 50, VerticalContentAlignment = VerticalAlignment.Center };
            text.SetBinding(TextBox.TextProperty, new Binding("Value") { Source = this, Mode = BindingMode.TwoWay, ConverterCulture = CultureInfo.CurrentCulture });
            RepeatButton up = new RepeatButton { Content = "\u25B2", FontSize = 7, Padding = new Thickness(2, 0, 2, 0) };
            RepeatButton down = new RepeatButton { Content = "\u25BC", FontSize = 7, Padding = new Thickness(2, 0, 2, 0) };
            up.Click += (s, e) => Value += Increment;
            down.Click += (s, e) => Value -= Increment;
            StackPanel buttons = new StackPanel();
            buttons.Children.Add(up);
            buttons.Children.Add(down);
            DockPanel panel = new DockPanel();
            DockPanel.SetDock(buttons, Dock.Right);
            panel.Children.Add(buttons);
            panel.Children.Add(text);
            Content = panel;
        }

        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public double Minimum
        {
            get { return (double)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public double Maximum
        {
            get { return (double)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        public double Increment
        {
            get { return (double)GetValue(IncrementProperty); }
            set { SetValue(IncrementProperty, value); }
        }

        private static object CoerceValue(DependencyObject d, object value)
        {
            NumericUpDown n = (NumericUpDown)d;
            return Math.Max(n.Minimum, Math.Min(n.Maximum, (double)value));
        }

        private static void Limits_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            d.CoerceValue(ValueProperty);
        }
    }

    public static class TabControlHelper
    {
        /// <summary>Gives the tab control the size of its largest tab, so that it keeps its size when the tab changes.</summary>
        public static void AdjustToLargestTab(TabControl tabControl)
        {
            double width = 0, height = 0;
            foreach (object item in tabControl.Items)
            {
                TabItem tab = item as TabItem;
                UIElement content = tab == null ? null : tab.Content as UIElement;
                if (content == null)
                    continue;
                content.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                width = Math.Max(width, content.DesiredSize.Width);
                height = Math.Max(height, content.DesiredSize.Height);
            }
            tabControl.MinWidth = width + 8;
            tabControl.MinHeight = height + 32;
        }
    }
}
