// Stand-in for the maker's shared definitions (EKDefinitions), which cannot be had.
namespace Lornevia.CommonAndInterfaces.Interop.EKDefinitions
{
    /// <summary>What the horizontal axis of an echogram follows.</summary>
    public enum enumViewAxis
    {
        /// <summary>Ping by ping, the view's own size.</summary>
        axisViewSize = 2,
        axisDistance = 3,
        axisTime = 4,
        /// <summary>A fixed number of pings.</summary>
        axisPingNumber = 5,
        /// <summary>Pings at an advance speed.</summary>
        axisDistanceTravelled = 8,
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
