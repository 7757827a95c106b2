/*
 * Backs the bottom-detector form. Proxies bind the upper and lower detector limits and the
 * backstep under the channel's ProcessingMgr path, the detector on/off flag under the channel's
 * UpperEchogram view, and the list of transceiver channels. The view hands over its two range
 * sliders with SetSlides, and AcquireServices fills them from a range table chosen by depth unit.
 * Turning the detector on or off copies limits between the processing and echogram paths, and
 * Apply to all pushes changed values to every listed channel.
 */
using System;
using Lornevia.CommonAndInterfaces.Interop.Parameter2;
using Lornevia.CommonAndInterfaces.Utility;
using Lornevia.CommonAndInterfaces.Utility.Parameter.User;
using Lornevia.ScreenManagement.WindowManager.FormBase;

namespace Lornevia.EchoSounderViews.WpfEchogram
{
    /// <summary>
    /// Implements IParameterSubscriber2 so that the GetParameter_r reads started in
    /// bottomDetectorActive_ValueChangeEvent call back into NotifyValueChanged.
    /// </summary>
    public class BottomDetectorViewModel : FormBaseViewModel, IParameterSubscriber2
    {
        /// <summary>
        /// Filled only by channels_ValueChangeEvent. Until the first update it is null and
        /// applyToAll_Click returns at once.
        /// </summary>
        private string[] channelList;

        /// <summary>
        /// The names cross over: minimumDetectorLimit is bound to UpperDetectorLimit and
        /// maximumDetectorLimit to LowerDetectorLimit, both here and in applyToAll_Click.
        /// </summary>
        private readonly DoubleParameterProxy minimumDetectorLimit = new DoubleParameterProxy();
        private readonly DoubleParameterProxy maximumDetectorLimit = new DoubleParameterProxy();
        private readonly DoubleParameterProxy bottomBackstep = new DoubleParameterProxy();
        private readonly IntParameterProxy bottomDetectorActive = new IntParameterProxy();
        private readonly ParameterProxy channels = new ParameterProxy();

        /// <summary>
        /// Holds WindowManager until InitializeParameters replaces it with the channel's
        /// UpperEchogram path.
        /// </summary>
        private string echogramPath = "WindowManager";
        /// <summary>
        /// Cookies of pending reads of the echogram limits. NotifyValueChanged matches callbacks
        /// against them and sets each one back to 0 after use.
        /// </summary>
        private int udlCookie = 0;
        private int ldlCookie = 0;
        private IEngineeringUnit depthUnit;

        /// <summary>
        /// Candidate range values per depth unit, each list ascending from 0, passed to both
        /// sliders in AcquireServices.
        /// </summary>
        internal static readonly double[] RangeSurfaceTableMeter = { 0, 1, 5, 10, 15, 25, 50, 75, 100, 150, 200, 250, 300, 400, 500, 750, 1000, 1500, 2500, 5000, 7500, 10000 };
        internal static readonly double[] RangeSurfaceTableFeet = { 0, 5, 10, 15, 25, 50, 75, 100, 150, 250, 400, 600, 800, 1000, 1200, 1500, 2500, 5000, 7500, 10000, 15000, 25000, 50000 };
        internal static readonly double[] RangeSurfaceTableFathom = { 0, 1, 2, 5, 7, 10, 15, 25, 50, 75, 100, 125, 150, 200, 250, 500, 750, 1000, 1500, 2500, 5000, 7500 };
        private RangeSlider minimumLimitControl;
        private RangeSlider maximumLimitControl;

        public BottomDetectorViewModel()
        {
            HelpId = "wes_bottom_detector.html";
        }

        public bool BottomDetectionActive
        {
            // Only a stored 1 reads as true, so any other int, such as 2, reads as false. The
            // setter writes 1 or 0.
            get { return 1 == bottomDetectorActive.GetValue(); }
            set
            {
                bottomDetectorActive.SetValue(value ? 1 : 0);
                Notify("BottomDetectionActive");
            }
        }

        public double BottomBackstep
        {
            get
            {
                // The getter truncates to one decimal, so a stored 2.37 shows as 2.3.
                return (int)(bottomBackstep.GetValue() * 10) / 10.0;
            }
            set
            {
                // Compares in tenths: with 2.31 stored, setting 2.34 gives 23 on both sides, so
                // nothing is written or notified. Setting 2.41 gives 24 and stores the full 2.41,
                // untruncated.
                int newDisplayed = (int)(value * 10);

                if (newDisplayed != (int)(bottomBackstep.GetValue() * 10))
                {
                    bottomBackstep.SetValue(value);
                    Notify("BottomBackstep");
                }
            }
        }

