/*
 * Drives the settings form view models against parameter providers registered on a TestHost. Each
 * test builds providers, calls Initialize with the host, then changes a view-model property or a
 * provider value. It then checks ApplyIsEnabled and what Apply writes back. Values reach the
 * providers only on Apply, so the tests read provider values before and after it.
 */
using Lornevia.CommonAndInterfaces.Utility.Parameter.Provider;
using Lornevia.EchoSounderViews;
using Lornevia.EchoSounderViews.WpfEchogram;
using Lornevia.ScreenManagement.WindowManager.FormBase;
using Xunit;

namespace EchoSounderViews.Tests
{
    public class DialogTests
    {
        /// <summary>
        /// Provider path of the upper echogram view, matching the "1" and "UpperEchogram" arguments
        /// passed to Initialize below.
        /// </summary>
        private const string View = "WindowManager/ModeControl/1/UpperEchogram";

        [Fact]
        public void ColourScaleTakesSliderBoundsFromTheSubscriptionAndAppliesTruncatedValue()
        {
            TestHost host = new TestHost();
            // The asserts below show the second and third numbers becoming the slider limits and
            // the last one the current value, as with ThresholdIndex, whose 64 and 3 surface as
            // ThresholdMaximum and Threshold.
            DoubleParameter tvg20 = new DoubleParameter().Initialize("ColorMinTVG20", "", -70.0, -120.0, -20.0, -70.0);
            host.Provider(View,
                new DoubleParameter().Initialize("ColorMinNoTVG", "", -110.0, -150.0, 0.0, -110.0), tvg20,
                new DoubleParameter().Initialize("ColorMinTVG40", "", -50.0, -100.0, 0.0, -50.0),
                new DoubleParameter().Initialize("ColorMinUser", "", -70.0, -180.0, 0.0, -70.0),
                new IntParameter().Initialize("ThresholdIndex", "", 0, 0, 64, 3));
            ColourScaleFormViewModel vm = new ColourScaleFormViewModel();
            vm.Initialize(host, null, "1", "UpperEchogram");

            Assert.Equal(-120.0, vm.Tvg20MinimumLimit);
            Assert.Equal(-20.0, vm.Tvg20MaximumLimit);
            Assert.Equal(-70.0, vm.MinTvg20);
            Assert.Equal(64, vm.ThresholdMaximum);
            Assert.Equal(3, vm.Threshold);
            Assert.False(vm.ApplyIsEnabled);

            // Setting -64.97 changes only the view model and enables Apply, and the provider keeps
            // -70 until Apply writes -64.9, the value truncated to one decimal.
            vm.MinTvg20 = -64.97;
            Assert.True(vm.ApplyIsEnabled);
            Assert.Equal(-70.0, tvg20.Value);
            vm.Apply();
            Assert.Equal(-64.9, tvg20.Value);
            Assert.False(vm.ApplyIsEnabled);
        }

        [Fact]
        public void EchogramFormSetsTvgFlagsFromTheSelectedTvgItReceives()
        {
            TestHost host = new TestHost();
            StringParameter scatter = new StringParameter().Initialize("ScatterType", "", "Sp");
            host.Provider("WindowManager/ModeControl", scatter);
            EchogramFormViewModel vm = new EchogramFormViewModel();
            vm.Initialize(host, null, "1", "UpperEchogram");
            // ScatterType "Sp" on the shared ModeControl path starts the form with Tvg40Sp set;
            // setting the provider to "Sv" afterwards flips the flags to Tvg20 without a new
            // Initialize, so the view model follows provider changes.
            Assert.True(vm.Tvg40Sp);
            Assert.False(vm.Tvg20);

            scatter.Set("Sv");
            Assert.True(vm.Tvg20);
            Assert.False(vm.Tvg40Sp);
        }

        [Fact]
        public void EchogramFormClearsTheBottomLineWhenItsBitIsCleared()
        {
            TestHost host = new TestHost();
            IntParameter bottomLine = new IntParameter().Initialize("BottomLine", "", 3, 0, 7, 3);
            host.Provider(View, bottomLine);
            EchogramFormViewModel vm = new EchogramFormViewModel();
            vm.Initialize(host, null, "1", "UpperEchogram");
            // BottomLine 3 has both low bits set; setting 2 clears the lowest one, and the asserts
            // expect BottomLineOn to turn off while WhiteLineOn stays on, and Apply to leave 2 in
            // the provider.
            Assert.True(vm.BottomLineOn);

            bottomLine.Set(2);
            Assert.False(vm.BottomLineOn);
            Assert.True(vm.WhiteLineOn);
            vm.Apply();
            Assert.Equal(2, bottomLine.Value);
        }

        [Fact]
        public void EchogramFormWritesChangedSpanToItsViewAndTheOtherView()
        {
            TestHost host = new TestHost();
            IntParameter upperSpan = new IntParameter().Initialize("PingSpan", "", 1000, 10, 20000, 1000);
            IntParameter lowerSpan = new IntParameter().Initialize("PingSpan", "", 1000, 10, 20000, 1000);
            IntParameter upperRangeLines = new IntParameter().Initialize("RangeScaleNumber", "", 4, 1, 10, 4);
            IntParameter lowerRangeLines = new IntParameter().Initialize("RangeScaleNumber", "", 4, 1, 10, 4);
            // TimeSpan starts at 123, and the last assert expects Apply to leave it there.
            IntParameter timeSpan = new IntParameter().Initialize("TimeSpan", "", 600, 30, 36000, 123);
            host.Provider(View, upperSpan, upperRangeLines, timeSpan);
            host.Provider("WindowManager/ModeControl/1/LowerEchogram", lowerSpan, lowerRangeLines);
            EchogramFormViewModel vm = new EchogramFormViewModel();
            vm.Initialize(host, null, "1", "UpperEchogram");

            vm.PingSpan = 2500;
            vm.RangeLineNumber = 7;
            Assert.True(vm.ApplyIsEnabled);
            vm.Apply();

            // PingSpan is expected in both the upper and lower echogram providers, while
            // RangeLineNumber reaches only the upper view's provider.
            Assert.Equal(2500, upperSpan.Value);
            Assert.Equal(2500, lowerSpan.Value);
            Assert.Equal(7, upperRangeLines.Value);
            Assert.Equal(4, lowerRangeLines.Value);
            Assert.Equal(123, timeSpan.Value);
        }

        [Fact]
        public void EchogramFormWritesASharedSettingToItsOwnViewOnly()
        {
            TestHost host = new TestHost();
            StringParameter sharedScatter = new StringParameter().Initialize("ScatterType", "", "Sv");
            StringParameter viewScatter = new StringParameter().Initialize("ScatterType", "", "Sv");
            host.Provider("WindowManager/ModeControl", sharedScatter);
            host.Provider(View, viewScatter);
            EchogramFormViewModel vm = new EchogramFormViewModel();
            vm.Initialize(host, null, "1", "UpperEchogram");

            // Selecting Tvg40Sp is expected to write "Fish" to the view's own ScatterType and to
            // leave the shared ModeControl value at "Sv".
            vm.Tvg40Sp = true;
            vm.Apply();
            Assert.Equal("Fish", viewScatter.Value);
            Assert.Equal("Sv", sharedScatter.Value);
        }
    }
}
