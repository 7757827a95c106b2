/*
 * Rebuilds and paints an echogram bitmap from stored ping data, recalculates integrated biomass,
 * and answers parameter and palette traffic for the view. RecalculateBuffer fills displayedPings
 * with one ping number per bitmap column, chosen from pingData by the horizontal axis mode.
 * RedrawEchogram then blanks unused left columns, calls DrawPing for each listed ping into the
 * bitmap's view buffer and writes the buffer back. displayedPings is also the lock object that
 * RedrawEchogram, RecalculateBuffer, ClearEchogram and SetPing take with a one-second
 * Monitor.TryEnter; on timeout each logs and skips its locked work. The parameter-provider members
 * mostly forward to paramProv and intercept a few names, and a palette change rebuilds a 66-entry
 * indexed palette.
 */
namespace Lornevia.EchoSounderViews.WpfEchogram
{
    using System;
    using System.ComponentModel;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;

    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Ink;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Effects;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Imaging;
    using System.Windows.Threading;

    using Lornevia.CommonAndInterfaces.Interop.EKDefinitions;
    using Lornevia.CommonAndInterfaces.Interop.Parameter;
    using Lornevia.CommonAndInterfaces.Interop.Parameter2;
    using Lornevia.CommonAndInterfaces.Interop.PaletteControl;
    using Lornevia.CommonAndInterfaces.Interop.PersistState;
    using Lornevia.CommonAndInterfaces.Interop.ProcessingManagement;
    using Lornevia.CommonAndInterfaces.Interop.RemoteCommandManagement;
    using Lornevia.CommonAndInterfaces.Interop.ScreenManagement;
    using Lornevia.CommonAndInterfaces.ManagedInterfaces;
    using Lornevia.CommonAndInterfaces.Utility.EKDefinition;
    using Lornevia.CommonAndInterfaces.Utility.Logging;
    using Lornevia.CommonAndInterfaces.Utility.Parameter.Provider;