        /// <summary>
        /// Must be called before AcquireServices. If either slider is still null there, neither
        /// slider is initialized.
        /// </summary>
        internal void SetSlides(RangeSlider minLimitControl, RangeSlider maxLimitControl)
        {
            minimumLimitControl = minLimitControl;
            maximumLimitControl = maxLimitControl;
        }

        /// <summary>
        /// ChannelId is set only when at least two parameters are given, and otherwise keeps its
        /// previous value.
        /// </summary>
        protected override void AcquireServices(IServiceProvider serviceProvider, object[] parameters)
        {
            //The channel Id is parameters 1
            if (parameters != null && parameters.Length > 1)
                ChannelId = (string)parameters[1];

            // The depth unit text ("ft", "ftm", anything else as metres) selects which range
            // table the sliders use.
            depthUnit = new EngineeringUnit("Depth", serviceProvider, "F0");

            if (minimumLimitControl != null && maximumLimitControl != null)
            {
                maximumLimitControl.Initialize(Properties.Resources.MaximumDepth, maximumDetectorLimit);
                minimumLimitControl.Initialize(Properties.Resources.MinimumDepth, minimumDetectorLimit);

                // The unit text is compared exactly, so for example "FT" falls through to the
                // metre table.
                if (depthUnit.Unit == "ft")
                {
                    maximumLimitControl.SetValues(RangeSurfaceTableFeet, depthUnit);
                    minimumLimitControl.SetValues(RangeSurfaceTableFeet, depthUnit);
                }
                else if (depthUnit.Unit == "ftm")
                {
                    maximumLimitControl.SetValues(RangeSurfaceTableFathom, depthUnit);
                    minimumLimitControl.SetValues(RangeSurfaceTableFathom, depthUnit);
                }
                else
                {
                    maximumLimitControl.SetValues(RangeSurfaceTableMeter, depthUnit);
                    minimumLimitControl.SetValues(RangeSurfaceTableMeter, depthUnit);
                }
            }
        }

        protected override void InitializeParameters()
        {
            // Limits and backstep live under ProcessingMgr and the on/off flag under
            // WindowManager. echogramPath is used again later to read and write the echogram's
            // copy of the limits.
            string processingPath = "ProcessingMgr/" + ChannelId + "/ChannelProcessingCommon/";
            echogramPath = "WindowManager/ModeControl/" + ChannelId + "/UpperEchogram/";

            ParameterSet.Add(minimumDetectorLimit.Initialize(processingPath + "UpperDetectorLimit"));
            ParameterSet.Add(maximumDetectorLimit.Initialize(processingPath + "LowerDetectorLimit"));
            ParameterSet.Add(bottomDetectorActive.Initialize(echogramPath + "BottomDetectorActive"));
            ParameterSet.Add(channels.Initialize("TransceiverMgr/Channels"));
            ParameterSet.Add(bottomBackstep.Initialize(processingPath + "BottomBackstep"));

            // Handlers are attached before Subscribe, so values delivered through the subscription
            // pass through them.
            bottomDetectorActive.ValueChangeEvent += bottomDetectorActive_ValueChangeEvent;
            minimumDetectorLimit.ValueChangeEvent += DetectorLimit_ValueChangeEvent;
            maximumDetectorLimit.ValueChangeEvent += DetectorLimit_ValueChangeEvent;
            bottomBackstep.ValueChangeEvent += bottomBackstep_ValueChangeEvent;

            channels.ValueChangeEvent += channels_ValueChangeEvent;

            ParameterSet.Subscribe(ServerApplicationPrefix);
        }

        private void channels_ValueChangeEvent(object sender, ParameterProxy.ValueChangeEventArgs args)
        {
            // Replaces the whole list on every update, and the cast throws if the value is not a
            // string array.
            channelList = ((string[])args.parameterValue);
        }

        /// <summary>
        /// Only Requested changes enable Apply. Attribute and other updates to the limits are
        /// ignored.
        /// </summary>
        private void DetectorLimit_ValueChangeEvent(object sender, ParameterProxy.ValueChangeEventArgs args)
        {
            if (args.changeType == ParameterProxy.ChangeType.Requested)
            {
                ApplyIsEnabled = true;
            }
        }

        private void bottomBackstep_ValueChangeEvent(object sender, ParameterProxy.ValueChangeEventArgs args)
        {
            if (args.changeType == ParameterProxy.ChangeType.Requested)
            {
                ApplyIsEnabled = true;
            }
            else
            {
                // Non-requested updates raise Notify so the truncated display value is refreshed.
                Notify("BottomBackstep");
            }
        }

