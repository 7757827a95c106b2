/*
 * Collects single-target detections for one echosounder channel, keeps a rolling list of them plus
 * a half-dB histogram of compensated TS, and publishes both as parameters. On start it opens one
 * processed-data subscription, TSDetectionWBT for channels whose ID contains WBT and TSDetection
 * for the rest, built from the detection settings, layer type and range. Later setting changes go
 * as correction strings to whichever subscription is open. NotifyDataChanged parses each ping's
 * buffer, appends its targets tagged with the current ping number, updates the histogram and
 * prunes old entries. Ping numbers come from the echogram and are forwarded to an integration
 * client, whose new-start callback shrinks or rebuilds the histogram.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using Lornevia.CommonAndInterfaces.Utility;
using Lornevia.CommonAndInterfaces.Utility.Parameter.Provider;
using Lornevia.CommonAndInterfaces.Utility.Logging;
using Lornevia.CommonAndInterfaces.Interop.StatusMessageManagement;
using Lornevia.CommonAndInterfaces.Interop.Parameter2;
using Lornevia.CommonAndInterfaces.Interop.ProcessingManagement;
using Lornevia.CommonAndInterfaces.Interop.PersistState;
using Lornevia.CommonAndInterfaces.ManagedInterfaces;

namespace Lornevia.EchoSounderViews.WpfEchogram
{
    /// <summary>
    /// Acts as a parameter provider, a processed-data subscriber, an echogram parameter subscriber
    /// and a persist-state component at once. Each role is tied together by the cookies stored in
    /// the fields below, which route incoming callbacks.
    /// </summary>
    public class BackgroundLayer : ParameterProviderComponent, IBaseRegion, IProcessedDataSubscriber, Lornevia.CommonAndInterfaces.Interop.Parameter2.IParameterSubscriber2, IPersistStateDN
    {
        string _layerType;
        private IProcessedDataPublisher processingMgr;
        /// <summary>
        /// Targets in arrival order, so ping numbers never decrease along the list. It is shared
        /// between processing callbacks and integration callbacks, and every change to it is made
        /// under lock(targetList).
        /// </summary>
        List<SingleTarget> targetList = new List<SingleTarget>();
        private string channelID;
        private Lornevia.CommonAndInterfaces.Interop.Parameter2.IParameterProviderDN _echogram;
        DoubleParameter minTSValue = new DoubleParameter();
        DoubleParameter minEchoLength = new DoubleParameter();
        DoubleParameter maxEchoLength = new DoubleParameter();
        DoubleParameter maxGainCompensation = new DoubleParameter();
        DoubleParameter maxPhaseDeviation = new DoubleParameter();
        DoubleParameter minEchoSpacing = new DoubleParameter();
        /// <summary>
        /// Has 201 entries. Indices 0 to 199 are half-dB TS bins, and index 200 holds the total
        /// number of targets counted in the histogram.
        /// </summary>
        IntArrayParameter echoDistribution = new IntArrayParameter();
        /// <summary>
        /// Flat per-ping array. Element 0 is the target count, followed by six values per target.
        /// </summary>
        DoubleArrayParameter currentTargets = new DoubleArrayParameter();

        DoubleParameter lowerLimit = new DoubleParameter();
        DoubleParameter upperLimit = new DoubleParameter();
        DoubleParameter resolution = new DoubleParameter();
        DoubleParameter maxPercentage = new DoubleParameter();
        IntParameter histogramMode = new IntParameter();
        ByteArrayParameter wbtTargets = new ByteArrayParameter();
        DoubleParameter viewRatio = new DoubleParameter();

        private IntegrationControlClient integrationClient;
        /// <summary>
        /// Sent as Range, with two decimals, when a subscription opens. SetRange replaces it.
        /// </summary>
        private double _range = 1000;
        private double _rangeStart;
        /// <summary>
        /// Zero means the plain TSDetection subscription is closed. Every close path resets it to
        /// zero.
        /// </summary>
        private int _singleTargetCookie;
        private int currentPing;
        private int cpingCookie;
        /// <summary>
        /// Ping number from which the histogram currently counts. It is compared with each new
        /// start from the integration client.
        /// </summary>
        private int firstPing;
        private int fpingCookie;
        /// <summary>
        /// Position in targetList of the first target still counted in the histogram. Pruning can
        /// drive it below zero; ReduceDistribution clamps it back to zero.
        /// </summary>
        private int targetListIndex;
        /// <summary>
        /// Number of targets currently in the histogram, mirrored into echoDistribution[200].
        /// </summary>
        private int targetCount;
        /// <summary>
        /// Zero means the WBT subscription is closed. ActivateSubscriptionWBT uses a positive value
        /// to skip reopening.
        /// </summary>
        private int _singleTargetExCookie;


        /// <summary>
        /// Sets LayerType before any subscription is open, so the setter only stores it and sends
        /// no correction.
        /// </summary>
        public BackgroundLayer(string channel)
        {
            channelID = channel;
            InitializeParameters();
            ComponentName = "BackgroundLayer";
            LayerType = "Surface";

            integrationClient = new IntegrationControlClient();

            ParameterAcquisition += new ParameterAcquisitionEventHandler(BackgroundLayer_ParameterAcquisition);
            ParameterChanging += new ParameterChangingEventHandler(BackgroundLayer_ParameterChanging);
        }
        /// <summary>
        /// Answers TargetData with the live targetList reference, not a copy. That is the same
        /// object NotifyDataChanged and the distribution methods change under lock(targetList). Any
        /// other name is reported as unknown.
        /// </summary>
        void BackgroundLayer_ParameterAcquisition(object sender, Lornevia.CommonAndInterfaces.Utility.Parameter.Provider.ParameterAcquisitionEventArgs args)
        {
            if (args.Name == "TargetData")
            {
                args.Value = targetList;
                args.Result = Lornevia.CommonAndInterfaces.ManagedInterfaces.Constants.EK_PARM_RESULT_STATUS.EK_PARM_RESULT_STATUS_OK;
                return;
            }
            args.Result = Lornevia.CommonAndInterfaces.ManagedInterfaces.Constants.EK_PARM_RESULT_STATUS.EK_PARM_RESULT_STATUS_PARM_UNKNOWN;
        }
        /// <summary>
        /// Accepts EnableTSDetectionWBT and leaves the result untouched for every other name.
        /// </summary>
        void BackgroundLayer_ParameterChanging(object sender, Lornevia.CommonAndInterfaces.Utility.Parameter.Provider.ParameterChangingEventArgs args)
        {
            if (args.Name == "EnableTSDetectionWBT")
            {
                args.Result = Lornevia.CommonAndInterfaces.ManagedInterfaces.Constants.EK_PARM_RESULT_STATUS.EK_PARM_RESULT_STATUS_OK;
            }
        }
        /// <summary>
        /// A change to TSLowerLimit is mirrored into MinTSValue, and MinTSValue is what gets sent
        /// to detection, so the histogram's lower limit also sets the detection threshold. Any
        /// other change is passed on by name.
        /// </summary>
        void ViewLayer_ParameterChanged(object sender, Lornevia.CommonAndInterfaces.Utility.Parameter.Provider.ParameterChangedEventArgs args)
        {
            if (args.Name == lowerLimit.Name)
            {
                minTSValue.Set((double)lowerLimit);
                InternalParameterChanged(minTSValue.Name, minTSValue.Value);
            }
            else
                InternalParameterChanged(args.Name, args.Value);
        }

        /// <summary>
        /// Subscribes to the echogram's CurrentPingNumber and FirstPingInView. On each successful
        /// subscribe it immediately feeds the returned initial value through NotifyValueChanged, so
        /// currentPing is set before the first data ping arrives. A null echogram skips the
        /// subscriptions but is still handed to the integration client.
        /// </summary>
        public void AddEchogram(IParameterProviderDN echogram)
        {
            _echogram = echogram;
            if (echogram != null)
            {
                // Starts negative so that a call which does not report success counts as a failure
                // below.
                int result = -20;
                object parameterValue = null;
                echogram.SubscribeEx1_r("CurrentPingNumber", this, out cpingCookie, out parameterValue, out result);
                if (result >= Constants.S_OK)
                {
                    this.NotifyValueChanged(cpingCookie, parameterValue, 0, null);
                }
                parameterValue = null;
                echogram.SubscribeEx1_r("FirstPingInView", this, out fpingCookie, out parameterValue, out result);
                if (result >= Constants.S_OK)
                {
                    this.NotifyValueChanged(fpingCookie, parameterValue, 0, null);
                }
            }

            if (integrationClient != null)
            {
                integrationClient.AddEchogram(echogram);
            }
        }

        #region Implement ParameterProviderComponent

        protected override bool OnAcquireServices()
        {
            // Only a processing manager that also implements IProcessedDataPublisher is kept.
            // Otherwise the field stays null and OnStart opens no subscription.
            processingMgr = LocateService<Lornevia.CommonAndInterfaces.Interop.ProcessingManagement.IProcessingManager>() as Lornevia.CommonAndInterfaces.Interop.ProcessingManagement.IProcessedDataPublisher;
            ParameterChanged += new ParameterChangedEventHandler(ViewLayer_ParameterChanged);

            if (integrationClient != null)
            {
                integrationClient.AcquireServices(Integrator);
                // This callback drives ReduceDistribution and RefreshDistribution, and
                // OnReleaseServices detaches it again.
                integrationClient.OnNewCalculateStart += new IntegrationControlClient.NewCalculateStart(integrationClient_OnNewCalculateStart);
            }
            return true;
        }

        protected override bool OnStart()
        {
            if (processingMgr != null)
            {
                // Matching is case-insensitive: a channel ID containing wbt in any case gets the
                // WBT subscription and never the plain one.
                if (channelID.ToUpper().Contains("WBT"))
                {
                    ActivateSubscriptionWBT();
                }
                else
                {
                    ActivateTSDetection();
                }
            }
            return true;
        }

        protected override bool OnStop()
        {
            if (processingMgr != null)
            {
                // The plain subscription is closed only if it was opened. CloseSubscriptionWBT
                // makes the same check for its own cookie.
                if (_singleTargetCookie != 0)
                {
                    processingMgr.CloseDataSubscription(_singleTargetCookie);
                    _singleTargetCookie = 0;
                }

                CloseSubscriptionWBT();
            }
            if (_echogram != null)
            {
                int result = -20;
                // Close results are not checked. The cookies are reset either way, so a later
                // AddEchogram starts fresh.
                _echogram.CloseSubscriptionEx_r("CurrentPingNumber", cpingCookie, out result);
                cpingCookie = 0;
                _echogram.CloseSubscriptionEx_r("FirstPingInView", fpingCookie, out result);
                fpingCookie = 0;
            }
            return true;
        }

        protected override bool OnReleaseServices()
        {
            CleanupParameters();
            // Removal with a new delegate works because delegates compare equal by target object
            // and method.
            ParameterChanged -= new ParameterChangedEventHandler(ViewLayer_ParameterChanged);
            if (integrationClient != null)
            {
                integrationClient.ReleaseServices();
                integrationClient.OnNewCalculateStart -= new IntegrationControlClient.NewCalculateStart(integrationClient_OnNewCalculateStart);
            }
            processingMgr = null;
            _echogram = null;

            return true;
        }
        #endregion

        #region Parameters

        void InitializeParameters()
        {
            // Registers the six detection settings sent in every subscription string, then the
            // histogram display settings and the published data arrays.
            Add(minTSValue.Initialize("MinTSValue", "Minimum target to be accepted", -50, -100, 0, -50));
            Add(minEchoLength.Initialize("MinEchoLength", "Minimum length of a target", 0.8, 0.0, 5, 0.8));
            Add(maxEchoLength.Initialize("MaxEchoLength", "Maximum length of a target", 1.8, 0.0, 5, 1.8));
            Add(maxGainCompensation.Initialize("MaxGainCompensation", "Maximum compensation (one way)", 6, 0, 6, 6));
            Add(maxPhaseDeviation.Initialize("MaxPhaseDeviation", "Maximum phase variation to accept a target", 20, 0, 20, 20));
            Add(minEchoSpacing.Initialize("MinSpacing", "Minimum spacing between targets", 0, 0, 5, 0));
            // 201 slots: 200 bins plus the running total at index 200.
            Add(echoDistribution.Initialize("EchoDistribution", "Size distribution of detected targets", new int[201]));
            // Starts with one element, meaning a ping with zero targets.
            Add(currentTargets.Initialize("SingleTargets", "Detected targets in the last ping", new double[1]));
            Add(lowerLimit.Initialize("TSLowerLimit", "Lower limit for histogram display", -46.0, -60.0, 0.0, -46));
            Add(upperLimit.Initialize("TSUpperLimit", "Upper limit for histogram display", -22.0, -60.0, 0.0, -22));
            Add(resolution.Initialize("TSHistogramResolution", "Width of each bar in histogram", 1.5, 0.5, 6.0, 1.5));
            Add(maxPercentage.Initialize("TSHistogramPercent", "Histogram Y-scale maximum", 40.0, 10.0, 100.0, 40.0));
            Add(histogramMode.Initialize("HistogramMode", "Data displayed in dB(0) or length, cm(1)", 1, 0, 2, 1));
            Add(wbtTargets.Initialize("TSDetectionWBT", "Detected targets in the last ping with new WBT version", new byte[1]));
            Add(viewRatio.Initialize("ViewRatio", "Portion of display used in histogram", 0.25, 0.1, 2, 1.0));
        }

        /// <summary>
        /// Turns one changed detection setting into a single correction with two decimals,
        /// invariant culture. For example, MinEchoLength 0.8 becomes MinEchoLength=0.80. Names
        /// outside the six detection settings send nothing.
        /// </summary>
        void InternalParameterChanged(string argsName, object argsValue)
        {
            string correction;
            if (argsName == minTSValue.Name)
            {
                correction = "MinTSValue=" + ((double)argsValue).ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                ChangeSingleTargetSubscription(correction);
            }
            else if (argsName == minEchoLength.Name)
            {
                correction = "MinEchoLength=" + ((double)argsValue).ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                ChangeSingleTargetSubscription(correction);
            }
            else if (argsName == maxEchoLength.Name)
            {
                correction = "MaxEchoLength=" + ((double)argsValue).ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                ChangeSingleTargetSubscription(correction);
            }
            else if (argsName == maxGainCompensation.Name)
            {
                correction = "MaxGainCompensation=" + ((double)argsValue).ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                ChangeSingleTargetSubscription(correction);
            }
            else if (argsName == maxPhaseDeviation.Name)
            {
                correction = "MaxPhaseDeviation=" + ((double)argsValue).ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                ChangeSingleTargetSubscription(correction);
            }
            else if (argsName == minEchoSpacing.Name)
            {
                correction = "MinSpacing=" + ((double)argsValue).ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                ChangeSingleTargetSubscription(correction);
            }
        }

        /// <summary>
        /// Sends the same correction to the plain and the WBT subscription, each only if open. A
        /// failure on one is logged and does not stop the other. With no processing manager it does
        /// nothing.
        /// </summary>
        void ChangeSingleTargetSubscription(string correction)
        {
            if (processingMgr != null)
            {
                if (_singleTargetCookie != 0)
                {
                    try
                    {
                        processingMgr.ChangeDataSubscription(_singleTargetCookie, correction);
                    }
                    catch (Exception e)
                    {
                        MsgLog.LogMaintenanceMessage("Layer failed to update Single target detection: " + correction + ". " + e.Message);
                    }
                }
                if (_singleTargetExCookie != 0)
                {
                    try
                    {
                        processingMgr.ChangeDataSubscription(_singleTargetExCookie, correction);
                    }
                    catch (Exception e)
                    {
                        MsgLog.LogMaintenanceMessage("Layer failed to update Single target detection(WBT version): " + correction + ". " + e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the full subscription string. With defaults it reads
        /// TSDetection,ChannelID=&lt;channel&gt;,LayerType=Surface,Range=1000.00,RangeStart=0.00,
        /// then the six detection settings. COM and argument failures are logged and leave the
        /// cookie at zero; other exceptions propagate.
        /// </summary>
        void ActivateTSDetection()
        {
            string subscription = "TSDetection";
            subscription += ",ChannelID=" + channelID;
            subscription += ",LayerType=" + LayerType;
            subscription += ",Range=" + _range.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            subscription += ",RangeStart=" + _rangeStart.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            subscription += "," + GetTSParameterString();
            try
            {
                processingMgr.OpenSubscription(subscription, this, ref _singleTargetCookie);
            }
            catch (COMException)
            {
                MsgLog.LogMaintenanceMessage("Background layer failed to subcribe on " + subscription);
            }
            catch (ArgumentException)
            {
                MsgLog.LogMaintenanceMessage("Background layer failed to subcribe on " + subscription);
            }
        }

        /// <summary>
        /// Produces the comma-separated detection block, six name=value pairs with two decimals in
        /// invariant culture. With defaults it starts
        /// MinTSValue=-50.00,MinEchoLength=0.80,MaxEchoLength=1.80.
        /// </summary>
        internal string GetTSParameterString()
        {
            IFormatProvider format = System.Globalization.CultureInfo.InvariantCulture;
            string correction;
            correction = "MinTSValue=" + ((double)minTSValue).ToString("F2", format);
            correction += ",MinEchoLength=" + ((double)minEchoLength).ToString("F2", format);
            correction += ",MaxEchoLength=" + ((double)maxEchoLength).ToString("F2", format);
            correction += ",MaxGainCompensation=" + ((double)maxGainCompensation).ToString("F2", format);
            correction += ",MaxPhaseDeviation=" + ((double)maxPhaseDeviation).ToString("F2", format);
            correction += ",MinSpacing=" + ((double)minEchoSpacing).ToString("F2", format);
            return correction;
        }

        /// <summary>
        /// Opens the WBT subscription only once per open/close cycle. Unlike the plain version,
        /// only COM failures are caught and logged here.
        /// </summary>
        void ActivateSubscriptionWBT()
        {
            if (_singleTargetExCookie > 0)
            {
                return; // Activated already 
            }
            if (processingMgr != null)
            {
                string subscription = "TSDetectionWBT";
                subscription += ",ChannelID=" + channelID;
                subscription += ",LayerType=" + LayerType;
                subscription += ",Range=" + _range.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                subscription += ",RangeStart=" + _rangeStart.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                subscription += "," + GetTSParameterString();
                try
                {
                    processingMgr.OpenSubscription(subscription, this, ref _singleTargetExCookie);
                }
                catch (COMException)
                {
                    MsgLog.LogMaintenanceMessage("Background layer failed to subcribe on " + subscription);
                }
            }
        }

        /// <summary>
        /// Resets the cookie even when the processing manager is gone, so the next
        /// ActivateSubscriptionWBT call can open a fresh subscription.
        /// </summary>
        void CloseSubscriptionWBT()
        {
            if (_singleTargetExCookie == 0)
            {
                return; // Not activated 
            }
            if (processingMgr != null)
            {
                processingMgr.CloseDataSubscription(_singleTargetExCookie);
            }
            _singleTargetExCookie = 0;
        }

        #endregion
        #region Layer common properties

        /// <summary>
        /// Changing the type while either subscription is open sends LayerType=&lt;value&gt; as a
        /// correction. It also decides whether NotifyDataChanged shifts depths by the echogram's
        /// current depth.
        /// </summary>
        public string LayerType
        {
            get { return _layerType; }
            set
            {
                _layerType = value;
                // Update subscription
                if (_singleTargetCookie != 0 || _singleTargetExCookie != 0)
                {
                    string correction;
                    correction = "LayerType=" + _layerType;
                    ChangeSingleTargetSubscription(correction);
                }
            }
        }

        /// <summary>
        /// LayerType values the echogram sets from its own type; a Trawl echogram uses Pelagic.
        /// </summary>
        public static class BGLayerType
        {
            public const string Bottom = "Bottom";
            public const string Pelagic = "Pelagic";
        }
        #endregion

        #region IProcessedDataSubscr implemenation

        /// <summary>
        /// The cookie decides how the buffer is read: as StructTSData for the plain subscription,
        /// or as StructTSDataWBT for the WBT one. Both paths publish SingleTargets and update the
        /// histogram in the same way. The WBT path also republishes the raw bytes as
        /// TSDetectionWBT.
        /// </summary>
        public void NotifyDataChanged(int lCookie, int nBufLength, byte[] pBuf)
        {
            if (lCookie == _singleTargetCookie)
            {
                try
                {
                    StructTSData tsData = (StructTSData)Deserialize(pBuf, typeof(StructTSData));
                    int numberOfTargets = tsData.NoOfEchoTraces;
                    // Two targets give 13 doubles: the count, then depth, TSComp, TSUncomp,
                    // alongship angle, athwartship angle and sa for each target in turn.
                    double[] targetValues = new double[6 * numberOfTargets + 1];
                    targetValues[0] = numberOfTargets;
                    double centerDepth = 0.0;
                    if (LayerType == BGLayerType.Bottom)
                    {
                        // A Bottom layer requires the echogram to be an EchogramView. Any cast
                        // failure lands in the catch below and the ping is dropped.
                        centerDepth = ((EchogramView)_echogram).CurrentDepth;
                    }
                    if (numberOfTargets > 0)
                    {
                        lock (targetList)
                        {
                            targetCount += numberOfTargets;
                            int idx = 1;
                            for (int i = 0; i < numberOfTargets; i++)
                            {
                                // Half-dB bins counted down from 200. TSComp -40 gives 2 * -39.5 =
                                // -79, so bin 121. TSComp -0.5 gives 200 and 0 gives 201; both are
                                // out of range and not binned, and neither is anything from -100.5
                                // dB downward. The cast truncates toward zero.
                                int bin = 200 + (int)(2 * (tsData.EchoTraceElement[i].TSComp + 0.5));
                                if (bin >= 0 && bin < 200)
                                    echoDistribution[bin]++;
                                targetValues[idx++] = tsData.EchoTraceElement[i].Depth;
                                targetValues[idx++] = tsData.EchoTraceElement[i].TSComp;
                                targetValues[idx++] = tsData.EchoTraceElement[i].TSUncomp;
                                targetValues[idx++] = tsData.EchoTraceElement[i].AlongshipAngle;
                                targetValues[idx++] = tsData.EchoTraceElement[i].AthwartshipAngle;
                                targetValues[idx++] = tsData.EchoTraceElement[i].sa;
                                // Depth is shifted after the raw depth has gone into targetValues, so
                                // the published SingleTargets array keeps the unshifted depth
                                // while the stored list holds depth relative to the current bottom
                                // depth on a Bottom layer.
                                tsData.EchoTraceElement[i].Depth -= centerDepth;
                                targetList.Add(new SingleTarget(tsData.Time, currentPing, tsData.EchoTraceElement[i]));
                            }
                            // Index 200 carries the running total, including targets that fell
                            // outside the bins.
                            echoDistribution[200] = targetCount;

                            // Pruning starts only once the oldest target lags the current ping by
                            // more than 3600 pings, and then trims down to a 3000-ping lag. At
                            // ping 5000 with oldest ping 1300, entries below ping 2000 are
                            // removed. Histogram bins are not changed here.
                            if (targetList[0].Ping < currentPing - 3600)
                            {
                                // All data too old, clean 
                                while (targetList[0].Ping < currentPing - 3000)
                                {
                                    targetList.RemoveAt(0);
                                    // Keeps targetListIndex pointing at the same target after each
                                    // removal at the front. It may go negative.
                                    targetListIndex--;
                                }
                            }
                        }
                        echoDistribution.NotifyChanged();
                    }
                    // Published even with zero targets, so subscribers receive a count of 0 for an
                    // empty ping.
                    currentTargets.Update(targetValues);
                }
                catch (Exception e)
                {
                    MsgLog.LogDebugMessage("BackgroundLayer:Exception in NotifyDataChanged(single target) " + e.Message);
                }
            }
            else if (lCookie == _singleTargetExCookie)
            {
                try
                {
                    // The WBT layout is read with the same field names. Each element is copied
                    // into a StructEchoTrace below, because SingleTarget is built from that type.
                    StructTSDataWBT tsData = (StructTSDataWBT)Deserialize(pBuf, typeof(StructTSDataWBT));
                    int numberOfTargets = tsData.NoOfEchoTraces;
                    double[] targetValues = new double[6 * numberOfTargets + 1];
                    targetValues[0] = numberOfTargets;
                    double centerDepth = 0.0;
                    if (LayerType == BGLayerType.Bottom)
                    {
                        centerDepth = ((EchogramView)_echogram).CurrentDepth;
                    }

                    if (numberOfTargets > 0)
                    {
                        lock (targetList)
                        {
                            targetCount += numberOfTargets;
                            int idx = 1;
                            for (int i = 0; i < numberOfTargets; i++)
                            {
                                int bin = 200 + (int)(2 * (tsData.EchoTraceElement[i].TSComp + 0.5));
                                if (bin >= 0 && bin < 200)
                                    echoDistribution[bin]++;
                                targetValues[idx++] = tsData.EchoTraceElement[i].Depth;
                                targetValues[idx++] = tsData.EchoTraceElement[i].TSComp;
                                targetValues[idx++] = tsData.EchoTraceElement[i].TSUncomp;
                                targetValues[idx++] = tsData.EchoTraceElement[i].AlongshipAngle;
                                targetValues[idx++] = tsData.EchoTraceElement[i].AthwartshipAngle;
                                targetValues[idx++] = tsData.EchoTraceElement[i].sa;
                                // As in the plain path, the published array keeps raw depth while
                                // the stored target gets depth relative to the bottom on a Bottom
                                // layer.
                                tsData.EchoTraceElement[i].Depth -= centerDepth;
                                StructEchoTrace echoTrace = new StructEchoTrace();
                                echoTrace.Depth = tsData.EchoTraceElement[i].Depth;
                                echoTrace.TSComp = tsData.EchoTraceElement[i].TSComp;
                                echoTrace.TSUncomp = tsData.EchoTraceElement[i].TSUncomp;
                                echoTrace.AlongshipAngle = tsData.EchoTraceElement[i].AlongshipAngle;
                                echoTrace.AthwartshipAngle = tsData.EchoTraceElement[i].AthwartshipAngle;
                                echoTrace.sa = tsData.EchoTraceElement[i].sa;
                                targetList.Add(new SingleTarget(tsData.Time, currentPing, echoTrace));
                            }
                            echoDistribution[200] = targetCount;

                            // Same 3600/3000-ping pruning rule as the plain path.
                            if (targetList[0].Ping < currentPing - 3600)
                            {
                                // All data too old, clean 
                                while (targetList[0].Ping < currentPing - 3000)
                                {
                                    targetList.RemoveAt(0);
                                    targetListIndex--;
                                }
                            }
                        }
                        echoDistribution.NotifyChanged();
                    }
                    currentTargets.Update(targetValues);
                }
                catch (Exception e)
                {
                    MsgLog.LogDebugMessage("BackgroundLayer:Exception in NotifyDataChanged(single target WBT interpretation) " + e.Message);
                }
                // Runs in its own try, so the raw buffer is still published when parsing above
                // fails. Exactly nBufLength bytes are copied into a fresh array.
                try
                {
                    byte[] newBuf = new byte[nBufLength];
                    for (int i = 0; i < nBufLength; i++)
                    {
                        newBuf[i] = pBuf[i];
                    }
                    wbtTargets.Update(newBuf);
                }
                catch (Exception e)
                {
                    MsgLog.LogDebugMessage("BackgroundLayer:Exception in NotifyDataChanged(single target WBT) " + e.Message);
                }
            }
        }

        /// <summary>
        /// Marshals raw bytes into a struct of the given type. At most the struct size is copied; a
        /// shorter buffer leaves the trailing bytes zero. For example, a 60-byte buffer for a
        /// 100-byte struct zero-fills the last 40 bytes. The unmanaged block is freed in finally
        /// even if marshalling throws.
        /// </summary>
        private object Deserialize(byte[] rawdatas, Type anytype)
        {
            int rawsize = Marshal.SizeOf(anytype);
            byte[] data = new byte[rawsize];
            Array.Copy(rawdatas, data, Math.Min(rawsize, rawdatas.Length));
            IntPtr buffer = Marshal.AllocHGlobal(rawsize);
            try
            {
                Marshal.Copy(data, 0, buffer, rawsize);
                return Marshal.PtrToStructure(buffer, anytype);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        public void NotifyAttributeChanged(int lCookie, string bstrAttribName, object vAttribValue, object pIUnkParam)
        {
        }
        #endregion

        #region IParameterSubscriber2 implementation

        /// <summary>
        /// Routes by cookie. CurrentPingNumber sets currentPing, which tags new targets and drives
        /// pruning, and is passed on to the integration client. FirstPingInView goes only to the
        /// integration client. Unknown cookies are ignored, and cast failures are logged.
        /// </summary>
        public void NotifyValueChanged(int lCookie, object vPar, ulong dwlTime, object pIUnkParam)
        {
            try
            {
                if (lCookie == cpingCookie)
                {
                    currentPing = (int)vPar;
                    if (integrationClient != null)
                    {
                        integrationClient.CurrentPing(currentPing);
                    }
                    return;
                }
                else if (lCookie == fpingCookie)
                {
                    if (integrationClient != null)
                    {
                        integrationClient.FirstViewPing((int)vPar);
                    }
                    return;
                }
            }
            catch (Exception e)
            {
                MsgLog.LogDebugMessage("BackgroundLayer: exception in NotifyValueChanged, Cookie: " + lCookie.ToString() + ". " + e.Message);
                return;
            }
        }

        /// <summary>
        /// The integration client reports a new start ping. A later start only drops targets from
        /// the front of the counted range, which can be done step by step. An equal or earlier
        /// start may bring back targets no longer counted, so the histogram is rebuilt from the
        /// whole list.
        /// </summary>
        void integrationClient_OnNewCalculateStart(int start)
        {
            if (start > firstPing)
                ReduceDistribution(start); // Targets removed, no need for complete refresh of array
            else
                RefreshDistribution(start); // New targets added, distribution not valid 
        }

        /// <summary>
        /// Walks from targetListIndex and removes each target with a ping below start from its bin
        /// and from the total, stopping at the first target at or after start. It relies on the
        /// list being ordered by ping. With firstPing 100, start 150 and index at ping 100, only
        /// targets of pings 100 to 149 are subtracted.
        /// </summary>
        void ReduceDistribution(int start)
        {
            int i = 0;
            lock (targetList)
            {
                if (targetListIndex < 0)
                {
                    targetListIndex = 0;
                }
                i = targetListIndex;
                for (; i < targetList.Count; i++)
                {
                    if (targetList[i].Ping >= start)
                        break;
                    targetCount--;
                    int index = 200 + (int)(2 * (targetList[i].TSComp + 0.5));
                    if (index >= 0 && index < 200)
                        echoDistribution[index]--;
                }
                targetListIndex = i;
                firstPing = start;
                echoDistribution[200] = targetCount;
            }
            echoDistribution.NotifyChanged();
        }

        /// <summary>
        /// Clears bins 0 to 199, then recounts every target at or after start. Earlier targets only
        /// advance targetListIndex, so the index ends at the first counted target.
        /// </summary>
        void RefreshDistribution(int start)
        {
            int ii;
            lock (targetList)
            {
                targetListIndex = 0;
                targetCount = 0;
                for (ii = 0; ii < 200; ii++)
                {
                    echoDistribution[ii] = 0;
                }
                foreach (SingleTarget targ in targetList)
                {
                    if (targ.Ping < start)
                        targetListIndex++;
                    else
                    {
                        targetCount++;
                        int index = 200 + (int)(2 * (targ.TSComp + 0.5));
                        if (index >= 0 && index < 200)
                            echoDistribution[index]++;
                    }
                }
                firstPing = start;
                echoDistribution[200] = targetCount;
            }
            echoDistribution.NotifyChanged();
        }
        #endregion

        /// <summary>
        /// Stores range and start for later subscription strings and sends Range and RangeStart
        /// with two decimals to any open subscription. For example, 250 and 10 become
        /// Range=250.00,RangeStart=10.00.
        /// </summary>
        internal void SetRange(double range, double rangeStart)
        {

            _rangeStart = rangeStart;
            _range = range;
            string correction;
            correction = "Range=" + _range.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            correction += ",RangeStart=" + _rangeStart.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            ChangeSingleTargetSubscription(correction);
        }

        #region IPersistStateDN Members

        /// <summary>
        /// Restores settings from the state context, falling back to each current value. MinTSValue
        /// is read, then overwritten by TSLowerLimit, so the stored lower limit decides the
        /// detection threshold. The result is always reported as S_OK.
        /// </summary>
        public void LoadState_r(object pUnkStateContext, int persistStateFlag, object pIUnkClientsEnum, out int result)
        {
            result = Constants.S_OK;

            ParamStg cContext = new ParamStg(pUnkStateContext);
            if (cContext != null)
            {
                // Read before MinTSValue so the threshold can be copied from it at once.
                lowerLimit.Set(cContext.GetDoubleValue(lowerLimit.Name, lowerLimit));
                double oldValue = minTSValue;
                minTSValue.Set(cContext.GetDoubleValue(minTSValue.Name, minTSValue));
                minTSValue.Set((double)lowerLimit);
                // Detection settings are pushed to the running subscriptions only when the plain or
                // the WBT subscription is open and the value moved by more than 0.05, to avoid
                // redundant subscription changes.
                if ((_singleTargetCookie != 0 || _singleTargetExCookie != 0) && Math.Abs(oldValue - minTSValue) > 0.05)
                    InternalParameterChanged(minTSValue.Name, (double)minTSValue);

                oldValue = minEchoLength;
                minEchoLength.Set(cContext.GetDoubleValue(minEchoLength.Name, minEchoLength));
                if ((_singleTargetCookie != 0 || _singleTargetExCookie != 0) && Math.Abs(oldValue - minEchoLength) > 0.05)
                    InternalParameterChanged(minEchoLength.Name, (double)minEchoLength);
                oldValue = maxEchoLength;
                maxEchoLength.Set(cContext.GetDoubleValue(maxEchoLength.Name, maxEchoLength));
                if ((_singleTargetCookie != 0 || _singleTargetExCookie != 0) && Math.Abs(oldValue - maxEchoLength) > 0.05)
                    InternalParameterChanged(maxEchoLength.Name, (double)maxEchoLength);
                oldValue = maxGainCompensation;
                maxGainCompensation.Set(cContext.GetDoubleValue(maxGainCompensation.Name, maxGainCompensation));
                if ((_singleTargetCookie != 0 || _singleTargetExCookie != 0) && Math.Abs(oldValue - maxGainCompensation) > 0.05)
                    InternalParameterChanged(maxGainCompensation.Name, (double)maxGainCompensation);
                oldValue = maxPhaseDeviation;
                maxPhaseDeviation.Set(cContext.GetDoubleValue(maxPhaseDeviation.Name, maxPhaseDeviation));
                if ((_singleTargetCookie != 0 || _singleTargetExCookie != 0) && Math.Abs(oldValue - maxPhaseDeviation) > 0.05)
                    InternalParameterChanged(maxPhaseDeviation.Name, (double)maxPhaseDeviation);
                oldValue = minEchoSpacing;
                minEchoSpacing.Set(cContext.GetDoubleValue(minEchoSpacing.Name, minEchoSpacing));
                if ((_singleTargetCookie != 0 || _singleTargetExCookie != 0) && Math.Abs(oldValue - minEchoSpacing) > 0.05)
                    InternalParameterChanged(minEchoSpacing.Name, (double)minEchoSpacing);

                // Histogram display settings only change presentation and are never sent to a
                // subscription.
                lowerLimit.Set(cContext.GetDoubleValue(lowerLimit.Name, lowerLimit));
                upperLimit.Set(cContext.GetDoubleValue(upperLimit.Name, upperLimit));
                resolution.Set(cContext.GetDoubleValue(resolution.Name, resolution));
                maxPercentage.Set(cContext.GetDoubleValue(maxPercentage.Name, maxPercentage));
                histogramMode.Set(cContext.GetLongValue(histogramMode.Name, (int)histogramMode));
            }
        }

        /// <summary>
        /// Writes the six detection settings and the five histogram display settings under their
        /// parameter names. The result is always reported as S_OK.
        /// </summary>
        public void SaveState_r(object pUnkStateContext, int persistStateFlag, object pIUnkClientsEnum, out int result)
        {
            result = Constants.S_OK;
            ParamStg cContext = new ParamStg(pUnkStateContext);
            if (cContext != null)
            {
                cContext.SetDoubleValue(minTSValue.Name, minTSValue);
                cContext.SetDoubleValue(minEchoLength.Name, minEchoLength);
                cContext.SetDoubleValue(maxEchoLength.Name, maxEchoLength);
                cContext.SetDoubleValue(maxGainCompensation.Name, maxGainCompensation);
                cContext.SetDoubleValue(maxPhaseDeviation.Name, maxPhaseDeviation);
                cContext.SetDoubleValue(minEchoSpacing.Name, minEchoSpacing);

                cContext.SetDoubleValue(lowerLimit.Name, lowerLimit);
                cContext.SetDoubleValue(upperLimit.Name, upperLimit);
                cContext.SetDoubleValue(resolution.Name, resolution);
                cContext.SetDoubleValue(maxPercentage.Name, maxPercentage);
                cContext.SetLongValue(histogramMode.Name, (int)histogramMode);
            }
        }
        #endregion
    }
}
