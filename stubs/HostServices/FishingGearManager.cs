// Stand-in for the host's fishing-gear manager, which is part of the host and not here: it holds
// the settings that the echogram's trawl information reads (the manual distance to the trawl and
// trawl opening) and one trawl depth sensor, "DepthSensor01", whose value "Depth_D" (about 35 m)
// and quality it sets once a second, on the thread that created it. The host registers it with the parameter server under
// "FishingGearManager", so "FishingGearManager/DepthSensor01/Depth_D/Value" reaches the value.
using System;
using System.Windows.Threading;
using Lornevia.CommonAndInterfaces.Utility.Parameter.Provider;

namespace Lornevia.EchoSounderViews.HostServices
{
    public class FishingGearManager : GearComponent, IDisposable
    {
        /// <summary>Quality of every sensor value; the trawl lines need more than 20.</summary>
        private const int GoodQuality = 80;

        private readonly DoubleParameter trawlDepth = new DoubleParameter();
        private readonly IntParameter trawlDepthQuality = new IntParameter();
        private readonly DateTime startTime = DateTime.UtcNow;
        private readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

        public FishingGearManager()
            : base("FishingGearManager", "Fishing gear")
        {
            GearComponent sensor = new GearComponent("DepthSensor01", "Trawl depth sensor");
            sensor.Add(new StringParameter().Initialize("SensorName", "Name of the sensor", "Trawl depth sensor"));
            sensor.AddChild(new GearComponent("Depth_D", "Trawl depth"));
            AddChild(sensor);

            Add(new StringParameter().Initialize("SensorList", "Names of the sensor components, comma separated", sensor.Name));
            Add(new BoolParameter().Initialize("Distance2TrawlManual", "Use the manual distance to the trawl", true));
            Add(new DoubleParameter().Initialize("ManualDistance2Trawl", "Manual distance from the vessel to the trawl (m)", 300.0, 0.0, 5000.0, 300.0));
            Add(new BoolParameter().Initialize("TrawlOpeningManual", "Use the manual trawl opening", true));
            Add(new DoubleParameter().Initialize("ManualTrawlOpening", "Manual vertical opening of the trawl (m)", 20.0, 0.0, 200.0, 20.0));
            Add(trawlDepth.Initialize("DepthSensor01/Depth_D/Value", "Trawl depth (m)", 0.0));
            Add(trawlDepthQuality.Initialize("DepthSensor01/Depth_D/Quality", "Quality of the trawl depth (0-100)", 0, 0, 100, 0));

            timer.Tick += (s, e) => Tick();
            timer.Start();
        }

        /// <summary>Stops the sensor updates.</summary>
        public void Dispose()
        {
            timer.Stop();
        }

        /// <summary>A new trawl depth: the value and then its quality, both with the same time.</summary>
        private void Tick()
        {
            try
            {
                ulong time = (ulong)DateTime.UtcNow.ToFileTimeUtc();
                double seconds = (DateTime.UtcNow - startTime).TotalSeconds;
                Publish(trawlDepth, 35.0 + 3.0 * Math.Sin(2.0 * Math.PI * seconds / 120.0), time);
                Publish(trawlDepthQuality, GoodQuality, time);
            }
            catch (Exception e)
            {
                Console.WriteLine("FishingGearManager: " + e.Message);
            }
        }

        /// <summary>Sets the value with its time; subscribers hear of it even when the value is unchanged.</summary>
        private static void Publish<T>(Parameter<T> parameter, T value, ulong time)
        {
            bool unchanged = Equals(parameter.Value, value);
            parameter.SetValue(value, time);
            if (unchanged)
                parameter.NotifyChanged();
        }
    }
}
