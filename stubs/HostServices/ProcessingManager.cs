// Stand-in for the echo sounder's processing manager, which is part of the host and not here: a
// plain simulation, not a model of the processing. A timer makes one ping per tick and sends it
// to the open subscriptions: a bottom packet to each "Bottomdetection" subscription, then an
// echogram packet with the same time to each "Echogram" (and "TargetsEchogram") subscription.
// Other subscriptions are accepted but get no packets.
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

        /// <summary>One ping: the packets are built under the lock and sent outside it.</summary>
        private void Tick(object state)
        {
            try
            {
                List<KeyValuePair<int, IProcessedDataSubscriber>> bottoms = new List<KeyValuePair<int, IProcessedDataSubscriber>>();
                List<KeyValuePair<int, IProcessedDataSubscriber>> echoes = new List<KeyValuePair<int, IProcessedDataSubscriber>>();
                List<byte[]> echoPackets = new List<byte[]>();
                byte[] bottomPacket;
                lock (sync)
                {
                    ulong time = (ulong)DateTime.UtcNow.ToFileTimeUtc();
                    double seconds = (DateTime.UtcNow - startTime).TotalSeconds;
                    // 80 m with a slow swell of 12 m over five minutes and a small ripple.
                    double bottomDepth = 80.0 + 12.0 * Math.Sin(2.0 * Math.PI * seconds / 300.0) + 3.0 * Math.Sin(2.0 * Math.PI * seconds / 47.0);
                    logDistance += SpeedKnots * PingInterval / 3600000.0;
                    bottomPacket = BottomPacket(time, bottomDepth, -20.0 + random.NextDouble() * 2.0 - 1.0);
                    foreach (KeyValuePair<int, Subscription> s in subscriptions)
                    {
                        if (s.Value.Kind == "Bottomdetection")
                        {
                            bottoms.Add(new KeyValuePair<int, IProcessedDataSubscriber>(s.Key, s.Value.Subscriber));
                        }
                        else if (s.Value.Kind == "Echogram" || s.Value.Kind == "TargetsEchogram")
                        {
                            echoes.Add(new KeyValuePair<int, IProcessedDataSubscriber>(s.Key, s.Value.Subscriber));
                            echoPackets.Add(EchogramPacket(time, bottomDepth, seconds, s.Value.Settings));
                        }
                    }
                }
                foreach (KeyValuePair<int, IProcessedDataSubscriber> b in bottoms)
                    Send(b.Value, b.Key, bottomPacket);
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
        /// Time and 2000 Sv samples (units of EK2DBWCONVERSION dB): the first PixelCount cover
        /// RangeStart .. RangeStart + Range evenly, relative to the bottom for EchogramType=Bottom.
        /// </summary>
        private byte[] EchogramPacket(ulong time, double bottomDepth, double seconds, Dictionary<string, string> settings)
        {
            double range = Setting(settings, "Range", 100.0);
            double rangeStart = Setting(settings, "RangeStart", 0.0);
            int count = Math.Max(2, Math.Min(SampleCount, (int)Setting(settings, "PixelCount", SampleCount)));
            string type;
            bool bottomRelative = settings.TryGetValue("EchogramType", out type) && type == "Bottom";
            // The fish layer drifts between about 30 and 40 m and is patchy from ping to ping.
            double layerDepth = 35.0 + 4.0 * Math.Sin(2.0 * Math.PI * seconds / 200.0);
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
                        sample = (short)(10.0 * Math.Log10(linear) / EK2DBWCONVERSION);
                    }
                    writer.Write(sample);
                }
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
