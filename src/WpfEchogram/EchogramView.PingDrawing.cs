/*
 * Paints pings into a scrolling WriteableBitmap echogram and keeps its overlays in step with it.
 * ViewUpdated consumes the pings queued since the last draw: it scrolls the bitmap by their total
 * pixel width and renders each ping into one byte column through DrawPing. DrawPing may call
 * DrawBottomLine, and each column is written once per pixel of the ping's width. The same call
 * then shifts the trawl, biomass, annotation, tick-mark and border overlays by that width and
 * refreshes the axis labels through UpdateHorizontalAxis. AddAnnotation composes a stored history
 * bitmap with labels and lines into a RenderTargetBitmap. RedrawView runs a full redraw on the
 * dispatcher thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

using Lornevia.CommonAndInterfaces.Interop.PaletteControl;
using Lornevia.CommonAndInterfaces.Interop.Parameter;
using Lornevia.CommonAndInterfaces.Interop.Parameter2;
using Lornevia.CommonAndInterfaces.Interop.PersistState;
using Lornevia.CommonAndInterfaces.Interop.ProcessingManagement;
using Lornevia.CommonAndInterfaces.Interop.RemoteCommandManagement;
using Lornevia.CommonAndInterfaces.Interop.ScreenManagement;
using Lornevia.CommonAndInterfaces.Interop.StatusMessageManagement;
using Lornevia.CommonAndInterfaces.ManagedInterfaces;
using Lornevia.CommonAndInterfaces.Utility;
using Lornevia.CommonAndInterfaces.Utility.Logging;
using Lornevia.EchoSounderViews.Controls;
using Lornevia.EchoSounderViews.CommonWpfControls3;
using PingNumber = System.Int64;

namespace Lornevia.EchoSounderViews.WpfEchogram
{
    /// <summary>
    /// Interaction logic for EchogramView.xaml
    /// </summary>
    public partial class EchogramView : UserControl, IComponentInfo, IComponentRunControl, IScreenWindow, IProcessedDataSubscriber, IParameterProviderDN, IPaletteObserver, IParameterSubscriber2, IEchogramView, IParameterProvider, INotifyPropertyChanged, IHistoryProvider, IPersistStateDN, ILanguageUser, ISkinUser, IScreenOpacity, IOptionProvider, IDataSourceObserver2
    {

        /// <summary>
        /// Derives two gain terms from the selected TVG string. For "Fish" or "Sp", beamAngleEtc is
        /// the equivalent beam angle plus twice the sa correction plus 10·log10(c·τ/2), and
        /// absorptionTerm stays 0. For "No" or "Pr", power, gain and the term (c/(4πf))² are also
        /// used, and absorptionTerm becomes twice the absorption. Example: c = 1500 and τ = 0.001
        /// give c·τ/2 = 0.75, which adds about −1.25.
        /// </summary>
        private void CalcGainParameters(out double beamAngleEtc, out double absorptionTerm)
        {
            // Both outputs start at zero, so a TVG string outside the four handled ones returns
            // neutral terms.
            beamAngleEtc = 0;
            absorptionTerm = 0;
            if ((string)selectedTVG == "Fish" || (string)selectedTVG == "Sp")
            {
                beamAngleEtc = equivalentBeamAngle.GetValue() + 2 * saCorrection.GetValue() + 10 * Math.Log10(soundVelocity.GetValue() * pulseLength.GetValue() / 2);
            }
            else if ((string)selectedTVG == "No" || (string)selectedTVG == "Pr")
            {
                // If the product inside Log10 is zero the result is negative infinity, and if it
                // is negative the result is NaN. Either value then carries into beamAngleEtc.
                beamAngleEtc = equivalentBeamAngle.GetValue() + 2 * gain.GetValue() + 10 * Math.Log10(power.GetValue() * (soundVelocity.GetValue() * pulseLength.GetValue() / 2.0) * Math.Pow(soundVelocity.GetValue() / (4.0 * Math.PI * frequency.GetValue()), 2.0));
                absorptionTerm = absorption.GetValue() * 2.0;
            }
        }

        /// <summary>
        /// accumulatedPingWidth is the pixel width still waiting to be drawn. drawPingNumber is the
        /// last ping drawn and queuedPingNumber the newest one queued. All pings between the two
        /// are drawn as one batch.
        /// </summary>
        private void ViewUpdated()
        {
            try
            {
                // Returns without doing anything when no width is pending, echoCookie is zero, or
                // no ping data is stored.
                if (accumulatedPingWidth == 0) return;
                if (echoCookie == 0) return;
                if (pingData.Count == 0) return;
                int pixelWidth = writableBitmap.PixelWidth;
                int pixelHeight = writableBitmap.PixelHeight;
                // Holds one byte per bitmap row and is reused for every ping column.
                if (null == pingColumn) pingColumn = new byte[pixelHeight];
                // colorScaleMin is divided by EK2DBWCONVERSION, negated and truncated toward zero.
                // The result is the lower colour limit passed to each ping's GetPixelValue.
                int colorMin = -(int)((double)colorScaleMin / EK2DBWCONVERSION);
                // Holds the last ping drawn before this batch. The tick-mark checks further down
                // compare it with queuedPingNumber to see whether a time or distance boundary fell
                // between them.
                PingNumber pingOldestDisplayed = drawPingNumber;
                PingInfo pi = null;
                // accumulatedPingWidth is used up inside the loop, so its starting value is kept
                // here for the overlay scrolls that follow.
                int accWidth = accumulatedPingWidth;
                // Pings are drawn one at a time only when the pending width is positive and
                // narrower than the bitmap.
                if (accumulatedPingWidth > 0 && accumulatedPingWidth < pixelWidth)
                {
                    try
                    {
                        // The scroll comes first and frees a strip at the right edge,
                        // accumulatedPingWidth pixels wide, for the loop to fill.
                        writableBitmap.Scroll(accumulatedPingWidth);
                        for (PingNumber n = drawPingNumber + 1; n <= queuedPingNumber; n++)
                        {
                            // If a ping number is missing, the lookup throws. The catch below then
                            // drops the rest of the batch.
                            pi = pingData[n];
                            if (pi.PingWidth > 0)
                            {
                                // Subtracting before writing leaves accumulatedPingWidth equal to
                                // the width of the pings still to come, so this ping lands just
                                // left of them. Example: 800 px wide, 5 pending, widths 2 then 3.
                                // The first ping goes to x = 795 and 796, the second to 797, 798
                                // and 799.
                                accumulatedPingWidth -= pi.PingWidth;
                                // Upward-looking data is written with stride −1 from the last row,
                                // so depth grows toward the top of the image.
                                if ((bool)upwardLooking)
                                    DrawPing(pingColumn, pi, -1, writableBitmap.PixelHeight - 1, writableBitmap.PixelHeight, colorMin, (int)thresholdIndex);
                                else
                                    DrawPing(pingColumn, pi, 1, 0, writableBitmap.PixelHeight, colorMin, (int)thresholdIndex);
                                // The same column is written into each of the ping's PingWidth
                                // pixels. The rectangle is one pixel wide, so the stride passed to
                                // Write is 1.
                                for (int i = pi.PingWidth; i > 0; i--)
                                    writableBitmap.Write(new Int32Rect(pixelWidth - i - accumulatedPingWidth, 0, 1, pixelHeight), pingColumn, 1, 0);
                            }
                        }
                        // Marks the whole batch as drawn.
                        accumulatedPingWidth = 0;
                        drawPingNumber = queuedPingNumber;
                    }
                    catch (Exception e)
                    {
                        MsgLog.LogDebugMessage("Exception in echogram scrolling, ping " + drawPingNumber.ToString() + " to " + queuedPingNumber.ToString() + ". :" + e.Message);
                        // When an error occurs the batch is skipped, not retried, so later updates
                        // start from the newest queued ping.
                        accumulatedPingWidth = 0;
                        drawPingNumber = queuedPingNumber;
                    }
                }
                else if (accumulatedPingWidth >= pixelWidth)
                {
                    // When the pending width covers the whole bitmap, nothing is drawn here and
                    // the counters jump to the newest ping.
                    accumulatedPingWidth = 0;
                    drawPingNumber = queuedPingNumber;
                }

                // Scroll the trawl displays
                if (null != trawlInfo && (bool)showTrawl)
                    trawlInfo.ScrollTrawl(accWidth);

                // pixelResult also receives the status returned by Depth2Pixel for the border
                // points further down.
                int pixelResult = 0;
                int step = 0;
                Point pt;
                try
                {
                    // step records how far the code got, so a KeyNotFoundException logged below
                    // shows which lookup failed.
                    step = 10; if ((bool)showBiomass)
                    {
                        step = 20;
                        biomassLine.Scroll(pixelWidth, accWidth);
                        step = 70;
                        // Only the ping just before drawPingNumber is used, and only if it is
                        // stored and its Quality is zero.
                        if (drawPingNumber > 2 && pingData.ContainsKey(drawPingNumber - 1) && pingData[drawPingNumber - 1].Quality == 0)
                        {
                            // Smooths the value by giving the old value a weight of 3/4 and the
                            // new one 1/4. Example: old 8 and new 4 give (24 + 4) / 4 = 7.
                            lastBioValue = (lastBioValue * 3 + pingData[drawPingNumber - 1].DeltaSa) / 4;
                            // Maps 0 to pixelHeight − 15 and biomassScaleFactor to the top row;
                            // larger values are held at 0. Example: height 415, scale 100 and
                            // value 25 give y = 400 · 0.75 = 300.
                            pt = new Point(pixelWidth - 1 - accWidth, Math.Max(0, (pixelHeight - 15) * (1 - lastBioValue/ (double)biomassScaleFactor)));
                            step = 80;
                            biomassLine.AddPoint(pt);
                        }
                    }
                }
                catch (KeyNotFoundException)
                {
                    MsgLog.LogDebugMessage("KeyNotFound in BiomassLine. Count=" + biomassLine.Count.ToString() + " i=" + pixelResult.ToString() + " CurrentPing= " + currentPingNumber.ToString() + " iTest=" + step.ToString());
                }


                // The data under the pointer has moved, so the tooltip is rebuilt at the last
                // known mouse position.
                if (toolTipOpen && null != lastEventArgs)
                {
                    pt = lastEventArgs.GetPosition(this);
                    // Move the controls
                    BuildTooltip(pt);
                }

                // Scroll the annotations
                if ((int)showAnnotation != 0)
                {
                    foreach (KeyValuePair<ulong, AnnotationInfo> pair in annotationList)
                    {
                        // Each annotation moves itself according to the current showAnnotation
                        // mode.
                        pair.Value.Update(this, (int)showAnnotation);
                    }
                }
                // Everything below reads displayedPings[0], so it stops here when no ping is
                // displayed.
                if (displayedPings.Count == 0) return;

                // pi is the last ping drawn in the loop above. It stays null when nothing was
                // drawn one ping at a time, and then the axis keeps its labels.
                if (null != pi)
                    UpdateHorizontalAxis(pi, false);
                currentPing.Set((int)currentPingNumber);
                // Once historyPixel reaches historyWidth a new history image is requested. If
                // NewImage returns false, historyPixel goes back to 0.
                if (historyPixel >= historyWidth && null != historyStorer)
                {
                    if (!historyStorer.NewImage(null)) historyPixel = 0;
                }

                if (null != scopeView)
                {
                    if (null != pi)
                    {
                        double r = 0;
                        // r stays 0 unless sonarEchogram is set. Example: range 100, 1001 samples,
                        // bitmap height 500 and ping range 200 give r = 100·1000 / (500·200) = 1.
                        if (sonarEchogram) r = (double)range * (pi.PingData.Length - 1) / (writableBitmap.PixelHeight * pi.Range);
                        ((ScopeView)scopeView).ViewUpdated(pi.PingData, r);
                    }
                }

                // tickEnabled 1 places ticks by PingTime and 2 places them by LogDistance. Any
                // positive value scrolls the ticks that already exist.
                if ((int)tickEnabled > 0)
                {
                    foreach (TickMark tick in tickMarks)
                        tick.Scroll(this);
                    // Removes at most one tick per update: the oldest, once it is more than 2000
                    // pings behind the newest queued ping.
                    if (tickMarks.Count > 0 && tickMarks[0].PingNum < queuedPingNumber - 2000)
                    {
                        tickMarks[0].Destroy(this);
                        tickMarks.RemoveAt(0);
                    }

                    if ((int)tickEnabled == 1)
                    {
                        // PingTime is read as a file time in 100-nanosecond units, so 600000000
                        // spans one minute. A tick is added when the new ping's remainder in the
                        // minute is smaller than the older ping's, which means a minute boundary
                        // fell between them. Example: remainders of 590000000 and then 5000000.
                        if (pingOldestDisplayed >= pingData.Keys[0] && pingData[queuedPingNumber].PingTime > lastTickmark + 600000000 && pingData[queuedPingNumber].PingTime % 600000000 < pingData[pingOldestDisplayed].PingTime % 600000000)
                        {
                            TickMark newTick = new TickMark(pingData[queuedPingNumber].PingTime, queuedPingNumber);
                            newTick.Create(this);
                            tickMarks.Add(newTick);
                            // Records the older ping's time, not the new one's, as the time of the
                            // last tick.
                            lastTickmark = pingData[pingOldestDisplayed].PingTime;
                        }
                    }
                    else if ((int)tickEnabled == 2)
                    {
                        // Works the same way with a step of 0.1 in LogDistance. Example: 1.28
                        // followed by 1.31 gives remainders of 0.08 and 0.01, so a tick is placed.
                        if (pingOldestDisplayed > 0 && pingData[queuedPingNumber].LogDistance > lastTickDistance + 0.1 &&
                            pingData.Count > 2)
                        {
                            if (pingData[queuedPingNumber].LogDistance % 0.1 < pingData[pingOldestDisplayed].LogDistance %0.1)
                            {
                                TickMark newTick = new TickMark(pingData[queuedPingNumber].PingTime, queuedPingNumber);
                                newTick.Create(this);
                                tickMarks.Add(newTick);
                                lastTickDistance = pingData[pingOldestDisplayed].LogDistance;
                            }
                        }
                    }
                }

                if (otherViewDisplay.Value)
                {
                    if (typeMixFlag != 0)
                    {
                        if (null != upperBorder)
                        {
                            // Shifts the border line by the same width as the echogram before
                            // adding the point for the newest ping at the right edge.
                            upperBorder.Scroll(pixelWidth, accWidth);
                            // pixelResult comes back non-zero when the depth can't be mapped to a pixel;
                            // then the point is left out instead of being drawn at a wrong place.
                            Point pt1 = new Point(pixelWidth - 1, Depth2Pixel(upBorder, typeMixFlag, (long)currentPing, out pixelResult));
                            if (pixelResult == 0) upperBorder.AddPoint(pt1);
                        }
                        if (null != lowerBorder)
                        {
                            lowerBorder.Scroll(pixelWidth, accWidth);
                            Point pt1 = new Point(pixelWidth - 1, Depth2Pixel(loBorder, typeMixFlag, (long)currentPing, out pixelResult));
                            if (pixelResult == 0) lowerBorder.AddPoint(pt1);
                        }
                    }
                    else
                    {
                        // Without typeMixFlag the borders are stretched to the pixel of the oldest
                        // displayed ping instead of being scrolled. When the pixel cannot be
                        // found, they are left as they are.
                        double oldestPingPixel = Ping2Pixel(displayedPings[0], 0, out pixelResult);
                        if (pixelResult == 0) { upperBorder.Stretch(oldestPingPixel); lowerBorder.Stretch(oldestPingPixel); }
                    }
                }

            }
            catch (IOException e)
            {
                MsgLog.LogDebugMessage("EchogramView:IOException in ViewUpdate " + e.Message);
                // Each IOException raised during the update increments historyFiles.
                ++ historyFiles;
            }
            catch (Exception e1)
            {
                MsgLog.LogDebugMessage("EchogramView:Exception in ViewUpdate " + e1.Message);
                // A positive debugFlag adds the ping counts and the first keys to the log, to help
                // trace lookup failures.
                if (debugFlag.Value > 0)
                {
                    MsgLog.LogDebugMessage("ViewUpdate: Displayed=" + displayedPings.Count.ToString() + " data=" + pingData.Count.ToString());
                    if (displayedPings.Count > 0 && pingData.Count > 0)
                    {
                        MsgLog.LogDebugMessage("ViewUpdate: Display=" + displayedPings[0].ToString() + " data=" + pingData.Keys[0].ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Updates the horizontal axis with new labels
        /// </summary>
        /// <param name="pi">PingInfo for a new ping</param>
        /// <param name="forceRedraw">Force redraw of old label</param>
        private void UpdateHorizontalAxis(PingInfo pi, bool forceRedraw)
        {
            // Sets TimeR from the newest ping and TimeL from the oldest ping. Any exception is
            // only logged.
            try
            {
                // Takes the newer of the first displayed ping and the first stored ping, so the
                // left label refers to a ping whose data still exists.
                PingNumber oldestPing = Math.Max(displayedPings[0], pingData.Keys[0]);
                // Set time/distance labels
                string timeOld = "";
                // If that ping is not stored, timeOld stays empty and TimeL is cleared.
                if (pingData.ContainsKey(oldestPing))
                {
                    PingInfo oldPi = pingData[oldestPing];
                    if ((bool)axisLabelRelative)
                    {
                        // Distance labels are used for dist, or for dual when the horizontal axis
                        // is dist. Otherwise time or dual gives time labels.
                        if (axisLabel == Tickmarks.dist || (axisLabel == Tickmarks.dual && horizontalAxis == Tickmarks.dist))
                        {
                            if (null != distanceUnit)
                            {
                                // In relative mode the right edge shows zero and the left edge
                                // shows the distance covered since the oldest ping.
                                TimeR = ((IEngineeringUnitDisplayValue)distanceUnit).DisplayValueWithUnit(0);
                                timeOld = ((IEngineeringUnitDisplayValue)distanceUnit).DisplayValueWithUnit(pi.LogDistance - oldPi.LogDistance);
                            }
                        }
                        else if (axisLabel == Tickmarks.time || axisLabel == Tickmarks.dual)
                        {
                            DateTime dtOld = DateTime.FromFileTimeUtc((long)oldPi.PingTime);
                            DateTime dtNew = DateTime.FromFileTimeUtc((long)pi.PingTime);
                            TimeSpan ts = dtNew.Subtract(dtOld);
                            // In relative time mode only the left label changes. Example: a span
                            // of 2 min 5 s shows as "2:05min".
                            timeOld = ts.Minutes.ToString() + ":" + Math.Abs(ts.Seconds).ToString("D2") + "min";
                        }
                    }
                    else
                    {
                        if (axisLabel == Tickmarks.dist || (axisLabel == Tickmarks.dual && horizontalAxis == Tickmarks.dist))
                        {
                            TimeR = pi.LogDistance.ToString("F3") + "nmi";
                            timeOld = oldPi.LogDistance.ToString("F3") + "nmi";
                        }
                        else if (axisLabel == Tickmarks.time || axisLabel == Tickmarks.dual)
                        {
                            DateTime dtOld;
                            // useUTC decides whether the file time is shown as UTC or as local
                            // time.
                            if (useUTC.GetValue())
                                dtOld = DateTime.FromFileTimeUtc((long)oldPi.PingTime);
                            else
                                dtOld = DateTime.FromFileTime((long)oldPi.PingTime);
                            timeOld = dtOld.ToLongTimeString();
                            DateTime dtNew;
                            if (useUTC.GetValue())
                                dtNew = DateTime.FromFileTimeUtc((long)pi.PingTime);
                            else
                                dtNew = DateTime.FromFileTime((long)pi.PingTime);
                            TimeR = dtNew.ToLongTimeString();
                        }
                    }
                }
                // Runs even when no label branch matched, which leaves TimeL empty.
                TimeL = timeOld;
            }
            catch (Exception e)
            {
                MsgLog.LogDebugMessage("EchogramView:Exception in UpdateHorizontalAxis " + e.Message);
            }
        }

        /// <summary>
        /// Builds a RenderTargetBitmap with the same size and DPI as the history image. A Grid
        /// holds the image, the text labels and the biomass polylines. A DrawingVisual holds the
        /// depth lines, trawl lines and annotation markers and is rendered on top.
        /// </summary>
        private RenderTargetBitmap AddAnnotation(WriteableBitmap historyBitmap)
        {
            RenderTargetBitmap bmp = new RenderTargetBitmap(historyBitmap.PixelWidth, historyBitmap.PixelHeight, historyBitmap.DpiX, historyBitmap.DpiY, System.Windows.Media.PixelFormats.Pbgra32);
            Grid fullview = new Grid();

            Image data = new Image();
            data.Source = historyBitmap;
            fullview.Children.Add(data);

            TextBlock channelText = new TextBlock();
            channelText.Text = channelShort.GetValue();
            channelText.FontSize = 16;

            channelText.Foreground = Application.Current.Resources["SolidContrastBrush"] as System.Windows.Media.Brush;
            channelText.Background = Application.Current.Resources["SemitransBackground"] as System.Windows.Media.Brush;
            channelText.VerticalAlignment = VerticalAlignment.Top;
            channelText.HorizontalAlignment = HorizontalAlignment.Right;
            channelText.Margin = new Thickness(10, 20, 10, 20);
            fullview.Children.Add(channelText);

            TextBlock scaleTextX1 = new TextBlock();
            // The top and bottom labels show the first and last depth of the range, in the depth
            // unit.
            scaleTextX1.Text = ((IEngineeringUnitDisplayValue)depthUnit).DisplayValueWithUnit((double)rangeStart);
            scaleTextX1.FontSize = 14;

            scaleTextX1.Foreground = Application.Current.Resources["SolidContrastBrush"] as System.Windows.Media.Brush;
            scaleTextX1.Background = Application.Current.Resources["SemitransBackground"] as System.Windows.Media.Brush;
            scaleTextX1.VerticalAlignment = VerticalAlignment.Top;
            scaleTextX1.HorizontalAlignment = HorizontalAlignment.Right;
            scaleTextX1.Margin = new Thickness(5, 2, 0, 0);
            fullview.Children.Add(scaleTextX1);
            TextBlock scaleTextX2 = new TextBlock();
            scaleTextX2.Text = ((IEngineeringUnitDisplayValue)depthUnit).DisplayValueWithUnit((double)rangeStart + (double)range);
            scaleTextX2.FontSize = 14;

            scaleTextX2.Foreground = Application.Current.Resources["SolidContrastBrush"] as System.Windows.Media.Brush;
            scaleTextX2.Background = Application.Current.Resources["SemitransBackground"] as System.Windows.Media.Brush;
            scaleTextX2.VerticalAlignment = VerticalAlignment.Bottom;
            scaleTextX2.HorizontalAlignment = HorizontalAlignment.Right;
            scaleTextX2.Margin = new Thickness(5, 2, 0, 2);
            fullview.Children.Add(scaleTextX2);

            DrawingVisual dv = new DrawingVisual();
            DrawingContext dc = dv.RenderOpen();

            Pen dashedPen = new Pen();
            dashedPen.Brush = Application.Current.Resources["SolidContrastBrush"] as Brush;
            dashedPen.Thickness = 1;
            dashedPen.DashStyle = new DashStyle(new double[] { 1, 3 }, 0);
            foreach (VerticalLine line in verticalLines)
            {
                // Converts depth to y. Example: rangeStart 10, range 100, height 500 and depth 60
                // give y = 250. Lines within 10 px of the top or bottom are skipped. Flipping for
                // upward-looking data keeps them inside the same margins.
                double lineY = (line.GetDepth() - (double)rangeStart) * historyBitmap.Height / (double)range;
                if (lineY < 10 || historyBitmap.Height - lineY < 10) continue;
                if ((bool)upwardLooking)
                    lineY = historyBitmap.Height - lineY;
                FormattedText formattedText = new FormattedText(line.Text, new System.Globalization.CultureInfo("en-us"),
                    FlowDirection.LeftToRight, new Typeface(new System.Windows.Media.FontFamily("Ariel"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                    12, dashedPen.Brush);
                // The text is placed 6 px above the line so that it sits level with it. The line
                // starts at x = 50, which leaves room for the text.
                dc.DrawText(formattedText, new Point(1, lineY - 6));
                
                dc.DrawLine(dashedPen, new Point(50, lineY), new Point(historyBitmap.Width - 5, lineY));
            }

            if (null != trawlInfo && (bool)showTrawl)
            {
                List<TrawlLineSegment> trawlLines;
                // Collects the trawl segments that fall between the first history ping and the
                // current ping.
                trawlInfo.GetTrawlSegments(firstHistoryPing, currentPingNumber, out trawlLines);
                if (trawlLines.Count > 0)
                {
                    int unused;
                    Pen solidPen;
                    foreach (TrawlLineSegment line in trawlLines)
                    {
                        solidPen = new Pen();
                        // Picks the brush by a two-digit key. Example: colour 3 looks up
                        // "TrendColor03".
                        solidPen.Brush = Application.Current.Resources["TrendColor" + line.Color.ToString("D02", System.Globalization.CultureInfo.InvariantCulture)] as Brush;
                        solidPen.Thickness = 1;
                        // A segment with one point becomes a horizontal line across the image.
                        // Otherwise it is drawn as joined segments, with x equal to the ping
                        // number minus firstHistoryPing, so one ping takes one pixel.
                        if (line.UpperLine.Count == 1)
                        {
                            // The pixel status returned through unused is ignored, so the 10 px
                            // margin check is the only filter.
                            double yy = Depth2Pixel(line.UpperLine.Values[0], 0, 0, historyBitmap.PixelHeight, out unused);
                            if (yy > 10 && historyBitmap.Height - yy > 10)
                                dc.DrawLine(solidPen, new Point(50, yy), new Point(historyBitmap.Width - 5, yy));
                            if (line.DisplayOpening)
                            {
                                yy = Depth2Pixel(line.LowerLine.Values[0], 0, 0, historyBitmap.PixelHeight, out unused);
                                if (yy > 10 && historyBitmap.Height - yy > 10)
                                    dc.DrawLine(solidPen, new Point(50, yy), new Point(historyBitmap.Width - 5, yy));
                            }
                        }
                        else
                        {
                            double y1 = Depth2Pixel(line.UpperLine.Values[0], 0, 0, historyBitmap.PixelHeight, out unused);
                            for (int i = 1; i < line.UpperLine.Count; i++)
                            {
                                double y2 = Depth2Pixel(line.UpperLine.Values[i], 0, 0, historyBitmap.PixelHeight, out unused);
                                dc.DrawLine(solidPen, new Point(line.UpperLine.Keys[i - 1] - firstHistoryPing, y1), new Point(line.UpperLine.Keys[i] - firstHistoryPing, y2));
                                y1 = y2;
                            }
                            if (line.DisplayOpening)
                            {
                                y1 = Depth2Pixel(line.LowerLine.Values[0], 0, 0, historyBitmap.PixelHeight, out unused);
                                for (int i = 1; i < line.LowerLine.Count; i++)
                                {
                                    double y2 = Depth2Pixel(line.LowerLine.Values[i], 0, 0, historyBitmap.PixelHeight, out unused);
                                    dc.DrawLine(solidPen, new Point(line.LowerLine.Keys[i - 1] - firstHistoryPing, y1), new Point(line.LowerLine.Keys[i] - firstHistoryPing, y2));
                                    y1 = y2;
                                }
                            }
                        }
                    }
                }
            }

            if ((bool)showBiomass)
            {
                // The wide semi-transparent line is added first and the styled line after it, so
                // the styled line is drawn on top.
                Polyline biomassLine = new Polyline() { StrokeThickness = 5, Stroke = Application.Current.Resources["SemitransBackground"] as Brush };
                Polyline styledBiomassLine = new Polyline() { Style = Application.Current.Resources["BiomassLineView"] as Style };
                try
                {
                    if (displayedPings.Count > 0)
                    lastBioValue = pingData[firstHistoryPing].DeltaSa;
                    for (PingNumber x = firstHistoryPing; x < currentPingNumber; x++)
                    {
                        if (pingData.ContainsKey(x) && pingData[x].Quality == 0)
                            {
                            lastBioValue = (lastBioValue * 3 + pingData[x].DeltaSa) / 4;
                            // Uses the same smoothing and y mapping as the live line, scaled to
                            // the live bitmap's height, with one pixel per ping from
                            // firstHistoryPing.
                            Point pt1 = new Point(x - firstHistoryPing, Math.Max(0, (writableBitmap.PixelHeight - 15) * (1 - lastBioValue / (double)biomassScaleFactor)));
                                biomassLine.Points.Add(pt1);
                                styledBiomassLine.Points.Add(pt1);
                            }
                    }
                }
                catch(Exception e1)
                {
                    MsgLog.LogDebugMessage("Exception in lock drawing biomass in history. " + e1.Message);
                }
                fullview.Children.Add(biomassLine);
                fullview.Children.Add(styledBiomassLine);
            }

            RotateTransform rt = new RotateTransform(-90);
            Pen pen = new Pen();
            pen.Brush = Application.Current.Resources["SolidContrastBrush"] as Brush;
            pen.Thickness = 1;
            foreach (KeyValuePair<ulong,AnnotationInfo> pair in annotationList)
            {
                // Only annotations strictly between the first history ping and the current ping
                // are drawn.
                if (pair.Value.PingNum > firstHistoryPing && pair.Value.PingNum < currentPingNumber)
                {
                    double i = pair.Value.PingNum - firstHistoryPing;
                    dc.DrawLine(pen, new Point(i, 0), new Point(i, historyBitmap.Height - 1));
                    TextBlock text = new TextBlock();
                    text.Text = pair.Value.annotationText;
                    text.FontSize = 14;
                    text.Foreground = Application.Current.Resources["SolidContrastBrush"] as System.Windows.Media.Brush;
                    text.Background = Application.Current.Resources["SemitransBackground"] as System.Windows.Media.Brush;
                    text.VerticalAlignment = VerticalAlignment.Top;
                    text.HorizontalAlignment = HorizontalAlignment.Left;
                    // Measure and Arrange are called first so that ActualWidth is set before the
                    // margin below is computed.
                    text.Measure(new Size(historyBitmap.Width, historyBitmap.Height));
                    text.Arrange(new Rect(0, 0, historyBitmap.Width, historyBitmap.Height));
                    text.RenderTransform = rt;
                    // The −90° rotation makes the text extend upward from its origin. The top
                    // margin of ActualWidth moves it back inside the image, and the left margin
                    // puts it 20 px before the marker line.
                    text.Margin = new Thickness(pair.Value.PingNum - firstHistoryPing - 20, 5 + text.ActualWidth, 0, 0);
                    fullview.Children.Add(text);
                }
            }
            // The visual must be closed before it is rendered. The Grid is not in any visual tree,
            // so it is measured and arranged here by hand. The Grid is rendered first, so the
            // lines appear above it.
            dc.Close();
            fullview.Measure(new Size(historyBitmap.Width, historyBitmap.Height));
            fullview.Arrange(new Rect(0, 0, historyBitmap.Width, historyBitmap.Height));
            bmp.Render(fullview);
            bmp.Render(dv);

            return bmp;
        }

        /// <summary>
        /// Fills the column with max samples, starting at rangeStart with steps of range/max. With
        /// stride −1 and offset max−1, the index runs from max−1 down to 0. Bits of bottomLine add
        /// bottom marks and can be combined: 1 adds a two-pixel mark in colour 65, 2 adds a
        /// 10-pixel band in colour 0, and 4 adds a band coloured by reflectivity.
        /// </summary>
        private void DrawPing(byte[] surface, PingInfo pi, int stride, int offset, int max, int colorMin, int threshold)
        {
            try
            {
                int pixelResult;
                double sampleDepth = (double)rangeStart;
                double stepsize = (double)range / max;
                for (int i = 0; i < max; i++)
                {
                    byte value = pi.GetPixelValue(sampleDepth, colorMin, threshold);
                    surface[stride * i + offset] = value;

                    sampleDepth += stepsize;
                }
                if (bottomLine.Value > 0)
                {
                    double bottomDepth = 0;
                    // Surface and Pelagic use the bottom depth, and Trawl uses the depth below the
                    // trawl. Any other type keeps 0.
                    if ((string)echogramType == "Surface" || (string)echogramType == "Pelagic")
                        bottomDepth = pi.Depth;
                    else if ((string)echogramType == "Trawl")
                        bottomDepth = pi.Depth - pi.TrawlDepth;

                    // The pixel returned by Depth2Pixel is moved up by 8 rows before the bottom
                    // marks use it.
                    int bottom = (int)(Depth2Pixel(bottomDepth, 16, 0, max, out pixelResult) - 8);
                    if ((bottomLine.Value & 1) != 0 && bottom > 0 && bottom + 2 < max)
                    {
                        surface[bottom * stride + offset] = 65;
                        surface[(bottom + 1) * stride + offset] = 65;
                    }

                    if ((bottomLine.Value & 2) != 0 && bottom > 0 && bottom + 3 < max)
                        DrawBottomLine(surface, stride, offset, max, bottom, 10, 0);

                    if ((bottomLine.Value & 4) != 0)
                    {
                        // Bit 4: reflectivity is mapped to colour 0-63, from -40 to +10. Example:
                        // -15 gives 64*25/50 = 32. Values below -40 are raised to 0 before the
                        // cast, so they don't wrap round to a high byte.
                        byte value = (byte)Math.Max(0, 64 * (pi.Reflectivity + 40) / 50);
                        if (value > 63) value = 63;
                        if (value < 0) value = 0;

                        if (bottom > 0 && bottom + 3 < max)
                            DrawBottomLine(surface, stride, offset, max, bottom, 10, value);
                    }
                }
            }
            catch (Exception e)
            {
                MsgLog.LogDebugMessage("EchogramView:Exception in DrawPing " + e.Message);
            }
        }

        /// <summary>
        /// Opens a gap of lineWidth rows at bottom+3 by moving the rows below it down, which drops
        /// the last lineWidth rows, and fills the gap with col. Example: max 100, bottom 50 and
        /// width 10 move rows 53..89 to 63..99 and then fill rows 53..62.
        /// </summary>
        private static void DrawBottomLine(byte[] surface, int stride, int offset, int max, int bottom, int lineWidth, byte col)
        {
            if (bottom > 0 && bottom + 3 + lineWidth < max)
            {
                // Array.Copy handles source and destination ranges that overlap.
                if (stride == 1)
                    Array.Copy(surface, bottom + 3, surface, bottom + 3 + lineWidth, max - bottom - 3 - lineWidth);
                else
                {
                    // For other strides, the loop walks logical rows from the deepest one upward,
                    // so each source row is read before it is overwritten.
                    for (int i = 0; i < max - bottom - 3 - lineWidth; i++)
                        surface[(max - 1 - i) * stride + offset] = surface[(max - 1 - i - lineWidth) * stride + offset];
                }
            }
            // The fill runs even when the shift was skipped, and stops at max.
            for (int i = 0; i < lineWidth; i++)
            {
                if (bottom + 3 + i < max)
                    surface[(bottom + 3 + i) * stride + offset] = col;
            }
        }

        private void RedrawView()
        {
            // On the UI thread the redraw runs at once. From any other thread it is queued at
            // Input priority, and this method returns before the redraw happens.
            if (this.Dispatcher.CheckAccess())
                RedrawViewInternal();
            else
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Input, new DispatcherOperationCallback(delegate { RedrawViewInternal(); return null; }), null);
            }
        }

        /// <summary>
        /// Redraws the echogram, biomass, vertical lines, annotations, borders and trawl in turn.
        /// It then refreshes the scope from the newest queued ping and sets the depth marker to the
        /// height of dmGrid2.
        /// </summary>
        private void RedrawViewInternal()
        {
            RedrawEchogram();
            RedrawBiomassLine();
            UpdateVerticalLines(false);
            RedrawAnnotation();
            RedrawOtherViewBorders();

            if (null != trawlInfo && (bool)showTrawl)
                trawlInfo.RedrawTrawl(this);

            if (null != scopeView && pingData.Keys.Contains(queuedPingNumber))
            {
                PingInfo pi = pingData[queuedPingNumber];
                if (null != pi)
                {
                    // Uses the same depth scaling as ViewUpdated, here without checking
                    // sonarEchogram.
                    double r = (double)range * (pi.PingData.Length - 1) / (writableBitmap.PixelHeight * pi.Range);

                    ((ScopeView)scopeView).ViewUpdated(pi.PingData, r);
                }
            }
            SetDepthMarker(dmGrid2.ActualHeight);
        }

}
}
