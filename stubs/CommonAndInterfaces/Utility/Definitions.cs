// Stand-in for the maker's shared definitions (EKDefinitions), which cannot be had. Each file of
// EchoSounderViews spells the axes in its own way: names for the same axis share one value.
namespace Lornevia.CommonAndInterfaces.Interop.EKDefinitions
{
    /// <summary>What the horizontal axis of an echogram follows.</summary>
    public enum enumViewAxis
    {
        /// <summary>Ping by ping, the view's own size.</summary>
        axisViewSize = 2,
        ViewSize = 2,
        enumViewAxis_ViewRatio = 2,

        axisDistance = 3,
        Distance = 3,
        distance = 3,
        VIEW_AXIS_LOG_DISTANCE = 3,

        axisTime = 4,
        Time = 4,
        time = 4,
        VIEW_AXIS_LOG_TIME = 4,
        enumViewAxis_Time = 4,

        /// <summary>A fixed number of pings.</summary>
        axisPingNumber = 5,
        LocalID = 5,
        VIEW_AXIS_SPAN = 5,
        enumViewAxis_Ping = 5,
        pings_per_date = 5,

        /// <summary>Pings at an advance speed.</summary>
        axisDistanceTravelled = 8,
        LocalID2 = 8,
        VIEW_AXIS_SPEED_INTEGRATION = 8,
        pings_per_offset_date = 8,
    }

    /// <summary>The labels under the echogram; the codes of the AxisLabel parameter.</summary>
    public enum enumAxisLabel
    {
        None = 0,
        Auto = 1,
        Distance = 3,
        Time = 4,
    }

    /// <summary>The tick marks on the echogram; the codes of the TickStatus parameter.</summary>
    public enum enumTickStatus
    {
        None = 0,
        Time = 1,
        Distance = 2,
    }
}
