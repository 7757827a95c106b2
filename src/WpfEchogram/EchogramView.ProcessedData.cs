/*
 * Turns processed echo sounder data into pings, screen columns and biomass figures, and handles
 * the view's parameter changes, zoom rectangle and shutdown. NotifyDataChanged tells messages
 * apart by cookie. Bottom data adds a new PingInfo under the next currentPingNumber, echo data
 * fills and integrates that same ping, and integration line data adds the distance sailed. For a
 * normal echogram the bottom message must therefore come first, or the echo data is dropped.
 * pingData, currentPingNumber, startPing and the biomass accumulators are shared by these paths
 * and by the handlers. ReleaseServices nulls processingMgr and backgroundLayer, so Stop can close
 * subscriptions and stop the layer only if it runs first.
 */
namespace Lornevia.EchoSounderViews.WpfEchogram
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
     using System.Windows.Threading;
    using System.Windows.Automation;
    using System.Windows.Automation.Peers;
    using System.Windows.Resources;
    using System.Drawing;
    using System.Collections.Generic;
    using System.Linq;

    using CommonAndInterfaces.Interop.ScreenManagement;
    using CommonAndInterfaces.Interop.ProcessingManagement;
    using CommonAndInterfaces.Interop.PaletteControl;
    using CommonAndInterfaces.Interop.Parameter2;
    using CommonAndInterfaces.Interop.PersistState;
    using CommonAndInterfaces.Interop.RemoteCommandManagement;
    using CommonAndInterfaces.Interop.EKDefinitions;
    using CommonAndInterfaces.Interop.ComponentManagement;
    using CommonAndInterfaces.Interop.GlobalDisplay;
    using CommonAndInterfaces.Interop.Parameter;

    using CommonAndInterfaces.Utility;
    using CommonAndInterfaces.Utility.Logging;
    using CommonAndInterfaces.Utility.Raw;
    using CommonAndInterfaces.Utility.Parameter.Provider;
    using CommonAndInterfaces.Utility.Parameter.User;

    using CommonAndInterfaces.ManagedInterfaces;

    using MenuManagement;

    public partial class EchogramView : System.Windows.Controls.UserControl, IComponentInfo,
                                        IComponentRunControl, IScreenWindow, IProcessedDataSubscriber,
                                        IParameterProviderDN, IPaletteObserver,
                                        IParameterSubscriber2, IEchogramView, IParameterProvider,
                                        System.ComponentModel.INotifyPropertyChanged, IHistoryProvider,
                                        IPersistStateDN, ILanguageUser, ISkinUser, IScreenOpacity, IOptionProvider,
                                        IDataSourceObserver2, IDataSourceObserver
    {
        /// <summary>
        /// Builds the channel's background layer and makes it the current layer. "Bottom" gives a
        /// Bottom layer, and "Pelagic" or "Trawl" give a Pelagic one; any other echogram type keeps
        /// the layer's default type. Saved state under the "BackgroundLayer" key is loaded before
        /// the layer gets services and range, and only when rootState exists. The layer is then
        /// added to enumObjects and set as the "Region" attribute.
        /// </summary>
        private void CreateBackgroundLayer()
        {
            int iError = 0;
            backgroundLayer = new BackgroundLayer(channelWindow.ChannelId);
            if (backgroundLayer != null)
            {
                if (echogramType == "Bottom")
                {
                    backgroundLayer.LayerType = BackgroundLayer.BGLayerType.Bottom;
                }
                if (echogramType == "Pelagic" || echogramType == "Trawl")
                {
                    backgroundLayer.LayerType = BackgroundLayer.BGLayerType.Pelagic;
                }
                if (rootState != null)
                {
                    backgroundLayer.LoadState_r(rootState.OpenKey("BackgroundLayer"), 0, null, out iError);
                }

                ((IComponentRunControl)backgroundLayer).AcquireServices(Integrator);
                backgroundLayer.AddEchogram(this);
                backgroundLayer.SetRange(range, rangeStart);
                enumObjects.Add(backgroundLayer);
                currentLayer = backgroundLayer;
                currentRegion.AddAttribute("Region", currentLayer);
            }
        }

        /// <summary>
        /// Pairs each of the twelve label and line fields into a VerticalLine and sizes them all
        /// from the view's current ActualWidth. WPF reports that width as 0 until the control has
        /// been laid out.
        /// </summary>
        private void InitVerticalLines()
        {
            verticalLines.Add(new VerticalLine(label1, line1));
            verticalLines.Add(new VerticalLine(label2, line2));
            verticalLines.Add(new VerticalLine(label3, line3));
            verticalLines.Add(new VerticalLine(label4, line4));
            verticalLines.Add(new VerticalLine(label5, line5));
            verticalLines.Add(new VerticalLine(label6, line6));
            verticalLines.Add(new VerticalLine(label7, line7));
            verticalLines.Add(new VerticalLine(label8, line8));
            verticalLines.Add(new VerticalLine(label9, line9));
            verticalLines.Add(new VerticalLine(label10, line10));
            verticalLines.Add(new VerticalLine(label11, line11));
            verticalLines.Add(new VerticalLine(label12, line12));
            foreach (VerticalLine vl in verticalLines)
            {
                vl.Initialize(this.ActualWidth, depthUnit);
            }
        }

        /// <summary>
        /// The new upper limit reaches upperBottomDetectorLimit only while the detector is active.
        /// A change made while it is off is not applied here, either now or later.
        /// </summary>
        private void BdUpperValueChangeEvent(object sender, ParameterProxy.ValueChangeEventArgs args)
        {
            if (bottomDetectorActive.Value > 0)
            {
                upperBottomDetectorLimit.Set(bdUpper.GetValue());
            }
        }

        /// <summary>
        /// The lower value also switches the detector. Above 0.1, for example 5.0, the limit is
        /// copied and the detector turned on. At 0.1 or below, for example 0.05, the detector is
        /// turned off and the stored lower limit keeps its old value. Both branches then report
        /// bottomDetectorActive as changed.
        /// </summary>
        private void bdLower_ValueChangeEvent(object sender, ParameterProxy.ValueChangeEventArgs args)
        {
            if (bdLower.GetValue() > 0.1)
            {
                lowerBottomDetectorLimit.Set(bdLower.GetValue());
                bottomDetectorActive.Set(1);
            }
            else
            {
                bottomDetectorActive.Set(0);
            }
            InternalParameterChanged(bottomDetectorActive.Name);
        }

        private void bdBackstep_ValueChangeEvent(object sender, ParameterProxy.ValueChangeEventArgs args)
        {
            bottomBackstep.Set(bdBackstep.GetValue());
        }

        /// <summary>
        /// Any distance source other than "None" selects distance-based integration. Nothing
        /// happens unless the selected mode differs from distanceIntegration. Switching off clears
        /// the flag and recalculates biomass before the restart. Switching on does not set the flag
        /// here and only calls RestartIntegration.
        /// </summary>
        private void distanceSource_ValueChangeEvent(object sender, ParameterProxy.ValueChangeEventArgs args)
        {
            bool newValue = args.parameterValue.ToString() != "None";
            if (distanceIntegration != newValue)
            {
                if (newValue == false)
                {
                    distanceIntegration = false;
                    RecalculateBiomass();
                }
                RestartIntegration(null);
            }
        }

        /// <summary>
        /// Each change rebuilds the depth item on the top bar. NameChanged handlers get the short
        /// name with any "Replay " prefix removed, and can replace the displayed name through
        /// ModifiedName. The channel label and tooltip are updated even when there is no window
        /// manager.
        /// </summary>
        private void channelShort_ValueChangeEvent(object sender, ParameterProxy.ValueChangeEventArgs args)
        {
            string name = channelShort.GetValue();
            if (windowManager != null)
            {
                string shortname = ChannelNameRemoveReplayString();

                if (NameChanged != null)
                {
                    NameChangeArgs nameArg = new NameChangeArgs();
                    nameArg.ShortName = shortname;
                    NameChanged(this, nameArg);
                    if (nameArg.ModifiedName != null)
                    {
                        name = nameArg.ModifiedName;
                    }
                }

                // For a channel id "X" the key is
                // "WindowManager/ModeControl/X/UpperEchogram/DisplayDepth".
                String key = "WindowManager/ModeControl/" + channelWindow.ChannelId + "/UpperEchogram/DisplayDepth";
                tvi = new TopValueItem("Depth " + name, "Depth", key, TopValueItem.ValueType.StringValue, TopValueItem.UnitType.Distance, false);
                if (languageManager != null && tvi != null)
                {
                    // The translated "Depth" word plus the name replaces the fixed "Depth " title
                    // whenever a language manager is present.
                    tvi.ForceTitleTranslate = languageManager.GetString("Channel", "Depth") + " " + name;
                }
                windowManager.TopBar.TopBarValues.RegisterItem(tvi);
            }
            ChannelLabel = name;
            ChannelTooltip = channelWindow.ChannelId;
        }

        /// <summary>
        /// Strips one leading "Replay " from the short channel name, for example "Replay 38 kHz"
        /// becomes "38 kHz". A null or empty name is returned as it is.
        /// </summary>
        private string ChannelNameRemoveReplayString()
        {
            string shortname = channelShort.GetValue();
            if (!string.IsNullOrEmpty(shortname) && shortname.StartsWith("Replay "))
            {
                shortname = shortname.Substring("Replay ".Length);
            }
            return shortname;
        }

        /// <summary>
        /// Stores a string annotation under the parameter's time stamp, tagged with the newest
        /// ping's time and number. A later annotation with the same time stamp replaces the earlier
        /// one. Null values, non-strings, a time of 0 or less, or no ping yet are ignored. Any
        /// exception, such as the current ping missing from pingData, is logged as an error and not
        /// thrown.
        /// </summary>
        private void annotationText_ValueChangeEvent(object sender, ParameterProxy.ValueChangeEventArgs args)
        {
            try
            {
                if (args.parameterValue == null)
                {
                    return;
                }
                if (args.parameterValue is string && args.parameterTime > 0 && currentPingNumber > 0)
                {
                    annotationList[args.parameterTime] = new AnnotationInfo(pingData[currentPingNumber].PingTime, currentPingNumber, (string)args.parameterValue);
                }
            }
            catch (Exception ex)
            {
                MsgLog.LogExMessage("EchogramView:Exception adding annotation string. " + ex.Message, ex, MessageType.Error, false);
            }
        }
        #region IComponentRunControl

        /// <summary>
        /// Undoes the run-time links in order: top bar item, parameter proxy set, data
        /// subscriptions, zoom rectangle, background layer and history client. Service references
        /// stay set for ReleaseServices, and the method returns true.
        /// </summary>
        bool IComponentRunControl.Stop()
        {
            if (windowManager != null)
            {
                if (tvi != null)
                {
                    windowManager.TopBar.TopBarValues.UnRegisterItem(tvi);
                }
                tvi = null;
            }

            // The proxy set is unsubscribed and dropped only when it still holds parameters;
            // otherwise it is left in place.
            if (paramSet != null && paramSet.Parameters != null)
            {
                paramSet.Unsubscribe();
                paramSet.Terminate();
                paramSet = null;
            }

            CloseDataSubscriptions();

            zoomRectangle.Terminate();
            if (backgroundLayer != null)
            {
                ((IComponentRunControl)backgroundLayer).Stop();
            }

            if (historyStorer != null)
            {
                historyStorer.RemoveClient(this);
            }
            return true;
        }

        /// <summary>
        /// Zero marks a cookie as not open, so each open subscription is closed once and reset. A
        /// second call, or a call with no processing manager, closes nothing.
        /// </summary>
        private void CloseDataSubscriptions()
        {
            if (processingMgr != null)
            {
                if (integrationLineCookie != 0)
                {
                    processingMgr.CloseDataSubscription(integrationLineCookie);
                    integrationLineCookie = 0;
                }
                if (echoCookie != 0)
                {
                    processingMgr.CloseDataSubscription(echoCookie);
                    echoCookie = 0;
                }

                if (bottomCookie != 0)
                {
                    processingMgr.CloseDataSubscription(bottomCookie);
                    bottomCookie = 0;
                }
            }
        }

        /// <summary>
        /// unitChangeSubscription is shared by the distance and depth units and is cleared only
        /// after the depth unit closes it. The distance check must therefore run first, or the
        /// distance subscription would stay open. distanceUnit is nulled only inside its branch,
        /// while depthUnit is always nulled.
        /// </summary>
        bool IComponentRunControl.ReleaseServices()
        {
            if (unitChangeSubscription != null && distanceUnit != null)
            {
                distanceUnit.CloseSubscription(unitChangeSubscription);
                distanceUnit = null;
            }
            if (unitChangeSubscription != null && depthUnit != null)
            {
                depthUnit.CloseSubscription(unitChangeSubscription);
                unitChangeSubscription = null;
            }
            depthUnit = null;
            
            if(paletteManager != null)
            {
                paletteManager.Detach(this);
                paletteManager = null;
            }
            if (optionManager != null)
            {
                optionManager.UnRegisterOptionProvider(this);
                optionManager = null;
            }
            int iError;
            string sError;
            // Each parameter subscription is closed with the cookie it was opened with. The error
            // outputs are overwritten by each call and do not affect the result.
            range.CloseSubscription_r(rangeCookie, this, out iError, out sError);
            colorScaleMin.CloseSubscription_r(gainCookie, this, out iError, out sError);
            rangeStart.CloseSubscription_r(rangeStartCookie, this, out iError, out sError);
            selectedTVG.CloseSubscription_r(selectedTVGCookie, this, out iError, out sError);
            ping2PingFilter.CloseSubscription_r(ping2pingCookie, this, out iError, out sError);
            userTVG.CloseSubscription_r(userTVGCookie, this, out iError, out sError);
            bottomTVG.CloseSubscription_r(bottomTVGCookie, this, out iError, out sError);
            echogramExpansion.CloseSubscription_r(expansionCookie, this, out iError, out sError);
            echogramCompression.CloseSubscription_r(compressionCookie, this, out iError, out sError);
            bottomGain.CloseSubscription_r(bottomGainCookie, this, out iError, out sError);

            // After the layer's own release, every service and window reference is dropped, so the
            // view holds none of them and returns true.
            paramProv.CleanupParameters();
            if (backgroundLayer != null)
            {
                ((IComponentRunControl)backgroundLayer).ReleaseServices();
            }
            if (languageManager != null)
            {
                languageManager.UnAdvice(this);
            }
            languageManager = null;
            backgroundLayer = null;
            channelWindow = null;
            processingMgr = null;
            Integrator = null;
            ConfigStg = null;
            parameterServer = null;
            return true;
        }
        #endregion IComponentRunControl

        #region Event handling

        /// <summary>
        /// Raised by the channel name handler with a NameChangeArgs. A handler can set ModifiedName
        /// to change the label that is shown.
        /// </summary>
        public event NameChangeEventHandler NameChanged;

        /// <summary>
        /// Converts the zoom rectangle's pixel edges into zoom parameters, rewriting an edge only
        /// if it moved more than 0.1 pixel since last time. A top move also recomputes zoomRange,
        /// because the range is measured from zoomRangeStart. When zoomPinned is 1, pings are
        /// stored as offsets from the newest ping. For example, ping 950 with currentPingNumber
        /// 1000 is stored as -50.
        /// </summary>
        private void zoomRectangle_OnZoomResized(ZoomRectangle zoom)
        {
            int eMatches = 0;
            bool isSet = false;
            bool isSetZoomStartPing = false;
            bool isStopPingEstimated = false;
            double zoomTop = Canvas.GetTop(zoom);
            if (Math.Abs(lastZoomTopPixel - zoomTop) > 0.1)
            {
                zoomRangeStart.Set(Pixel2Depth(zoomTop, 0, out eMatches));
                lastZoomTopPixel = zoomTop;
                isSetZoomStartPing = true;
                isSet = true;
            }
            double zoomBottom = zoomTop + zoom.ActualHeight;
            if (Math.Abs(lastZoomBottomPixel - zoomBottom) > 0.1 || isSetZoomStartPing)
            {
                zoomRange.Set(Pixel2Depth(zoomBottom, 0, out eMatches) - zoomRangeStart.Value);
                lastZoomBottomPixel = zoomBottom;
                isSet = true;
            }
            // The rectangle is anchored by its right edge. With width 800, a right offset of 50
            // and a rectangle width of 200, zoomRight is 750 and zoomLeft is 550.
            double zoomRight = this.ActualWidth - Canvas.GetRight(zoom);
            double zoomLeft = zoomRight - zoom.ActualWidth;
            if (Math.Abs(lastZoomStartPixel - zoomLeft) > 0.1)
            {
                int iPing;
                iPing = (int)Pixel2Ping(zoomLeft, 0, out eMatches);
                // A nonzero eMatches means Pixel2Ping did not find an exact ping for the edge.
                // That edge is then not stored, and the block below repositions the rectangle.
                if (eMatches != 0)
                {
                    isStopPingEstimated = true;
                }

                if (eMatches == 2 && zoomPinned.Value == 1 && currentPingNumber > 2)
                {
                    zoomStartPing.Set(Math.Min((int)startPing - (int)currentPingNumber, zoomStopPing.Value - zoomStartPing.Value));
                }

                if (!isStopPingEstimated)
                {
                    if (zoomPinned.Value == 1)
                    {
                        zoomStartPing.Set(iPing - (int)currentPingNumber);
                    }
                    else
                    {
                        zoomStartPing.Set(iPing);
                    }
                }
                lastZoomStartPixel = zoomLeft;
                isSet = true;
            }
            if (Math.Abs(lastZoomStopPixel - zoomRight) > 0.1)
            {
                int iPing;
                iPing = (int)Pixel2Ping(zoomRight, 0, out eMatches);
                if (eMatches != 0)
                {
                    isStopPingEstimated = true;
                }
                else
                {
                    if (zoomPinned.Value == 1)
                    {
                        zoomStopPing.Set(iPing - (int)currentPingNumber);
                    }
                    else
                    {
                        zoomStopPing.Set(iPing);
                    }
                }
                lastZoomStopPixel = zoomRight;
                isSet = true;
            }
            // Fallback placement when an edge ping was estimated. Unpinned, the stop is start +
            // 100. Pinned, the stop is capped at 0, and a start within 5 of it moves back 10. For
            // example, start -3 gives stop min(97, 0) = 0; since 0 <= 2, the start becomes -13.
            if (isStopPingEstimated)
            {
                if (zoomStartPing.Value == 0)
                {
                    zoomStartPing.Set(1);
                }
                if (zoomPinned.Value == 1)
                {
                    zoomStopPing.Set(Math.Min(100 + zoomStartPing.Value, 0));
                    if (zoomStopPing.Value <= zoomStartPing.Value + 5)
                    {
                        zoomStartPing.Set(zoomStartPing.Value - 10);
                    }
                }
                else
                {
                    zoomStopPing.Set(100 + zoomStartPing.Value);
                }

                int minPing = 0;
                if (zoomPinned.Value == 1)
                {
                    // Pinned offsets are counted from currentPingNumber + 1. With current 1000 and
                    // start -50, the start pixel comes from ping 951.
                    minPing = (int)currentPingNumber + 1;
                }
                double px = Ping2Pixel(minPing + zoomStartPing.Value, 0, out eMatches);
                // When the start ping cannot be placed but pings exist, the start is reset, and
                // the left edge goes 100 pixels in from the right border. An empty buffer gets the
                // same left edge.
                if (eMatches == 2 && pingData.Count > 0)
                {
                    if (zoomPinned.Value == 1)
                    {
                        zoomStartPing.Set(zoomStartPing.Value - zoomStopPing.Value);
                    }
                    else
                    {
                        zoomStartPing.Set((int)pingData.Keys[0]);
                    }
                    px = this.ActualWidth - 100.0;
                }
                else if (pingData.Count == 0)
                {
                    px = this.ActualWidth - 100.0;
                }

                double px2 = Ping2Pixel(minPing + zoomStopPing.Value, 0, out eMatches);
                // An estimated stop pixel is kept between px + 100 and the view width. An
                // unplaceable stop goes to the right border with a 100-ping span.
                if (eMatches == 1)
                {
                    px2 = Math.Min(Math.Max(px2, px + 100.0), this.ActualWidth);
                }
                else if (eMatches == 2)
                {
                    px2 = this.ActualWidth;
                    zoomStopPing.Set(100 + zoomStartPing.Value);
                }
                zoomRectangle.SetPosition(px, lastZoomTopPixel, px2, lastZoomBottomPixel);
            }
            if (isSet)
            {
                // The 1 then 0 pulse makes zoomChanged report a change on every resize, even
                // though its value settles back to 0.
                zoomChanged.Set(1);
                zoomChanged.Set(0);
            }
        }

        #endregion Event handling

        #region IScreenWindow Members

        public void SetWindowInfo(object pUnkWI)
        {
            // The as cast leaves channelWindow null for any object that is not an
            // IChannelWindowInfo.
            channelWindow = pUnkWI as IChannelWindowInfo;
        }

        public void GetWindowInfo(out object ppUnkWI)
        {
            ppUnkWI = channelWindow;
        }

        #endregion IScreenWindow Members

        #region IProcessedDataSubscriber Members

        /// <summary>
        /// Routes each processed data buffer by its cookie: echo, bottom or integration line. Any
        /// exception is logged at debug level and not passed back to the caller.
        /// </summary>
        public void NotifyDataChanged(int lCookie, int nBufLength, byte[] pBuf)
        {
            byte[] dbgbuffer;
            PingInfo pingInfo;
            StructEchogram structEcho;
            int pingWidth;
            try
            {
                if (lCookie == echoCookie)
                {
                    // Debug capture when debugFlag is 77: a three-byte header of cookie low byte,
                    // length high byte and length low byte, then the raw buffer. A length of 300
                    // gives bytes 1 and 44.
                    if (debugFlag == 77 && testFile != null)
                    {
                        dbgbuffer = new byte[3];
                        dbgbuffer[0] = (byte)lCookie;
                        dbgbuffer[1] = (byte)(nBufLength / 256);
                        dbgbuffer[2] = (byte)(nBufLength % 256);
                        testFile.Write(dbgbuffer, 0, 3);
                        testFile.Write(pBuf, 0, nBufLength);
                    }

                    pingInfo = null;
                    if (sonarEchogram)
                    {
                        // Sonar data arrives in chunks, and null comes back until a ping's last
                        // chunk is in.
                        pingInfo = HandleSonarEchogram(nBufLength, pBuf);
                    }
                    else
                    {
                        // Echo data is used only if a bottom message has already created the
                        // current ping.
                        if (!pingData.Keys.Contains(currentPingNumber))
                        {
                            return;
                        }
                        structEcho = (StructEchogram)RawSerializing.Deserialize(pBuf, typeof(StructEchogram));
                        pingInfo = pingData[currentPingNumber];
                        // On a time mismatch the samples are not stored, but the ping still goes
                        // on to scroll and integration below.
                        if (pingInfo.IsThisPing(structEcho.Time))
                        {
                            pingInfo.Range = range;
                            pingInfo.StartRange = rangeStart;
                            pingInfo.SetData(DATARESOLUTION, structEcho.EchogramElement);
                            pingInfo.SetPosition(longitudeProxy.GetValue(), latitudeProxy.GetValue());
                            pingInfo.PulseLength = pulseLength.GetValue();
                            // Integration may not start shallower than transducer depth plus heave
                            // plus 3.
                            pingInfo.MinIntegrationStart = transducerDepth.GetValue() + heave.GetValue() + 3.0;
                        }
                        else
                        {
                            MsgLog.LogDebugMessage("EchogramView:Ping time mismatch");
                        }
                    }

                    if (pingInfo == null)
                    {
                        return;
                    }

                    // FindScroll gives the number of screen columns this ping fills, and the
                    // running total is kept in accumulatedPingWidth. ViewUpdated runs on the UI
                    // thread at Input priority. The wait stops after one second, and the operation
                    // may still run later.
                    pingWidth = FindScroll(pingInfo.LogDistance, pingInfo.PingTime);
                    pingInfo.PingWidth = pingWidth;
                    accumulatedPingWidth += pingWidth;
                    queuedPingNumber = currentPingNumber;
                    if (pingWidth > 0)
                    {
                        var operation = Dispatcher.BeginInvoke(DispatcherPriority.Input,
                                                new DispatcherOperationCallback(delegate
                                                {
                                                    ViewUpdated();
                                                    return null;
                                                }), null);

                        var status = operation.Wait(new TimeSpan(0, 0, 1));
                        if (status == System.Windows.Threading.DispatcherOperationStatus.Pending)
                        {
                            MsgLog.LogDebugMessage("Waited 1 second for view update");
                        }
                    }

                    //Draw one line in the layers
                    historyPixel++;

                    // The integration threshold is the TVG20 colour scale minimum, truncated to a
                    // whole number.
                    int targetThreshold = (int)colorScaleMinTVG20.Value;
                    double gainTerm, absorptionTerm;
                    CalcGainParameters(out gainTerm, out absorptionTerm);

                    double startRange = rangeStart;

                    if (echogramType != "Bottom")
                    {
                        // Add three meter to allow missalignment of transducer.
                        startRange = Math.Max(3.0, rangeStart);
                    }

                    // Integration window example: with rangeStart 0 and range 100 on a Surface
                    // echogram with depth 80, start becomes 3 and stop 79.5. Pelagic and Trawl
                    // windows are not capped at the bottom.
                    double stopRange = rangeStart + range;

                    if (echogramType == "Bottom")
                    {
                        // Expect 0.5 meter or deeper detection error
                        stopRange = Math.Min(stopRange, -0.5);
                    }
                    if (echogramType == "Surface")
                    {
                        // Expect 0.5 meter or deeper detection error
                        stopRange = Math.Min(stopRange, pingData[(int)currentPingNumber].Depth - 0.5);
                    }

                    // Only pings with quality 0 are integrated, scaled by nmiFactor; other pings
                    // get a DeltaSa of 0.
                    if (pingData[(int)currentPingNumber].Quality == 0)
                    {
                        pingData[(int)currentPingNumber].DeltaSa = nmiFactor * pingData[(int)currentPingNumber].Integrate(startRange, stopRange, targetThreshold, selectedTVG, gainTerm, absorptionTerm);
                    }
                    else
                    {
                        pingData[(int)currentPingNumber].DeltaSa = 0.0;
                    }

                    UpdateBiomass();
                    // Return so that echo data never reaches the bottom or integration sections.
                    return;
                }

                if (lCookie == bottomCookie)
                {
                    if (debugFlag == 77 && testFile != null)
                    {
                        dbgbuffer = new byte[3];
                        dbgbuffer[0] = (byte)lCookie;
                        dbgbuffer[1] = (byte)(nBufLength / 256);
                        dbgbuffer[2] = (byte)(nBufLength % 256);
                        testFile.Write(dbgbuffer, 0, 3);
                        testFile.Write(pBuf, 0, nBufLength);
                    }

                    StructBottomDepth structBottom = (StructBottomDepth)RawSerializing.Deserialize(pBuf, typeof(StructBottomDepth));
                    // A 32-byte buffer gets quality 0, so that ping counts as good for integration
                    // and biomass.
                    if (nBufLength == 32)
                    {
                        structBottom.QualityFlag = 0;
                    }
                    PingInfo ping = new PingInfo(structBottom.Time, structBottom.BottomDepth, structBottom.QualityFlag);
                    ping.LogDistance = structBottom.VesselLogDistance;
                    ping.Reflectivity = structBottom.Reflectivity;
                    ping.TrawlDepth = trawlDepth;
                    displayDepth.Set(structBottom.BottomDepth);
                    // Each bottom message starts the next ping number for a normal echogram.
                    currentPingNumber = currentPingNumber + 1;
                    // At PingBufferLength the oldest ping is dropped and startPing is moved past
                    // it. For example, with keys 1 to 3600, ping 3601 removes key 1 and raises
                    // startPing to 2.
                    if (pingData.Count >= PingBufferLength)
                    {
                        pingData.RemoveAt(0);
                        if ((int)startPing < pingData.Keys[0])
                        {
                            startPing.Set((int)pingData.Keys[0]);
                        }
                    }
                    pingData.Add(currentPingNumber, ping);

                    if (autoRange.Value == true)
                    {
                        AutoRange(structBottom.BottomDepth);
                    }
                    if (autoRangeStart.Value == true)
                    {
                        AutoRangeStart(structBottom.BottomDepth);
                    }
                }

                if (lCookie == integrationLineCookie)
                {
                    try
                    {
                        if (debugFlag == 77 && testFile != null)
                        {
                            dbgbuffer = new byte[3];
                            dbgbuffer[0] = (byte)lCookie;
                            dbgbuffer[1] = (byte)(nBufLength / 256);
                            dbgbuffer[2] = (byte)(nBufLength % 256);
                            testFile.Write(dbgbuffer, 0, 3);
                            testFile.Write(pBuf, 0, nBufLength);
                        }

                        // Without any ping there is nothing to attach the distance to.
                        if (pingData.Count == 0)
                        {
                            return;
                        }

                        StructIntegrationData si = (StructIntegrationData)RawSerializing.Deserialize(pBuf, typeof(StructIntegrationData));

                        if (pingData[(int)currentPingNumber].DeltaDistance > 0.0 || pingData[(int)currentPingNumber].DeltaSa > 0.0)
                        {
                            // we already have Sa and distance for this ping from a previous integration.
                            if (debugFlag.Value > 0)
                            {
                                MsgLog.LogDebugMessage("Ping received again: PingNo:" + currentPingNumber.ToString() + " old Sa =" + pingData[(int)currentPingNumber].DeltaSa.ToString("F1") + " new = " + si.Sa.ToString() + "(" + si.Distance.ToString("F3") + ", " + pingData[(int)currentPingNumber].DeltaDistance.ToString("F3") + ")");
                            }
                            return;
                        }
                        // IntDistance holds the running total. For example, a previous total of
                        // 12.3 plus 0.05 stores 12.35.
                        pingData[(int)currentPingNumber].DeltaDistance = si.Distance;
                        lastIntDistance = lastIntDistance + si.Distance;
                        pingData[(int)currentPingNumber].IntDistance = lastIntDistance;

                        if (ViewDistance < 0.01 && distanceIntegration && (currentPingNumber - startPing.Value > 6))
                        {
                            // For some reason we have not had enough distance in the log to integrate for some time.
                            // Turn off distance based integration
                            distanceIntegration = false;
                            MsgLog.LogDebugMessage("EchogramView turned off distance based integration.");
                        }
                    }
                    catch (KeyNotFoundException)
                    {
                        int p0 = 0;
                        if (pingData.Count > 0)
                        {
                            p0 = (int)pingData.Keys[0];
                        }
                        MsgLog.LogDebugMessage("EchogramView:KNFException in NotifyDataChanged(I). Sp=" + ((int)startPing.GetValue()).ToString() + " pd=" + p0.ToString());
                        if ((int)startPing.GetValue() < p0)
                        {
                            startPing.Set(p0);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MsgLog.LogDebugMessage("EchogramView:Exception in NotifyDataChanged " + ex.Message);
            }
        }

        #endregion IProcessedDataSubscriber Members

        #region Echogram handling

        /// <summary>
        /// Returns how many screen columns this ping fills and calls SetPing once per column. On
        /// ping or distance-travelled axes, a counter gains 1 per ping and loses _pingCompression
        /// per column. With compression 2 the first pings give 1, 1, 0, 1, 0 columns, so after the
        /// first ping one column is drawn for every two pings.
        /// </summary>
        private int FindScroll(double distance, ulong time)
        {
            int count = 0;
            switch ((enumViewAxis)(int)horizontalAxis)
            {
                case enumViewAxis.axisPingNumber:
                case enumViewAxis.axisDistanceTravelled:
                    _nextCompressPing = _nextCompressPing + 1;
                    while (_nextCompressPing >= 0.0)
                    {
                        _nextCompressPing = _nextCompressPing - _pingCompression;
                        SetPing(currentPingNumber);
                        count++;
                    }
                    break;
                case enumViewAxis.axisDistance:
                    if (_nextDistanceLine <= distance)
                    {
                        // The first time this runs the next line is still 0, so it is started at
                        // the current distance; this makes the first ping draw exactly one column.
                        if (Math.Abs(_nextDistanceLine - 0.0) < Epsilon)
                        {
                            _nextDistanceLine = distance;
                        }
                        while (_nextDistanceLine <= distance)
                        {
                            SetPing(currentPingNumber);
                            _nextDistanceLine = _nextDistanceLine + _distanceInterval;
                            count++;
                        }
                    }
                    else
                    {
                        // If the distance has dropped more than 8 intervals below the next line,
                        // the grid restarts at the current distance with one column.
                        if (_nextDistanceLine > distance + 8 * _distanceInterval)
                        {
                            _nextDistanceLine = distance;
                            SetPing(currentPingNumber);
                            count++;
                        }
                    }
                    break;
                case enumViewAxis.axisTime:
                    if (_nextTimeLine <= time)
                    {
                        if (_nextTimeLine == 0)
                        {
                            // The first time line is rounded down to a whole FTSECOND. For
                            // example, 25,000,000 becomes 20,000,000.
                            _nextTimeLine = (time / FTSECOND) * FTSECOND;
                        }
                        while (_nextTimeLine <= time)
                        {
                            SetPing(currentPingNumber);
                            _nextTimeLine = _nextTimeLine + _timeInterval;
                            count++;
                        }
                    }
                    else
                    {
                        // A time jump back of more than 5 intervals restarts the grid one interval
                        // after the rounded current time and draws one column.
                        if (_nextTimeLine > time + 5 * _timeInterval)
                        {
                            _nextTimeLine = (time / FTSECOND) * FTSECOND + _timeInterval;
                            SetPing(currentPingNumber);
                            count++;
                        }
                    }
                    break;
                default:
                    count = 1;
                    SetPing(currentPingNumber);
                    break;
            }
            return count;
        }

        /// <summary>
        /// Builds sonar pings from chunks. A chunk with StartIndex 0 opens a new ping, capped at
        /// 1500 buffered pings. Later chunks extend the current ping, or give null if that ping is
        /// gone. The ping is returned only once StartIndex + AmplitudeValues reaches TotalValues;
        /// for example, start 600 with 400 values completes a total of 1000.
        /// </summary>
        private PingInfo HandleSonarEchogram(int nBufLength, byte[] pBuf)
        {
            StructTvgPowerAngle structTVG;
            structTVG = (StructTvgPowerAngle)RawSerializing.Deserialize(pBuf, typeof(StructTvgPowerAngle));
            PingInfo pingInfo;
            if (structTVG.StartIndex == 0)
            {
                pingInfo = new PingInfo(structTVG.Time, 0.0, 0);
                currentPingNumber = currentPingNumber + 1;
                if (pingData.Count >= 1500)
                {
                    pingData.RemoveAt(0);
                    if ((int)startPing < pingData.Keys[0])
                    {
                        startPing.Set((int)pingData.Keys[0]);
                    }
                }
                pingData.Add(currentPingNumber, pingInfo);

                // The range comes from sample count, interval and sound velocity, halved. For
                // example, 0.0001 × 1500 × 1000 / 2 = 75. A result of 0.01 or less falls back to
                // the set range.
                double newRange = sampleInterval.GetValue() * soundVelocity.GetValue() * structTVG.TotalValues / 2;
                if (newRange > 0.01)
                {
                    pingInfo.Range = newRange;
                }
                else
                {
                    pingInfo.Range = range;
                }
                pingInfo.StartRange = rangeStart;
                pingInfo.SetPosition(longitudeProxy.GetValue(), latitudeProxy.GetValue());
                pingInfo.PulseLength = pulseLength.GetValue();
                pingInfo.MinIntegrationStart = transducerDepth.GetValue() + heave.GetValue() + 3.0;
            }
            else
            {
                if (!pingData.Keys.Contains(currentPingNumber))
                {
                    return null;
                }
                pingInfo = pingData[currentPingNumber];
            }
            pingInfo.SetDataEx(structTVG.TotalValues, structTVG.SampleDataElement, structTVG.AmplitudeValues, (int)structTVG.StartIndex);
            if ((structTVG.StartIndex + structTVG.AmplitudeValues) < structTVG.TotalValues)
            {
                return null;
            }
            return pingInfo;
        }

        /// <summary>
        /// Quality 0 pings add DeltaSa × DeltaDistance and DeltaSa to the accumulators. Other pings
        /// publish 0 and leave the averages unchanged. In distance mode, Sa 100 over 0.02 and Sa
        /// 300 over 0.01 give 5, which divided by a ViewDistance of 0.03 is 166.7. In ping mode the
        /// result is the mean, 200. Both results are clamped at 0.
        /// </summary>
        private void UpdateBiomass()
        {
            if (pingData[(int)currentPingNumber].Quality == 0)
            {
                pingBiomass.SetValue(pingData[(int)currentPingNumber].DeltaSa, pingData[(int)currentPingNumber].PingTime);
                bioDistanceAccu = bioDistanceAccu + (pingData[(int)currentPingNumber].DeltaDistance * pingData[(int)currentPingNumber].DeltaSa);
                bioPingAccu = bioPingAccu + pingData[(int)currentPingNumber].DeltaSa;
                _integrationPoints = _integrationPoints + 1;
            }
            else
            {
                pingBiomass.SetValue(0.0, pingData[(int)currentPingNumber].PingTime);
            }

            if (distanceIntegration)
            {
                if (ViewDistance > 0.01)
                {
                    viewBiomass.Set(Math.Max(0.0, bioDistanceAccu) / ViewDistance);
                    // The error is cleared only when the bottom detector is active.
                    if (biomassError && bottomDetectorActive.Value == 1)
                    {
                        // Clear the error flag.
                        viewBiomass.SetAttribute("ErrorCondition", "OK");
                        biomassError = false;
                    }
                }
                else
                {
                    if (!biomassError)
                    {
                        // The missing-log error is raised once and only after more than 10 pings
                        // since startPing. Until then the biomass just shows 0.
                        if ((currentPingNumber - (int)startPing.GetValue()) > 10 && languageManager != null)
                        {
                            viewBiomass.SetAttribute("ErrorCondition", languageManager.GetString("BiomassError", "MissingLog"));
                            biomassError = true;
                        }
                    }
                    viewBiomass.Set(0.0);
                }
            }
            else
            {
                if (_integrationPoints > 0)
                {
                    viewBiomass.Set(Math.Max(0.0, bioPingAccu / _integrationPoints));
                }
                else
                {
                    viewBiomass.Set(0.0);
                }
            }
        }
        #endregion Echogram handling
    }
}
