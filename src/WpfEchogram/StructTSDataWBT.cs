// The project's own wideband single-target packet types, missing from the first commit;
// written from their caller, BackgroundLayer.NotifyDataChanged.
using System;
using System.Runtime.InteropServices;

namespace Lornevia.EchoSounderViews.WpfEchogram
{
    /// <summary>
    /// One wideband single-target trace. BackgroundLayer copies it field by field into a
    /// StructEchoTrace, so the target list holds one element type for both packet kinds.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct StructEchoTraceWBT
    {
        public double Depth;
        public double TSComp;
        public double TSUncomp;
        public double AlongshipAngle;
        public double AthwartshipAngle;
        public double sa;
    }

    /// <summary>
    /// Wideband single-target packet, the sibling of StructTSData. Pack = 1 keeps the layout equal
    /// to the byte stream.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct StructTSDataWBT
    {
        public ulong Time;
        /// <summary>
        /// Counts the valid entries in EchoTraceElement; entries beyond it are unused slots of the
        /// fixed 100-element buffer.
        /// </summary>
        public UInt16 NoOfEchoTraces;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 100)]
        public StructEchoTraceWBT[] EchoTraceElement;
    }
}