    public partial class EchogramView : UserControl, IComponentInfo, IComponentRunControl, IScreenWindow, IProcessedDataSubscriber, IParameterProviderDN, IPaletteObserver, IParameterSubscriber2, IEchogramView, IParameterProvider, INotifyPropertyChanged, IHistoryProvider, IPersistStateDN, ILanguageUser, ISkinUser, IScreenOpacity, IOptionProvider, IDataSourceObserver2, IDataSourceObserver
    {
        /// <summary>
        /// Repaints the whole bitmap from pingData. It calls RecalculateBuffer first, so
        /// displayedPings is rebuilt on every redraw. The pings are right-aligned, with the newest
        /// at the right edge. For example, with a width of 800 and 500 listed pings, columns 0 to
        /// 299 are zeroed and the pings are drawn into columns 300 to 799.
        /// </summary>
        private void RedrawEchogram()
        {
            // With no stored pings, the bitmap is left exactly as it was.
            if (pingData.Count == 0)
                return;
            int ewidth;
            try
            {
                // If reading PixelWidth throws InvalidOperationException, a full RedrawView is
                // queued on the dispatcher at Input priority and MyThreadException is thrown. That
                // throw is outside the later try blocks, so it leaves this method and reaches the
                // caller.
                ewidth = writableBitmap.PixelWidth;
            }
            catch (System.InvalidOperationException)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Input, new DispatcherOperationCallback(
                 delegate
                 {
                     RedrawView();
                     return null;
                 }), null);
                throw new MyThreadException();
            }
            try
            {
                int eheight = writableBitmap.PixelHeight;
                // colorScaleMin is divided by EK2DBWCONVERSION, negated and truncated toward zero
                // by the int cast. The result is handed to DrawPing as its lower colour-scale
                // limit.
                int scaleMin = -(int)((double)colorScaleMin / EK2DBWCONVERSION);
                // The buffer holds one byte per pixel. Column c of row r sits at c + ViewStride *
                // r, and the whole buffer is written back in a single Write at step 2.
                byte[] screenBuffer = writableBitmap.GetViewBuffer();
                int currentWritePoint = 0;
                RecalculateBuffer();

                // When there are more listed pings than columns this stays 0. In practice
                // RecalculateBuffer caps the list at PixelWidth, so the pings then fill the full
                // width.
                if (displayedPings.Count < ewidth)
                    currentWritePoint = ewidth - displayedPings.Count;

                int step = 0;
                try
                {
                    // Writing 0 selects palette entry 0, which NotifyPaletteChanged fills with the
                    // background colour. This keeps old pixels from staying to the left of a
                    // shorter history.
                    if (currentWritePoint > 0)
                    {
                        for (int row = 0; row < eheight; row++)
                        {
                            for (int col = 0; col < currentWritePoint; col++)
                            {
                                screenBuffer[col + writableBitmap.ViewStride * row] = 0;
                            }
                        }
                    }
                    // step is used only in the debug log below. It records whether the failure
                    // happened while blanking (0), drawing pings (1) or writing the bitmap (2).
                    step = 1;
                    int rowStep = writableBitmap.ViewStride;
                    // For an upward-looking view, each column starts on the bottom row and rowStep
                    // is negative, so DrawPing walks upward. For example, with a stride of 800, a
                    // height of 400 and column 300, the start is 300 + 800 * 399 = 319500 and the
                    // step is -800.
                    if ((bool)upwardLooking)
                    {
                        currentWritePoint += writableBitmap.ViewStride * (writableBitmap.PixelHeight - 1);
                        rowStep = -writableBitmap.ViewStride;
                    }
                    // If the lock is not gained within a second, no ping is drawn. Execution still
                    // continues to step 2, so the buffer is written anyway.
                    if (Monitor.TryEnter(displayedPings, 1000))
                    {
                        try
                        {
                            foreach (long pn in displayedPings)
                            {
                                // pingData's indexer throws when the key is missing. Ping-count
                                // mode lists numbers whether or not they are stored, so a missing
                                // number ends the loop there. The exception is logged, the lock is
                                // released and the buffer is still written.
                                PingInfo pingInfo = pingData[pn];
                                DrawPing(screenBuffer, pingInfo, rowStep, currentWritePoint, writableBitmap.PixelHeight, scaleMin, (int)thresholdIndex);
                                // Each list entry takes exactly one column. A ping listed several
                                // times, which happens when the compression is below 1, is
                                // therefore drawn in several adjacent columns.
                                currentWritePoint++;
                            }
                        }
                        catch (Exception ex)
                        {
                            MsgLog.LogDebugMessage("Exception in lock in Redraw echogram. " + ex.Message);
                        }
                        finally
                        {
                            Monitor.Exit(displayedPings);
                        }
                    }
                    else
                    {
                        MsgLog.LogDebugMessage("Failed to enter lock in Redraw echogram.");
                    }
                    step = 2;
                    // The full width-by-height rectangle is copied from the buffer with the view
                    // stride, starting at buffer offset 0.
                    writableBitmap.Write(new Int32Rect(0, 0, ewidth, eheight), screenBuffer, writableBitmap.ViewStride, 0);
                }
                catch (Exception ex)
                {
                    if ((int)debugFlag > 0)
                    {
                        MsgLog.LogDebugMessage("Exception drawing ping " + step.ToString() + " " + ex.Message);
                        MsgLog.LogDebugMessage("RedrawEchogram: Displayed=" + displayedPings.Count.ToString() + " data=" + pingData.Count.ToString());

                    }
                    // After a drawing failure, the oldest listed ping is dropped if it is older
                    // than the oldest stored ping. For example, with displayed[0] = 100 and
                    // Keys[0] = 105, entry 100 is removed. Only one entry is removed per failure.
                    if (Monitor.TryEnter(displayedPings, 1000))
                    {
                        try
                        {
                            if ((displayedPings.Count > 0) && (pingData.Count > 0))
                            {
                                MsgLog.LogDebugMessage("RedrawEchogram: Display=" + displayedPings[0].ToString() + " data=" + pingData.Keys[0].ToString());
                                if (displayedPings[0] < pingData.Keys[0])
                                    displayedPings.RemoveAt(0);
                            }
                        }
                        finally
                        {
                            Monitor.Exit(displayedPings);
                        }
                    }

                }

                // When zoomActive is above 2, the zoom window is forced back into the current
                // range. A start outside [rangeStart, rangeStart + range] moves to 10% into the
                // range, and a span wider than the range shrinks to 80% of it. For example,
                // rangeStart 0, range 100, zoom start 150 and zoom span 120 become 10 and 80. The
                // zoom rectangle is then resized to the result.
                if ((int)zoomActive > 2)
                {
                    if (zoomRangeStart < rangeStart || zoomRangeStart > rangeStart + range)
                    {
                        zoomRangeStart.Set(rangeStart + 0.1 * range);
                    }
                    if (zoomRange > range)
                    {
                        zoomRange.Set(0.8 * range);
                    }
                    zoomRectangle.ParentResized(zoomRangeStart, zoomRange);
                }
            }
            catch (Exception ex)
            {
                MsgLog.LogDebugMessage("EchogramView:Exception in RedrawEchogram " + ex.Message);
            }
        }


        /// <summary>
        /// Rebuilds displayedPings from scratch under the lock, with one entry per bitmap column,
        /// using the mode chosen by horizontalAxis. Only pings numbered up to queuedPingNumber are
        /// used. Whenever the list grows past PixelWidth, its oldest entry is dropped.
        /// RecalculateViewBiomass runs at the end even when the lock was not gained.
        /// </summary>
        private void RecalculateBuffer()
        {
            try
            {
                if (pingData == null)
                    return;
                if (Monitor.TryEnter(displayedPings, 1000))
                {
                    try
                    {
                        switch ((enumViewAxis)(int)horizontalAxis)
                        {

                            // Both modes use a fractional accumulator. It starts at -1, each ping
                            // adds 1, and while it is at or above 0 the ping is listed and
                            // _pingCompression is subtracted. With compression 2, pings 1, 3, 5
                            // and so on are listed. With 0.5, ping 1 is listed once and every
                            // later ping twice.
                            case enumViewAxis.axisPingNumber:
                            case enumViewAxis.axisDistanceTravelled:
                                displayedPings.Clear();
                                // The compression must be set before the accumulator loop reads
                                // it.
                                SetPingCompression();
                                _nextCompressPing = -1.0;
                                foreach (long key in pingData.Keys)
                                {
                                    // Pings newer than queuedPingNumber are left out, so the
                                    // picture ends at that ping.
                                    if (key <= queuedPingNumber)
                                    {
                                        _nextCompressPing += 1.00;
                                        while (_nextCompressPing >= 0)
                                        {
                                            _nextCompressPing -= _pingCompression;
                                            displayedPings.Add(key);
                                            if (displayedPings.Count > writableBitmap.PixelWidth)
                                                displayedPings.RemoveAt(0);
                                        }
                                    }
                                }
                                // startPing follows the oldest listed ping. drawPingNumber is only
                                // ever raised here, to startPing - 1, and never lowered.
                                if (displayedPings.Count > 0)
                                {
                                    startPing.Set((int)displayedPings[0]);
                                    if (drawPingNumber < startPing.Value - 1)
                                        drawPingNumber = startPing.Value - 1;
                                }
                                break;

                            case enumViewAxis.axisDistance:
                                displayedPings.Clear();
                                // Before the control has a layout width, the previous interval is
                                // kept.
                                if (ActualWidth > 0.5)
                                    _distanceInterval = (double)distanceSpan / this.ActualWidth;
                                // Values[0] is the stored ping with the lowest key, so the grid is
                                // anchored to the oldest stored ping. This holds even when that
                                // ping is above queuedPingNumber.
                                _nextDistanceLine = pingData.Values[0].LogDistance;
                                foreach (KeyValuePair<long, PingInfo> entry in pingData)
                                {
                                    if (entry.Key <= queuedPingNumber)
                                    {
                                        while (_nextDistanceLine <= entry.Value.LogDistance)
                                        {
                                            _nextDistanceLine += _distanceInterval;
                                            displayedPings.Add(entry.Key);
                                            if (displayedPings.Count > writableBitmap.PixelWidth)
                                                displayedPings.RemoveAt(0);
                                        }
                                    }
                                }
                                if (displayedPings.Count > 0)
                                {
                                    startPing.Set((int)displayedPings[0]);
                                    if (drawPingNumber < startPing.Value - 1)
                                        drawPingNumber = startPing.Value - 1;
                                }
                                break;

                            // Time mode works like distance mode, but on PingTime. The interval is
                            // FTSECOND * timeSpan divided by ActualWidth and truncated to UInt64.
                            // For example, a span of T ticks on a width of 600 gives T / 600 ticks
                            // per column, with the fraction dropped.
                            case enumViewAxis.axisTime:
                                displayedPings.Clear();
                                if (ActualWidth > 0.5)
                                    _timeInterval = (UInt64)((UInt64)((long)FTSECOND * (int)timeSpan) / ActualWidth);
                                _nextTimeLine = pingData.Values[0].PingTime;
                                foreach (KeyValuePair<long, PingInfo> entry in pingData)
                                {
                                    if (entry.Key <= queuedPingNumber)
                                    {
                                        while (_nextTimeLine <= entry.Value.PingTime)
                                        {
                                            _nextTimeLine += _timeInterval;
                                            displayedPings.Add(entry.Key);
                                            if (displayedPings.Count > writableBitmap.PixelWidth)
                                                displayedPings.RemoveAt(0);
                                        }
                                    }
                                }
                                if (displayedPings.Count > 0)
                                {
                                    startPing.Set((int)displayedPings[0]);
                                    if (drawPingNumber < startPing.Value - 1)
                                        drawPingNumber = startPing.Value - 1;
                                }
                                break;

                            // Any other axis value selects ping-count mode. The start is
                            // max(queuedPingNumber - Count, 1), moved forward up to 3000 numbers
                            // to the first stored one, then limited to PixelWidth pings back. For
                            // example, with queued 5000, Count 1200 and width 800, the start 3800
                            // becomes 4200, and pings 4200 to 4999 are listed (800 entries).
                            default:
                                int checkPoint = Math.Max((int)(queuedPingNumber - pingData.Count), 1);
                                int counter = 0;
                                while (!pingData.ContainsKey(checkPoint) && counter++ < 3000)
                                {
                                    checkPoint++;

                                }
                                if (queuedPingNumber - checkPoint > writableBitmap.PixelWidth)
                                    checkPoint = (int)(queuedPingNumber - writableBitmap.PixelWidth);

                                startPing.Set(checkPoint);
                                displayedPings.Clear();
                                // Ping-count mode lists every number from startPing up to
                                // queuedPingNumber, without queuedPingNumber itself, whether
                                // or not the ping is stored.
                                for (long pn = (int)startPing; pn < queuedPingNumber; pn++)
                                {
                                    displayedPings.Add(pn);
                                }
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        MsgLog.LogDebugMessage("Exception in lock in RecalculateBuffer. " + ex.Message);
                    }
                    finally
                    {
                        Monitor.Exit(displayedPings);
                    }
                }
                else
                {
                    MsgLog.LogDebugMessage("Failed to enter lock in RecalculateBuffer.");
                }
                // This runs whether or not the lock was gained, and it reads pingData without
                // taking the lock.
                RecalculateViewBiomass();
            }
            catch (Exception ex)
            {
                MsgLog.LogDebugMessage("Exception in Recalculate buffer. " + ex.Message);
            }
        }

        /// <summary>
        /// Recomputes the stored DeltaSa of every ping from the first key up to currentPingNumber -
        /// 1, skipping pings with negative Quality. Only pings at or after _integrationStart are
        /// summed. The result becomes viewBiomass: a distance-weighted value or a per-ping mean.
        /// Nothing is done when there are no pings or biomassOption is off.
        /// </summary>
        private void RecalculateBiomass()
        {
            if (pingData.Count == 0)
                return;
            if (!biomassOption)
                return;
            // The target threshold is colorScaleMinTVG20 truncated to int, and it is passed to
            // every Integrate call.
            int targetThreshold = (int)colorScaleMinTVG20;

            double gainTerm;
            double absorptionTerm;

            // find TVG parameters.

            CalcGainParameters(out gainTerm, out absorptionTerm);

            // The previous biomass is kept only for the percentage shown in the debug-5 log.
            double old = viewBiomass.Value;


            double biom = 0.0;
            double integrateEnd = rangeStart + range;

            long recalcPingStart = pingData.Keys[0];

            double integrateStart = rangeStart;
            // Except in Bottom echograms, integration never starts shallower than 3.0, whatever
            // rangeStart says.
            if ((string)echogramType != "Bottom")
                integrateStart = Math.Max(3.0, integrateStart);

            double useRange = integrateEnd;
            // For Bottom echograms the upper limit is capped at -0.5. For example, rangeStart -20
            // and range 30 integrate from -20 to -0.5 rather than to 10.
            if ((string)echogramType == "Bottom")
                useRange = Math.Min(integrateEnd, -0.5);

            int integratedPings = 0;
            double distanceBioAccu = 0.0;
            double pingBioAccu = 0.0;
            for (long p = recalcPingStart; p < currentPingNumber; p++)
            {
                if (!pingData.ContainsKey(p))
                    continue;
                PingInfo ping = pingData[p];
                if (ping.Quality < 0)
                    continue;
                double oldValue = ping.DeltaSa;
                // DeltaSa is cleared before Integrate runs, and any ping reaching this line is
                // overwritten.
                ping.DeltaSa = 0.0;

                if ((string)echogramType == "Surface")
                    useRange = Math.Min(integrateEnd, ping.Depth - 0.5);
                double newValue = ping.Integrate(integrateStart, useRange, targetThreshold, selectedTVG,
                                              gainTerm, absorptionTerm);
                // The integrated value is scaled by nmiFactor before it is stored on the ping.
                ping.DeltaSa = newValue * nmiFactor;

                // Pings before _integrationStart still receive a new DeltaSa, but they are left
                // out of both sums and the count.
                if (p >= _integrationStart)
                {
                    pingBioAccu += ping.DeltaSa;
                    distanceBioAccu += ping.DeltaSa * ping.DeltaDistance;
                    integratedPings++;
                    if ((int)debugFlag == 5)
                    {
                        if (oldValue * 0.8 > ping.DeltaSa)
                            MsgLog.LogDebugMessage("Delta drop in PingNo:" + p.ToString() + "  old DeltaSa = " + oldValue.ToString("F1") + " new  = " + ping.DeltaSa.ToString("F1"));
                        else if (oldValue * 1.25 < ping.DeltaSa)
                            MsgLog.LogDebugMessage("Delta increase in PingNo:" + p.ToString() + "  old DeltaSa = " + oldValue.ToString("F1") + " new  = " + ping.DeltaSa.ToString("F1"));
                    }
                }

            }
            // In distance integration, the sum of DeltaSa * DeltaDistance is divided by
            // ViewDistance, and biom stays 0 unless ViewDistance exceeds 0.001. Otherwise biom is
            // the plain mean. For example, DeltaSa values of 10, 20 and 30 give 20.
            if (distanceIntegration)
            {
                if (ViewDistance > 0.001)
                    biom = distanceBioAccu / ViewDistance;
            }
            else if (integratedPings > 0)
            {
                biom = pingBioAccu / integratedPings;
            }
            // The sums and count are stored in the same fields that RecalculateViewBiomass
            // recomputes and ClearEchogram resets.
            _integrationPoints = integratedPings;
            bioDistanceAccu = distanceBioAccu;
            bioPingAccu = pingBioAccu;

            viewBiomass.Set(biom);
            if ((int)debugFlag == 5)
            {
                if (old > 0.001)
                    MsgLog.LogDebugMessage(channelWindow.ChannelId + " has recalculated biomass at " + currentPingNumber.ToString() + ":" + biom.ToString("F1") + " Relative result = " + ((biom * 100) / old).ToString("F1") + "%");
            }
            // The biomass line is redrawn later on the dispatcher at Input priority, not within
            // this call.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new DispatcherOperationCallback(
            delegate
            {
                RedrawBiomassLine();
                return null;
            }), null);
        }

        /// <summary>
        /// Recomputes viewBiomass from the DeltaSa values already stored on each ping, without
        /// calling Integrate. It counts only pings whose Quality is exactly 0, from
        /// _integrationStart to currentPingNumber - 1. Distance weighting needs ViewDistance above
        /// 0.05 here; otherwise it falls back to the per-ping mean, and the result is 0 when no
        /// ping counts.
        /// </summary>
        private void RecalculateViewBiomass()
        {
            bioPingAccu = 0.0;
            bioDistanceAccu = 0.0;
            long start = _integrationStart;
            _integrationPoints = 0;
            for (long p = start; p < currentPingNumber; p++)
            {
                if (pingData.ContainsKey(p))
                {
                    PingInfo ping = pingData[p];
                    if (ping.Quality == 0)
                    {
                        bioPingAccu += ping.DeltaSa;
                        bioDistanceAccu += ping.DeltaSa * ping.DeltaDistance;
                        _integrationPoints++;
                    }
                }
            }
            double res = 0.0;
            if (distanceIntegration && ViewDistance > 0.05)
                res = bioDistanceAccu / ViewDistance;
            else if (_integrationPoints > 0)
                res = bioPingAccu / _integrationPoints;

            viewBiomass.Set(res);
        }

        /// <summary>
        /// Sets _pingCompression, the number of pings per column; a value below 1 spreads one ping
        /// over several columns. In distance-travelled mode, advanceSpeed 1, 2 and 3 give 1/2, 1/4
        /// and 1/8, and -1, -2 and -3 give 2, 4 and 8. Any other speed gives 1.
        /// </summary>
        private void SetPingCompression()
        {

            if ((int)horizontalAxis == (int)enumViewAxis.axisDistanceTravelled)
            {
                switch ((int)advanceSpeed)
                {
                    case 1:
                        _pingCompression = 1.0 / 2.0;
                        return;
                    case 2:
                        _pingCompression = 1.0 / 4.0;
                        return;
                    case 3:
                        _pingCompression = 1.0 / 8.0;
                        return;

                    case -1:
                        _pingCompression = 2.0;
                        return;
                    case -2:
                        _pingCompression = 4.0;
                        return;
                    case -3:
                        _pingCompression = 8.0;
                        return;
                    default:
                        break;
                }
            }
            else
            {
                // Every other axis uses pingSpan / ActualWidth, so a span of 1600 on a width of
                // 800 gives 2. Before layout the old value stays, and the return skips the 1.0
                // default below.
                if (ActualWidth > 0.5)
                    _pingCompression = (int)pingSpan / this.ActualWidth;
                return;

            }
            _pingCompression = 1.0;

        }
        /// <summary>
        /// Clear echogram. Clear history and set start and end ping nummbers to current ping number.
        /// </summary>
        private void ClearEchogram()
        {

            // startPing becomes currentPingNumber + 1, so the next ping starts a new picture. If
            // the lock is not gained within a second, nothing is cleared, neither the bitmap nor
            // pingData nor the counters.
            if (Monitor.TryEnter(displayedPings, 1000))
            {
                try
                {
                    displayedPings.Clear();
                    pingData.Clear();
                    startPing.Set(1 + (int)currentPingNumber);
                    if (drawPingNumber < startPing.Value - 1)
                        drawPingNumber = startPing.Value - 1;
                    writableBitmap.ClearBitmap();
                    historyPixel = 0;
                    accumulatedPingWidth = 0;
                    bioPingAccu = 0.0;
                    bioDistanceAccu = 0.0;
                }
                catch (Exception ex)
                {
                    MsgLog.LogDebugMessage("Exception in lock in ClearEchogram. " + ex.Message);
                }
                finally
                {
                    Monitor.Exit(displayedPings);
                }
            }
            else
            {
                MsgLog.LogDebugMessage("Failed to enter lock in ClearEchogram.");
            }
        }


        /// <summary>
        /// When a new ping has arrived the start and stop amount of pings will be set.
        /// </summary>
        /// <param name="pingNumber">New ping</param>
        private void SetPing(long pingNumber)
        {
            try
            {
                // This path adds exactly one column per ping and applies no compression.
                if (Monitor.TryEnter(displayedPings, 1000))
                {
                    try
                    {
                        displayedPings.Add(pingNumber);
                        // The cap uses the larger of ActualWidth and _minActualWidth (set through
                        // DebugMinWidth), not PixelWidth. For example, before layout with
                        // _minActualWidth 500, the list keeps 500 entries. startPing changes only
                        // when an entry is dropped.
                        if (displayedPings.Count > Math.Max(_minActualWidth, ActualWidth))
                        {
                            displayedPings.RemoveAt(0);
                            startPing.Set((int)displayedPings[0]);
                        }
                    }
                    catch (Exception ex)
                    {
                        MsgLog.LogDebugMessage("Exception in lock in SetPing. " + ex.Message);
                    }
                    finally
                    {
                        Monitor.Exit(displayedPings);
                    }
                }
                else
                {
                    MsgLog.LogDebugMessage("Failed to enter lock in SetPing.");
                }

            }
            catch (Exception ex)
            {
                MsgLog.LogMaintenanceMessage("Exception in SetPing. " + ex.Message);
            }
        }

        #region IParameterProviderDN

        /// <summary>
        /// Set the value of a parameter attribute
        /// </summary>
        /// <param name="parameterName">The name of the parameter</param><param name="attributeName">The name of the attribute</param><param name="attributeValue">The value of the attribute</param><param name="result"></param>
        public void SetParameterAttribute_r(string parameterName, string attributeName, object attributeValue, out int result)
        {
            // Attribute writes go straight to the embedded parameter provider.
            paramProv.SetParameterAttribute_r(parameterName, attributeName, attributeValue, out result);
        }

        public void SerializeParameterInfo_r(String parameterName, Object storage, out int result)
        {
            paramProv.SerializeParameterInfo_r(parameterName, storage, out result);
        }

        public void GetParameter_r(string parameterName, out object parameterValue, out int result)
        {
            // ZoomData returns the pingData collection object itself, so the caller sees later
            // changes to it.
            if (parameterName == "ZoomData")
            {
                parameterValue = pingData;
                result = (int)EREPResult.EREP_OK;
            }
            else if (parameterName == "ZoomBiomass")
            {
                // ZoomBiomass is computed fresh on every read through CalculateZoomBiomass.
                parameterValue = CalculateZoomBiomass();
                result = (int)EREPResult.EREP_OK;
            }
            else if (parameterName == "TargetData")
            {
                // TargetData comes from the background layer through its ParameterProvider. It is
                // reported as EREP_NOT_AVAILABLE while that layer is null.
                if (backgroundLayer == null)
                {
                    parameterValue = null;
                    result = (int)EREPResult.EREP_NOT_AVAILABLE;
                }
                else
                    ((ParameterProvider)backgroundLayer).GetParameter_r(parameterName, out parameterValue, out result);
            }
            else
                paramProv.GetParameter_r(parameterName, out parameterValue, out result);
        }

        public void SubscribeEx1_r(string parameterName, Object notificationCallback, out int cookie, out object parameterValue, out int result)
        {
            paramProv.SubscribeEx1_r(parameterName, notificationCallback, out cookie, out parameterValue, out result);
        }

        public void GetNextParameter_r(out string parameterName, out int result)
        {
            paramProv.GetNextParameter_r(out parameterName, out result);
        }

        /// <summary>
        /// Time-tagged writes are forwarded unchanged, like every name this provider does not
        /// handle itself.
        /// </summary>
        public void SetParameterByTime_r(string parameterName, object parameterValue, UInt64 time, out int result)
        {
            paramProv.SetParameterByTime_r(parameterName, parameterValue, time, out result);
        }

        public void CloseSubscriptionEx_r(string parameterName, int cookie, out int result)
        {
            paramProv.CloseSubscriptionEx_r(parameterName, cookie, out result);
        }

        public void GetParameterAttribute_r(string parameterName, string attributeName, out object attribute, out int result)
        {
            paramProv.GetParameterAttribute_r(parameterName, attributeName, out attribute, out result);
        }

        public void GetParameterCount_r(out int count, out int result)
        {
            paramProv.GetParameterCount_r(out count, out result);
        }

        public void EnumParameters_r(out Object enumerator, out int result)
        {
            paramProv.EnumParameters_r(out enumerator, out result);
        }

        public void GetParameterByTime_r(string parameterName, UInt64 time, out object parameterValue, out int result)
        {
            paramProv.GetParameterByTime_r(parameterName, time, out parameterValue, out result);
        }

        public void FindParameter_r(string parameterName, out object Parameter, out int result)
        {
            paramProv.FindParameter_r(parameterName, out Parameter, out result);
        }

        /// <summary>
        /// Two names are kept locally and return 0. ScopeView is converted with 'as', so a value
        /// that is not an IProcessedDataSubscriber stores null. DebugMinWidth is unboxed as Double,
        /// so a boxed int throws, is logged and returns EREP_INVALID. Any other name goes to
        /// paramProv.
        /// </summary>
        public void SetParameter_r(string parameterName, object parameterValue, out int result)
        {
            try
            {
                if (parameterName == "ScopeView")
                {
                    scopeView = (parameterValue as IProcessedDataSubscriber);
                    result = 0;
                }
                else if (parameterName == "DebugMinWidth")
                {
                    _minActualWidth = (Double)parameterValue;
                    result = 0;
                }
                else paramProv.SetParameter_r(parameterName, parameterValue, out result);
            }
            catch (Exception ex)
            {
                MsgLog.LogExMessage("EchogramView:Exception setting " + parameterName + " parameter", ex);
                result = (int)EREPResult.EREP_INVALID;
            }


        }

        public void SubscribeEx_r(string parameterName, Object notificationCallback, int cookie, out int result)
        {
            paramProv.SubscribeEx_r(parameterName, notificationCallback, cookie, out result);
        }

        public void GetFirstParameter_r(out string parameterName, out int result)
        {
            paramProv.GetFirstParameter_r(out parameterName, out result);
        }

        public void GetErrorInformation(out string info)
        {
            paramProv.GetErrorInformation(out info);
        }
        #endregion

        #region IPaletteObserver - Palette colors received from IChannelManager

        /// <summary>
        /// Builds a 66-colour palette: entry 0 is the background from saColorTable[202], entries 1
        /// to 64 come from saColorTable[1] to [64], and entry 65 is the text colour from [203].
        /// Each int holds R in its low byte, G in the next byte and B in the third. For example,
        /// 0x00336699 gives R 0x99, G 0x66 and B 0x33, and alpha is always 255.
        /// </summary>
        public void NotifyPaletteChanged(int[] saColorTable)
        {


            try
            {
                List<System.Windows.Media.Color> colors = new System.Collections.Generic.List<System.Windows.Media.Color>(66);

                System.Windows.Media.Color backgroundColor = new System.Windows.Media.Color();
                backgroundColor.R = ((byte)(saColorTable[202] & 0xFF));
                backgroundColor.G = ((byte)((saColorTable[202] & 0xFF00) / 0x100));
                backgroundColor.B = ((byte)((saColorTable[202] & 0xFF0000) / 0x10000));
                backgroundColor.A = 255;
                colors.Add(backgroundColor);
                for (int k = 0; k < 64; k++)
                {
                    System.Windows.Media.Color col = new System.Windows.Media.Color();
                    //int32 to byte2
                    col.R = ((byte)(saColorTable[k + 1] & 0xFF));
                    col.G = ((byte)((saColorTable[k + 1] & 0xFF00) / 0x100));
                    col.B = ((byte)((saColorTable[k + 1] & 0xFF0000) / 0x10000));
                    col.A = 255;
                    colors.Add(col);
                }
                // textcolor
                textColor = new System.Windows.Media.Color();
                textColor.R = ((byte)(saColorTable[203] & 0xFF));
                textColor.G = ((byte)((saColorTable[203] & 0xFF00) / 0x100));
                textColor.B = ((byte)((saColorTable[203] & 0xFF0000) / 0x10000));
                textColor.A = 255;
                colors.Add(textColor);

                BitmapPalette palette = new BitmapPalette(colors);

                // The bitmap is refreshed with the new palette and its result becomes the image
                // source. historyBitmap is then dropped.
                image1.Source = writableBitmap.BitmapRefresh(palette);
                historyBitmap = null;
            }
            catch (Exception ex)
            {
                // A colour table shorter than 204 entries makes the indexing throw. The exception
                // is logged here and the old palette stays in use.
                MsgLog.LogDebugMessage("EchogramView:Exception in NotifyPaletteChanged " + ex.Message);
            }
        }
        #endregion


        #region IParameterProvider event handling

        /// <summary>
        /// Answers reads of four names. RangeSurface and RangeSurfaceStart are reported, truncated
        /// to int, only for Surface or Pelagic echograms. For other types args.Result is left as
        /// the caller set it.
        /// </summary>
        private void paramProv_ParameterAcquisition(Object sender, ParameterAcquisitionEventArgs args)
        {
            try
            {
                if (args.Name == "CurrentLayer")
                {
                    args.Value = currentLayer;
                    args.Result = (int)EREPResult.EREP_OK;
                }
                else if (args.Name == "BackgroundLayer")
                {
                    args.Value = backgroundLayer;
                    args.Result = (int)EREPResult.EREP_OK;
                }
                else if (args.Name == "RangeSurface")
                {
                    if ((string)echogramType == "Surface" || (string)echogramType == "Pelagic")
                    {
                        args.Value = (int)(double)range.GetValue();
                        args.Result = (int)EREPResult.EREP_OK;
                    }
                }
                else if (args.Name == "RangeSurfaceStart")
                {
                    if ((string)echogramType == "Surface" || (string)echogramType == "Pelagic")
                    {
                        args.Value = (int)(double)rangeStart.GetValue();
                        args.Result = (int)EREPResult.EREP_OK;
                    }
                }
            }
            catch (Exception ex)
            {
                MsgLog.LogDebugMessage("EchogramView:Exception in ParameterAcquisition (" + args.Name + "). " + ex.Message);
            }
        }

        /// <summary>
        /// Runs before a parameter changes and can refuse the change through args.Result.
        /// colorScaleMax is always refused, and autoRange and autoRangeStart are refused for Bottom
        /// or Trawl. RangeSurface and RangeSurfaceStart are written into range and rangeStart for
        /// Surface or Pelagic, and get EREP_BUSY otherwise.
        /// </summary>
        private void paramProv_ParameterChanging(Object sender, ParameterChangingEventArgs args)
        {
            /** The arguments given for the event*/
            try
            {
                if (args.Name == colorScaleMax.Name)
                {
                    args.Result = (int)EREPResult.EREP_NO_ACCESS;
                }
                else if (args.Name == autoRange.Name || args.Name == autoRangeStart.Name)
                {
                    if ((string)echogramType == "Bottom" || (string)echogramType == "Trawl")
                        args.Result = (int)EREPResult.EREP_NO_ACCESS;
                }
                else if (args.Name == "RangeSurface")
                {
                    if ((string)echogramType == "Surface" || (string)echogramType == "Pelagic")
                    {
                        // The value is unboxed as int, so any other boxed type throws and is only
                        // logged by the catch below.
                        range.Set((int)args.Value);
                        args.Result = (int)EREPResult.EREP_OK;
                    }
                    else args.Result = (int)EREPResult.EREP_BUSY;
                }
                else if (args.Name == "RangeSurfaceStart")
                {
                    if ((string)echogramType == "Surface" || (string)echogramType == "Pelagic")
                    {
                        rangeStart.Set((int)args.Value);
                        args.Result = (int)EREPResult.EREP_OK;
                    }
                    else args.Result = (int)EREPResult.EREP_BUSY;
                }
                else if (args.Name == "ZoomActive")
                {
                    // An int value is read as a zoom action, and the checks are separate ifs, not
                    // else-ifs. Close switches back to the background layer. A non-int value that
                    // is an IParameterProviderDN becomes the current layer, and currentRegion's
                    // Region attribute follows it in both cases.
                    if (args.Value is Int32)
                    {
                        if ((int)args.Value == (int)enumZoomAction.ZoomAction_OK)
                        {
                            zoomRectangle_OnZoomResized(zoomRectangle);
                        }
                        if ((int)args.Value == (int)enumZoomAction.ZoomAction_Create)
                            this.Cursor = cursorCross;
                        if ((int)args.Value == (int)enumZoomAction.ZoomAction_CreateNew)
                            zoomRectangle.CreateFinished();
                        if ((int)args.Value == (int)enumZoomAction.ZoomAction_Close)
                        {
                            currentLayer = backgroundLayer;
                            currentRegion.SetAttribute("Region", currentLayer);
                        }
                    }
                    else
                    {
                        IParameterProviderDN layer = args.Value as IParameterProviderDN;
                        if (layer != null)
                        {
                            currentLayer = layer;
                            currentRegion.SetAttribute("Region", currentLayer);
                        }

                    }
                }
                else if (args.Name == echogramType.Name)
                {
                    // The echogram is cleared whenever echogramType reads Bottom at the moment an
                    // echogramType change arrives.
                    if ((string)echogramType == "Bottom")
                    {
                        ClearEchogram();
                    }
                }
                else if (args.Name == "HistogramForm")
                {
                    // A value of 1 opens a new histogram window on each request. The request
                    // reports OK whatever the value is.
                    if ((int)args.Value == 1)
                    {
                        Histogramform hf = new Histogramform();
                        hf.Initialize(Integrator, null, new object[] { this, channelWindow.ChannelId, ComponentName });
                        hf.Show();

                    }
                    args.Result = (int)EREPResult.EREP_OK;
                }
            }
            catch (Exception ex)
            {
                if (args != null)
                    MsgLog.LogDebugMessage("EchogramView:Exception in ParameterChanging(" + args.Name + "). " + ex.Message);
                else MsgLog.LogDebugMessage("EchogramView:Exception in ParameterChanging(null). " + ex.Message);
            }
        }

        /// <summary>
        /// Setting debugFlag to Debug_TraceOn toggles the trace file. It creates or truncates a
        /// fixed file if none is open, and otherwise flushes and closes it. Other values of the
        /// flag leave the file alone.
        /// </summary>
        private void paramProv_ParameterChanged(Object sender, ParameterChangedEventArgs args)
        {
            try
            {
                if (args.Name == debugFlag.Name)
                {
                    if ((int)args.Value == (int)enumEchogramDebug.Debug_TraceOn)
                    {
                        if (testFile == null)
                            testFile = new FileStream(@"C:\temp\EchogramTestData.txt", FileMode.Create);
                        else
                        {
                            testFile.Flush();
                            testFile.Close();
                            testFile = null;
                        }
                    }
                }
                // Every changed name, including debugFlag, is then handed to
                // InternalParameterChanged.
                InternalParameterChanged(args.Name);
            }
            catch (Exception ex)
            {
                MsgLog.LogDebugMessage("EchogramView:Exception in ParameterChanged for " + args.Name + ". " + ex.Message);
            }
        }
        #endregion
    }
}
