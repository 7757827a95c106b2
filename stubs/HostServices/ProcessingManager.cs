// Stand-in for the echo sounder's processing manager, which is part of the host and not here: a
// plain simulation, not a model of the processing. A timer makes one ping per tick and sends it
// to the open subscriptions: a bottom packet to each "Bottomdetection" subscription (depth 0 when
// the bottom lies outside its detector limits), then, built from the settings as they are after
// that, a packet with the same time to each "Echogram" and "TargetsEchogram" subscription
// (samples with the asked TVG) and to each "TSDetection" and "TSDetectionWBT" subscription (a few
// single targets in the fish layer). Other subscriptions are accepted but get no packets.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Lornevia.CommonAndInterfaces.Interop.ProcessingManagement;

namespace Lornevia.EchoSounderViews.HostServices
{
    public class ProcessingManager : IProcessingManager, IDisposable
    {
        /// <summary>dB per sample unit of an echogram sample (10*log10(2)/256).</summary>
        private const double EK2DBWCONVERSION = 0.011758984;

        /// <summary>Samples in every echogram packet.</summary>
        private const int SampleCount = 2000;

        /// <summary>Vessel speed in knots, which moves the log.</summary>
        private const double SpeedKnots = 10.0;

        private readonly object sync = new object();
        private readonly Dictionary<int, Subscription> subscriptions = new Dictionary<int, Subscription>();
        private readonly Random random = new Random();
        private readonly DateTime startTime = DateTime.UtcNow;
        private Timer timer;
        private int lastCookie;
        private double logDistance;

        /// <param name="pingInterval">Milliseconds between pings.</param>
        public ProcessingManager(int pingInterval = 500)
        {
            PingInterval = pingInterval;
        }

        /// <summary>Milliseconds between pings.</summary>
        public int PingInterval { get; private set; }

        /// <summary>Opens the subscription; the first one starts the ping timer.</summary>
        public void OpenSubscription(string query, IProcessedDataSubscriber subscriber, ref int cookie)
        {
            if (string.IsNullOrEmpty(query) || subscriber == null)
                throw new ArgumentException("A query and a subscriber are needed.");
            string[] parts = query.Split(',');
            Subscription s = new Subscription { Kind = parts[0].Trim(), Subscriber = subscriber };
            Parse(parts, 1, s.Settings);
            lock (sync)
            {
                cookie = ++lastCookie;
                subscriptions[cookie] = s;
                if (timer == null)
                    timer = new Timer(Tick, null, PingInterval, Timeout.Infinite);
            }
        }

        public void ChangeDataSubscription(int cookie, string change)
        {
            lock (sync)
            {
                Subscription s;
                if (change != null && subscriptions.TryGetValue(cookie, out s))
                    Parse(change.Split(','), 0, s.Settings);
            }
        }

        public void CloseDataSubscription(int cookie)
        {
            lock (sync)
            {
                subscriptions.Remove(cookie);
            }
        }

