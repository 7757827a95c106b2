// Stand-in for the maker's shared definitions, which cannot be had: the flags, reason codes and
// enums that EchoSounderViews uses. Values come from the code that uses them; where nothing
// tells, members are numbered in order.
namespace Lornevia.CommonAndInterfaces.Utility
{
    /// <summary>Flags, reason codes and display settings of the echogram coordinate calls.</summary>
    public static class Defines
    {
        /// <summary>
        /// Flags of Depth2Pixel. The views combine them as 8, 32, 72, 96, 128 and 136 for the
        /// borders of another view and pass 16 for the bottom line.
        /// </summary>
        public enum EvtDepth2Pixel : uint
        {
            /// <summary>The depth is an offset from the ping's bottom, or from the trawl.</summary>
            evFlagOffset = 8,
            /// <summary>The depth is moved to the reference of the view's own echogram type.</summary>
            evFlagOffsetWaterLineRelative = 16,
            /// <summary>The depth is moved from the bottom reference to the trawl reference.</summary>
            evFlagReferenceWaterLineRelative = 32,
            /// <summary>The reference is the trawl depth.</summary>
            evFlagReferenceTrownDepth = 64,
            /// <summary>The reference is taken off again, relative to the current ping.</summary>
            evFlagRelativeCurrentPing = 128,
        }

        /// <summary>Flags of Time2Pixel.</summary>
        public enum EvtTime2Pixel : uint
        {
            /// <summary>The time is an offset back from the newest displayed ping.</summary>
            evFlagRelativeRightMostPing = 1,
        }

        /// <summary>Flags of Distance2Pixel and Distance2Ping.</summary>
        public enum EvtAxis2Pixel : uint
        {
            /// <summary>The distance is an offset back from the newest displayed ping.</summary>
            evFlagRelativeRightMostPing = 1,
        }

        /// <summary>
        /// Reason codes in the result of the coordinate calls, next to 0 (found) and 1 (failed).
        /// Callers read 2 as "left of the view" (EchogramView.cs, TrawlLineParameter.cs).
        /// </summary>
        public enum EvtRc2ErrorReason
        {
            evErrorReasonLeftOfLefMostPixel = 2,
            evErrorReasonRightOfRightMostPixel = 3,
        }

        /// <summary>
        /// Bits of the EchogramTooltipFlag parameter, one per tooltip line, in the order the lines
        /// are shown; the sonar setting 173 gives depth, time, ping number, value and beam size.
        /// </summary>
        [System.Flags]
        public enum dcTooltipFormat
        {
            Depth = 1,
            DepthBottom = 2,
            Time = 4,
            PingNumber = 8,
            Distance = 16,
            Value = 32,
            Position = 64,
            BeamSize = 128,
            PulseLength = 256,
            Gain = 512,
            Noise = 1024,
            /// <summary>Item 11: the distance behind the ship.</summary>
            AstArtItem11 = 2048,
        }

        /// <summary>Values of the AnnotationDisplay parameter.</summary>
        public enum dcAnnotationType
        {
            Off = 0,
        }
    }
}

namespace Lornevia.CommonAndInterfaces.Utility.EKDefinition
{
    /// <summary>
    /// Values written to the ZoomActive parameter. Between Create and OK the state is 2 while the
    /// rectangle is drawn.
    /// </summary>
    public enum enumZoomAction
    {
        /// <summary>The zoom is closed; the current layer returns to the background layer.</summary>
        ZoomAction_Close = 0,
        /// <summary>A new rectangle is to be drawn: the cursor becomes a cross.</summary>
        ZoomAction_Create = 1,
        /// <summary>The rectangle is done and follows the pings; the zoom takes its size.</summary>
        ZoomAction_OK = 3,
        /// <summary>A rectangle restored from state is finished at once.</summary>
        ZoomAction_CreateNew = 4,
    }

    /// <summary>Values of the DebugFlag parameter.</summary>
    public enum enumEchogramDebug
    {
        /// <summary>Toggles the trace file; the packets are written while DebugFlag stays 77.</summary>
        Debug_TraceOn = 77,
    }
}

namespace Lornevia.CommonAndInterfaces.Utility.Constants
{
    /// <summary>COM-style result codes.</summary>
    public enum HRESULTS
    {
        S_OK = 0,
    }
}

namespace Lornevia.CommonAndInterfaces.ManagedInterfaces
{
    /// <summary>Result codes of the managed interfaces.</summary>
    public static class Constants
    {
        public const int S_OK = 0;

        /// <summary>
        /// Result codes of the parameter events; they match EREPResult (EREP_OK, EREP_UNKNOWN).
        /// </summary>
        public static class EK_PARM_RESULT_STATUS
        {
            public const int EK_PARM_RESULT_STATUS_OK = 0;
            public const int EK_PARM_RESULT_STATUS_PARM_UNKNOWN = -1;
        }
    }
}

namespace Lornevia.CommonAndInterfaces.Utility.Logging
{
    /// <summary>The kind of a logged message.</summary>
    public enum MessageType
    {
        Debug,
        Warning,
        Maintenance,
        Error,
    }
}
