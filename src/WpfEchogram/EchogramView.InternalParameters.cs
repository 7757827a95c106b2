/*
 * Reacts to changes of the view's own parameters by matching the changed name, then pushing new
 * settings into the processing manager's data subscriptions, adjusting dependent parameters, or
 * redrawing affected parts of the echogram. InternalParameterChanged is the single entry point,
 * and each branch handles one parameter name. CheckEchogramType and RedrawOtherViewBorders overlay
 * the other echogram's depth window as two border lines. The first recomputes typeMixFlag from the
 * pair of echogram types, and the second draws with that flag, so the flag is refreshed before
 * drawing. trawlInfo_OnNewMainDepth moves the echo subscription's start depth as the trawl depth
 * changes.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Concurrent;

using Lornevia.CommonAndInterfaces.Utility;
using Lornevia.CommonAndInterfaces.Interop.ProcessingManagement;
using Lornevia.CommonAndInterfaces.Interop.ScreenManagement;
using Lornevia.CommonAndInterfaces.Interop.GlobalDisplay;
using Lornevia.CommonAndInterfaces.Interop.Parameter2;
using Lornevia.CommonAndInterfaces.Interop.StatusMessageManagement;
using Lornevia.CommonAndInterfaces.Interop.Parameter;
using Lornevia.CommonAndInterfaces.Interop.PaletteControl;
using Lornevia.CommonAndInterfaces.Interop.PersistState;
using Lornevia.CommonAndInterfaces.ManagedInterfaces;
using Lornevia.CommonAndInterfaces.Utility.Logging;
using System.Windows.Threading;
using System.ComponentModel;
using Lornevia.CommonAndInterfaces.Interop.RemoteCommandManagement;

#endregion

namespace Lornevia.EchoSounderViews.WpfEchogram
{
    public partial class EchogramView : UserControl, IComponentInfo, IComponentRunControl, 
                                        IScreenWindow, IProcessedDataSubscriber, IParameterProviderDN, IPaletteObserver, IParameterSubscriber2, 
                                        IEchogramView, Lornevia.CommonAndInterfaces.Interop.Parameter.IParameterProvider,
                                        INotifyPropertyChanged, IHistoryProvider, IPersistStateDN, ILanguageUser, 
                                        ISkinUser, IScreenOpacity, IOptionProvider, IDataSourceObserver2, IDataSourceObserver
    {
        #region Private methods

        #region Other

        /// <summary>
        /// Compares parameterName against each parameter's Name in turn. The first match is handled
        /// and returns, so a name matching no branch does nothing.
        /// </summary>
        private void InternalParameterChanged(string parameterName)
        {
            // Each TVG family keeps its own stored minimum. A change is copied into the active
            // colorScaleMin only when selectedTVG belongs to that family (here "Sv" or "School").
            // Otherwise only the stored value changes.
            if (parameterName == colorScaleMinTVG20.Name)
            {
                if ((string)selectedTVG == "Sv" || (string)selectedTVG == "School")
                {
                    // SetEchogramMinPixel is called directly after the copy, so the echo
                    // subscription receives the new minimum within this call.
                    colorScaleMin.Set((double)colorScaleMinTVG20);
                    SetEchogramMinPixel();
                }
                return;
            }
            // The 40 log R family covers six TVG names; the branch logic is the same as the
            // Sv/School case above.
            if (parameterName == colorScaleMinTVG40.Name)
            {
                if ((string)selectedTVG == "TS" || (string)selectedTVG == "Sp" || (string)selectedTVG == "SpAndTS" || (string)selectedTVG == "Fish" || (string)selectedTVG == "Targets" || (string)selectedTVG == "TargetMix")
                {
                    colorScaleMin.Set((double)colorScaleMinTVG40);
                    SetEchogramMinPixel();
                }
                return;
            }
            if (parameterName == colorScaleMinNoTVG.Name)
            {
                if ((string)selectedTVG == "Pr" || (string)selectedTVG == "No")
                {
                    colorScaleMin.Set((double)colorScaleMinNoTVG);
                    SetEchogramMinPixel();
                }
                return;
            }
            if (parameterName == colorScaleMinUser.Name)
            {
                if ((string)selectedTVG == "User")
                {
                    colorScaleMin.Set((double)colorScaleMinUser);
                    SetEchogramMinPixel();
                }
                return;
            }

            // A direct change of the active minimum only needs to be pushed to the subscriptions.
            if (parameterName == colorScaleMin.Name)
            {
                SetEchogramMinPixel();
                return;
            }
            if (parameterName == echogramType.Name)
            {
                // The minimum of rangeStart is lowered to -100 before -6 is set, so the value
                // never lies below the limit in force at that moment.
                if ((string)echogramType == "Bottom")
                {
                    ClearEchogram();
                    rangeStart.MinValue = -100;
                    rangeStart.Set(-6);
                    range.Set(10);
                }
                else if ((string)echogramType == "Surface" || (string)echogramType == "Pelagic")
                {
					// The value is moved to 0 before the minimum is raised to 0. A start of -6
					// left over from Bottom therefore never sits below the new minimum.
					rangeStart.Set(0);
                    rangeStart.MinValue = 0;
                    range.Set(300);
                }
                else
                {
                    // Every other type, for example "Trawl", gets a minimum of -50, a start of -4
                    // and a range of 20.
                    rangeStart.MinValue = -50;
                    rangeStart.Set(-4);
                    range.Set(20);
                }

                // Auto range stays available only for "Surface" with _marketSegment "Scientific".
                // In every other case both auto flags are cleared first, then autoRangeStart is
                // locked and autoRange is marked disabled.
                if ((string)echogramType == "Surface" && _marketSegment == "Scientific")
                {
                    autoRange.SetAttribute("Enabled", 1);
                    autoRangeStart.Unlock();
                }
                else
                {
                    autoRange.Set(false);
                    autoRangeStart.Set(false);
                    autoRangeStart.Lock();
                    autoRange.SetAttribute("Enabled", 0);
                }


                // Only a current layer that is a BackgroundLayer learns the new type; any other
                // layer kind is left as is.
                BackgroundLayer bglayer = currentLayer as BackgroundLayer;
                if (bglayer != null)
                {
                    bglayer.LayerType = (string)echogramType;
                }

                if (channelWindow != null)
                {
                    channelWindow.RegisterOverlay(this, (int)OverlayId.EchogramBorderId);
                }


                // CheckEchogramType returns true only when the type-pair flag changed, so the
                // borders are redrawn only then.
                if (CheckEchogramType())
                {
                    RedrawOtherViewBorders();
                }
                if (echoCookie != 0 && processingMgr != null)
                {
                    // The echo subscription receives "Trawl" and "Pelagic" as "Surface". For
                    // example, "Trawl" gives "EchogramType=Surface", while "Bottom" gives
                    // "EchogramType=Bottom".
                    string s = "EchogramType=";
                    if ((string)echogramType == "Trawl" || (string)echogramType == "Pelagic")
                    {
                        s += "Surface";
                    }
                    else
                    {
                        s += (string)echogramType;
                    }

                    // A failed subscription change is only logged as a warning; the parameter
                    // values set above stay in effect.
                    try
                    {
                        processingMgr.ChangeDataSubscription(echoCookie, s);
                    }
                    catch (Exception e)
                    {
                        MsgLog.LogWarningMessage("Echogram failed to change subscription : " + s + ", " + e.Message);
                    }
                }

                if (integrationLineCookie != 0 && processingMgr != null)
                {
                    // The integration line maps only "Trawl" to "Pelagic". "Pelagic" and "Surface"
                    // pass through unchanged, so "Surface" gives "LayerType=Surface".
                    string s = "LayerType=";
                    if ((string)echogramType == "Trawl")
                    {
                        s += "Pelagic";
                    }
                    else
                    {
                        s += (string)echogramType;
                    }
                    try
                    {
                        processingMgr.ChangeDataSubscription(integrationLineCookie, s);
                    }
                    catch (Exception e)
                    {
                        MsgLog.LogWarningMessage("Echogram Integration failed to change subscription : " + s + ", " + e.Message);
                    }

                }

                return;
            }
            if (parameterName == bottomDetectorActive.Name)
            {
                // Without a processing manager or an active bottom subscription there is nothing
                // to reconfigure.
                if (null == processingMgr || 0 == bottomCookie)
                {
                    return;
                }
                // Only change on upper echo, lower is a dependent of upper...

                if (ComponentName == "LowerEchogram")
                {
                    return;
                }

                // Invariant culture with "F2" always gives a dot separator and two decimals; for
                // example, 0.5 becomes "0.50".
                IFormatProvider culture = System.Globalization.CultureInfo.InvariantCulture;
                if (1 == (int)bottomDetectorActive)
                {
                    // On activation, a lower limit below 0.1 is reset to its default before being
                    // sent. Activation therefore never sends the 0.0 that the inactive branch
                    // uses.
                    if (lowerBottomDetectorLimit < 0.1)
                    {
                        lowerBottomDetectorLimit.Set(lowerBottomDetectorLimit.DefaultValue);
                    }
                    processingMgr.ChangeDataSubscription(bottomCookie, "UpperDetectorLimit=" + ((double)upperBottomDetectorLimit).ToString("F2", culture) + ",LowerDetectorLimit=" + ((double)lowerBottomDetectorLimit).ToString("F2", culture));
                    object errorCondition;
                    int result;
                    string description;
                    // The biomass error is reset to "OK" only when the attribute read reports
                    // result 0 and a different value. biomassError is then cleared and integration
                    // restarts.
                    viewBiomass.GetAttribute_r("ErrorCondition", out errorCondition, out result, out description);
                    if (0 == result && (string)errorCondition != "OK")
                    {
                        viewBiomass.SetAttribute("ErrorCondition", "OK");
                    }
                    biomassError = false;
                    RestartIntegration(null);
                }
                else
                {
                    // Deactivation sends both limits as 0.0. Unlike the other subscription changes
                    // here, this call is not wrapped in a try block.
                    processingMgr.ChangeDataSubscription(bottomCookie, "UpperDetectorLimit=0.0,LowerDetectorLimit=0.0");
                }
                return;
            }
            if (parameterName == svThreshold.Name)
            {
                if (integrationLineCookie != 0 && processingMgr != null)
                {
                    // For example, an svThreshold of -70 is sent as "SvThreshold=-70.00".
                    string s = "SvThreshold=" + ((double)svThreshold).ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                    try
                    {
                        processingMgr.ChangeDataSubscription(integrationLineCookie, s);
                    }
                    catch (Exception e)
                    {
                        MsgLog.LogWarningMessage("Echogram failed to change subscription for integration line: " + s +", " +e.Message);
                    }
                }
                return;
            }
            if (parameterName == tickEnabled.Name)
            {
                // Whether ticks are being enabled or disabled, every existing tick is removed from
                // the view, the list is emptied, and the tick counter restarts at 0.
                foreach (TickMark tm in tickMarks)
                {
                    tm.Destroy(this);
                }
                tickMarks.Clear();
                lastTickmark = 0;

                return;
            }
            if (parameterName == otherViewDisplay.Name)
            {
                // Enabling acts only while otherView is null, so enabling again while connected
                // does nothing.
                if (otherViewDisplay.Value)
                {
                    if (otherView == null)
                    {
                        // Only the component named "UpperEchogram" can show the other view. Any
                        // other component switches the parameter back off and stops.
                        if (ComponentName == "UpperEchogram")
                        {
                            int unused;
                            object o;

                            // The lower view is taken from the channel window's overlays. Its
                            // RangeStart, Range and EchogramType are subscribed, and the three
                            // cookies are kept for closing later.
                            channelWindow.GetOverlays((int)Lornevia.CommonAndInterfaces.Interop.Parameter2.ParameterProviderType.Lower, out o);
                            otherView = (EchogramView)o;
                            otherView.SubscribeEx1_r("RangeStart", this, out upBorderCookie, out o, out unused);
                            otherView.SubscribeEx1_r("Range", this, out loBorderCookie, out o, out unused);
                            otherView.SubscribeEx1_r("EchogramType", this, out borderEchogramTypeCookie, out o, out unused);
                        }
                        else
                        {
                            otherViewDisplay.Set(false);
                            return;
                        }
                        // Both border lines are added to the canvas. CheckEchogramType runs before
                        // RedrawOtherViewBorders so that drawing uses the current typeMixFlag.
                        upperBorder = new ScrollLine();
                        upperBorder.SetColor("TrendColor06");
                        echogramCanvas.Children.Add(upperBorder);

                        lowerBorder = new ScrollLine();
                        lowerBorder.SetColor("TrendColor06");
                        echogramCanvas.Children.Add(lowerBorder);
                        CheckEchogramType();
                        RedrawOtherViewBorders();
                    }
                }
                else
                {
                    // Teardown removes the lines first, then closes each subscription and resets
                    // its cookie to 0 so it is not closed twice. otherView is cleared last because
                    // the closing calls need it.
                    if (lowerBorder != null)
                    {
                        lowerBorder.ClearPoints();
                        echogramCanvas.Children.Remove(lowerBorder);
                        lowerBorder = null;
                    }
                    if (upperBorder != null)
                    {
                        upperBorder.ClearPoints();
                        echogramCanvas.Children.Remove(upperBorder);
                        upperBorder = null;
                    }
                    if (upBorderCookie != 0)
                    {
                        int err;
                        otherView.CloseSubscriptionEx_r("RangeStart", upBorderCookie, out err);
                        upBorderCookie = 0;
                    }
                    if (loBorderCookie != 0)
                    {
                        int err;
                        otherView.CloseSubscriptionEx_r("Range", loBorderCookie, out err);
                        loBorderCookie = 0;
                    }
                    if (borderEchogramTypeCookie != 0)
                    {
                        int err;
                        otherView.CloseSubscriptionEx_r("EchogramType", borderEchogramTypeCookie, out err);
                        borderEchogramTypeCookie = 0;
                    }
                    otherView = null;
                }
                return;
            }

            if (parameterName == colorScaleDialog.Name)
            {
                // Acts as a trigger. A value of 1 opens ColourScaleForm with a storage key named
                // after this parameter, and the parameter is then set back to 0 whatever value
                // arrived.
                if (1 == (int)colorScaleDialog)
                {
                    ColourScaleForm colorScaleForm;
                    object o = null;
                    colorScaleDialog.GetAttribute("Storage", out o);
                    ParamStg paramStg = new ParamStg(o);
                    colorScaleForm = new ColourScaleForm();
                    // The form's storage is the sub key, named after colorScaleDialog, opened from
                    // the parameter's "Storage" attribute.
                    colorScaleForm.Initialize(Integrator, (IHierarchicalParameterStg)new ParamStg(paramStg.OpenKey(colorScaleDialog.Name)), this, channelWindow.ChannelId, ComponentName);
                    colorScaleForm.Show(null, false);

                }
                colorScaleDialog.Set(0);
                return;
            }
            if (parameterName == thresholdIndex.Name || parameterName == bottomLine.Name)
            {
                RedrawEchogram();
                return;
            }
            if (parameterName == showAnnotation.Name)
            {
                foreach (KeyValuePair<UInt64, AnnotationInfo> ai in annotationList)
                {
                    // Every stored annotation receives the new showAnnotation value as its
                    // visibility.
                    ai.Value.ChangeVisibility(this, (int)showAnnotation);
                }
                return;
            }
            if (parameterName == horizontalAxis.Name)
            {
                // Compression is recomputed before the redraw so that the redraw uses it.
                SetPingCompression();
                RedrawView();
                return;
            }
            if (parameterName == biomassScaleFactor.Name || parameterName == showBiomass.Name)
            {
                RedrawBiomassLine();
                return;
            }
            if (parameterName == pingSpan.Name)
            {
                SetPingCompression();
                // Compression is always recomputed, but the echogram is redrawn only when
                // horizontalAxis is 5.
                if ((int)horizontalAxis == 5)
                {
                    RedrawEchogram();
                }
                return;
            }
            if (parameterName == advanceSpeed.Name)
            {
                // advanceSpeed has an effect only when horizontalAxis is 8; other settings ignore
                // it.
                if ((int)horizontalAxis == 8)
                {
                    SetPingCompression();
                    RedrawView();
                }
                return;
            }
            if (parameterName == axisLabel.Name)
            {
                // && binds tighter than ||, so the condition means axisLabel 3, or axisLabel 1
                // together with horizontalAxis 3. For example, axisLabel 1 with horizontalAxis 4
                // gives false.
                if (3 == (int)axisLabel || 1 == (int)axisLabel && 3 == (int)horizontalAxis)
                {
                    axisLabelRelative.Set(true);
                }
                else
                {
                    axisLabelRelative.Set(false);
                }
                return;
            }

            if (parameterName == distanceSpan.Name)
            {
                // Distance per pixel is recomputed only once the view has a width above 0.5;
                // otherwise the previous interval is kept. For example, a span of 1000 over 500
                // pixels gives 2.
                if (this.ActualWidth > 0.5)
                    _distanceInterval = (double)distanceSpan / this.ActualWidth;
                if ((int)horizontalAxis == 3)
                    RedrawView();
                return;
            }
            if (parameterName == timeSpan.Name)
            {
                // Time per pixel is FTSECOND times timeSpan divided by the width, truncated to an
                // integer. For example, timeSpan 60 over 600 pixels gives FTSECOND/10.
                if (this.ActualWidth > 0.5)
                    _timeInterval = (UInt64)((UInt64)((long)FTSECOND * (int)timeSpan) / this.ActualWidth);
                if ((int)horizontalAxis == 4)
                    RedrawView();
                return;
            }
            if (parameterName == zoomPinned.Name)
            {
                // Pinning converts positive zoom pings by subtracting queuedPingNumber, and
                // unpinning adds it back. For example, with queuedPingNumber 1000, a start of 950
                // becomes -50 and later returns to 950.
                if (1 == (int)zoomPinned)
                {
                    if ((int)zoomStartPing > 0)
                    {
                        zoomStartPing.Set((int)zoomStartPing - (int)queuedPingNumber);
                    }
                    if ((int)zoomStopPing > 0)
                    {
                        zoomStopPing.Set((int)zoomStopPing - (int)queuedPingNumber);
                    }
                }
                else
                {
                    if ((int)zoomStartPing < 0)
                    {
                        zoomStartPing.Set((int)zoomStartPing + (int)queuedPingNumber);
                    }
                    if ((int)zoomStopPing <= 0)
                    {
                        zoomStopPing.Set((int)zoomStopPing + (int)queuedPingNumber);
                    }
                }

                return;
            }
            if (parameterName == upwardLooking.Name)
            {
                RedrawView();
                return;
            }
            if (parameterName == depthMarkerEnabled.Name)
            {
                // Showing the marker also repositions it from dmGrid2's current height; hiding
                // only changes visibility.
                if ((bool)depthMarkerEnabled)
                {
                    DmVisibility = System.Windows.Visibility.Visible;
                    SetDepthMarker(dmGrid2.ActualHeight);
                }
                else
                {
                    DmVisibility = System.Windows.Visibility.Hidden;
                }
                return;
            }
            if (parameterName == rangeScaleActive.Name || parameterName == rangeScaleNumber.Name)
            {
                // Both range scale parameters share one update of the vertical lines.
                UpdateVerticalLines(false);
                return;
            }
            if (parameterName == showTrawl.Name)
            {
                // trawlInfo may be null, in which case the setting has no effect here.
                if (trawlInfo != null)
                {
                    trawlInfo.ShowTrawl = (bool)showTrawl;
                }
            }
        }

        /// <summary>
        /// Triggered when/if TrawlInfo instances OnNewMainDepth event is called.
        /// </summary>
        private void trawlInfo_OnNewMainDepth(double depth)
        {
            // Changes of 0.1 or less are ignored. The test compares against the last accepted
            // depth, so slow drift builds up until it passes the threshold.
            if (Math.Abs(depth - trawlDepth) > 0.1)
            {
                trawlDepth = depth;
                if (echoCookie != 0 && processingMgr != null && (string)echogramType == "Trawl")
                {
                    IFormatProvider ci = System.Globalization.CultureInfo.InvariantCulture;
                    // The start is trawl depth plus rangeStart, clamped to at least 3. For
                    // example, 50 + (-4) gives "46.00", and 5 + (-4) gives "3.00".
                    string s = "RangeStart=" + Math.Max(3, trawlDepth + (double)rangeStart).ToString("F2", ci);
                    try
                    {
                        processingMgr.ChangeDataSubscription(echoCookie, s);
                    }
                    catch (Exception e)
                    {
                        MsgLog.LogWarningMessage("Echogram failed to change subscription : " + s + ", " + e.Message);
                    }
                }

            }
        }

        /// <summary>
        /// Reads the other view's EchogramType and treats "Surface" and "Pelagic" as equal. Equal
        /// types give 0, and each listed mismatched pair gives its own code. A pair matched by no
        /// branch leaves typeMixFlag unchanged. Returns true only when the flag differs from its
        /// value on entry; for example, other "Bottom" with this "Pelagic" gives 8.
        /// </summary>
        private bool CheckEchogramType()
        {
            if (otherView == null)
            {
                return false;
            }
            int unused;
            UInt32 oldTypeMixFlag = typeMixFlag;

            object obj;
            otherView.GetParameter_r("EchogramType", out obj, out unused);
            if ((string)obj == echogramType.Value || ((string)obj == "Surface" && echogramType.Value == "Pelagic") || ((string)obj == "Pelagic" && echogramType.Value == "Surface"))
            {
                typeMixFlag = 0;
            }
            else if ((((string)obj == "Bottom") && ((string)echogramType == "Surface" || (string)echogramType == "Pelagic")))
            {
                typeMixFlag = 8;
            }
            else if (((string)obj == "Surface" || (string)obj == "Pelagic") && (string)echogramType == "Bottom")
            {
                typeMixFlag = 32;
            }
            else if ((((string)obj == "Trawl") && ((string)echogramType == "Surface" || (string)echogramType == "Pelagic")))
            {
                typeMixFlag = 72;
            }
            else if (((string)obj == "Surface" || (string)obj == "Pelagic") && (string)echogramType == "Trawl")
            {
                typeMixFlag = 96;
            }
            else if ((string)obj == "Trawl" && (string)echogramType == "Bottom")
            {
                typeMixFlag = 128;
            }
            else if ((string)obj == "Bottom" && (string)echogramType == "Trawl")
            {
                typeMixFlag = 136;
            }

            return (oldTypeMixFlag != typeMixFlag);
        }

        private void RedrawOtherViewBorders()
        {
            if (!otherViewDisplay.Value) // In case timing was off and this is called just after turning off the otherView
            {
                return;
            }

            if (otherView == null)
            {
                return;
            }
            if (upperBorder == null || lowerBorder == null)
            {
                return;
            }
            // The borders are the other view's rangeStart and rangeStart plus range; for example,
            // -4 and 20 give -4 and 16. The lines are cleared before the early exits, so no pings
            // means no borders.
            upBorder = otherView.rangeStart.Value;
            loBorder = otherView.range.Value + upBorder;
            upperBorder.ClearPoints();
            lowerBorder.ClearPoints();

            if (displayedPings.Count == 0)
            {
                return;
            }
            // Waits at most one second for the ping list lock. On timeout the drawing is skipped
            // and the lines stay empty.
            if (!Monitor.TryEnter(displayedPings, 1000))
            {
                MsgLog.LogDebugMessage("Failed to enter lock in redraw other view border.");
                return;
            }

            try
            {
                int result;
                // x starts at the first displayed ping's pixel and moves one pixel per ping.
                // Points whose conversion reports a nonzero result are left out.
                double x = Ping2Pixel(displayedPings[0], 0, out result);
                // For the listed mixed-type codes each ping is converted separately. Otherwise
                // each border is a straight segment from the first ping's x to the view's right
                // edge.
                if (typeMixFlag == 8 || typeMixFlag == 32 || typeMixFlag == 72 || typeMixFlag == 96 || typeMixFlag == 128 || typeMixFlag == 136)
                {
                    foreach (Int64 ping in displayedPings)
                    {
                        Point upperPixelPoint = new Point(x, Depth2Pixel(upBorder, typeMixFlag, ping, out result));
                        if (result == 0)
                            upperBorder.AddPoint(upperPixelPoint);
                        Point lowerPixelPoint = new Point(x, Depth2Pixel(loBorder, typeMixFlag, ping, out result));
                        if (result == 0)
                            lowerBorder.AddPoint(lowerPixelPoint);

                        x++;
                    }
                }
                else
                {
                    Point upperPixelPoint = new Point(x, Depth2Pixel(upBorder, 0, 0, out result));
                    upperBorder.AddPoint(upperPixelPoint);
                    Point lowerPixelPoint = new Point(x, Depth2Pixel(loBorder, 0, 0, out result));
                    lowerBorder.AddPoint(lowerPixelPoint);

                    upperPixelPoint = new Point(this.ActualWidth, Depth2Pixel(upBorder, 0, 0, out result));
                    upperBorder.AddPoint(upperPixelPoint);
                    lowerPixelPoint = new Point(this.ActualWidth, Depth2Pixel(loBorder, 0, 0, out result));
                    lowerBorder.AddPoint(lowerPixelPoint);
                }
            }
            catch (Exception e)
            {
                MsgLog.LogDebugMessage("Exception in lock in redraw other view border. " + e.Message);
            }
            finally
            {
                // This line is reached only after TryEnter succeeded, so the lock is always held
                // here.
                Monitor.Exit(displayedPings);
            }
        }

        /// <summary>
        /// Sends colorScaleMin to the echo subscription and colorScaleMinTVG20 as the integration
        /// line's SvThreshold. Each call is guarded separately, so one failure does not stop the
        /// other.
        /// </summary>
        private void SetEchogramMinPixel()
        {
            // Check if subscriptions are active...
            if (echoCookie != 0 && processingMgr != null)
            {
                string s = "EchogramMinPixelValue=" + ((double)colorScaleMin).ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                try
                {
                    processingMgr.ChangeDataSubscription(echoCookie, s);
                }
                catch (Exception e)
                {
                    MsgLog.LogWarningMessage("Echogram failed to change subscription : " + s + ", " + e.Message);
                }
            }

            if (integrationLineCookie != 0 && processingMgr != null)
            {
                string s = "SvThreshold=" + ((double)colorScaleMinTVG20).ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                try
                {
                    processingMgr.ChangeDataSubscription(integrationLineCookie, s);
                }
                catch (Exception e)
                {
                    MsgLog.LogWarningMessage("Echogram failed to change subscription for integration line: " + s + ", " + e.Message);
                }
            }
        }
        #endregion
        #endregion

        #region Public methods

        /// <summary>
        /// Attribute change notifications are accepted and ignored.
        /// </summary>
        public void NotifyAttributeChanged(int lCookie, string bstrAttribName, object vAttribValue, object pIUnkParam)
        {
        }
        #endregion
    }
}