        /// <summary>Stops the ping timer; a later subscription starts it again.</summary>
        public void Stop()
        {
            lock (sync)
            {
                if (timer != null)
                    timer.Dispose();
                timer = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private static void Parse(string[] parts, int first, Dictionary<string, string> settings)
        {
            for (int i = first; i < parts.Length; i++)
            {
                int eq = parts[i].IndexOf('=');
                if (eq > 0)
                    settings[parts[i].Substring(0, eq).Trim()] = parts[i].Substring(eq + 1).Trim();
            }
        }

        private static double Setting(Dictionary<string, string> settings, string key, double fallback)
        {
            string text;
            double value;
            if (settings.TryGetValue(key, out text) && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return value;
            return fallback;
        }

        /// <summary>
        /// One ping: the packets are built under the lock and sent outside it. The echo and TS
        /// packets are built only after the bottom packets are sent, because a bottom packet may
        /// change their Range and RangeStart (auto range).
        /// </summary>
        private void Tick(object state)
        {
            try
            {
                List<KeyValuePair<int, IProcessedDataSubscriber>> bottoms = new List<KeyValuePair<int, IProcessedDataSubscriber>>();
                List<byte[]> bottomPackets = new List<byte[]>();
                List<KeyValuePair<int, IProcessedDataSubscriber>> echoes = new List<KeyValuePair<int, IProcessedDataSubscriber>>();
                List<byte[]> echoPackets = new List<byte[]>();
                ulong time;
                double bottomDepth;
                double layerDepth;
                lock (sync)
                {
                    time = (ulong)DateTime.UtcNow.ToFileTimeUtc();
                    double seconds = (DateTime.UtcNow - startTime).TotalSeconds;
                    // 80 m with a slow swell of 12 m over five minutes and a small ripple.
                    bottomDepth = 80.0 + 12.0 * Math.Sin(2.0 * Math.PI * seconds / 300.0) + 3.0 * Math.Sin(2.0 * Math.PI * seconds / 47.0);
                    // The fish layer drifts between about 30 and 40 m.
                    layerDepth = 35.0 + 4.0 * Math.Sin(2.0 * Math.PI * seconds / 200.0);
                    logDistance += SpeedKnots * PingInterval / 3600000.0;
                    double reflectivity = -20.0 + random.NextDouble() * 2.0 - 1.0;
                    foreach (KeyValuePair<int, Subscription> s in subscriptions)
                    {
                        if (s.Value.Kind == "Bottomdetection")
                        {
                            bottoms.Add(new KeyValuePair<int, IProcessedDataSubscriber>(s.Key, s.Value.Subscriber));
                            bottomPackets.Add(BottomPacket(time, DetectedDepth(bottomDepth, s.Value.Settings), reflectivity));
                        }
                    }
                }
                for (int i = 0; i < bottoms.Count; i++)
                    Send(bottoms[i].Value, bottoms[i].Key, bottomPackets[i]);
                // Subscriptions closed meanwhile are no longer in the table.
                lock (sync)
                {
                    foreach (KeyValuePair<int, Subscription> s in subscriptions)
                    {
                        byte[] packet = null;
                        if (s.Value.Kind == "Echogram" || s.Value.Kind == "TargetsEchogram")
                            packet = EchogramPacket(time, bottomDepth, layerDepth, s.Value.Settings);
                        else if (s.Value.Kind == "TSDetection" || s.Value.Kind == "TSDetectionWBT")
                            packet = TSPacket(time, bottomDepth, layerDepth, s.Value.Settings);
                        if (packet != null)
                        {
                            echoes.Add(new KeyValuePair<int, IProcessedDataSubscriber>(s.Key, s.Value.Subscriber));
                            echoPackets.Add(packet);
                        }
                    }
                }
                for (int i = 0; i < echoes.Count; i++)
                    Send(echoes[i].Value, echoes[i].Key, echoPackets[i]);
            }
            finally
            {
                lock (sync)
                {
                    if (timer != null)
                        timer.Change(PingInterval, Timeout.Infinite);
                }
            }
        }

        private static void Send(IProcessedDataSubscriber subscriber, int cookie, byte[] packet)
        {
            try
            {
                subscriber.NotifyDataChanged(cookie, packet.Length, packet);
            }
            catch (Exception e)
            {
                Console.WriteLine("ProcessingManager: subscriber " + cookie + " failed: " + e.Message);
            }
        }

        /// <summary>Time, bottom depth, reflectivity, vessel log (nmi) and quality 0: 36 bytes, packed.</summary>
        private byte[] BottomPacket(ulong time, double depth, double reflectivity)
        {
            using (MemoryStream stream = new MemoryStream(36))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(time);
                writer.Write(depth);
                writer.Write(reflectivity);
                writer.Write(logDistance);
                writer.Write(0);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// The bottom depth reported to one subscription: 0 (no detection) when its detector
        /// limits are both 0 or the bottom lies outside them; a query without limits gets it always.
        /// </summary>
        private static double DetectedDepth(double bottomDepth, Dictionary<string, string> settings)
        {
            if (!settings.ContainsKey("UpperDetectorLimit") && !settings.ContainsKey("LowerDetectorLimit"))
                return bottomDepth;
            double upper = Setting(settings, "UpperDetectorLimit", 0.0);
            double lower = Setting(settings, "LowerDetectorLimit", double.MaxValue);
            if ((upper == 0.0 && lower == 0.0) || bottomDepth < upper || bottomDepth > lower)
                return 0.0;
            return bottomDepth;
        }

        /// <summary>
        /// Time and 2000 samples (units of EK2DBWCONVERSION dB): the first PixelCount cover
        /// RangeStart .. RangeStart + Range evenly, relative to the bottom for EchogramType=Bottom.
        /// The simulated Sv (20 log r) gets (slope - 20)*log10(r) dB more for the ScatterType's TVG:
        /// 40 for TS, Sp and SpAndTS, 0 for Pr, TVGFunction for UserTVG, 20 otherwise.
        /// </summary>
        private byte[] EchogramPacket(ulong time, double bottomDepth, double layerDepth, Dictionary<string, string> settings)
        {
            double range = Setting(settings, "Range", 100.0);
            double rangeStart = Setting(settings, "RangeStart", 0.0);
            int count = Math.Max(2, Math.Min(SampleCount, (int)Setting(settings, "PixelCount", SampleCount)));
            string type;
            bool bottomRelative = settings.TryGetValue("EchogramType", out type) && type == "Bottom";
            string scatter;
            settings.TryGetValue("ScatterType", out scatter);
            double slope = 20.0;
            if (scatter == "TS" || scatter == "Sp" || scatter == "SpAndTS")
                slope = 40.0;
            else if (scatter == "Pr")
                slope = 0.0;
            else if (scatter == "UserTVG")
                slope = Setting(settings, "TVGFunction", 20.0);
            // The fish layer is patchy from ping to ping.
            double layerSv = Math.Pow(10.0, (-60.0 + random.NextDouble() * 6.0 - 3.0) / 10.0);
            using (MemoryStream stream = new MemoryStream(8 + 2 * SampleCount))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(time);
                for (int i = 0; i < SampleCount; i++)
                {
                    short sample = 0;
                    if (i < count)
                    {
                        double depth = rangeStart + i * range / (count - 1);
                        if (bottomRelative)
                            depth += bottomDepth;
                        double linear = Math.Pow(10.0, (-90.0 + random.NextDouble() * 4.0 - 2.0) / 10.0);
                        double d = (depth - layerDepth) / 3.0;
                        linear += layerSv * Math.Exp(-d * d);
                        if (depth >= bottomDepth)
                            linear += Math.Pow(10.0, (-10.0 - 6.0 * (depth - bottomDepth)) / 10.0);
                        // r is at least 1 m, so the TVG stays finite near and above the surface.
                        sample = (short)((10.0 * Math.Log10(linear) + (slope - 20.0) * Math.Log10(Math.Max(depth, 1.0))) / EK2DBWCONVERSION);
                    }
                    writer.Write(sample);
                }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Time, the number of targets and six doubles per target (depth, TSComp, TSUncomp,
        /// alongship and athwartship angle in degrees, sa), packed as StructTSData without its
        /// unused slots: 0 to 5 targets within 3 m of the fish layer, inside RangeStart ..
        /// RangeStart + Range (relative to the bottom for LayerType=Bottom), TS not below MinTSValue.
        /// </summary>
        private byte[] TSPacket(ulong time, double bottomDepth, double layerDepth, Dictionary<string, string> settings)
        {
            string type;
            double start = Setting(settings, "RangeStart", 0.0);
            if (settings.TryGetValue("LayerType", out type) && type == "Bottom")
                start += bottomDepth;
            double stop = start + Setting(settings, "Range", 100.0);
            double minTS = Math.Max(Setting(settings, "MinTSValue", -60.0), -60.0);
            double maxTS = Math.Max(minTS, -30.0);
            ushort count = 0;
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(time);
                writer.Write(count);
                for (int i = random.Next(6); i > 0; i--)
                {
                    double depth = layerDepth + random.NextDouble() * 6.0 - 3.0;
                    double ts = minTS + random.NextDouble() * (maxTS - minTS);
                    if (depth < start || depth > stop)
                        continue;
                    writer.Write(depth);
                    writer.Write(ts);
                    writer.Write(ts - random.NextDouble() * 1.5);
                    writer.Write(random.NextDouble() * 4.0 - 2.0);
                    writer.Write(random.NextDouble() * 4.0 - 2.0);
                    // sa (m^2/nmi^2) of the target alone: 4*pi*1852^2*10^(TS/10).
                    writer.Write(4.0 * Math.PI * 1852.0 * 1852.0 * Math.Pow(10.0, ts / 10.0));
                    count++;
                }
                writer.Seek(8, SeekOrigin.Begin);
                writer.Write(count);
                return stream.ToArray();
            }
        }

        /// <summary>One open subscription: its kind, its subscriber and its key=value settings.</summary>
        private class Subscription
        {
            public string Kind;
            public IProcessedDataSubscriber Subscriber;
            public readonly Dictionary<string, string> Settings = new Dictionary<string, string>();
        }
    }
}
