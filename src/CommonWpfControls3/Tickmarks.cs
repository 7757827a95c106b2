// The project's own Tickmarks constants, missing from the first commit; written
// from their callers, EchogramView.UpdateHorizontalAxis (EchogramView.PingDrawing.cs) and
// EchogramView.OnUnitChange (EchogramView.ValueChanges.cs).
using System;

namespace Lornevia.EchoSounderViews.CommonWpfControls3
{
    /// <summary>
    /// Codes of the echogram's AxisLabel parameter ("off(0), auto(1), time(4), distance(3)").
    /// dist and time equal the distance and time codes of HorizontalAxis, so dual (auto) follows
    /// the horizontal axis.
    /// </summary>
    public static class Tickmarks
    {
        /// <summary>Labels follow the horizontal axis: distance on a distance axis, else time.</summary>
        public const int dual = 1;

        /// <summary>Distance labels.</summary>
        public const int dist = 3;

        /// <summary>Time labels.</summary>
        public const int time = 4;
    }
}