        /// <summary>
        /// When the flag is 1 and the lower limit is below 0.1, the echogram's stored limits are
        /// requested and arrive later in NotifyValueChanged. When the flag is not 1 and the lower
        /// limit is above 0.1, the current limits are written to the echogram path. A lower limit
        /// of exactly 0.1 triggers neither branch.
        /// </summary>
        private void bottomDetectorActive_ValueChangeEvent(object sender, ParameterProxy.ValueChangeEventArgs args)
        {
            int objErr = -4;

            if (1 == (int)args.parameterValue)
            {
                if (maximumDetectorLimit.GetValue() < .1)
                {
                    ParameterServer.GetParameter_r(echogramPath + "UpperDetectorLimit",
                                                          this, ref udlCookie, ref objErr);
                    ParameterServer.GetParameter_r(echogramPath + "LowerDetectorLimit",
                                                          this, ref ldlCookie, ref objErr);
                }
            }
            else if (maximumDetectorLimit.GetValue() > .1)
            {
                ParameterServer.SetParameterNC_r(echogramPath + "UpperDetectorLimit", minimumDetectorLimit.GetValue(), ref objErr);
                ParameterServer.SetParameterNC_r(echogramPath + "LowerDetectorLimit", maximumDetectorLimit.GetValue(), ref objErr);
            }

            // An Attribute update mirrors the flag into BottomDetectionActive, which writes it
            // back and notifies. Any other change enables Apply.
            if (args.changeType == ParameterProxy.ChangeType.Attribute)
                BottomDetectionActive = 1 == (int)args.parameterValue;
            else
                ApplyIsEnabled = true;
        }

        /// <summary>
        /// Writes every changed limit and backstep directly to each channel in the list, bypassing
        /// the form's own Apply, then discards the form's pending changes once every write is taken.
        /// </summary>
        internal void applyToAll_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // -1.0 marks that no limit was saved, and only a saved value above 1.0 is restored
            // after the writes.
            double savedMaxDepth = -1.0;

            if (channelList == null)
                return;

            if (ParameterSet.HasChanges())
            {
                // Turning the detector off puts 0.0 into the lower-limit proxy while the writes
                // run. Turning it on marks both limits changed, so they go to every channel even
                // if not edited.
                if (bottomDetectorActive.HasChanged())
                {
                    if (bottomDetectorActive.GetValue() == 0)
                    {
                        savedMaxDepth = maximumDetectorLimit.GetValue();
                        maximumDetectorLimit.SetValue(0.0);
                    }
                    else
                    {
                        maximumDetectorLimit.SetChanged();
                        minimumDetectorLimit.SetChanged();
                    }
                }

                int objErr = Constants.S_OK;
                bool failed = false;

                // Each channel receives only the values whose proxies report a change. objErr is
                // shared, so failed ORs in every negative status.
                foreach (string ch in channelList)
                {
                    if (maximumDetectorLimit.HasChanged())
                    {
                        ParameterServer.SetParameterNC_r(
                            ServerApplicationPrefix + "/ProcessingMgr/" + ch + "/ChannelProcessingCommon/LowerDetectorLimit",
                            maximumDetectorLimit.GetValue(),
                            ref objErr);
                        failed |= objErr < 0;
                    }

                    if (minimumDetectorLimit.HasChanged())
                    {
                        ParameterServer.SetParameterNC_r(
                            ServerApplicationPrefix + "/ProcessingMgr/" + ch + "/ChannelProcessingCommon/UpperDetectorLimit",
                            minimumDetectorLimit.GetValue(),
                            ref objErr);
                        failed |= objErr < 0;
                    }

                    if (bottomBackstep.HasChanged())
                    {
                        ParameterServer.SetParameterNC_r(
                            ServerApplicationPrefix + "/ProcessingMgr/" + ch + "/ChannelProcessingCommon/BottomBackstep",
                            bottomBackstep.GetValue(),
                            ref objErr);
                        failed |= objErr < 0;
                    }
                }

                // A saved 500 is put back, but a saved 0.5 is not, which leaves 0.0 in the proxy.
                if (savedMaxDepth > 1.0)
                    maximumDetectorLimit.SetValue(savedMaxDepth);

                // A rejected write keeps the pending changes and Apply, so they are not lost.
                if (failed)
                    return;

                ParameterSet.RejectChanges();

                ApplyIsEnabled = false;
            }
        }

        public void NotifyAttributeChanged(int lCookie, string bstrAttribName, object vAttribValue, object pIUnkParam)
        {
            // does nothing
        }

        /// <summary>
        /// Matches the callback's cookie to the pending upper or lower read, stores the value,
        /// unboxed as double, in the matching proxy and clears that cookie.
        /// </summary>
        public void NotifyValueChanged(int lCookie, object vPar, ulong dwlTime, object pIUnkParam)
        {
            if (lCookie == udlCookie)
            {
                minimumDetectorLimit.SetValue((double)vPar);
                udlCookie = 0;
            }
            if (lCookie == ldlCookie)
            {
                maximumDetectorLimit.SetValue((double)vPar);
                ldlCookie = 0;
            }
        }

        public string ChannelId { get; set; }
    }
}
