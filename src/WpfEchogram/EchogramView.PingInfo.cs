// The project's own EchogramView.PingInfo, missing from the first commit; written
// from its callers (EchogramView.ProcessedData.cs, EchogramView.PingDrawing.cs, EchogramView.Coordinates.cs,
// EchogramView.Redraw.cs, EchogramView.Layout.cs).
using System;
using System.Globalization;

namespace Lornevia.EchoSounderViews.WpfEchogram
{
    public partial class EchogramView
    {
        /// <summary>
        /// One ping held in the ping buffer: its bottom packet (time, depth, quality, log distance),
        /// its echo samples and the values the biomass code stores on it. Samples are short values
        /// in units of EK2DBWCONVERSION dB (10*log10(2)/256 dB), spread evenly from StartRange
        /// (first sample) to StartRange + Range (last sample), in the view's depth reference.
        /// </summary>
        public class PingInfo
        {
            /// <summary>Size of one colour step in sample units: the 64 colours span 36 dB.</summary>
            private const double ColorStep = 36.0 / 64.0 / EK2DBWCONVERSION;

            /// <summary>Number of colours in the palette after entry 0, the background.</summary>
            private const int ColorCount = 64;

            private double longitude = double.NaN;
            private double latitude = double.NaN;

            /// <summary>
            /// Creates the ping from its bottom packet; the samples come later through SetData or
            /// SetDataEx.
            /// </summary>
            public PingInfo(ulong time, double depth, int quality)
            {
                PingTime = time;
                Depth = depth;
                Quality = quality;
            }

            /// <summary>Time of the ping as a FILETIME (100 ns ticks since 1601).</summary>
            public ulong PingTime { get; private set; }

            /// <summary>Bottom depth from the bottom packet.</summary>
            public double Depth { get; private set; }

            /// <summary>Bottom quality: 0 is good, below 0 the ping is left out of integration.</summary>
            public int Quality { get; private set; }

            /// <summary>Vessel log distance at the ping, in nautical miles.</summary>
            public double LogDistance { get; set; }

            /// <summary>Bottom reflectivity from the bottom packet, in dB.</summary>
            public double Reflectivity { get; set; }

            /// <summary>Trawl depth when the ping was received.</summary>
            public double TrawlDepth { get; set; }

            /// <summary>Integrated value of this ping, already multiplied by nmiFactor.</summary>
            public double DeltaSa { get; set; }

            /// <summary>Sailed distance since the previous ping, from the integration packet.</summary>
            public double DeltaDistance { get; set; }

            /// <summary>Sailed distance summed from the start of integration.</summary>
            public double IntDistance { get; set; }

            /// <summary>Number of screen columns this ping fills.</summary>
            public int PingWidth { get; set; }

            /// <summary>Depth span covered by the samples.</summary>
            public double Range { get; set; }

            /// <summary>Depth of the first sample.</summary>
            public double StartRange { get; set; }

            /// <summary>Pulse length in seconds.</summary>
            public double PulseLength { get; set; }

            /// <summary>
            /// Shallowest absolute depth that may be integrated: transducer depth plus heave plus
            /// 3.0.
            /// </summary>
            public double MinIntegrationStart { get; set; }

            /// <summary>The samples of the ping, or null before any echo data has arrived.</summary>
            public short[] PingData { get; private set; }

            /// <summary>
            /// True when an echo packet with this time stamp belongs to this ping.
            /// </summary>
            public bool IsThisPing(ulong time)
            {
                return time == PingTime;
            }

            /// <summary>
            /// Stores the first count samples of a whole echogram packet.
            /// </summary>
            public void SetData(int count, short[] samples)
            {
                if (samples == null || count <= 0)
                {
                    return;
                }
                int n = Math.Min(count, samples.Length);
                short[] data = new short[n];
                Array.Copy(samples, data, n);
                PingData = data;
            }

            /// <summary>
            /// Stores one part of a ping that comes split over several packets: count samples
            /// placed from startIndex in a ping of totalValues samples. A new buffer is started when
            /// the total changes.
            /// </summary>
            public void SetDataEx(uint totalValues, StructPowerAngleSample[] samples, uint count, int startIndex)
            {
                if (samples == null || totalValues == 0 || startIndex < 0)
                {
                    return;
                }
                if (PingData == null || PingData.Length != totalValues)
                {
                    PingData = new short[totalValues];
                }
                long n = Math.Min(Math.Min((long)count, samples.Length), (long)totalValues - startIndex);
                for (int i = 0; i < n; i++)
                {
                    PingData[startIndex + i] = samples[i].Power;
                }
            }

            /// <summary>
            /// Stores the vessel position of the ping, in degrees.
            /// </summary>
            public void SetPosition(double longitudeDegrees, double latitudeDegrees)
            {
                longitude = longitudeDegrees;
                latitude = latitudeDegrees;
            }

            /// <summary>
            /// Position as degrees and decimal minutes, for example "59°24.123'N 010°30.456'E";
            /// empty when no position was stored.
            /// </summary>
            public string GetPositionAsString()
            {
                if (double.IsNaN(latitude) || double.IsNaN(longitude))
                {
                    return string.Empty;
                }
                return FormatDegrees(latitude, 2, "N", "S") + " " + FormatDegrees(longitude, 3, "E", "W");
            }

