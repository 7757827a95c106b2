/*
 * Checks IntegrationControl's parameter handling through GetParameter_r and SetParameter_r.
 * Out-of-range spans are clamped, and state saved to a ParamStg key survives a round trip through
 * a file and is restored by LoadState_r.
 */
using Lornevia.CommonAndInterfaces.Utility;
using Lornevia.EchoSounderViews.WpfEchogram;
using Xunit;

namespace EchoSounderViews.Tests
{
    public class IntegrationControlTests
    {
        /// <summary>
        /// Fails the test on a non-zero result code before returning the value.
        /// </summary>
        private static object Get(IntegrationControl control, string name)
        {
            object value;
            int result;
            control.GetParameter_r(name, out value, out result);
            Assert.Equal(0, result);
            return value;
        }

        [Fact]
        public void SpansStayWithinTheirLimits()
        {
            IntegrationControl control = new IntegrationControl();
            int result;
            Assert.Equal(2, Get(control, "HorizontalAxis"));
            control.SetParameter_r("PingSpan", 5000, out result);
            // 5000 comes back as 3500 and 10 as 30, so both spans are clamped to their limits
            // rather than rejected, while ViewRatio 2 is kept as given.
            Assert.Equal(3500, Get(control, "PingSpan"));
            control.SetParameter_r("TimeSpan", 10, out result);
            Assert.Equal(30, Get(control, "TimeSpan"));
            control.SetParameter_r("ViewRatio", 2, out result);
            Assert.Equal(2, Get(control, "ViewRatio"));
        }

        [Fact]
        public void StateIsSavedAndLoadedThroughParamStgAndItsFile()
        {
            IntegrationControl saved = new IntegrationControl();
            int result;
            saved.SetParameter_r("HorizontalAxis", 5, out result);
            saved.SetParameter_r("PingSpan", 200, out result);
            saved.SetParameter_r("TimeSpan", 900, out result);
            ParamStg storage = new ParamStg(null);
            // State is saved under the IntegrationControl key and read back from that same key
            // after the file round trip.
            saved.SaveState_r(storage.OpenKey("IntegrationControl"), 0, null, out result);
            Assert.Equal(0, result);
            // Kept between runs in a file, as the host keeps it.
            string file = System.IO.Path.GetTempFileName();
            storage.Save(file);
            storage = ParamStg.Load(file);
            System.IO.File.Delete(file);

            IntegrationControl loaded = new IntegrationControl();
            loaded.LoadState_r(storage.OpenKey("IntegrationControl"), 0, null, out result);
            Assert.Equal(0, result);
            Assert.Equal(5, Get(loaded, "HorizontalAxis"));
            Assert.Equal(200, Get(loaded, "PingSpan"));
            Assert.Equal(900, Get(loaded, "TimeSpan"));
            // ViewRatio was never set on the saved control, and the loaded one reports 0.
            Assert.Equal(0, Get(loaded, "ViewRatio"));
        }
    }
}
