/*
 * Converts between echogram screen positions and ping data: depth to vertical pixel and back, and
 * ping number, ping time and log distance to horizontal pixel and back. All conversions read the
 * shared pingData store and the displayedPings list, whose last entry sits at the right edge of
 * the control and each older ping one pixel further left. Most conversions return a value and
 * report through an out result code, with 0 for success. Methods that walk displayedPings lock it
 * with a one-second timeout and give up when the lock can't be taken. The tooltip, biomass line
 * and zoom biomass code below use these conversions, and the integration start handler keeps the
 * running view biomass sums in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Security;
using System.Runtime.InteropServices;


using System.Threading;
using Lornevia.CommonAndInterfaces.Interop.ScreenManagement;
using Lornevia.CommonAndInterfaces.ManagedInterfaces;
using Lornevia.CommonAndInterfaces.Interop.ProcessingManagement;
using Lornevia.CommonAndInterfaces.Interop.Parameter;
using Lornevia.CommonAndInterfaces.Interop.Parameter2;
using Lornevia.CommonAndInterfaces.Interop.PaletteControl;
using Lornevia.CommonAndInterfaces.Interop.PersistState;
using Lornevia.CommonAndInterfaces.Interop.RemoteCommandManagement;

using Lornevia.CommonAndInterfaces.Utility;
using Lornevia.CommonAndInterfaces.Utility.Logging;
using Lornevia.CommonAndInterfaces.Utility.Parameter;
using Lornevia.CommonAndInterfaces.Utility.Parameter.Provider;

using Point = System.Windows.Point;
using System.Windows.Media.TextFormatting;
using System.Windows.Media.Effects;
using System.Runtime.InteropServices.ComTypes;

using System.ComponentModel;
using System.Windows.Threading;

using System.Timers;

using System.Xml.Serialization;







namespace Lornevia.EchoSounderViews.WpfEchogram
{
    /// <summary>
    /// Interaction logic for EchogramView.xaml
    /// </summary>
    public partial class EchogramView : UserControl, IEchogramView, IComponentInfo, IComponentRunControl, IScreenWindow, IProcessedDataSubscriber, IParameterProviderDN, IParameterProvider, IParameterSubscriber2,
        IPaletteObserver, INotifyPropertyChanged, IHistoryProvider, IPersistStateDN, ILanguageUser, ISkinUser, IScreenOpacity, IOptionProvider, IDataSourceObserver2, IDataSourceObserver
    {
        /// <summary>
        /// Handles a new integration start ping. Moving forward removes from the running sums any
        /// ping in the skipped range that is still stored with Quality 0. Moving back hands the
        /// work to RecalculateViewBiomass, and an equal start does nothing. Example: a start moving
        /// from 100 to 103 checks pings 100, 101 and 102.
        /// </summary>
        private void _integrationClient_OnNewCalculateStart(int start)
        {
            if (start > _integrationStart)
            {
                // Only pings in [old start, new start) leave the window; the new start ping itself
                // stays counted.
                for (long i = _integrationStart; i < start; i++)
                {
                    if (pingData.Keys.Contains(i) && pingData[i].Quality == 0) // Calibration killed this value after it was held
                    {
                        // The subtractions mirror how each ping entered the sums: DeltaDistance
                        // times DeltaSa for the distance sum, DeltaSa alone for the ping sum, and
                        // one point per ping.
                        bioDistanceAccu -= pingData[i].DeltaDistance * pingData[i].DeltaSa;
                        bioPingAccu -= pingData[i].DeltaSa;
                        _integrationPoints--;
                    }
                }

                // The shown value is only refreshed when the start jumps by more than one ping; a
                // single-step move leaves viewBiomass as it was.
                if (start - _integrationStart > 1)
                {
                    if (_integrationPoints > 0)
                    {
                        // Mean Sa per remaining point, clamped at zero so a sum that has fallen
                        // below zero shows as 0.
                        viewBiomass.Set(Math.Max(0.0, bioPingAccu / _integrationPoints));
                    }
                    else
                    {
                        // With no points left the mean has no meaning, so 0 is shown instead of
                        // dividing by zero.
                        viewBiomass.Set(0.0);
                    }
                }

                _integrationStart = start;
            }
            else if (start < _integrationStart)
            {
                // A start moved backwards needs pings added back that the sums no longer hold, so
                // the sums are rebuilt rather than adjusted.
                _integrationStart = start;
                RecalculateViewBiomass();
            }
        }

        #region IEchogramView
        // Transformation from m to pixel
        public double Depth2Pixel(double depth, UInt32 flag, Int64 pingNo, out int result)
        {
            // Uses the bitmap height as the drawing height, so the pixel matches the rows of the
            // echogram image.
            return Depth2Pixel(depth, flag, pingNo, writableBitmap.PixelHeight, out result);
        }
        // Transformation from m to pixel
        public double Depth2Pixel(double depth, UInt32 flag, Int64 pingNo, int actHeight, out int result)
        {
            // The flag bits first move depth onto the axis the echogram is drawn in, then a linear
            // map gives the pixel. The offset bit turns a depth measured from the ping's bottom or
            // trawl into one on the drawn axis, and this block needs the ping to be stored.
            if ((flag & (uint)Defines.EvtDepth2Pixel.evFlagOffset) == (uint)Defines.EvtDepth2Pixel.evFlagOffset && pingData.ContainsKey(pingNo))
            {
                // Trawl depth is read from the entry of the next ping, pingNo + 1, and falls back
                // to the trawlDepth field when that ping isn't stored.
                if ((flag & (uint)Defines.EvtDepth2Pixel.evFlagReferenceTrownDepth) == (uint)Defines.EvtDepth2Pixel.evFlagReferenceTrownDepth)
                {
                    if (pingData.Keys.Contains(pingNo + 1))
                    {
                        depth = pingData[pingNo + 1].TrawlDepth + depth;
                    }
                    else
                    {
                        depth = trawlDepth + depth;
                    }
                }
                else if ((flag & (uint)Defines.EvtDepth2Pixel.evFlagReferenceWaterLineRelative) == (uint)Defines.EvtDepth2Pixel.evFlagReferenceWaterLineRelative)
                {
                    if (pingData.Keys.Contains(pingNo))
                    {
                        // A bottom depth below 1 counts as no bottom detected: result 1 and pixel
                        // 0 are returned.
                        if (pingData[pingNo].Depth < 1)
                        {
                            result = 1;
                            return 0;
                        }
                        // Example: bottom 80 m and offset -10 give 70 m, then a trawl depth of 30
                        // is subtracted to give 40 on a trawl-relative axis.
                        depth = pingData[pingNo].Depth + depth;
                    }
                    if (pingData.Keys.Contains(pingNo + 1))
                    {
                        depth -= pingData[pingNo + 1].TrawlDepth;
                    }
                    else
                    {
                        depth -= trawlDepth;
                    }

                }
                else
                {
                    if (pingData.Keys.Contains(pingNo))
                    {
                        if (pingData[pingNo].Depth < 1)
                        {
                            result = 1;
                            return 0;
                        }
                        // Plain offset: the value is measured from the bottom, so -5 with bottom
                        // 80 gives 75.
                        depth = pingData[pingNo].Depth + depth;
                    }
                }

            }
            else if ((flag & (uint)Defines.EvtDepth2Pixel.evFlagReferenceWaterLineRelative) == (uint)Defines.EvtDepth2Pixel.evFlagReferenceWaterLineRelative && pingData.ContainsKey(pingNo))
            {
                // Without the offset bit, water-line relative turns an absolute depth into one
                // relative to the bottom and then adds the trawl depth. Example: depth 60, bottom
                // 80 and trawl 30 give 60 - 80 + 30 = 10.
                if (pingData.Keys.Contains(pingNo))
                {
                    if (pingData[pingNo].Depth < 1)
                    {
                        result = 1;
                        return 0;
                    }
                    depth = -pingData[pingNo].Depth + depth;
                }
                if (pingData.Keys.Contains(pingNo + 1))
                {
                    depth = pingData[pingNo + 1].TrawlDepth + depth;
                }
                else
                {                   
                    depth = trawlDepth + depth;
                }
            }
            // Applied on top of the earlier steps: subtracts the trawl depth, or the bottom depth
            // of pingNo, to express depth relative to that reference. The condition checks that
            // currentPingNumber is stored, while the depths come from pingNo and pingNo + 1.
            if ((flag & (uint)Defines.EvtDepth2Pixel.evFlagRelativeCurrentPing) == (uint)Defines.EvtDepth2Pixel.evFlagRelativeCurrentPing && pingData.ContainsKey(currentPingNumber))
            {
                if ((flag & (uint)Defines.EvtDepth2Pixel.evFlagReferenceTrownDepth) == (uint)Defines.EvtDepth2Pixel.evFlagReferenceTrownDepth)
                {
                    if (pingData.Keys.Contains(pingNo + 1))
                    {
                        depth -= pingData[pingNo + 1].TrawlDepth;
                    }
                    else
                    {
                        depth -= trawlDepth;
                    }

                }
                else
                {
                    if (pingData.Keys.Contains(pingNo))
                    {
                        if (pingData[pingNo].Depth < 1)
                        {
                            result = 1;
                            return 0;
                        }
                        depth = -pingData[pingNo].Depth + depth;
                    }
                }

            }
            // Converts by echogram type: Trawl subtracts the trawl depth, Bottom adds the ping's
            // bottom depth when it is above 1, and other types leave depth as it is.
            if ((flag & (uint)Defines.EvtDepth2Pixel.evFlagOffsetWaterLineRelative) == (uint)Defines.EvtDepth2Pixel.evFlagOffsetWaterLineRelative)
            {
                if ((string)echogramType == "Trawl")
                {
                    if (pingData.Keys.Contains(pingNo + 1))
                    {
                        depth -= pingData[pingNo + 1].TrawlDepth;
                    }
                    else
                    {
                        depth -= trawlDepth;
                    }
                }
                else if ((string)echogramType == "Bottom")
                {
                    if (pingData.Keys.Contains(pingNo) && pingData[pingNo].Depth > 1)
                    {
                        depth = pingData[pingNo].Depth + depth;
                    }
                }
            }
            double pixel = 0;
            result = 0;
            int sign = 1;

            // Upward-looking views are drawn flipped, counting up from the bottom edge, except
            // when the flag is exactly the water-line offset bit with no other bit set.
            if (upwardLooking && flag != (uint)Defines.EvtDepth2Pixel.evFlagOffsetWaterLineRelative)
            {
                pixel = actHeight;
                sign = -1;
            }
            // Linear map of [rangeStart, rangeStart + range] onto actHeight pixels below
            // TOPMARGIN. Example: rangeStart 0, range 100, actHeight 500 and depth 20 give 100 +
            // TOPMARGIN, or 400 + TOPMARGIN when upward looking.
            pixel += sign * (depth - rangeStart) * actHeight / range + TOPMARGIN;
            return pixel;
        }
        // Transformation from pixel to m.
        public double Pixel2Depth(double pixel, UInt32 flag, out int result)
        {
            // The flag is not used and result is always 0; any pixel gives a depth, even one
            // outside the bitmap.
            result = 0;
            if (upwardLooking)
            {
                // Mirrors the pixel for upward-looking views so the same inverse formula below
                // applies.
                pixel = writableBitmap.PixelHeight - pixel + 16;
            }
            // Inverse of Depth2Pixel's downward map using the bitmap height. Example: rangeStart
            // 0, range 100, height 500 and pixel 100 + TOPMARGIN give 20 m.
            double depth = rangeStart + range * (pixel - TOPMARGIN) / writableBitmap.PixelHeight;
            return depth;
        }
        // Transform from pixel to ping.
        public Int64 Pixel2Ping(double pixel, UInt32 flag, out int result)
        {
            // Result stays 1 unless a displayed ping is found; the flag is ignored.
            result = 1;

            try
            {
                // Counts columns back from the right edge. Example: width 800, 300 pings and pixel
                // 799.5 give (int)0.5 = 0 and offset 299, the newest ping; pixel 500 gives offset
                // -1. The cast truncates toward zero, so pixels less than one past the right edge
                // still map to the newest ping.
                int offset = displayedPings.Count - 1 - (int)(ActualWidth - pixel);
                if (offset >= 0 && offset < displayedPings.Count)
                {
                    Int64 ret = displayedPings[offset];
                    result = 0;
                    return ret;
                }

                // Left of the oldest column the oldest ping comes back with the left-of code;
                // right of the newest column, or with no pings shown, the method falls through to
                // 0 with result 1.
                if (offset < 0 && displayedPings.Count > 0)
                {
                    result = (int)Defines.EvtRc2ErrorReason.evErrorReasonLeftOfLefMostPixel;
                    return displayedPings[0];
                }
            }
            catch (System.Exception ex)
            {
                MsgLog.LogDebugMessage("Echogram caught exception in Pixel2Ping. " + ex.Message);
                result = 1;
            }
            return 0L;
        }
        // Transform from ping to pixel.
        public double Ping2Pixel(Int64 ping, UInt32 flag, out int result)
        {
            // Result 1 is kept for the edge cases below; only a ping inside the displayed span
            // sets it to 0.
            result = 1;

            try
            {
                double subPixel = 0;

                // With nothing displayed every ping maps to the right edge, with result 1.
                if (displayedPings.Count < 1)
                {
                    return ActualWidth;
                }

                // Pings older than the oldest displayed one give -1.0, left of the bitmap, with
                // the left-of code.
                if (ping < displayedPings[0])
                {
                    result = (int)Defines.EvtRc2ErrorReason.evErrorReasonLeftOfLefMostPixel;
                    return -1.0;
                }

                int i = 0;

                // It's possible that lock not acquired if data are being updated in a separate
                // thread. Try to acquire the lock, but return if not successfull
                if (Monitor.TryEnter(displayedPings, 1000))
                {
                    try
                    {
                        // A ping newer than the newest displayed one returns the right edge with
                        // result 1; the finally block still releases the lock.
                        if (ping > displayedPings[displayedPings.Count - 1])
                        {
                            return ActualWidth;
                        }

                        // A ping that is not displayed is placed half a pixel after the last
                        // displayed ping that is not newer than it, that is half a pixel before
                        // the next newer one. Example: pings 10, 12, 14 and ping 13 give i = 2 and
                        // subPixel -0.5.
                        i = displayedPings.IndexOf(ping);
                        if (i == -1)
                        {
                            i = 0;
                            subPixel = -0.5;
                            foreach (Int64 displayedPing in displayedPings)
                            {
                                if (displayedPing > ping)
                                {
                                    break;
                                }
                                i++;
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        MsgLog.LogDebugMessage("Exception in lock in Ping2Pixel. " + ex.Message);
                    }
                    finally
                    {
                        // Exit runs on every path out of the try, including the early return
                        // above, so the lock is released each time it was taken.
                        Monitor.Exit(displayedPings);
                    }
                }
                else
                {
                    MsgLog.LogDebugMessage("Failed to enter lock in Ping2Pixel.");
                    // On timeout the method returns 0.0 with result 1 rather than reading a list
                    // another thread may be changing.
                    return 0.0;
                }

                result = 0;
                // Index 0 lands at ActualWidth - Count + 1 and the last index at ActualWidth, the
                // inverse of Pixel2Ping. Example: width 800 and 300 pings give 800 for i 299, and
                // 502.5 for i 2 with subPixel -0.5.
                return subPixel + i + ActualWidth - displayedPings.Count + 1;
            }
            catch (System.Exception ex)
            {
                MsgLog.LogDebugMessage("Echogram caught exception in Ping2Pixel. " + ex.Message);
                // This outer catch reports -1, where the other converters report 1.
                result = -1;
            }
            return 0.0;
        }
        /// <summary> Get time of ping. </summary>
        /// <param name="ping">The ping number</param>
        /// <param name="flag">-</param>
        /// <param name="result">Success or error code as described in the Defines.EvtRc2ErrorReason</param>
        /// <returns>Pingtime in FILETIME if result is 0.  If not 0, 0 is returned.</returns>
        public UInt64 Ping2Time(Int64 ping, UInt32 flag, out int result)
        {
            // Result codes here: 0 found, 2 ping not stored, 1 exception; the stored FILETIME is
            // returned unchanged.
            result = 1;

            try
            {
                if (pingData.Keys.Contains(ping))
                {
                    result = 0;
                    return pingData[ping].PingTime;
                }
                result = 2;
            }
            catch (System.Exception ex)
            {
                MsgLog.LogDebugMessage("Echogram caught exception in Ping2Time. " + ex.Message);
                result = 1;
            }

            return 0;
        }
        public Int64 Time2Ping(UInt64 time, UInt32 flag, out int result)
        {
            // With no stored pings it returns -1 and result 1.
            result = 1;
            try
            {
                if (pingData.Count == 0)
                {
                    return -1;
                }

                // Keys[0] and Keys[Count - 1] are taken as the oldest and newest stored pings, so
                // these checks assume ping times rise with the key order.
                if (time < pingData[pingData.Keys[0]].PingTime)
                {
                    result = (int)Defines.EvtRc2ErrorReason.evErrorReasonLeftOfLefMostPixel;
                    return -1L;
                }

                // A time after the newest ping clamps to the newest ping with the right-of code.
                if (time > pingData[pingData.Keys[pingData.Count - 1]].PingTime)
                {
                    result = (int)Defines.EvtRc2ErrorReason.evErrorReasonRightOfRightMostPixel;
                    return pingData.Keys[pingData.Count - 1];
                }

                long ret = -1L;
                // Linear scan for the first ping at or after the time, which rounds up to the next
                // ping. Example: pings at times 10, 20 and 30 and time 25 give the ping at 30.
                foreach (Int64 ping in pingData.Keys)
                {
                    if (pingData[ping].PingTime >= time)
                    {
                        ret = ping;
                        break;
                    }
                }

                // Only a positive ping number counts as found; otherwise the newest ping is
                // returned with result 1.
                if (ret > 0)
                {
                    result = 0;
                }
                else
                {
                    ret = pingData.Keys[pingData.Count - 1];
                }
                return ret;
            }
            catch (System.Exception ex)
            {
                MsgLog.LogDebugMessage("Echogram caught exception in Time2Ping. " + ex.Message);
                result = 1;
            }

            return 0L;
        }
        /// <summary> Transform from time to pixel</summary>
        /// <param name="time">The time to transform</param>
        /// <returns>The pixel position as a double</returns>
        public double Time2Pixel(UInt64 time, UInt32 flag, out int result)
        {
            // Works like Ping2Pixel but locates the column by ping time, searching only the
            // displayed pings.
            result = 1;

            try
            {
                if (displayedPings.Count < 1)
                {
                    return ActualWidth;
                }
                // With this flag the argument is an age: the target is that much before the newest
                // displayed ping's time, in FILETIME units.
                if ((flag & (uint)Defines.EvtTime2Pixel.evFlagRelativeRightMostPing) == (uint)Defines.EvtTime2Pixel.evFlagRelativeRightMostPing)
                {
                    time = pingData[displayedPings[displayedPings.Count - 1]].PingTime - time;
                }
                // The left bound is the time of the later of the oldest displayed and oldest
                // stored ping; earlier times give -1.0 with the left-of code.
                if (time < pingData[Math.Max(displayedPings[0], pingData.Keys[0])].PingTime)
                {
                    result = (int)Defines.EvtRc2ErrorReason.evErrorReasonLeftOfLefMostPixel;
                    return -1.0;
                }
                // Times after the newest displayed ping map to the right edge with result 1.
                if (time > pingData[displayedPings[displayedPings.Count - 1]].PingTime)
                {
                    return ActualWidth;
                }

                long n = -1L;

                // A timeout here only logs; n stays -1 and the method returns 0.0 with result 1.
                if (Monitor.TryEnter(displayedPings, 1000))
                {
                    try
                    {
                        foreach (Int64 ping in displayedPings)
                        {
                            // Displayed pings missing from pingData are skipped, and IndexOf turns
                            // the ping found back into its column index.
                            if (pingData.ContainsKey(ping) && pingData[ping].PingTime >= time)
                            {
                                n = displayedPings.IndexOf(ping);
                                break;
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        MsgLog.LogDebugMessage("Exception in lock in Time2Pixel. " + ex.Message);
                    }
                    finally
                    {
                        Monitor.Exit(displayedPings);
                    }
                }
                else
                {
                    MsgLog.LogDebugMessage("Failed to enter lock in Time2Pixel.");
                }

                if (n >= 0)
                {
                    result = 0;
                    // The index of the first displayed ping at or after the time is mapped to a
                    // pixel counted from the right edge, as in Ping2Pixel.
                    return n + ActualWidth - displayedPings.Count + 1;
                }
            }
            catch (System.Exception ex)
            {
                MsgLog.LogDebugMessage("Echogram caught exception in Time2Pixel. " + ex.Message);
                result = 1;
            }

            return 0.0;
        }
        /// <summary> Transform from distance to pixel</summary>
        /// <returns>The pixel position as a double</returns>
        public double Distance2Pixel(double distance, UInt32 flag, out int result)
        {
            // Same scheme as Time2Pixel with log distance in place of time.
            result = 1;

            try
            {
                if (displayedPings.Count < 1)
                {
                    return ActualWidth;
                }
                // With this flag the argument is a distance back from the newest displayed ping.
                // Example: newest at 12.5 and argument 0.5 give 12.0.
                if ((flag & (uint)Defines.EvtAxis2Pixel.evFlagRelativeRightMostPing) == (uint)Defines.EvtAxis2Pixel.evFlagRelativeRightMostPing)
                {
                    distance = pingData[displayedPings[displayedPings.Count - 1]].LogDistance - distance;
                }
                // The oldest displayed ping must be stored to read its distance; if not, -1.0 is
                // returned with the left-of code.
                if (!pingData.ContainsKey(displayedPings[0]))
                {
                    result = (int)Defines.EvtRc2ErrorReason.evErrorReasonLeftOfLefMostPixel;
                    return -1.0;
                }
                if (distance < pingData[displayedPings[0]].LogDistance)
                {
                    result = (int)Defines.EvtRc2ErrorReason.evErrorReasonLeftOfLefMostPixel;
                    return -1.0;
                }
                if (distance > pingData[displayedPings[displayedPings.Count - 1]].LogDistance)
                {
                    return ActualWidth;
                }

                long n = -1L;

                if (Monitor.TryEnter(displayedPings, 1000))
                {
                    try
                    {
                        foreach (Int64 ping in displayedPings)
                        {
                            // First displayed ping whose log distance reaches the target; its
                            // index becomes a column by the same right-edge rule as Ping2Pixel.
                            if (pingData[ping].LogDistance >= distance)
                            {
                                n = displayedPings.IndexOf(ping);
                                break;
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        MsgLog.LogDebugMessage("Exception in lock in Distance2Pixel. " + ex.Message);
                    }
                    finally
                    {
                        Monitor.Exit(displayedPings);
                    }
                }
                else
                {
                    MsgLog.LogDebugMessage("Failed to enter lock in Distance2Pixel.");
                }

                if (n >= 0)
                {
                    result = 0;
                    // Example: width 800 and 300 pings give 501 for n 0, the left-most column.
                    return n + ActualWidth - displayedPings.Count + 1;
                }
            }
            catch (System.Exception ex)
            {
                MsgLog.LogDebugMessage("Echogram caught exception in Distance2Pixel. " + ex.Message);
                result = 1;
            }

            return 0.0;
        }
        public Int64 Distance2Ping(double distance, UInt32 flag, out int result)
        {
            // Same search as Distance2Pixel but returns the ping number, and out-of-range
            // distances clamp to the oldest or newest displayed ping instead of a pixel.
            result = 1;

            try
            {
                if (displayedPings.Count < 1)
                {
                    // With nothing displayed, 0 is returned with result 1.
                    return 0L;
                }

                if ((flag & (uint)Defines.EvtAxis2Pixel.evFlagRelativeRightMostPing) == (uint)Defines.EvtAxis2Pixel.evFlagRelativeRightMostPing)
                {
                    distance = pingData[displayedPings[displayedPings.Count - 1]].LogDistance - distance;
                }

                if (!pingData.ContainsKey(displayedPings[0]))
                {
                    result = (int)Defines.EvtRc2ErrorReason.evErrorReasonLeftOfLefMostPixel;
                    return displayedPings[0];
                }

                if (distance < pingData[displayedPings[0]].LogDistance)
                {
                    result = (int)Defines.EvtRc2ErrorReason.evErrorReasonLeftOfLefMostPixel;
                    return displayedPings[0];
                }

                if (distance > pingData[displayedPings[displayedPings.Count - 1]].LogDistance)
                {
                    // Beyond the newest displayed ping, the newest is returned and result stays 1.
                    return displayedPings[displayedPings.Count - 1];
                }

                long ret = -1L;

                if (Monitor.TryEnter(displayedPings, 1000))
                {
                    try
                    {
                        foreach (long ping in displayedPings)
                        {
                            if (pingData[ping].LogDistance >= distance)
                            {
                                ret = ping;
                                break;
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        MsgLog.LogDebugMessage("Exception in lock in Distance2Ping. " + ex.Message);
                    }
                    finally
                    {
                        Monitor.Exit(displayedPings);
                    }
                }
                else
                {
                    MsgLog.LogDebugMessage("Failed to enter lock in Distance2Ping.");
                }

                // A search that finds nothing, or finds ping 0, returns 0 with result 1.
                if (ret > 0)
                {
                    result = 0;
                    return ret;
                }
            }
            catch (System.Exception ex)
            {
                MsgLog.LogDebugMessage("Echogram caught exception in Distance2Ping. " + ex.Message);
                result = 1;
            }

            return 0L;            
        }
        /// <summary> Get depth at ping. </summary>
        /// <param name="ping">The ping number</param>
        /// <param name="result">Success or error code as described in the Defines.EvtRc2ErrorReason</param>
        /// <returns>Depth in EK units if result is 0.  If not 0, 0 is returned.</returns>
        public double DepthAtPing(Int64 ping, out int result)
        {
            result = 1;
            if (!pingData.ContainsKey(ping))
            {
                return 0.0;
            }

            result = 0;
            return pingData[ping].Depth;
        }

        public Int64 PingRelativeDistance(long inPing, double distanceComp, out int result)
        {
            // If inPing isn't stored, the ping itself comes back with the right-of code.
            result = (int)Defines.EvtRc2ErrorReason.evErrorReasonRightOfRightMostPixel;
            if (!pingData.ContainsKey(inPing))
            {
                return inPing;
            }

            // The target lies distanceComp back along the log from inPing. Example: inPing at 12.5
            // and distanceComp 0.5 search for 12.0, and Distance2Ping returns the oldest displayed
            // ping at or beyond it and sets result.
            double distance = pingData[inPing].LogDistance - distanceComp;

            // Find a ping relative to this distance:
            return Distance2Ping(distance, 0, out result);
        }
        /// <summary> Distance between first and last display ping </summary>
        /// <returns>Return 0 if data not valid</returns>
        public double ViewDistance
        {
            get
            {
                // Log distance from the oldest to the newest displayed ping, so 10.2 and 12.5 give
                // 2.3; fewer than two pings, or an unstored oldest ping, give 0.
                if (displayedPings.Count > 1 && pingData.ContainsKey(displayedPings[0]))
                {
                    return (pingData[displayedPings[displayedPings.Count - 1]].LogDistance - pingData[displayedPings[0]].LogDistance);
                }
                return 0.0;
            }
        }
        /// <summary> Depth of most recent ping </summary>
        /// <returns>Return 0 if data not valid</returns>
        public double CurrentDepth
        {
            get
            {
                // At least two stored pings are needed besides the current ping being stored; a
                // single stored ping gives 0.
                if (pingData.Count > 1 && pingData.ContainsKey(currentPingNumber))
                {
                    return (pingData[currentPingNumber].Depth);
                }
                return 0.0;
            }
        }

        #endregion //IEchogramView

        #region tooltip

        /// <summary>
        /// Moves the zoom rectangle and refreshes an open tooltip on each mouse move, and keeps the
        /// event so ToolTipOpening can find the cursor later.
        /// </summary>
        private void EchogramView_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                // In zoom mode 2 the rectangle follows the cursor.
                if ((int)zoomActive == 2)
                {
                    Point tp = e.GetPosition(this);
                    zoomRectangle.SetPosition(-20, -20, tp.X, tp.Y);
                }
                // While the rectangle is dragged it is updated through DragLost with the current
                // point and false.
                if (zoomRectangle.IsDragged())
                {
                    Point tp = e.GetPosition(this);
                    zoomRectangle.DragLost(tp, false);
                }

                if (toolTipOpen)
                {
                    Point p = e.GetPosition(this);
                    // The first move after the tooltip opened without a known cursor sets the
                    // anchor; later moves shift the tooltip relative to it.
                    if (ttJustOpen)
                    {
                        tooltipPoint = p;
                        ttJustOpen = false;
                    }
                    BuildTooltip(p);
                }
                // Read by EchogramView_ToolTipOpening to place the tooltip at the last known
                // position.
                lastEventArgs = e;
            }
            catch (System.Exception ex)
            {
                MsgLog.LogDebugMessage("Echogram exception constructing tooltip. " + ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds the tooltip text for point p: depth lines from Pixel2Depth, then, if Pixel2Ping
        /// finds a stored ping there, time, ping number, distance, sample value and sonar settings.
        /// Each line passes through AddTooltipLine, which drops lines whose tooltipFlag bit is off.
        /// </summary>
        private void BuildTooltip(Point p)
        {
            try
            {
                int result = 0;

                echoTool.Content = null;

                // The tooltip follows the cursor by its offset from the anchor point set when it
                // opened.
                echoTool.HorizontalOffset = p.X - tooltipPoint.X;
                echoTool.VerticalOffset = p.Y - tooltipPoint.Y;


                double dpth = Pixel2Depth(p.Y, 0, out result);

                string typeName = (string)echogramType;

                // Surface and Pelagic take the vertical value as depth from the surface, Bottom
                // shows its negation as height above bottom, other types show it relative to the
                // trawl. These lines stand alone when no ping is under the cursor.
                if (typeName == "Surface" || typeName == "Pelagic")
                {
                    AddTooltipLine((int)Defines.dcTooltipFormat.Depth, rangeRelativeSurface + ": " + depthUnit.DisplayValueWithUnit(dpth));  
                }
                else if (typeName == "Bottom")
                {
                    AddTooltipLine((int)Defines.dcTooltipFormat.DepthBottom, rangeRelativeBottom + ": " + depthUnit.DisplayValueWithUnit(-dpth));
                }
                else
                {
                    AddTooltipLine((int)Defines.dcTooltipFormat.DepthBottom, "Depth Relative Trawl: " + depthUnit.DisplayValueWithUnit(dpth));
                }

                Int64 ping = Pixel2Ping(p.X, 0, out result);

                // Without a displayed ping under the cursor only the depth line is shown.
                if (result == 0)
                {
                    PingInfo pingInfo = null;
                    bool ok = pingData.TryGetValue(ping, out pingInfo);

                    if (!ok)
                    {
                        return;   // We cannot get any information. The interval is not covered.
                    }

                    // Height above bottom is bottom depth minus cursor depth, so 80 and 30 give
                    // 50.
                    if (typeName == "Surface" || typeName == "Pelagic")
                    {
                        AddTooltipLine((int)Defines.dcTooltipFormat.DepthBottom, rangeRelativeBottom + ": " + depthUnit.DisplayValueWithUnit(-(dpth - pingInfo.Depth)));
                    }
                    else if (typeName == "Trawl")
                    {
                        // Clearing drops the first depth line so both are rebuilt with this ping's
                        // trawl depth: trawl 30 and dpth 5 show 35 from the surface and 5 relative
                        // to the trawl.
                        echoTool.Content = null;
                        AddTooltipLine((int)Defines.dcTooltipFormat.Depth, rangeRelativeSurface + ": " + depthUnit.DisplayValueWithUnit(pingInfo.TrawlDepth + dpth));
                        AddTooltipLine((int)Defines.dcTooltipFormat.DepthBottom, "Depth Relative Trawl: " + depthUnit.DisplayValueWithUnit(dpth));

                    }
                    else
                    {
                        // Here dpth is relative to the bottom: bottom 80 and dpth -5 show 75 from
                        // the surface and 5 above bottom.
                        echoTool.Content = null;
                        AddTooltipLine((int)Defines.dcTooltipFormat.Depth, rangeRelativeSurface + ": " + depthUnit.DisplayValueWithUnit(pingInfo.Depth + dpth));
                        AddTooltipLine((int)Defines.dcTooltipFormat.DepthBottom, rangeRelativeBottom + ": " + depthUnit.DisplayValueWithUnit(-dpth));


                    }
                    
                    DateTime pingt;                   
                    // PingTime is a FILETIME; the useUTC setting chooses between the UTC and the
                    // local clock.
                    if (useUTC.GetValue())
                    {
                       pingt = DateTime.FromFileTimeUtc((long)pingInfo.PingTime);
                    }
                    else
                    {
                       pingt = DateTime.FromFileTime((long)pingInfo.PingTime);
                    }
    
                    AddTooltipLine((int)Defines.dcTooltipFormat.Time, "Time: " + pingt.ToLongTimeString());
                    AddTooltipLine((int)Defines.dcTooltipFormat.PingNumber, "PingNo: " + ping.ToString());
                    if (distanceUnit != null)
                    {
                        AddTooltipLine((int)Defines.dcTooltipFormat.Distance, "Distance: " + distanceUnit.DisplayValueWithUnit(pingInfo.LogDistance));
                    }
                    if (distanceUnit != null && pingData.ContainsKey(currentPingNumber))
                    {
                        PingInfo pingDataCurrent = pingData[currentPingNumber];
                        // Distance back along the log from the current ping to the ping under the
                        // cursor.
                        AddTooltipLine((int)Defines.dcTooltipFormat.AstArtItem11, "Distance behind Ship: " + distanceUnit.DisplayValueWithUnit(pingDataCurrent.LogDistance - pingInfo.LogDistance));
                    }

                    // Sample value at the cursor depth, printed with one decimal in invariant
                    // culture so the decimal point doesn't depend on the locale.
                    double sampleValue = pingInfo.GetValue(dpth);
                    AddTooltipLine((int)Defines.dcTooltipFormat.Value, "Value: " + sampleValue.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " dB");

                     AddTooltipLine((int)Defines.dcTooltipFormat.Position, "Position: " + pingInfo.GetPositionAsString());

                    if ((tooltipFlag.GetValue() & (int)Defines.dcTooltipFormat.BeamSize) == (int)Defines.dcTooltipFormat.BeamSize)
                    {
                        // Range from the transducer to the cursor depth; at or above the
                        // transducer no beam size is shown.
                        double usableRange = dpth - transducerDepth.GetValue();

                        if (usableRange > 0)
                        {
                            // Footprint of a cone, 2 r tan(half angle), where degrees * PI / 360
                            // is half the angle in radians. Example: a 7 degree beam at 100 m
                            // gives about 12.2 m.
                            double diam = 2 * usableRange * Math.Tan(beamWidthAlong.GetValue() * Math.PI / 360);

                            // Beams within 0.2 degrees of each other are shown as one diameter;
                            // otherwise along and athwart are shown separately.
                            if (Math.Abs(beamWidthAlong.GetValue() - beamWidthAthwart.GetValue()) < 0.2)
                            {
                                AddTooltipLine((int)Defines.dcTooltipFormat.BeamSize, "Beam Diameter: " + diam.ToString("F1") + " m");
                            }
                            else
                            {
                                AddTooltipLine((int)Defines.dcTooltipFormat.BeamSize, "Beam Diameter Along: " + diam.ToString("F1") + " m");

                                diam = 2 * usableRange * Math.Tan(beamWidthAthwart.GetValue() * Math.PI / 360);
                                AddTooltipLine((int)Defines.dcTooltipFormat.BeamSize, "Beam Diameter Athwart: " + diam.ToString("F1") + " m");
                            }
                        }
                    }

                    
                    // PulseLength is in seconds and is shown in ms above 1 ms, otherwise in
                    // microseconds. Example: 0.000512 s shows 512 us and 0.002 s shows 2 ms.
                    if (pingInfo.PulseLength * 1000 > 1)
                    {
                        AddTooltipLine((int)Defines.dcTooltipFormat.PulseLength, "Pulse Length: " + (pingInfo.PulseLength * 1000).ToString("F0", System.Globalization.CultureInfo.InvariantCulture)+ " ms");
                    }
                    else
                    {
                        AddTooltipLine((int)Defines.dcTooltipFormat.PulseLength, "Pulse Length: " + (pingInfo.PulseLength * 1000000).ToString("F0", System.Globalization.CultureInfo.InvariantCulture) + " us");
                    }

                    // The gain shown is the negated lower end of the color scale.
                    double gain = -colorScaleMin;

                    AddTooltipLine((int)Defines.dcTooltipFormat.Gain, "Gain: " + gain.ToString("F1", System.Globalization.CultureInfo.InvariantCulture));

                    AddTooltipLine((int)Defines.dcTooltipFormat.Noise, "Noise: " + noiseEstimate.GetValue().ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + "dB rel 1W(" + equivalentNoise.GetValue().ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + "dB rel 1μPa/√Hz)");

                }
            }
            catch (System.Exception ex)
            {
                MsgLog.LogDebugMessage("Exception in BuildTooltip. " + ex.Message);
            }
        }

        private void AddTooltipLine(int testFlag, string contribution)
        {
            // Every bit of testFlag must be set in tooltipFlag for the line to appear.
            if ((tooltipFlag.GetValue() & testFlag) == testFlag)
            {
                // Lines are joined with newlines; the first goes in without one because
                // BuildTooltip starts Content at null.
                if (echoTool.Content != null)
                {
                    echoTool.Content += Environment.NewLine;
                }
                // Content is an object, so += joins strings.
                echoTool.Content += contribution;
            }
        }
        private void EchogramView_ToolTipClosing(object sender, ToolTipEventArgs e)
        {
            // Stops MouseMove from rebuilding a closed tooltip.
            toolTipOpen = false;
        }

        private void EchogramView_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
            try
            {
                // Resets the tooltip transform, then either builds the text at the last known
                // mouse position or, when no move has been seen yet, flags that the next move sets
                // the anchor.
                toolTipOpen = true;

                echoTool.Content = "";
                tooltipTrf.X = 0.0;
                tooltipTrf.Y = 0.0;
                echoTool.RenderTransform = tooltipTrf;

                if (lastEventArgs != null)
                {
                    Point p = lastEventArgs.GetPosition(this);
                    tooltipPoint = p;
                    BuildTooltip(p);
                }
                else
                {
                    ttJustOpen = true;
                }
            }
            catch (System.Exception ex)
            {
                MsgLog.LogDebugMessage("Exception in EchogramView_ToolTipOpening, " + ex.Message);
            }
        }
        #endregion
                
        /// <summary>
        /// Rebuilds the biomass line from the displayed pings, smoothing DeltaSa over pings with
        /// Quality 0 and scaling it to the bitmap height; with showBiomass off the line is only
        /// cleared.
        /// </summary>
        private void RedrawBiomassLine() 
        {
            biomassLine.ClearPoints();
            if (showBiomass)
            {
                try
                {
                    int result = 0;
                    long lastPing = -1;
             
                    // It's possible that lock not acquitet if data are being updated in a seperate
                    // thread. Return with a warning if failed to enter lock within the timeout time.
                    if (Monitor.TryEnter(displayedPings, 1000))
                    {
                        try
                        {
                            // Seeds the smoothing with the oldest displayed ping's DeltaSa so the
                            // line doesn't carry over the value from the previous redraw.
                            if (displayedPings.Count > 0 && pingData.ContainsKey(displayedPings[0]))
                            {
                                lastBioValue = pingData[displayedPings[0]].DeltaSa;
                            }

                            foreach (Int64 ping in displayedPings)
                            {
                                // Skips unstored pings, a repeat of the previous ping, and pings
                                // with nonzero Quality.
                                if (pingData.ContainsKey(ping) && ping != lastPing && pingData[ping].Quality == 0)
                                {
                                    // Exponential smoothing, three parts old value to one part
                                    // new. Example: 20 then 40 gives 25.
                                    lastBioValue = (lastBioValue * 3 + pingData[ping].DeltaSa) / 4;
                                    // biomassScaleFactor reaches the top edge and 0 lies 15 pixels
                                    // above the bitmap bottom. Example: height 515, scale 100 and
                                    // value 25 give y = 500 * 0.75 = 375; values above the scale
                                    // clamp to 0.
                                    Point p = new Point(Ping2Pixel(ping, 0, out result), Math.Max(0, (writableBitmap.PixelHeight - 15.0) * (1 - (lastBioValue / biomassScaleFactor))));
                                    // Points whose Ping2Pixel result is negative are left out.
                                    if (result >= 0)
                                    {
                                        biomassLine.AddPoint(p);
                                    }
                                    lastPing = ping;
                                }
                            }
                        }
                        catch (System.Exception ex)
                        {
                            MsgLog.LogDebugMessage("Exception in lock in RedrawBiomassLine. " + ex.Message);
                        }
                        finally
                        {
                            Monitor.Exit(displayedPings);
                        }
                    }
                    else
                    {
                        MsgLog.LogDebugMessage("Failed to enter lock in RedrawBiomassLine.");
                    }


                }
                catch (System.Exception ex)
                {
                    MsgLog.LogMaintenanceMessage("Exception redraw biomass line. " + ex.Message);
                    // The extra counts are logged only when debugFlag is positive.
                    if (debugFlag.Value > 0)
                    {
                        MsgLog.LogDebugMessage("Biomass line: Displayed=" + displayedPings.Count.ToString() + " data=" + pingData.Count.ToString());
                        if (displayedPings.Count > 0 && pingData.Count > 0)
                        {
                            MsgLog.LogDebugMessage("Biomass line: Display=" + displayedPings[0].ToString() + " data=" + pingData.Keys[0].ToString());
                        }
                    }
                }
            }
        }

        private void RedrawAnnotation()
        {
            // Does nothing when annotations are off or none are stored; otherwise each entry is
            // updated with this view and the current annotation mode.
            if (showAnnotation == (int)Defines.dcAnnotationType.Off)
            {
                return;
            }

            if (annotationList.Count == 0)
            {
                return;
            }


            foreach (KeyValuePair<UInt64, AnnotationInfo> entry in annotationList)
            {
                entry.Value.Update(this, (int)showAnnotation);
            }
        }

        /// <summary>
        /// Integrates Sa inside the zoom rectangle over its pings and depths, and returns either
        /// the averaged value as a double or a message string, so callers must check the type.
        /// </summary>
        private object CalculateZoomBiomass()
        {
            // A zoom mode below 2 gives 0.0 rather than a message.
            if (zoomActive.GetValue() < 2)
            {
                return 0.0;
            }

            if (biomassOption == false)
            {
                if (languageManager != null)
                {
                    return languageManager.GetString("BiomassError", "NoLicense");
                }
                return "No licence for biomass calculation.";
            }
            // These TVG selections are refused with a message instead of a value.
            if ((string)selectedTVG == "Targets" || (string)selectedTVG == "TS" || (string)selectedTVG == "TargetMix" || (string)selectedTVG == "SpAndTS")
            {
                if (languageManager != null)
                {
                    return languageManager.GetString("BiomassError", "NoTarget");
                }
                return "Target zoom biomass not supported.";
            }

            long startP = zoomStartPing.GetValue();
            long stopP = zoomStopPing.GetValue();

            // Pinned zoom holds start and stop as offsets from the current ping. Example: current
            // 5000, start -200 and stop -1 give pings 4800 to 4999.
            if ((int)zoomPinned == 1)
            {
                startP = currentPingNumber + startP;
                stopP = currentPingNumber + stopP;
            }

            // A start ping that isn't stored moves up to the oldest stored ping only if it lies
            // before it; a start in a gap or past the data gives 0.0.
            if (!pingData.Keys.Contains(startP))
            {
                if (pingData.Count == 0)
                {
                    return 0.0;
                }
                if (startP < pingData.Keys[0])
                {
                    startP = pingData.Keys[0];
                }
                else
                {
                    return 0.0;
                }
            }
            // A stop ping that isn't stored is pulled back to one before the current ping if the
            // current ping lies between start and stop; otherwise 0.0.
            if (!pingData.Keys.Contains(stopP))
            {
                if (currentPingNumber < stopP && currentPingNumber > startP)
                {
                    stopP = currentPingNumber - 1; // Now we avoid an index out of range if draw data come between here and use.
                }
                else
                {
                    return 0.0;
                }
            }


            double SaAccu = 0.0;
            // zoomEndLimit is the lower depth edge of the zoom (start plus height), before the
            // bottom limits below.
            double zoomEndLimit = zoomRangeStart.GetValue() + zoomRange.GetValue();
            bool distInit = true;
            double distToP = 0.0;
            double distFromP = 0.0;
            

            // Distance integration measures from the ping before the start when it is stored;
            // otherwise the first valid ping in the loop sets both ends and adds no distance
            // itself.
            if (pingData.Keys.Contains(startP - 1)) // Pick out the distance of the ping prior to the start
            {
                distToP = pingData[startP - 1].LogDistance;
                distFromP = distToP;
                distInit = false;
            }

            int tvgOffset = (int)colorScaleMinTVG20;

            double gainTerm, absorptionTerm;
            // The same gain and absorption terms are used in every ping's Integrate call.
            CalcGainParameters(out gainTerm, out absorptionTerm);

            double zoomStart = zoomRangeStart.GetValue();
            double zoomEnd = zoomEndLimit;

            // Upward-looking views have the zoom depths reversed, so they are swapped and the
            // limit follows the new end.
            if (upwardLooking)
            {
                double dtmp = zoomEnd;
                zoomEnd = zoomStart;
                zoomStart = dtmp;
                zoomEndLimit = zoomEnd;
            }

            if ((string)echogramType != "Bottom")
            {
                // Non-Bottom echograms start the integration no shallower than 3 m.
                zoomStart = Math.Max(3.0, zoomStart);
            }
            if ((string)echogramType == "Bottom")
            {
                // Bottom echograms use depths relative to the bottom, so the end is capped at 0.5
                // above it.
                zoomEnd = Math.Min(zoomEndLimit, -0.5);
            }

            long validPings = 0;

            // The stop ping itself is not included.
            for (long ping = startP; ping < stopP; ping++)
            {
                if (!pingData.ContainsKey(ping))
                    continue;
                PingInfo pin = pingData[ping];

                if (pin.Quality < 0) // Triggered calibration/reference blanking
                {
                    continue;
                }

                if (distInit)
                {
                    distToP = pin.LogDistance;
                    distFromP = distToP;
                    distInit = false;
                }

                // Surface echograms stop 0.5 m above each ping's own bottom.
                if ((string)echogramType == "Surface")
                {
                    zoomEnd = Math.Min(zoomEndLimit, pin.Depth - 0.5);
                }

                double val = pin.Integrate(zoomStart, zoomEnd, tvgOffset, selectedTVG, gainTerm, absorptionTerm);

                if (distanceIntegration == true)
                {
                    // Each ping's value is weighted by the log distance since the previous valid
                    // ping.
                    SaAccu += val * (pin.LogDistance - distFromP);
                    distFromP = pin.LogDistance;
                }
                else
                {
                    SaAccu += val;
                    // Without distance weighting the result is a plain mean over valid pings.
                    validPings++;
                }
            }

            if (distanceIntegration == true)
            {
                if (distFromP - distToP > 0.01)
                {
                    // Distance-weighted mean scaled by nmiFactor. Example: values 2 and 3 each
                    // over 0.1 give (0.2 + 0.3) / 0.2 = 2.5, times nmiFactor.
                    SaAccu = SaAccu * nmiFactor / (distFromP - distToP);
                }
                else
                {
                    // A span under 0.01 gives a message: a clearly negative span reports an
                    // invalid distance, a zero span a missing log, anything else a distance too
                    // short.
                    if (distFromP - distToP < -0.51)
                    {
                        return "Distance invalid";
                    }
                    else if (Math.Abs(distFromP - distToP - 0.0) < Epsilon)
                    {
                        return (languageManager?.GetString("BiomassError", "MissingLog") ?? "Missing log");
                    }
                    return (languageManager?.GetString("BiomassError", "DistanceShort") ?? "Distance too short");
                }
            }
            else
            {
                if (validPings > 0)
                {
                    SaAccu = SaAccu * nmiFactor / validPings;
                }
            }

            // A zero result whose last ping has a bottom shallower than 1.5 is reported as missing
            // bottom detection rather than zero biomass.
            if (Math.Abs(SaAccu - 0.0) < Epsilon && pingData.Keys.Contains(stopP - 1) && pingData[stopP - 1].Depth < 1.5)
            {
                return (languageManager?.GetString("BiomassError", "NoBottomDetection") ?? "No bottom detection");
            }

            return SaAccu;

        }
    }
}
