// The project's own ScopeView, missing from the first commit; written from its
// callers, EchogramView.ViewUpdated and RedrawViewInternal (EchogramView.PingDrawing.cs) and
// SetParameter_r("ScopeView") (EchogramView.Redraw.cs).
using System;
using System.Windows;
using System.Windows.Media;
using Lornevia.CommonAndInterfaces.Interop.ProcessingManagement;
using Lornevia.EchoSounderViews.WpfEchogram;

namespace Lornevia.EchoSounderViews.Controls
{
    /// <summary>
    /// An A-scope: the samples of the newest ping drawn as a trace, range downwards and value to
    /// the right. The echogram hands itself one in through SetParameter_r("ScopeView") and calls
    /// ViewUpdated for each ping it draws.
    /// </summary>
    public class ScopeView : FrameworkElement, IProcessedDataSubscriber
    {
        /// <summary>Value at the left edge, in dB.</summary>
        private const double MinimumDb = -100.0;

        /// <summary>Value at the right edge, in dB.</summary>
        private const double MaximumDb = 0.0;

        private short[] samples;
        private double rangeScale;

        /// <summary>
        /// Shows one ping. rangeScale is the number of samples per pixel row; 0 spreads all the
        /// samples over the height of the scope.
        /// </summary>
        public void ViewUpdated(short[] pingData, double rangeScale)
        {
            samples = pingData != null ? (short[])pingData.Clone() : null;
            this.rangeScale = rangeScale;
            InvalidateVisual();
        }

        /// <summary>
        /// Echogram packets (StructEchogram) subscribed by the scope itself are shown as they come.
        /// </summary>
        public void NotifyDataChanged(int lCookie, int nBufLength, byte[] pBuf)
        {
            if (pBuf == null || nBufLength < 8 + 2)
            {
                return;
            }
            int count = (Math.Min(nBufLength, pBuf.Length) - 8) / 2;
            short[] data = new short[count];
            Buffer.BlockCopy(pBuf, 8, data, 0, count * 2);
            if (Dispatcher.CheckAccess())
            {
                ViewUpdated(data, 0.0);
            }
            else
            {
                Dispatcher.BeginInvoke(new Action(delegate { ViewUpdated(data, 0.0); }));
            }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            int rows = (int)ActualHeight;
            if (samples == null || samples.Length == 0 || rows < 2 || ActualWidth < 1)
            {
                return;
            }
            double samplesPerRow = rangeScale > 0.0 ? rangeScale : (double)(samples.Length - 1) / (rows - 1);
            Brush brush = TryFindResource("SolidContrastBrush") as Brush ?? Brushes.White;
            Pen pen = new Pen(brush, 1.0);
            pen.Freeze();
            StreamGeometry geometry = new StreamGeometry();
            using (StreamGeometryContext context = geometry.Open())
            {
                bool started = false;
                for (int row = 0; row < rows; row++)
                {
                    int index = (int)Math.Round(row * samplesPerRow);
                    if (index >= samples.Length)
                    {
                        break;
                    }
                    double db = samples[index] * EchogramView.EK2DBWCONVERSION;
                    double x = (db - MinimumDb) / (MaximumDb - MinimumDb) * ActualWidth;
                    x = Math.Max(0.0, Math.Min(ActualWidth, x));
                    Point point = new Point(x, row);
                    if (!started)
                    {
                        context.BeginFigure(point, false, false);
                        started = true;
                    }
                    else
                    {
                        context.LineTo(point, true, false);
                    }
                }
            }
            geometry.Freeze();
            drawingContext.DrawGeometry(null, pen, geometry);
        }
    }
}
