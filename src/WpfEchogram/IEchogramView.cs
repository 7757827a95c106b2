/*
 * Packed, sequential-layout structs mirror fixed-size records for echogram samples,
 * target-strength echo traces, bottom depth and integration data. An interface describes an
 * echogram view that converts between pixels, depths and pings, and gets, sets and subscribes to
 * named parameters. Every interface method except the Name property and GetWindowInfo reports its
 * status through an out int result.
 */
using System;
using System.Runtime.InteropServices;

namespace Lornevia.EchoSounderViews.WpfEchogram
{
    /// <summary>
    /// Pack = 1 removes alignment padding, so each field sits directly after the previous one;
    /// reordering fields or changing a field type shifts every later offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct StructEchogram
    {
        public ulong Time;
        /// <summary>
        /// ByValArray with SizeConst 2000 embeds the samples inline in the record as 2000 Int16
        /// values (4000 bytes), not as a pointer.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2000)]
        public Int16[] EchogramElement;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct StructEchoTrace
    {
        public double Depth;
        public double TSComp;
        public double TSUncomp;
        public double AlongshipAngle;
        public double AthwartshipAngle;
        public double sa;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct StructTSData
    {
        public ulong Time;
        public UInt16 NoOfEchoTraces;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 100)]
        public StructEchoTrace[] EchoTraceElement;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct StructBottomDepth
    {
        public ulong Time;
        public double BottomDepth;
        public double Reflectivity;
        public double VesselLogDistance;
        public int QualityFlag;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct StructIntegrationData
    {
        public ulong Time;
        public double Sa;
        public double Distance;
    }

    public interface IEchogramView
    {
        void CloseSubscriptionEx_r(string parameterName, int cookie, out int result);
        double Depth2Pixel(double depth, uint flag, long pingNo, out int result);
        void GetParameter_r(string parameterName, out object parameterValue, out int result);
        void GetWindowInfo(out object ppUnkWI);
        string Name { get; set; }
        double Pixel2Depth(double pixel, uint flag, out int result);
        Int64 Pixel2Ping(double pixel, uint flag, out int result);
        double Ping2Pixel(Int64 ping, uint flag, out int result);
        void SetParameter_r(string parameterName, object parameterValue, out int result);
        void SubscribeEx_r(string parameterName, object notificationCallback, int cookie, out int result);
        void SubscribeEx1_r(string parameterName, object notificationCallback, out int cookie, out object parameterValue, out int result);
    }
}
