/*
 * Checks that a BackgroundLayer keeps its minimum target value at the histogram lower limit, both
 * when its state is loaded from a ParamStg and when the limit is set later, and that enabling
 * detection then makes target data readable.
 */
using Lornevia.CommonAndInterfaces.Utility;
using Lornevia.EchoSounderViews.WpfEchogram;
using Xunit;

namespace EchoSounderViews.Tests
{
    public class BackgroundLayerTests
    {
        /// <summary>
        /// Reads a parameter and ignores the result code, so callers compare only the value.
        /// </summary>
        private static object Get(BackgroundLayer layer, string name)
        {
            object value;
            int result;
            layer.GetParameter_r(name, out value, out result);
            return value;
        }

        [Fact]
        public void LoadedStateKeepsTheMinimumTargetAtTheHistogramLowerLimit()
        {
            ParamStg storage = new ParamStg(null);
            storage.SetDoubleValue("TSLowerLimit", -40.0);
            storage.SetDoubleValue("MinTSValue", -60.0);
            storage.SetDoubleValue("TSUpperLimit", -20.0);
            BackgroundLayer layer = new BackgroundLayer("1");
            int result;
            layer.LoadState_r(storage, 0, null, out result);
            // MinTSValue was stored as -60, yet the loaded layer reports -40, the lower limit,
            // while the upper limit comes through as stored.
            Assert.Equal(-40.0, Get(layer, "MinTSValue"));
            Assert.Equal(-20.0, Get(layer, "TSUpperLimit"));
        }

        [Fact]
        public void ChangingTheHistogramLowerLimitMovesTheMinimumTarget()
        {
            BackgroundLayer layer = new BackgroundLayer("1");
            layer.AcquireServices(new TestHost());
            int result;
            layer.SetParameter_r("TSLowerLimit", -35.0, out result);
            Assert.Equal(-35.0, Get(layer, "MinTSValue"));

            layer.SetParameter_r("EnableTSDetectionWBT", 1, out result);
            Assert.Equal(0, result);
            layer.GetParameter_r("TargetData", out object targets, out result);
            Assert.Equal(0, result);
            Assert.NotNull(targets);
        }
    }
}
