// The project's own TickMark, missing from the first commit; written from its
// callers, EchogramView.ViewUpdated (EchogramView.PingDrawing.cs) and the TickEnabled handler
// (EchogramView.InternalParameters.cs).
using System;
using System.Windows;
using System.Windows.Shapes;

namespace Lornevia.EchoSounderViews.WpfEchogram
{
    /// <summary>
    /// A short mark at the bottom edge of the echogram at the ping where a whole minute (or a
    /// whole 0.1 of log distance) was passed. It moves with its ping as the echogram scrolls.
    /// </summary>
    internal class TickMark
    {
        /// <summary>Height of the mark in pixels.</summary>
        private const double TickHeight = 8.0;

        private readonly ulong pingTime;
        private Line mark;

        internal TickMark(ulong pingTime, long pingNum)
        {
            this.pingTime = pingTime;
            PingNum = pingNum;
        }

        /// <summary>Ping number the mark belongs to.</summary>
        internal long PingNum { get; private set; }

        /// <summary>Adds the mark to the view's canvas and places it.</summary>
        internal void Create(EchogramView view)
        {
            if (mark == null)
            {
                mark = new Line();
                mark.StrokeThickness = 1.0;
                mark.SetResourceReference(Shape.StrokeProperty, "SolidContrastBrush");
                mark.ToolTip = DateTime.FromFileTimeUtc((long)pingTime).ToLongTimeString();
                view.echogramCanvas.Children.Add(mark);
            }
            Scroll(view);
        }

        /// <summary>
        /// Moves the mark to the pixel column of its ping; it is hidden while the ping is not
        /// shown.
        /// </summary>
        internal void Scroll(EchogramView view)
        {
            if (mark == null)
            {
                return;
            }
            int result;
            double x = view.Ping2Pixel(PingNum, 0, out result);
            if (result != 0)
            {
                mark.Visibility = Visibility.Hidden;
                return;
            }
            double bottom = view.ActualHeight;
            mark.X1 = x;
            mark.X2 = x;
            mark.Y1 = bottom - TickHeight;
            mark.Y2 = bottom;
            mark.Visibility = Visibility.Visible;
        }

        /// <summary>Removes the mark from the view's canvas.</summary>
        internal void Destroy(EchogramView view)
        {
            if (mark != null)
            {
                view.echogramCanvas.Children.Remove(mark);
                mark = null;
            }
        }
    }
}
