// The project's own ScrollLine, missing from the first commit; written from its
// callers (biomass line, other-view borders and trawl lines in EchogramView.PingDrawing.cs,
// EchogramView.InternalParameters.cs, EchogramView.Coordinates.cs, EchogramView.Layout.cs and TrawlLineParameter.cs).
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Lornevia.EchoSounderViews.WpfEchogram
{
    /// <summary>
    /// A polyline on the echogram canvas, in canvas pixels, that scrolls left with the echogram.
    /// </summary>
    internal class ScrollLine : Decorator
    {
        private readonly Polyline line = new Polyline();

        internal ScrollLine()
        {
            line.StrokeThickness = 1.0;
            line.StrokeLineJoin = PenLineJoin.Round;
            line.SetResourceReference(Shape.StrokeProperty, "SolidContrastBrush");
            Child = line;
        }

        /// <summary>Number of points in the line.</summary>
        internal int Count
        {
            get { return line.Points.Count; }
        }

        /// <summary>Adds a point at the right end of the line.</summary>
        internal void AddPoint(Point point)
        {
            line.Points.Add(point);
        }

        /// <summary>Removes every point.</summary>
        internal void ClearPoints()
        {
            line.Points = new PointCollection();
        }

        /// <summary>
        /// Moves every point shift pixels to the left. Points that leave the left edge are dropped,
        /// except the last of them, so the line still runs to the edge. When width is given
        /// (above 0) and the shift is as wide as the view, nothing stays visible and the line is
        /// cleared.
        /// </summary>
        internal void Scroll(double width, double shift)
        {
            if (shift == 0.0)
            {
                return;
            }
            if (width > 0.0 && shift >= width)
            {
                ClearPoints();
                return;
            }
            List<Point> moved = new List<Point>(line.Points.Count);
            foreach (Point p in line.Points)
            {
                moved.Add(new Point(p.X - shift, p.Y));
            }
            int firstKept = 0;
            while (firstKept + 1 < moved.Count && moved[firstKept + 1].X < 0.0)
            {
                firstKept++;
            }
            line.Points = new PointCollection(moved.GetRange(firstKept, moved.Count - firstKept));
        }

        /// <summary>
        /// Moves the first point to x, keeping its y, so a straight line starts at that pixel.
        /// </summary>
        internal void Stretch(double x)
        {
            if (line.Points.Count == 0)
            {
                return;
            }
            line.Points[0] = new Point(x, line.Points[0].Y);
        }

        /// <summary>Takes the line colour from the application resource with this key.</summary>
        internal void SetColor(string resourceKey)
        {
            line.SetResourceReference(Shape.StrokeProperty, resourceKey);
        }

        /// <summary>Text shown when the mouse rests on the line.</summary>
        internal void SetTooltip(string text)
        {
            ToolTip = text;
        }
    }
}
