/*
 * Turns parameter changes from the host into updates of the echogram's data subscriptions and
 * on-screen state. NotifyValueChanged matches the incoming cookie against the cookies of the
 * watched parameters, builds a "Key=Value" string and sends it to the processing manager for the
 * open echogram subscription, identified by echoCookie. A switch between target and non-target
 * scatter types instead closes that subscription and opens a new one through SetTargetEchogram.
 * The auto-range helpers pick new range and range start values, snapping range to entries of a
 * per-unit table held in _currentRangeTable, which OnUnitChange selects when the depth unit
 * changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Globalization;

using Lornevia.CommonAndInterfaces.ManagedInterfaces;
using Lornevia.CommonAndInterfaces.Interop.ScreenManagement;
using Lornevia.CommonAndInterfaces.Interop.ProcessingManagement;
using Lornevia.CommonAndInterfaces.Interop.PaletteControl;
using Lornevia.CommonAndInterfaces.Interop.PersistState;
using Lornevia.CommonAndInterfaces.Utility;
using Lornevia.CommonAndInterfaces.Utility.Logging;
using System.Windows.Ink;
using System.Windows.Controls.Primitives;
using System.Runtime.InteropServices;
using Lornevia.EchoSounderViews.CommonWpfControls3;

namespace Lornevia.EchoSounderViews.WpfEchogram
{
    public partial class EchogramView : UserControl, IComponentInfo, IComponentRunControl, IScreenWindow, IProcessedDataSubscriber, Lornevia.CommonAndInterfaces.Interop.RemoteCommandManagement.IDataSourceObserver, Lornevia.CommonAndInterfaces.Interop.RemoteCommandManagement.IDataSourceObserver2, Lornevia.CommonAndInterfaces.Interop.Parameter2.IParameterProviderDN, IPaletteObserver, Lornevia.CommonAndInterfaces.Interop.Parameter2.IParameterSubscriber2, Lornevia.EchoSounderViews.WpfEchogram.IEchogramView, Lornevia.CommonAndInterfaces.Interop.Parameter.IParameterProvider, System.ComponentModel.INotifyPropertyChanged, IHistoryProvider, IPersistStateDN, ILanguageUser, ISkinUser, IScreenOpacity, IOptionProvider
    {
        /// <summary>
        /// Each parameter branch ends with a return, so only the first matching cookie is handled.
        /// Failures of a single ChangeDataSubscription are logged and the branch carries on. Any
        /// other exception, including a failed cast of vPar to double or string, reaches the outer
        /// catch and is logged.
        /// </summary>
        public void NotifyValueChanged(int lCookie, /*[In, MarshalAs(UnmanagedType.Struct)]*/ object vPar, UInt64 dwlTime, /*[MarshalAs(UnmanagedType.Interface), In]*/ object pIUnkParam)
        {
            try
            {
                // Invariant culture keeps the decimal point a '.' in subscription strings whatever
                // the user's locale.
                IFormatProvider formatter = CultureInfo.InvariantCulture;
                string subscription;

                // A range change updates the echogram subscription only when one is open, but
                // still restarts integration and resizes the background layer.
                if (lCookie == rangeCookie)
                {
                    if (echoCookie != 0 && processingMgr != null)
                    {
                        // "F2" sends the range with two decimals, so 25.456 becomes "Range=25.46".
                        subscription = "Range=" + ((double)vPar).ToString("F2", formatter);
                        try
                        {
                            processingMgr.ChangeDataSubscription(echoCookie, subscription);
                        }
                        catch (Exception e)
                        {
                            Lornevia.CommonAndInterfaces.Utility.Logging.MsgLog.LogWarningMessage("Echogram failed to change subscription : " + subscription + ", " + e.Message);
                        }
                        try
                        {
                            // MyThreadException from the redraw is swallowed so that the
                            // integration restart and background update below still run.
                            RedrawView();
                        }
                        catch (MyThreadException)
                        {
                        }
                    }
                    // The trailing comma is needed because RestartIntegration appends
                    // "State=Start" directly after this text.
                    RestartIntegration("Range=" + ((double)vPar).ToString("F2", formatter) + ",");
                    if (backgroundLayer != null)
                        backgroundLayer.SetRange(range.Value, rangeStart.Value);
                    return;
                }
                if (lCookie == rangeStartCookie)
                {
                    if (echoCookie != 0 && processingMgr != null)
                    {
                        subscription = "RangeStart=" + ((double)vPar).ToString("F2", formatter);
                        // For a trawl echogram the start is taken relative to trawlDepth and
                        // floored at 0. For example, trawlDepth 40 and a value of -50 give
                        // "RangeStart=0.00".
                        if ((string)echogramType == "Trawl")
                            subscription = "RangeStart=" + Math.Max(0.0, trawlDepth + (double)vPar).ToString("F2", formatter);
                        try
                        {
                            processingMgr.ChangeDataSubscription(echoCookie, subscription);
                        }
                        catch (Exception e)
                        {
                            Lornevia.CommonAndInterfaces.Utility.Logging.MsgLog.LogWarningMessage("Echogram failed to change subscription : " + subscription + ", " + e.Message);
                        }
                        try
                        {
                            RedrawView();
                        }
                        catch (MyThreadException)
                        {
                        }
                    }
                    // The integration line gets its own start value, which is floored at 3 unless
                    // the echogram type is "Bottom".
                    if (integrationLineCookie != 0 && processingMgr != null)
                    {
                        double start = (double)vPar;
                        if((string)echogramType != "Bottom")
                            start = Math.Max(3.0, (double)vPar);
                        // For a trawl echogram this overrides the value above: trawlDepth 20 and a
                        // value of -18 give max(3, 2) = 3.
                        if ((string)echogramType == "Trawl")
                            start = Math.Max(3.0, trawlDepth + (double)vPar);
                        RestartIntegration("RangeStart=" + start.ToString("F2", formatter) + ",");
                    }
                    if (backgroundLayer != null)
                        backgroundLayer.SetRange(range.Value, rangeStart.Value);
                    return;
                }
                // The four scatter types SpAndTS, TS, Targets and TargetMix need the targets
                // echogram subscription. All other types use the plain echogram.
                if (lCookie == selectedTVGCookie)
                {
                    // If no target subscription is open (or none at all) and a target type is
                    // chosen, the subscription is rebuilt as a targets echogram and the picture is
                    // cleared.
                    if (!targetEchogram || echoCookie == 0)
                    {
                        if ((string)vPar == "SpAndTS" || (string)vPar == "TS" || (string)vPar == "Targets" || (string)vPar == "TargetMix")
                        {
                            SetTargetEchogram(true, (string)vPar);
                            ClearEchogram();
                            RedrawBiomassLine();
                            return;
                        }
                    }
                    // Leaving the target types for any other type rebuilds a plain echogram
                    // subscription.
                    if (targetEchogram && (string)vPar != "SpAndTS" && (string)vPar != "TS" && (string)vPar != "Targets" && (string)vPar != "TargetMix")
                    {
                        SetTargetEchogram(false, (string)vPar);
                        ClearEchogram();
                        RedrawBiomassLine();
                        return;
                    }
                    // The mode is unchanged here, so only the scatter type is sent. SetScatterType
                    // also copies that TVG family's colour-scale bounds and minimum into
                    // colorScaleMin.
                    if (echoCookie != 0 && processingMgr != null)
                    {
                        subscription = "ScatterType=";
                        string newSubscription = SetScatterType((string)vPar, true);
                        // The cached scatterSubscription suppresses a redundant change and the
                        // clearing of the picture when the resulting string is the same.
                        if (scatterSubscription == newSubscription)
                            return;
                        scatterSubscription = newSubscription;
                        subscription += newSubscription;
                        try
                        {
                            processingMgr.ChangeDataSubscription(echoCookie, subscription);
                        }
                        catch (Exception e)
                        {
                            Lornevia.CommonAndInterfaces.Utility.Logging.MsgLog.LogWarningMessage("Echogram failed to change subscription : " + subscription + ", " + e.Message);
                        }
                        ClearEchogram();
                        RedrawBiomassLine();
                    }
                    return;
                }
                if (lCookie == ping2pingCookie)
                {
                    if (echoCookie != 0 && processingMgr != null)
                    {
                        subscription = GetPingFilterStateString((string)vPar);
                        try
                        {
                            processingMgr.ChangeDataSubscription(echoCookie, subscription);
                        }
                        catch (Exception e)
                        {
                            Lornevia.CommonAndInterfaces.Utility.Logging.MsgLog.LogWarningMessage("Echogram failed to change subscription : " + subscription + ", " + e.Message);
                        }
                    }
                    return;
                }
                // The user TVG value is forwarded only while the user TVG is active for either the
                // main or the bottom scatter. Otherwise the change is ignored here.
                if (lCookie == userTVGCookie)
                {
                    if ((string)selectedTVG != "User" && (string)bottomTVG != "User")
                        return;
                    if (echoCookie != 0 && processingMgr != null)
                    {
                        // "F1" keeps one decimal, so 15 is sent as "TVGFunction=15.0".
                        subscription = "TVGFunction=" + ((double)vPar).ToString("F1", formatter);
                        try
                        {
                            processingMgr.ChangeDataSubscription(echoCookie, subscription);
                        }
                        catch (Exception e)
                        {
                            Lornevia.CommonAndInterfaces.Utility.Logging.MsgLog.LogWarningMessage("Echogram failed to change subscription : " + subscription + ", " + e.Message);
                        }
                    }
                    return;
                }
                if (lCookie == bottomTVGCookie)
                {
                    if (echoCookie != 0 && processingMgr != null)
                    {
                        subscription = "TVGBottomType=";
                        // Only the listed bottom TVG types are accepted. An unknown value is
                        // logged at debug level and nothing is sent.
                        switch ((string)vPar)
                        {
                            case "TS":
                            case "Sv":
                            case "None":
                                subscription += (string)vPar;
                                break;
                            // "User" is sent as "UserTVG" together with the current user TVG
                            // value, giving "TVGBottomType=UserTVG,TVGFunction=…".
                            case "User":
                                subscription += "UserTVG,TVGFunction=" + ((double)userTVG).ToString("F1", CultureInfo.InvariantCulture);
                                break;
                            default:
                                MsgLog.LogDebugMessage("Unknown BottomTVGType: " + (string)vPar);
                                return;
                        }
                        try
                        {
                            processingMgr.ChangeDataSubscription(echoCookie, subscription);
                        }
                        catch (Exception e)
                        {
                            Lornevia.CommonAndInterfaces.Utility.Logging.MsgLog.LogWarningMessage("Echogram failed to change subscription : " + subscription + ", " + e.Message);
                        }
                    }
                    return;
                }
                if (lCookie == bottomGainCookie)
                {
                    if (echoCookie != 0 && processingMgr != null)
                    {
                        // "F0" rounds the bottom gain to a whole number before it is sent.
                        subscription = "BottomGain=" + ((double)vPar).ToString("F0", formatter);
                        try
                        {
                            processingMgr.ChangeDataSubscription(echoCookie, subscription);
                        }
                        catch (Exception e)
                        {
                            Lornevia.CommonAndInterfaces.Utility.Logging.MsgLog.LogWarningMessage("Echogram failed to change subscription : " + subscription + ", " + e.Message);
                        }
                    }
                    return;
                }
                if (lCookie == expansionCookie)
                {
                    if (echoCookie != 0 && processingMgr != null)
                    {
                        subscription = "ExpansionType=";
                        // Only "Copy" and "Interpolation" are sent. Any other value is logged and
                        // dropped.
                        switch ((string)vPar)
                        {
                            case "Copy":
                            case "Interpolation":
                                subscription += (string)vPar;
                                break;
                            default:
                                MsgLog.LogDebugMessage("Unknown ExpansionType: " + (string)vPar);
                                return;
                        }
                        try
                        {
                            processingMgr.ChangeDataSubscription(echoCookie, subscription);
                        }
                        catch (Exception e)
                        {
                            Lornevia.CommonAndInterfaces.Utility.Logging.MsgLog.LogWarningMessage("Echogram failed to change subscription : " + subscription + ", " + e.Message);
                        }
                    }
                    return;
                }
                if (lCookie == compressionCookie)
                {
                    if (echoCookie != 0 && processingMgr != null)
                    {
                        subscription = "CompressionType=";
                        // Only "Mean" and "Peak" are sent. Any other value is logged and dropped.
                        switch ((string)vPar)
                        {
                            case "Mean":
                            case "Peak":
                                subscription += (string)vPar;
                                break;
                            default:
                                MsgLog.LogDebugMessage("Unknown CompressionType: " + (string)vPar);
                                return;
                        }
                        try
                        {
                            processingMgr.ChangeDataSubscription(echoCookie, subscription);
                        }
                        catch (Exception e)
                        {
                            Lornevia.CommonAndInterfaces.Utility.Logging.MsgLog.LogWarningMessage("Echogram failed to change subscription : " + subscription + ", " + e.Message);
                        }
                    }
                    return;
                }
                // A gain change stores the current colour-scale minimum in the slot for the active
                // TVG family, so that SetScatterType can restore it when that family is selected
                // again.
                if (lCookie == gainCookie)
                {
                    switch ((string)selectedTVG)
                    {
                        case "Sv":
                        case "School":
                            colorScaleMinTVG20.Set((double)colorScaleMin);
                            break;
                        case "Pr":
                        case "No":
                            colorScaleMinNoTVG.Set((double)colorScaleMin);
                            break;
                        case "SpAndTS":
                        case "TargetMix":
                        case "Targets":
                        case "TS":
                        case "Sp":
                        case "Fish":
                            colorScaleMinTVG40.Set((double)colorScaleMin);
                            break;
                        case "User":
                        case "UserTVG":
                            colorScaleMinUser.Set((double)colorScaleMin);
                            break;
                        // Unlisted TVG names fall back to the TVG20 slot, which is the same slot
                        // SetScatterType's default case reads.
                        default:
                            colorScaleMinTVG20.Set((double)colorScaleMin);
                            break;
                    }
                    // The displayed colour scale always spans 36 dB above the minimum. For
                    // example, a minimum of -70 gives a maximum of -34.
                    colorScaleMax.Set((double)colorScaleMin + 36);
                    // A redraw is skipped when no pings are shown yet.
                    if (displayedPings.Count > 0)
                        RedrawEchogram();
                    return;
                }
                if (lCookie == loBorderCookie
                    || lCookie == upBorderCookie)
                {
                    RedrawOtherViewBorders();
                    return;
                }
                // The border lines are redrawn only when CheckEchogramType reports true.
                if (lCookie == borderEchogramTypeCookie)
                {
                    if (CheckEchogramType())
                    {
                        RedrawOtherViewBorders();
                    }
                    return;
                }
            }
            catch (Exception e)
            {
                Lornevia.CommonAndInterfaces.Utility.Logging.MsgLog.LogWarningMessage("Echogram caught exception changing subscription : " + e.Message);
            }
        }
        /// <summary>
        /// Maps a ping-to-ping filter label to the numeric state the processing side expects:
        /// Off=0, "2 of 2"=1, "3 of 3"=2, "2 of 3"=3. An unknown label is logged and sent as 0,
        /// which is the same as Off.
        /// </summary>
        private static string GetPingFilterStateString(string state)
        {
            string subscription = "EchogramPingFilterState=";
            switch (state)
            {
                case "Off":
                    subscription += 0;
                    break;
                case "2 of 2":
                    subscription += 1;
                    break;
                case "3 of 3":
                    subscription += 2;
                    break;
                case "2 of 3":
                    subscription += 3;
                    break;
                default:
                    MsgLog.LogDebugMessage("Unknown EchogramPingFilterState: " + state);
                    subscription += 0;
                    break;
            }
            return subscription;
        }
        /// <summary>
        /// Returns the ScatterType value plus an EchogramMinPixelValue taken from the stored
        /// minimum of the matching TVG family. As a side effect it loads that family's bounds and
        /// value into colorScaleMin. Bounds are set before the value so that Set sees the new
        /// limits. The standalone flag adds TVGFunction for "User". SetTargetEchogram passes false
        /// because it appends TVGFunction itself.
        /// </summary>
        private string SetScatterType(string scatter, bool standalone)
        {
            string subscription;
            IFormatProvider formatter = CultureInfo.InvariantCulture;
            
            switch (scatter)
            {
                // Sv and School share the TVG20 minimum. The TS, Sp and SpAndTS groups below all
                // share the TVG40 minimum but send different scatter names.
                case "Sv":
                case "School":
                    subscription = "Sv,EchogramMinPixelValue=" + ((double)colorScaleMinTVG20).ToString("F1", formatter);
                    colorScaleMin.MinValue = colorScaleMinTVG20.MinValue;
                    colorScaleMin.MaxValue = colorScaleMinTVG20.MaxValue;
                    colorScaleMin.Set((double)colorScaleMinTVG20);
                    break;
                case "TS":
                case "Targets":
                    subscription = "TS,EchogramMinPixelValue=" + ((double)colorScaleMinTVG40).ToString("F1", formatter); 
                    colorScaleMin.MinValue = colorScaleMinTVG40.MinValue;
                    colorScaleMin.MaxValue = colorScaleMinTVG40.MaxValue;
                    colorScaleMin.Set((double)colorScaleMinTVG40);
                    break;
                case "Sp":
                case "Fish":
                    subscription = "Sp,EchogramMinPixelValue=" + ((double)colorScaleMinTVG40).ToString("F1", formatter);
                    colorScaleMin.MinValue = colorScaleMinTVG40.MinValue;
                    colorScaleMin.MaxValue = colorScaleMinTVG40.MaxValue;
                    colorScaleMin.Set((double)colorScaleMinTVG40);
                    break;
                case "TargetMix":
                case "SpAndTS":
                    subscription = "SpAndTS,EchogramMinPixelValue=" + ((double)colorScaleMinTVG40).ToString("F1", formatter);
                    colorScaleMin.MinValue = colorScaleMinTVG40.MinValue;
                    colorScaleMin.MaxValue = colorScaleMinTVG40.MaxValue;
                    colorScaleMin.Set((double)colorScaleMinTVG40);
                    break;
                case "Pr":
                case "No":
                    subscription = "Pr,EchogramMinPixelValue=" + ((double)colorScaleMinNoTVG).ToString("F1", formatter);
                    colorScaleMin.MinValue = colorScaleMinNoTVG.MinValue;
                    colorScaleMin.MaxValue = colorScaleMinNoTVG.MaxValue;
                    colorScaleMin.Set((double)colorScaleMinNoTVG);
                    break;
                case "User":
                    subscription = "UserTVG,EchogramMinPixelValue=" + ((double)colorScaleMinUser).ToString("F1", formatter);
                    if (standalone)
                        subscription += ",TVGFunction=" + ((double)userTVG).ToString("F1", formatter);
                    colorScaleMin.MinValue = colorScaleMinUser.MinValue;
                    colorScaleMin.MaxValue = colorScaleMinUser.MaxValue;
                    colorScaleMin.Set((double)colorScaleMinUser);
                    break;
                // An unknown scatter type is sent as Sv with the TVG20 minimum, but colorScaleMin
                // is left unchanged.
                default:
                    MsgLog.LogDebugMessage("Unknown scatter type: " + scatter);
                    subscription = "Sv,EchogramMinPixelValue=" + ((double)colorScaleMinTVG20).ToString("F1", CultureInfo.InvariantCulture);
                    break;
            }
            return subscription;
        }
        /// <summary>
        /// The integration line is stopped and then started with the new setting. The change text
        /// must end with a comma, for example "Range=50.00," becomes "Range=50.00,State=Start".
        /// </summary>
        private void RestartIntegration(string change)
        {
            IFormatProvider formatter = CultureInfo.InvariantCulture;
            if (integrationLineCookie != 0 && processingMgr != null)
            {
                string stop = "State=Stop";
                string start = change + "State=Start";
                try
                {
                    // The stop must go first, so that the start message, which carries the changed
                    // setting, restarts the integration with it.
                    processingMgr.ChangeDataSubscription(integrationLineCookie, stop);
                    processingMgr.ChangeDataSubscription(integrationLineCookie, start);
                }
                catch (Exception e)
                {
                    Lornevia.CommonAndInterfaces.Utility.Logging.MsgLog.LogWarningMessage("Echogram failed to change subscription for integration line: " + start + ", " + e.Message);
                }
            }
            // Biomass is recalculated even when no integration subscription is open or the restart
            // failed.
            RecalculateBiomass();
        }
        /// <summary>
        /// Reacts to "UnitChange" events from an EngineeringUnit. A depth unit change rebuilds the
        /// depth grid and switches the range table. A distance unit change refreshes the distance
        /// label and its number format.
        /// </summary>
        public void OnUnitChange(object sender, EventSubscriptionArgs eventArgs)
        {
            switch (eventArgs.Name)
            {
                case "UnitChange":
                    // sender is cast here before the type test below, so any other sender type
                    // throws at this line.
                    if (((EngineeringUnit)sender).UnitType == "Depth")
                    {
                        UpdateVerticalLines(true);
                        if (sender is EngineeringUnit)
                        {
                            // The first depth unit seen is kept in depthUnit. Later events read
                            // its Unit, not the sender's.
                            if (depthUnit == null)
                                depthUnit = (EngineeringUnit)sender;
                            if (depthUnit.Unit == "ft")
                                _currentRangeTable = RangeSurfaceTableFeet;
                            else if (depthUnit.Unit == "ftm")
                                _currentRangeTable = RangeSurfaceTableFathom;
                            else if (depthUnit.Unit == "pb")
                                _currentRangeTable = RangeSurfaceTablePassiB;
                            else
                                _currentRangeTable = RangeSurfaceTableMeter;
                        }
                        // The current range is snapped to the nearest entry of the new unit's
                        // table, and lastStepAbove is updated. The snapped value is floored at 10
                        // in internal units.
                        range.Set(Math.Max(FindNearest(range.Value, out lastStepAbove, false), 10.0));
                        return;
                    }
                    if (((EngineeringUnit)sender).UnitType == "Distance")
                    {
                        // The distance label is refreshed only when distance is on the horizontal
                        // axis, directly or in dual mode.
                        if (axisLabel == Tickmarks.dist || (axisLabel == Tickmarks.dual && horizontalAxis == Tickmarks.dist))
                            this.TimeR = ((IEngineeringUnitDisplayValue)distanceUnit).DisplayValueWithUnit(0);
                        // Metres are shown as whole numbers. Any other distance unit is shown with
                        // three decimals.
                        if (((EngineeringUnit)sender).Unit == "m")
                            ((EngineeringUnit)sender).Format = "F0";
                        else
                            ((EngineeringUnit)sender).Format = "F3";
                    }
                    break;
            }
        }
        /// <summary>
        /// Replaces the echogram subscription with a new one of the requested kind. Any open
        /// subscription is closed and echoCookie is reset before the new one is opened. The full
        /// parameter set (scatter type, range, pixel count, bottom TVG, gain, ping filter, user
        /// TVG, compression, expansion) is rebuilt from the current parameter values. Exceptions
        /// are logged.
        /// </summary>
        private void SetTargetEchogram(bool target, string scatter)
        {
            try
            {
                // Without a processing manager nothing changes, including targetEchogram and the
                // existing subscription.
                if (processingMgr == null)
                    return;
                IFormatProvider formatter = CultureInfo.InvariantCulture;
                string subscription;

                if (echoCookie != 0)
                {
                    processingMgr.CloseDataSubscription(echoCookie);
                    echoCookie = 0;
                }
                string bottom;
                if (target)
                {
                    // SetScatterType also updates colorScaleMin and refreshes the cached
                    // scatterSubscription that NotifyValueChanged compares against.
                    scatterSubscription = SetScatterType(scatter, false);
                    bottom = (string)bottomTVG;
                    // The bottom TVG name "User" is translated to the "UserTVG" name the
                    // subscription expects.
                    if (bottom == "User")
                        bottom = "UserTVG";
                    subscription = "TargetsEchogram,ChannelID=" + channelWindow.ChannelId + ",ScatterType=" + scatterSubscription + ",";
                    subscription += "Range=" + ((double)range).ToString("F2", formatter)
                        + ",RangeStart=" + ((double)rangeStart).ToString("F2", formatter)
                        + ",PixelCount=" + DATARESOLUTION;
                    subscription += ",TVGBottomType=" + bottom + ",BottomGain=" + ((double)bottomGain).ToString("F0", formatter)
                        + ",";
                    subscription += GetPingFilterStateString((string)ping2PingFilter) + ",TVGFunction=" + ((double)userTVG).ToString("F1", formatter);
                    subscription += ",CompressionType=" + (string)echogramCompression + ",ExpansionType=" + (string)echogramExpansion;
                    // Only the targets subscription carries the background layer's TS parameters
                    // and a LayerType.
                    if (backgroundLayer != null)
                        subscription += "," + backgroundLayer.GetTSParameterString();


                    // "Bottom" adds the echogram type and a bottom layer type. "Pelagic" and
                    // "Trawl" add a pelagic layer type. Other types add no LayerType.
                    if ((string)echogramType == "Bottom")
                    {
                        subscription += ",EchogramType=Bottom,LayerType=Bottom";
                    }
                    else if ((string)echogramType == "Pelagic" || (string)echogramType == "Trawl")
                    {
                        subscription += ",LayerType=Pelagic";
                    }
                    // open echogram subscription
                    processingMgr.OpenSubscription(subscription, this, ref echoCookie);
                    // A zero cookie after opening means the subscription failed. It is only
                    // logged, and targetEchogram is still set.
                    if (echoCookie == 0)
                        MsgLog.LogDebugMessage("EchogramView failed to subscribe to " + subscription);
                    targetEchogram = true;
                }
                else
                {
                    scatterSubscription = SetScatterType(scatter, false);
                    bottom = (string)bottomTVG;
                    if (bottom == "User")
                        bottom = "UserTVG";
                    subscription = "Echogram,ChannelID=" + channelWindow.ChannelId + ",ScatterType=" + scatterSubscription + ",";
                    subscription += "Range=" + ((double)range).ToString("F2", formatter)
                        + ",RangeStart=" + ((double)rangeStart).ToString("F2", formatter)
                        + ",PixelCount=" + DATARESOLUTION;
                    subscription += ",TVGBottomType=" + bottom + ",BottomGain=" + ((double)bottomGain).ToString("F0", formatter)
                        + ",";
                    subscription += GetPingFilterStateString((string)ping2PingFilter) + ",TVGFunction=" + ((double)userTVG).ToString("F1", formatter);
                    subscription += ",CompressionType=" + (string)echogramCompression + ",ExpansionType=" + (string)echogramExpansion;
                    // The plain echogram gets EchogramType=Bottom for bottom echograms and no
                    // layer type.
                    if ((string)echogramType == "Bottom")
                    {
                        subscription += ",EchogramType=Bottom";
                    }
                    // open echogram subscription
                    processingMgr.OpenSubscription(subscription, this, ref echoCookie);
                    if (echoCookie == 0)
                        MsgLog.LogDebugMessage("EchogramView failed to subscribe to " + subscription);

                    targetEchogram = false;
                }
            }
            catch (Exception e)
            {
                Lornevia.CommonAndInterfaces.Utility.Logging.MsgLog.LogWarningMessage("Echogram caught exception in SetTargetEchogram: " + e.Message);
            }

        }
        /// <summary>
        /// Positions the horizontal depth grid lines and sets the range labels. forceUpdate is
        /// passed through to each line's SetDepth.
        /// </summary>
        private void UpdateVerticalLines(bool forceUpdate)
        {
            if (rangeScaleActive.Value)
            {
                double[] grid = new double[16];
                short numbers = 0;
                // Fewer grid values are asked for on small views: one fewer below 250 px and one
                // more fewer below 120 px, never below 1. For example, 5 wanted at a height of 100
                // px gives 3.
                int wantNumbers = rangeScaleNumber.Value;
                if (this.ActualHeight < 250.0)
                    wantNumbers = Math.Max(1, wantNumbers - 1);
                if (this.ActualHeight < 120.0)
                    wantNumbers = Math.Max(1, wantNumbers - 1);
                if (depthUnit != null)
                {
                    // When NiceValues returns more than 12 values, the request shrinks by one more
                    // each try. The loop stops once the count is at most 12 or i reaches
                    // wantNumbers - 2.
                    numbers = depthUnit.NiceValues(rangeStart.Value, rangeStart.Value + range.Value, (short)wantNumbers, out grid);
                    for (int i = 1; numbers > 12 && i < wantNumbers - 2; i++)
                        numbers = depthUnit.NiceValues(rangeStart.Value, rangeStart.Value + range.Value, (short)(wantNumbers - i), out grid);
                }
                // count both indexes the grid, clamped to its last element, and after the
                // increment gives the 1-based position compared with numbers.
                int count = 0;
                int fake = 0;
                foreach (VerticalLine v in verticalLines)
                {
                    double depth = grid[Math.Min(count++, grid.Length - 1)];
                    double pix = Depth2Pixel(depth, 0, 0, out fake);
                    // A line is visible only if its pixel lies more than 25 px from the top and
                    // more than 20 px from the bottom, and it is within the number of values
                    // returned. Without a depth unit numbers stays 0, so every line is hidden.
                    v.SetDepth(depth, pix, (pix < this.ActualHeight - 20 && count <= numbers && pix > 25.0), forceUpdate);
                    v.Resize(this.ActualWidth);
                }
            }
            else
            {
                // With the range scale off every line is parked at depth 0, pixel 100 and hidden.
                foreach (VerticalLine v in verticalLines)
                {
                    v.SetDepth(0, 100.0, false, false);
                }
            }
            if (depthUnit != null)
            {
                // The upper and lower range labels swap for an upward-looking transducer, so the
                // start depth is shown at the bottom.
                if (!upwardLooking.Value)
                {
                    RangeU = ((IEngineeringUnitDisplayValue)depthUnit).DisplayValueWithUnit(rangeStart.Value);
                    RangeL = ((IEngineeringUnitDisplayValue)depthUnit).DisplayValueWithUnit(rangeStart.Value + range.Value);
                }
                else
                {

                    RangeL = ((IEngineeringUnitDisplayValue)depthUnit).DisplayValueWithUnit(rangeStart.Value);
                    RangeU = ((IEngineeringUnitDisplayValue)depthUnit).DisplayValueWithUnit(rangeStart.Value + range.Value);
                }
            }
        }
        /// <summary>
        /// Wraps GetParameter_r and turns a negative result code into an exception naming the
        /// parameter and the code.
        /// </summary>
        public object GetParameter(string bstrParameterName)
        {

            object Par = null;
            int Result = -1;
            this.GetParameter_r(bstrParameterName, out Par, out Result);
            if (Result < 0)
                throw new Exception("Echogramview failed to provide " + bstrParameterName + ". Errorcode " + Result.ToString());
            return Par;
        }
        /// <summary>
        /// Wraps SetParameter_r and throws with the result code when the result is negative.
        /// </summary>
        public void SetParameter(string bstrParameterName, object vPar)
        {
            int Result = -1;
            SetParameter_r(bstrParameterName, vPar, out Result);
            if (Result < 0)
                throw new Exception("Echogramview failed to set " + bstrParameterName + ". Errorcode " + Result.ToString());
        }
        /// <summary>
        /// The deepest ping depth from startPing through currentPingNumber is cached in
        /// lastMaxDepth, with its index in maxDepthIndex. The cache is reused while that index lies
        /// after startPing. Otherwise the range is rescanned.
        /// </summary>
        private double MaxDepthInView()
        {
            if( startPing.Value < maxDepthIndex)
                return lastMaxDepth;
            lastMaxDepth = 0.0;
            for (int i = startPing.Value; i <= currentPingNumber; i++)
            {
                // ">=" makes ties move maxDepthIndex to the latest ping, which keeps the cache
                // valid for longer as startPing advances.
                if (pingData[i].Depth >= lastMaxDepth)
                {
                    lastMaxDepth = pingData[i].Depth;
                    maxDepthIndex = i;
                }
            }
            return lastMaxDepth;
        }
        /// <summary>
        /// Adjusts the range to a new bottom depth. The range shrinks when the deepest depth in
        /// view leaves room, and grows when the bottom nears the lower edge. Returns false for
        /// depths treated as implausible or above the range start, and true otherwise.
        /// </summary>
        private bool AutoRange(double newDepth)
        {
            double r = range.Value;
            double s = rangeStart.Value;
            if (newDepth <= 3.0 || newDepth > 10000.0)       // avoid strangeness
                return false;
            if (newDepth < s)            // don't zoom during integration
                return false;
            // The shrink test uses the smaller of the range and the next lower table step. For
            // example, s=0, r=100 and lastStepAbove=80 shrink only when the depth is at most 60.
            if (newDepth - s <= 0.75 * Math.Min(r, lastStepAbove ))
            {
                // The range shrinks only if the window bottom exceeds the deepest depth in view by
                // more than 12%. The target is 5% below that depth, applied only when it is under
                // 99% of the current range, with a floor of 10.
                if ((r + s) * 0.88 > MaxDepthInView() )
                {
                    double t = FindNearest(1.05 * (MaxDepthInView() - s), out lastStepAbove, true);
                    if( t < 0.99 * r )
                        range.Set(Math.Max(t, 10.0));
                }
            }
            else
            {
                // A deeper bottom updates the max-depth cache directly, so that MaxDepthInView
                // need not rescan for it.
                if (newDepth > lastMaxDepth)
                {
                    lastMaxDepth = newDepth;
                    maxDepthIndex = queuedPingNumber;
                }
                // Growth starts at 85% of the window. For example, s=0, r=100 and depth 90 ask for
                // a range of about 103.5, snapped by FindNearest.
                if (newDepth - s >= 0.85 * r)
                {
                    range.Set(FindNearest((newDepth - s) * 1.15, out lastStepAbove, true));
                }
            }
            return true ;
        }
        /// <summary>
        /// Snaps a value in internal units to _currentRangeTable. The input is converted to display
        /// units, and the first entry at or above it is found by linear scan. When down is false,
        /// the lower neighbour is used if it is closer. For example, entries 100 and 150 with input
        /// 110 give 100 when down is false and 150 when down is true. The out value receives the
        /// entry just before the chosen one, and the result and the out value are converted back to
        /// internal units.
        /// </summary>
        private double FindNearest(double inValue, out double valueAbove, bool down)
        {
            valueAbove = 0.0;
            if (_currentRangeTable == null)
                _currentRangeTable = RangeSurfaceTableMeter;
            if (depthUnit != null)
                inValue = ((IEngineeringUnitDisplayValue)depthUnit).DisplayValue(inValue);
            int len = _currentRangeTable.Length;
            int i = 0;
            bool found = false;
            for (i = 0; i < len; i++)
            {
                if (_currentRangeTable[i] >= inValue)
                {
                    found = true;
                    break;
                }
            }
            // An input at or below the first entry returns that entry and leaves valueAbove at 0.
            if (i == 0)
                return MakeInternalValue(0);
            // An input beyond the table returns the last entry as both the result and valueAbove.
            if (!found)
            {
                valueAbove = MakeInternalValue(len - 1);
                return MakeInternalValue(len - 1);
            }
            if (!down
                && _currentRangeTable[i] - inValue > inValue - _currentRangeTable[i - 1])
            {
                // If stepping down reaches index 0, the first entry is returned and valueAbove
                // stays 0.
                if( ( i = i - 1 ) == 0 )
                    return MakeInternalValue(0);
                // use the one below
            }
            valueAbove = MakeInternalValue(i - 1);
            return MakeInternalValue(i);
        }
        /// <summary>
        /// Converts a range table entry from display units back to internal units. Without a depth
        /// unit the table value is used unchanged.
        /// </summary>
        private double MakeInternalValue(int index)
        {
            if (depthUnit != null)
                return depthUnit.InternalValue(_currentRangeTable[index]);
            return _currentRangeTable[index];
        }
        /// <summary>
        /// Moves the range start so the given depth stays within the middle of the window, using
        /// steps of one fifth of the range. A depth of 0 is accepted with no change. Invalid depth,
        /// range or start values are logged and return false.
        /// </summary>
        private bool AutoRangeStart(double depth)                // depth in internalUnitValue
        {
            if (depth == 0)
                return true;
            double r = range.Value;
            double s = rangeStart.Value;
            int limit = (int)(0.5 * r);
            double maxRangeStart = 10000.0;
            double maxDepth = 10000.0;
            if (depth < 0.0 || depth > maxDepth || s < 0.0 || r <= 0.0)
            {
                if (depth < 0.0 || depth > maxDepth)
                    MsgLog.LogWarningMessage("Invalid depth = " + depth.ToString("F2") + " in AutoRangeStart");
                if (r <= 0.0)
                    MsgLog.LogWarningMessage("Invalid range = " + r.ToString("F2") + " in AutoRangeStart");
                if (s < 0.0)
                    MsgLog.LogWarningMessage("Invalid start range = " + s.ToString("F2") + " in AutoRangeStart");
                return false;
            }
            // r5 is one fifth of the range in whole units and at least 1, so that the step
            // division below never divides by zero.
            int r5 = (int)r / 5;
            if (r5 == 0)
                r5 = 1;
            double rs = s;
            // A depth in the top 20% of the window recentres it, but a depth at or below half the
            // range resets the start to 0.
            if (depth <= s + 0.2 * r)
            {
                if (depth > limit)
                    rs = (int)(depth - 0.5 * r) / r5 * r5;
                else
                    rs = 0.0;
            }
            else if (depth >= s + 0.8 * r)
                rs = (int)(depth - 0.5 * r) / r5 * r5;
            else if ((int)s % r5 != 0)
                rs = (int)(depth - limit) / r5 * r5;
            // The new start is clamped to 0..10000 and written only when it differs, so an
            // unchanged start causes no parameter notification.
            if (rs < 0.0)
                rs = 0.0;
            else if (rs > maxRangeStart)
                rs = maxRangeStart;
            if (rs != s)
                rangeStart.Set(rs);
            return true;
        }
    }
}
