// The project's own sonar sample packet types, missing from the first commit;
// written from their only caller, EchogramView.HandleSonarEchogram (EchogramView.ProcessedData.cs).
using System;
using System.Runtime.InteropServices;

namespace Lornevia.EchoSounderViews.WpfEchogram
{
    /// <summary>
    /// One sample of a sonar packet: the TVG-corrected power in units of 10*log10(2)/256 dB and
    /// the split-beam angle, alongship in the high byte and athwartship in the low byte.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct StructPowerAngleSample
    {
        public Int16 Power;
        public Int16 Angle;
    }

    /// <summary>
    /// Sonar echo packet. One ping may come in several packets: StartIndex is the index of the
    /// first sample carried here, AmplitudeValues the number carried and TotalValues the number of
    /// samples in the whole ping. Pack = 1 keeps the layout equal to the byte stream.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct StructTvgPowerAngle
    {
        public ulong Time;
        public UInt32 StartIndex;
        public UInt32 TotalValues;
        public UInt32 AmplitudeValues;
        /// <summary>
        /// Fixed at 2000 samples per packet, like StructEchogram; only the first AmplitudeValues
        /// entries are valid.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2000)]
        public StructPowerAngleSample[] SampleDataElement;
    }
}