            /// <summary>
            /// Sample value at the depth in dB, or NaN when the depth lies outside the samples.
            /// </summary>
            public double GetValue(double depth)
            {
                int index = SampleIndex(depth);
                if (index < 0)
                {
                    return double.NaN;
                }
                return PingData[index] * EK2DBWCONVERSION;
            }

            /// <summary>
            /// Palette index of the sample at the depth. colorMin is the lower colour limit in
            /// sample units with its sign flipped, so a sample at the limit gives 1; each colour
            /// covers 36/64 dB, up to 64. Samples below the limit, outside the ping, or in the
            /// lowest threshold colours give 0, the background.
            /// </summary>
            public byte GetPixelValue(double depth, int colorMin, int threshold)
            {
                int index = SampleIndex(depth);
                if (index < 0)
                {
                    return 0;
                }
                double aboveMin = PingData[index] + colorMin;
                if (aboveMin < 0)
                {
                    return 0;
                }
                int color = 1 + (int)(aboveMin / ColorStep);
                if (color > ColorCount)
                {
                    color = ColorCount;
                }
                if (color <= threshold)
                {
                    return 0;
                }
                return (byte)color;
            }

            /// <summary>
            /// Echo integration from depth from to depth to: the sum of sv * dr over the samples in
            /// the slice, with sv = 10^(Sv/10) and dr the sample spacing. Samples whose Sv is below
            /// threshold (dB) or shallower than MinIntegrationStart are left out. This is the area
            /// backscattering coefficient sa; the callers multiply by nmiFactor (4*pi*1852^2) to get
            /// sA in m^2/nmi^2. Sv is worked out from the samples by the scatter type: Sp data
            /// ("Sp", "Fish") give Sv = Sp - 20log(r) - gain; power data ("Pr", "No") give
            /// Sv = Pr + 20log(r) + absorption*r - gain; target strength types give 0, and the
            /// others are taken as Sv already.
            /// </summary>
            public double Integrate(double from, double to, int threshold, string scatterType, double gain, double absorption)
            {
                if (PingData == null || PingData.Length < 2 || Range <= 0.0 || to <= from)
                {
                    return 0.0;
                }
                int rangeLog;
                switch (scatterType)
                {
                    case "Sp":
                    case "Fish":
                        rangeLog = -20;
                        break;
                    case "Pr":
                    case "No":
                        rangeLog = 20;
                        break;
                    case "TS":
                    case "Targets":
                    case "SpAndTS":
                    case "TargetMix":
                        return 0.0;
                    default:
                        rangeLog = 0;
                        gain = 0.0;
                        absorption = 0.0;
                        break;
                }

                double spacing = Range / (PingData.Length - 1);
                int first = Math.Max(0, (int)Math.Ceiling((from - StartRange) / spacing));
                int last = Math.Min(PingData.Length - 1, (int)Math.Floor((to - StartRange) / spacing));
                // The transducer face lies 3.0 above the shallowest integration depth.
                double transducer = Math.Max(0.0, MinIntegrationStart - 3.0);
                double sum = 0.0;
                for (int i = first; i <= last; i++)
                {
                    double depth = AbsoluteDepth(StartRange + i * spacing);
                    if (depth < MinIntegrationStart)
                    {
                        continue;
                    }
                    double r = Math.Max(1.0, depth - transducer);
                    double sv = PingData[i] * EK2DBWCONVERSION + rangeLog * Math.Log10(r) + absorption * r - gain;
                    if (sv < threshold)
                    {
                        continue;
                    }
                    sum += Math.Pow(10.0, sv / 10.0) * spacing;
                }
                return sum;
            }

            /// <summary>
            /// Index of the sample nearest the depth, or -1 when there are no samples there.
            /// </summary>
            private int SampleIndex(double depth)
            {
                if (PingData == null || PingData.Length == 0 || Range <= 0.0)
                {
                    return -1;
                }
                double position = (depth - StartRange) * (PingData.Length - 1) / Range;
                if (double.IsNaN(position) || position < -0.5 || position > PingData.Length - 0.5)
                {
                    return -1;
                }
                return Math.Min(PingData.Length - 1, Math.Max(0, (int)Math.Round(position)));
            }

            /// <summary>
            /// Depth below the surface: bottom-referenced echograms give depths above the bottom as
            /// negative values, which are counted up from the bottom depth of this ping.
            /// </summary>
            private double AbsoluteDepth(double depth)
            {
                if (depth < 0.0)
                {
                    return Depth + depth;
                }
                return depth;
            }

            private static string FormatDegrees(double value, int degreeDigits, string positive, string negative)
            {
                double absolute = Math.Abs(value);
                int degrees = (int)absolute;
                double minutes = (absolute - degrees) * 60.0;
                // Rounding the minutes to 59.9995 or more carries into the next degree.
                if (Math.Round(minutes, 3) >= 60.0)
                {
                    degrees++;
                    minutes = 0.0;
                }
                return degrees.ToString(new string('0', degreeDigits), CultureInfo.InvariantCulture) + "\u00B0"
                    + minutes.ToString("00.000", CultureInfo.InvariantCulture) + "'"
                    + (value < 0 ? negative : positive);
            }
        }
    }
}
