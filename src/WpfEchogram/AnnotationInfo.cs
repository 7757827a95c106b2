// The project's own AnnotationInfo, missing from the first commit; written from its
// callers (annotationText handler in EchogramView.ProcessedData.cs, ViewUpdated and the history image in
// EchogramView.PingDrawing.cs, EchogramView.InternalParameters.cs, RedrawAnnotation in EchogramView.Coordinates.cs).
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Lornevia.EchoSounderViews.WpfEchogram
{
    /// <summary>
    /// An annotation text tied to the ping that was current when it arrived. On the echogram it
    /// is a vertical line at that ping with the text turned upright beside it. The display mode
    /// is the AnnotationDisplay value: bit 1 shows the text, bit 2 the line, 0 neither.
    /// </summary>
    internal class AnnotationInfo
    {
        private const int ShowText = 1;
        private const int ShowLine = 2;

        /// <summary>The annotation text.</summary>
        public string annotationText;

        private readonly ulong pingTime;
        private Line marker;
        private TextBlock label;

        internal AnnotationInfo(ulong pingTime, long pingNum, string text)
        {
            this.pingTime = pingTime;
            PingNum = pingNum;
            annotationText = text;
        }

        /// <summary>Ping number the annotation belongs to.</summary>
        internal long PingNum { get; private set; }

        /// <summary>
        /// Places the line and text at the pixel column of the ping, creating them on the view's
        /// canvas the first time, and shows them as the mode asks. Both are hidden while the ping
        /// is not shown.
        /// </summary>
        internal void Update(EchogramView view, int mode)
        {
            if (mode == 0 && marker == null)
            {
                return;
            }
            Create(view);
            int result;
            double x = view.Ping2Pixel(PingNum, 0, out result);
            bool onScreen = result == 0;
            if (onScreen)
            {
                marker.X1 = x;
                marker.X2 = x;
                marker.Y1 = EchogramView.TOPMARGIN;
                marker.Y2 = Math.Max(EchogramView.TOPMARGIN, view.ActualHeight);
                // The text is turned -90 degrees about its top left corner, so it reads upwards
                // just left of the line, starting 5 pixels below the top margin.
                Canvas.SetLeft(label, x - label.ActualHeight - 2);
                Canvas.SetTop(label, EchogramView.TOPMARGIN + 5 + label.ActualWidth);
            }
            Show(onScreen ? mode : 0);
        }

        /// <summary>Shows or hides the line and text for a new mode.</summary>
        internal void ChangeVisibility(EchogramView view, int mode)
        {
            if (marker == null)
            {
                Update(view, mode);
                return;
            }
            int result;
            view.Ping2Pixel(PingNum, 0, out result);
            Show(result == 0 ? mode : 0);
        }

        private void Create(EchogramView view)
        {
            if (marker != null)
            {
                return;
            }
            marker = new Line();
            marker.StrokeThickness = 1.0;
            marker.SetResourceReference(Shape.StrokeProperty, "SolidContrastBrush");
            marker.ToolTip = DateTime.FromFileTimeUtc((long)pingTime).ToLongTimeString() + " " + annotationText;
            label = new TextBlock();
            label.Text = annotationText;
            label.FontSize = 14;
            label.SetResourceReference(TextBlock.ForegroundProperty, "SolidContrastBrush");
            label.SetResourceReference(TextBlock.BackgroundProperty, "SemitransBackground");
            label.RenderTransform = new RotateTransform(-90);
            view.echogramCanvas.Children.Add(marker);
            view.echogramCanvas.Children.Add(label);
        }

        private void Show(int mode)
        {
            marker.Visibility = (mode & ShowLine) != 0 ? Visibility.Visible : Visibility.Hidden;
            label.Visibility = (mode & ShowText) != 0 ? Visibility.Visible : Visibility.Hidden;
        }
    }
}
