// The project's own MyThreadException, missing from the first commit; written from
// its callers (EchogramView.Redraw.cs RedrawEchogram, EchogramView.ValueChanges.cs NotifyValueChanged).
using System;

namespace Lornevia.EchoSounderViews.WpfEchogram
{
    /// <summary>
    /// Thrown by RedrawEchogram when the bitmap could not be read from the calling thread; a full
    /// redraw has then been queued on the UI thread and nothing was drawn in this pass.
    /// </summary>
    public class MyThreadException : Exception
    {
        public MyThreadException()
            : base("The echogram is redrawn on the UI thread.")
        {
        }
    }
}
