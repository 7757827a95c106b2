// The project's own VerticalLine, missing from the first commit; written from its
// callers (EchogramView.ProcessedData.cs InitVerticalLines, EchogramView.ValueChanges.cs UpdateVerticalLines,
// EchogramView.Component.cs ResizeBitmap and the history image in EchogramView.PingDrawing.cs).
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Lornevia.CommonAndInterfaces.Utility;

namespace Lornevia.EchoSounderViews.WpfEchogram
{
    /// <summary>
    /// One depth scale line of the echogram: a dashed horizontal line across the view with its
    /// depth written in a label at the left edge. The name follows the scale, which runs
    /// vertically.
    /// </summary>
    internal class VerticalLine
    {
        /// <summary>The line starts here, leaving room for the label at the left.</summary>
        private const double LineStart = 50.0;

        private readonly Label label;
        private readonly Line line;
        private IEngineeringUnit depthUnit;
        private double depth;
        private double pixel = double.NaN;
        private bool visible;

        internal VerticalLine(Label label, Line line)
        {
            this.label = label;
            this.line = line;
        }

        /// <summary>Depth label text in the display unit, for example "50 m".</summary>
        internal string Text
        {
            get
            {
                if (depthUnit != null)
                {
                    return depthUnit.DisplayValueWithUnit(depth);
                }
                return depth.ToString("F0", System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Styles the line and label, takes the depth unit for the label text and hides both until
        /// the first SetDepth.
        /// </summary>
        internal void Initialize(double width, IEngineeringUnit unit)
        {
            depthUnit = unit;
            line.SetResourceReference(Shape.StrokeProperty, "SolidContrastBrush");
            line.StrokeThickness = 1.0;
            line.StrokeDashArray = new DoubleCollection(new double[] { 1, 3 });
            line.X1 = LineStart;
            label.SetResourceReference(Control.ForegroundProperty, "SolidContrastBrush");
            label.Padding = new Thickness(1, 0, 1, 0);
            Canvas.SetLeft(label, 1.0);
            Resize(width);
            visible = true;
            Show(false);
        }

        /// <summary>Depth of the line in internal units.</summary>
        internal double GetDepth()
        {
            return depth;
        }

        /// <summary>
        /// Places the line at the pixel row for its depth and shows or hides it. Nothing is done
        /// when depth, pixel and visibility are unchanged, unless force is set.
        /// </summary>
        internal void SetDepth(double newDepth, double newPixel, bool show, bool force)
        {
            if (!force && newDepth == depth && newPixel == pixel && show == visible)
            {
                return;
            }
            depth = newDepth;
            pixel = newPixel;
            line.Y1 = newPixel;
            line.Y2 = newPixel;
            label.Content = Text;
            // The label is centred on the line; before the first layout its height is not known
            // and the font size stands in for it.
            double labelHeight = label.ActualHeight > 0 ? label.ActualHeight : label.FontSize;
            Canvas.SetTop(label, newPixel - labelHeight / 2);
            Show(show);
        }

        /// <summary>Lets the line run to 5 pixels short of the right edge.</summary>
        internal void Resize(double width)
        {
            line.X2 = Math.Max(LineStart, width - 5.0);
        }

        private void Show(bool show)
        {
            if (show == visible)
            {
                return;
            }
            visible = show;
            Visibility visibility = show ? Visibility.Visible : Visibility.Hidden;
            line.Visibility = visibility;
            label.Visibility = visibility;
        }
    }
}
