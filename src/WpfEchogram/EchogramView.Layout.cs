/*
 * Lays out the echogram view, renders the last pings into a history image with metadata, saves and
 * restores the view's parameters, and reacts to language, skin, option and data-source changes.
 * InitializeComponent builds a canvas with the picture, axis labels, lines and zoom rectangle, and
 * binds several labels to properties of the view. NextImage reads the shared ping store (pingData,
 * currentPingNumber) and keeps historyBitmap and historyPixelData between calls, so each new image
 * starts from the previous one. LoadState_r stores rootState, which LoadBoolState and
 * LoadStringState read, so those helpers work only after it has run. Switching data source closes
 * the current subscriptions before opening new ones.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Globalization;
using System.ComponentModel;
using Microsoft.Win32;
using Lornevia.CommonAndInterfaces.Interop.ProcessingManagement;
using Lornevia.CommonAndInterfaces.Utility;
using Lornevia.CommonAndInterfaces.ManagedInterfaces;
using Lornevia.CommonAndInterfaces.Utility.Parameter.Provider;
using Lornevia.CommonAndInterfaces.Interop.Parameter;
using Lornevia.CommonAndInterfaces.Interop.Parameter2;
using Lornevia.CommonAndInterfaces.Interop.PersistState;
using Lornevia.CommonAndInterfaces.Interop.ScreenManagement;
using Lornevia.CommonAndInterfaces.Interop.PaletteControl;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Markup;
using Lornevia.CommonAndInterfaces.Interop;
using System.Runtime.ExceptionServices;
using Lornevia.CommonAndInterfaces.Utility.Constants;
using Lornevia.CommonAndInterfaces.Interop.RemoteCommandManagement;
using Lornevia.CommonAndInterfaces.Utility.Logging;

namespace Lornevia.EchoSounderViews.WpfEchogram
{
    public partial class EchogramView : System.Windows.Controls.UserControl, 
        IComponentInfo,
        IComponentRunControl,
        IScreenWindow, 
        IProcessedDataSubscriber,
        IParameterProviderDN,
        IPaletteObserver, 
        IParameterSubscriber2,
        IEchogramView, IParameterProvider, INotifyPropertyChanged, IHistoryProvider, IPersistStateDN, ILanguageUser,
        ISkinUser, IScreenOpacity, Lornevia.CommonAndInterfaces.Interop.RemoteCommandManagement.IDataSourceObserver,
        Lornevia.CommonAndInterfaces.Interop.RemoteCommandManagement.IDataSourceObserver2,
        IOptionProvider
    {
        #region Layout

        /// <summary>
        /// Set as the view's own ToolTip in InitializeComponent.
        /// </summary>
        internal System.Windows.Controls.ToolTip echoTool;
        internal System.Windows.Controls.Canvas echogramCanvas;
        internal System.Windows.Controls.Image image1;
        internal ScrollLine biomassLine;
        internal System.Windows.Controls.Label channelLabel;
        internal System.Windows.Controls.Label label0;
        internal System.Windows.Controls.Label labelM;
        internal System.Windows.Controls.Label label1;
        /// <summary>
        /// line1 to line12 and label1 to label12 are created and added to the canvas here, but
        /// InitializeComponent gives them no position.
        /// </summary>
        internal System.Windows.Shapes.Line line1;
        internal System.Windows.Shapes.Line line2;
        internal System.Windows.Shapes.Line line3;
        internal System.Windows.Shapes.Line line4;
        internal System.Windows.Shapes.Line line5;
        internal System.Windows.Shapes.Line line6;
        internal System.Windows.Shapes.Line line7;
        internal System.Windows.Shapes.Line line8;
        internal System.Windows.Shapes.Line line9;
        internal System.Windows.Shapes.Line line10;
        internal System.Windows.Shapes.Line line11;
        internal System.Windows.Shapes.Line line12;
        internal System.Windows.Controls.Label label2;
        internal System.Windows.Controls.Label label3;
        internal System.Windows.Controls.Label label4;
        internal System.Windows.Controls.Label label5;
        internal System.Windows.Controls.Label label6;
        internal System.Windows.Controls.Label label7;
        internal System.Windows.Controls.Label label8;
        internal System.Windows.Controls.Label label9;
        internal System.Windows.Controls.Label label10;
        internal System.Windows.Controls.Label label11;
        internal System.Windows.Controls.Label label12;
        internal System.Windows.Controls.Label timeLabelL;
        internal System.Windows.Controls.Label timeLabelR;
        internal System.Windows.Shapes.Line timeTick;
        internal ZoomRectangle zoomRectangle;
        /// <summary>
        /// Three-row grid: dmGrid2 in row 0, the splitter dmGs in row 1 and depthMarkerLabel in row
        /// 2. Its height is bound to the canvas's ActualHeight, so dragging the splitter changes
        /// how much of the canvas height row 0 takes.
        /// </summary>
        internal System.Windows.Controls.Grid dmGrid;
        internal System.Windows.Controls.Label depthMarkerLabel;
        internal System.Windows.Controls.Grid dmGrid2;
        internal System.Windows.Controls.GridSplitter dmGs;

        /// <summary>
        /// Builds the echogram canvas with its axis labels and lines, the zoom rectangle
        /// and the depth marker grid.
        /// </summary>
        public void InitializeComponent()
        {
            echoTool = new System.Windows.Controls.ToolTip();
            echogramCanvas = new System.Windows.Controls.Canvas();
            // The tooltip is the view's own, where Start hooks its opening and closing.
            ToolTip = echoTool;

            image1 = new System.Windows.Controls.Image();
            biomassLine = new ScrollLine();
            channelLabel = new System.Windows.Controls.Label();
            label0 = new System.Windows.Controls.Label();
            labelM = new System.Windows.Controls.Label();
            label1 = new System.Windows.Controls.Label();
            line1 = new System.Windows.Shapes.Line();
            line2 = new System.Windows.Shapes.Line();
            line3 = new System.Windows.Shapes.Line();
            line4 = new System.Windows.Shapes.Line();
            line5 = new System.Windows.Shapes.Line();
            line6 = new System.Windows.Shapes.Line();
            line7 = new System.Windows.Shapes.Line();
            line8 = new System.Windows.Shapes.Line();
            line9 = new System.Windows.Shapes.Line();
            line10 = new System.Windows.Shapes.Line();
            line11 = new System.Windows.Shapes.Line();
            line12 = new System.Windows.Shapes.Line();
            label2 = new System.Windows.Controls.Label();
            label3 = new System.Windows.Controls.Label();
            label4 = new System.Windows.Controls.Label();
            label5 = new System.Windows.Controls.Label();
            label6 = new System.Windows.Controls.Label();
            label7 = new System.Windows.Controls.Label();
            label8 = new System.Windows.Controls.Label();
            label9 = new System.Windows.Controls.Label();
            label10 = new System.Windows.Controls.Label();
            label11 = new System.Windows.Controls.Label();
            label12 = new System.Windows.Controls.Label();
            timeLabelL = new System.Windows.Controls.Label();
            timeLabelR = new System.Windows.Controls.Label();
            timeTick = new System.Windows.Shapes.Line();
            zoomRectangle = new ZoomRectangle();

            // The picture sits below the top margin that Depth2Pixel and Pixel2Depth allow for.
            System.Windows.Controls.Canvas.SetTop(image1, TOPMARGIN);
            label0.SetBinding(ContentControl.ContentProperty, new Binding("RangeU") { Source = this });
            System.Windows.Controls.Canvas.SetTop(label0, TOPMARGIN);
            labelM.SetBinding(ContentControl.ContentProperty, new Binding("RangeL") { Source = this });
            System.Windows.Controls.Canvas.SetBottom(labelM, 24);
            timeLabelL.SetBinding(ContentControl.ContentProperty, new Binding("TimeL") { Source = this });
            System.Windows.Controls.Canvas.SetBottom(timeLabelL, 0);
            timeLabelR.SetBinding(ContentControl.ContentProperty, new Binding("TimeR") { Source = this });
            System.Windows.Controls.Canvas.SetBottom(timeLabelR, 0);
            System.Windows.Controls.Canvas.SetRight(timeLabelR, 0);
            channelLabel.SetBinding(ContentControl.ContentProperty, new Binding("ChannelLabel") { Source = this });
            channelLabel.SetBinding(FrameworkElement.ToolTipProperty, new Binding("ChannelTooltip") { Source = this });
            System.Windows.Controls.Canvas.SetTop(channelLabel, TOPMARGIN);
            System.Windows.Controls.Canvas.SetRight(channelLabel, 0);

            foreach (UIElement element in new UIElement[] {
                image1, biomassLine, channelLabel, label0, labelM, label1,
                line1, line2, line3, line4, line5, line6, line7, line8, line9, line10, line11, line12,
                label2, label3, label4, label5, label6, label7, label8, label9, label10, label11, label12,
                timeLabelL, timeLabelR, timeTick, zoomRectangle })
            {
                echogramCanvas.Children.Add(element);
            }

            dmGrid = new System.Windows.Controls.Grid();
            dmGrid.SetBinding(UIElement.VisibilityProperty, new Binding("DmVisibility") { Source = this });
            dmGrid.SetBinding(FrameworkElement.HeightProperty, new Binding("ActualHeight") { Source = echogramCanvas });
            dmGrid.RowDefinitions.Add(new RowDefinition());
            dmGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            dmGrid.RowDefinitions.Add(new RowDefinition());

            dmGrid2 = new System.Windows.Controls.Grid();
            dmGrid2.SizeChanged += new SizeChangedEventHandler(Grid_SizeChanged);
            System.Windows.Controls.Grid.SetRow(dmGrid2, 0);
            dmGrid.Children.Add(dmGrid2);

            dmGs = new System.Windows.Controls.GridSplitter();
            dmGs.Height = 2;
            dmGs.HorizontalAlignment = HorizontalAlignment.Stretch;
            dmGs.ResizeDirection = GridResizeDirection.Rows;
            System.Windows.Controls.Grid.SetRow(dmGs, 1);
            dmGrid.Children.Add(dmGs);

            depthMarkerLabel = new System.Windows.Controls.Label();
            depthMarkerLabel.VerticalAlignment = VerticalAlignment.Top;
            depthMarkerLabel.SetBinding(ContentControl.ContentProperty, new Binding("DmText") { Source = this });
            System.Windows.Controls.Grid.SetRow(depthMarkerLabel, 2);
            dmGrid.Children.Add(depthMarkerLabel);

            // The canvas is the view's content, so that the canvas's children reach the view as
            // their parent's parent.
            echogramCanvas.Children.Add(dmGrid);
            Content = echogramCanvas;
        }

        #endregion

        /// <summary>
        /// The next history image. This image contains the echogram as a bitmap frame 
        /// including its textual/numeric annotations.
        /// It is asked for by the History view and is going to be saved to file.
        /// </summary>
        /// <returns></returns>
        public BitmapFrame NextImage()
        {
            // Any failure, including the rethrow from the inner catch, ends in the outer catch.
            // That catch resets historyPixel and firstHistoryPing the same way the success path
            // does, and returns null.
            try
            {
                // With no pings there is nothing to draw; historyPixel and firstHistoryPing are
                // left unchanged.
                if (pingData.Count == 0)
                    return null;

                // nullPixels is the number of left-hand columns that have no ping. For example,
                // with historyWidth 800 and 300 stored pings it is 500.
                int nullPixels = 0;
                if (pingData.Count < historyWidth)
                {
                    nullPixels = historyWidth - pingData.Count;
                }

                // This is the first ping to draw. For example, currentPingNumber 1000,
                // historyWidth 800 and nullPixels 0 give 201; with nullPixels 500 it is 701.
                long pingNo = (int)(currentPingNumber - historyWidth + nullPixels + 1);

                // The start time comes from ping pingNo, or from pingNo + 1 if pingNo is absent.
                // If neither is stored, ping stays null and the comment and distance are left out.
                EchogramView.PingInfo ping = null;
                if (pingData.ContainsKey(pingNo))
                    ping = pingData[pingNo];
                else if (pingData.ContainsKey(pingNo + 1))
                    ping = pingData[pingNo + 1];

                // The frame title, stored in the Subject field, is the channel id followed by the
                // component name.
                var frameMetaData = new BitmapMetadata("tiff"); //Tiff seems to have more options
                frameMetaData.Subject = this.channelWindow.ChannelId + " " + ComponentName;
                if (ping != null)
                {
                    // PingTime is read as a Windows file time. useUTC decides whether it is shown
                    // as UTC, with a "(UTC)" suffix, or as local time. The end time comes from the
                    // ping stored at currentPing.
                    if (useUTC.GetValue())
                        frameMetaData.Comment = DateTime.FromFileTimeUtc((long)ping.PingTime).ToShortDateString() + " " +
                                                DateTime.FromFileTimeUtc((long)ping.PingTime).ToLongTimeString() + " to " + 
                                                DateTime.FromFileTimeUtc((long)pingData[(int)currentPing].PingTime).ToLongTimeString() + " (UTC),";
                    else
                        frameMetaData.Comment = DateTime.FromFileTime((long)ping.PingTime).ToShortDateString() + " " +
                                                DateTime.FromFileTime((long)ping.PingTime).ToLongTimeString() + " to " + 
                                                DateTime.FromFileTime((long)pingData[(int)currentPing].PingTime).ToLongTimeString();
                }

                // The standard camera fields carry the axis data: the horizontalAxis mode as an
                // integer and the ping's LogDistance to three decimals in invariant culture. When
                // ping is null the distance part is empty.
                frameMetaData.CameraManufacturer = "Distance " + ((int)horizontalAxis).ToString() + " " + ping?.LogDistance.ToString("F3",CultureInfo.InvariantCulture);
                // With currentPingNumber 1000 and pingNo 201 this reads "Ping 201 to 999".
                frameMetaData.CameraModel = "Ping " + pingNo.ToString() + " to " + (currentPingNumber-1).ToString();
                
                try
                {
                    // Indexed8 uses one byte per pixel, so the buffer is historyWidth × height
                    // bytes with a stride of historyWidth. Height is held to at least 400 rows
                    // even when the live bitmap is shorter.
                    int height = writableBitmap.PixelHeight;
                    if (height < 400)
                        height = 400;                 
                    // The buffer is allocated again only when there is no history bitmap yet or
                    // the height has changed; otherwise the array is reused.
                    if (null == historyPixelData || null == historyBitmap || height != historyBitmap.PixelHeight)
                    {
                        historyPixelData = new byte[historyWidth * height];
                    }
                    // This integer is passed to DrawPing. For example, colorScaleMin -60 gives
                    // -(-30720)/6 = 5120.
                    int offset = -(int)(512.0 * (double)colorScaleMin) / 6;
                    
                    // A new bitmap starts from the newly allocated, zero-filled buffer and takes
                    // the live bitmap's palette.
                    if (null == historyBitmap || height != historyBitmap.PixelHeight)
                    {
                        var historyBitmapSource = BitmapSource.Create(
                                historyWidth,
                                height,
                                96d, 96d,
                                PixelFormats.Indexed8,
                                writableBitmap.Palette,
                                historyPixelData,
                                historyWidth);
                        
                        historyBitmap = new WriteableBitmap(historyBitmapSource);
                    }
                    else
                    {
                        // Reuse copies the existing picture back into the buffer, so any column
                        // the loop below does not draw keeps its previous content.
                        historyBitmap.CopyPixels(new Int32Rect(0, 0, historyWidth, height), historyPixelData, historyWidth, 0);
                    }

                    //Clear previous pixels
                    if (nullPixels > 0)
                    {
                        // The columns with no ping are set to palette index 0 on every row.
                        for (int y = 0; y < height; ++y)
                        {
                            for (int x = 0; x < nullPixels; ++x)
                                historyPixelData[x + historyWidth * y] = 0;
                        }
                    }

                    // pixelInc is the step from one row to the next within a column. When the view
                    // looks upward, drawing starts on the bottom row and steps upward, which flips
                    // the picture vertically. For example, with width 800 and height 400 the start
                    // is 800 × 399 + nullPixels.
                    int pixelInc = historyWidth;
                    int pixelPos = nullPixels;
                    if (upwardLooking)
                    {
                        pixelPos += historyWidth * (height-1);
                        pixelInc = -historyWidth;
                    }
                    
                    // Each ping becomes one column, oldest on the left. With the numbers above,
                    // pings 201 to 999 fill columns 0 to 798. A ping missing from pingData throws,
                    // and the inner catch handles it.
                    for (int pNo = (int)(currentPingNumber - historyWidth + nullPixels + 1); pNo < currentPingNumber; pNo++)
                    {
                        DrawPing(historyPixelData, pingData[pNo], pixelInc, pixelPos, height, offset, (int)thresholdIndex);
                        pixelPos++;
                    }

                    // Writes the updated buffer back to the history bitmap.
                    historyBitmap.WritePixels(new Int32Rect(0, 0, historyWidth, height), historyPixelData, historyWidth, 0);
                }
                catch (Exception e)
                {
                    // Logs the failure, then rethrows so the outer catch resets the history
                    // counters and returns null.
                    MsgLog.LogDebugMessage("EchogramView:Exception in RedrawHistogram " + e.Message);
                    throw;
                }

                // After a successful render, historyPixel is reset and firstHistoryPing is set one
                // past queuedPingNumber.
                historyPixel = 0;

                // The frame is built from AddAnnotation's result, not from historyBitmap directly.
                var rtb = AddAnnotation(historyBitmap);

                firstHistoryPing = queuedPingNumber + 1;

                // The frame has no thumbnail and no colour contexts; only the metadata built above
                // is attached.
                return BitmapFrame.Create(rtb, null, frameMetaData, null);
            }
            catch (Exception e)
            {
                // The history counters are reset here just as on success, so a failed image does
                // not hold back the next one.
                MsgLog.LogDebugMessage("Exception in NewImage. " + e.Message);
                historyPixel = 0;
                firstHistoryPing = queuedPingNumber + 1;
            }
            return null;
        }
        
        #region IPersistStateDN Members

        /// <summary>
        /// Parameters are read by the same names SaveState_r writes them under. result stays S_OK
        /// unless the background layer's load replaces it.
        /// </summary>
        public void LoadState_r(object pUnkStateContext, int persistStateFlag, object pIUnkClientsEnum, out int result)
        {
            result = (int)HRESULTS.S_OK;
            // rootState is kept in a field because LoadBoolState and LoadStringState read from it.
            rootState = new ParamStg(pUnkStateContext);
            if (rootState != null)
            {
                // Each read passes the parameter's current value together with its key.
                debugFlag.Set(rootState.GetLongValue("DebugFlag", debugFlag));

                // echogramType is loaded through LoadStringState, so InternalParameterChanged runs
                // only if the stored type differs from the current one.
                LoadStringState(echogramType);
                    
                range.Set(rootState.GetDoubleValue(range.Name, range));
                rangeStart.Set(rootState.GetDoubleValue(rangeStart.Name, rangeStart));
                colorScaleMinNoTVG.Set(rootState.GetDoubleValue(colorScaleMinNoTVG.Name, colorScaleMinNoTVG));
                colorScaleMinTVG20.Set(rootState.GetDoubleValue(colorScaleMinTVG20.Name, colorScaleMinTVG20));
                colorScaleMinTVG40.Set(rootState.GetDoubleValue(colorScaleMinTVG40.Name, colorScaleMinTVG40));
                colorScaleMinUser.Set(rootState.GetDoubleValue(colorScaleMinUser.Name, colorScaleMinUser));
                biomassScaleFactor.Set(rootState.GetDoubleValue(biomassScaleFactor.Name, biomassScaleFactor));
                thresholdIndex.Set(rootState.GetLongValue(thresholdIndex.Name, thresholdIndex));
                userTVG.Set(rootState.GetDoubleValue(userTVG.Name, userTVG));
                selectedTVG.Set(rootState.GetStrValue(selectedTVG.Name, selectedTVG));
                bottomTVG.Set(rootState.GetStrValue(bottomTVG.Name, bottomTVG));
                // After loading, the bottom TVG and bottom gain values are pushed out through
                // their cookies by NotifyValueChanged.
                NotifyValueChanged(bottomTVGCookie, (string)bottomTVG, 0, null);
                    
                bottomGain.Set(rootState.GetDoubleValue(bottomGain.Name, bottomGain));
                NotifyValueChanged(bottomGainCookie, (double)bottomGain, 0, null);

                axisLabel.Set(rootState.GetLongValue(axisLabel.Name, axisLabel));
                // This flag is stored as a long (0 or 1) and turned back into a bool by comparing
                // with 0, to match the write in SaveState_r.
                axisLabelRelative.Set(rootState.GetLongValue(axisLabelRelative.Name, axisLabelRelative ? 1 : 0) != 0);
                echogramExpansion.Set(rootState.GetStrValue(echogramExpansion.Name, echogramExpansion));
                echogramCompression.Set(rootState.GetStrValue(echogramCompression.Name, echogramCompression));
                ping2PingFilter.Set(rootState.GetStrValue(ping2PingFilter.Name, ping2PingFilter));
                advanceSpeed.Set(rootState.GetLongValue(advanceSpeed.Name, advanceSpeed));
                pingSpan.Set(rootState.GetLongValue(pingSpan.Name, pingSpan));
                timeSpan.Set(rootState.GetLongValue(timeSpan.Name, timeSpan));
                distanceSpan.Set(rootState.GetDoubleValue(distanceSpan.Name, distanceSpan));

                // Unlike the LoadBoolState path, horizontalAxis always triggers
                // InternalParameterChanged, whether or not its value changed.
                horizontalAxis.Set(rootState.GetLongValue(horizontalAxis.Name, horizontalAxis));
                InternalParameterChanged(horizontalAxis.Name);

                bottomLine.Set(rootState.GetLongValue(bottomLine.Name, bottomLine));
                showBiomass.Set(rootState.GetBoolValue(showBiomass.Name, showBiomass));

                LoadBoolState(showTrawl);
                    
                showAnnotation.Set(rootState.GetLongValue(showAnnotation.Name, showAnnotation));
                lowerBottomDetectorLimit.Set(rootState.GetDoubleValue(lowerBottomDetectorLimit.Name, lowerBottomDetectorLimit));
                upperBottomDetectorLimit.Set(rootState.GetDoubleValue(upperBottomDetectorLimit.Name, upperBottomDetectorLimit));
                bottomBackstep.Set(rootState.GetDoubleValue(bottomBackstep.Name, bottomBackstep));
                bottomDetectorActive.Set((rootState.GetLongValue(bottomDetectorActive.Name, bottomDetectorActive)));
                // bottomDetectorActive is likewise always re-applied after loading.
                InternalParameterChanged(bottomDetectorActive.Name);
                autoRange.Set(rootState.GetBoolValue(autoRange.Name, autoRange));
                autoRangeStart.Set(rootState.GetBoolValue(autoRangeStart.Name, autoRangeStart));
                LoadBoolState(depthMarkerEnabled);

                LoadBoolState(upwardLooking);

                tickEnabled.Set(rootState.GetLongValue(tickEnabled.Name, tickEnabled));

                otherViewDisplay.Set(rootState.GetBoolValue(otherViewDisplay.Name,otherViewDisplay));
                InternalParameterChanged(otherViewDisplay.Name);

                // rangeScaleNumber and rangeScaleActive are both read first, then handled together
                // by one notification under rangeScaleNumber's name.
                rangeScaleNumber.Set(rootState.GetLongValue(rangeScaleNumber.Name, rangeScaleNumber));
                rangeScaleActive.Set(rootState.GetBoolValue(rangeScaleActive.Name, rangeScaleActive));
                InternalParameterChanged(rangeScaleNumber.Name);

                // The background layer reads its own state from the "BackgroundLayer" subkey; its
                // result replaces the S_OK set above.
                if (null != backgroundLayer)
                    backgroundLayer.LoadState_r(rootState.OpenKey("BackgroundLayer"), persistStateFlag,pIUnkClientsEnum, out result);
            }
        }

        /// <summary>
        /// Compares the value before and after loading, so InternalParameterChanged runs only on a
        /// real change. It depends on rootState being set by LoadState_r.
        /// </summary>
        private void LoadBoolState(BoolParameter bParameter)
        {
            var before = bParameter.GetValue();
            bParameter.Set(rootState.GetBoolValue(bParameter.Name, bParameter));
            if (before != bParameter.GetValue())
                InternalParameterChanged(bParameter.Name);
        }
        /// <summary>
        /// Works the same way as LoadBoolState, for string parameters.
        /// </summary>
        private void LoadStringState(StringParameter sParameter)
        {
            var before = sParameter.GetValue();
            sParameter.Set(rootState.GetStrValue(sParameter.Name, sParameter));
            if (before != sParameter.GetValue())
                InternalParameterChanged(sParameter.Name);
        }

        /// <summary>
        /// The state object is local here, unlike rootState in LoadState_r. Any parameter added
        /// here also needs a matching read in LoadState_r under the same name.
        /// </summary>
        public void SaveState_r(object pUnkStateContext, int persistStateFlag, object pIUnkClientsEnum, out int result)
        {
            result = (int)HRESULTS.S_OK;
            var writeState = new ParamStg(pUnkStateContext);

            if (writeState != null)
            {
                writeState.SetLongValue("DebugFlag", debugFlag);

                writeState.SetDoubleValue(range.Name, range);
                writeState.SetDoubleValue(rangeStart.Name, rangeStart);
                writeState.SetDoubleValue(colorScaleMinNoTVG.Name, colorScaleMinNoTVG);
                writeState.SetDoubleValue(colorScaleMinTVG20.Name, colorScaleMinTVG20);
                writeState.SetDoubleValue(colorScaleMinTVG40.Name, colorScaleMinTVG40);
                writeState.SetDoubleValue(colorScaleMinUser.Name, colorScaleMinUser);
                writeState.SetLongValue(thresholdIndex.Name, thresholdIndex);
                writeState.SetDoubleValue(biomassScaleFactor.Name, biomassScaleFactor);
                writeState.SetDoubleValue(userTVG.Name, userTVG);
                writeState.SetStrValue(echogramType.Name, echogramType);
                writeState.SetStrValue(selectedTVG.Name, selectedTVG);
                writeState.SetStrValue(bottomTVG.Name, bottomTVG);
                writeState.SetDoubleValue(bottomGain.Name, bottomGain);

                writeState.SetLongValue(axisLabel.Name, axisLabel);
                // Stored as a long, 1 or 0, to match the read at load time.
                writeState.SetLongValue(axisLabelRelative.Name, axisLabelRelative ? 1 : 0);
                writeState.SetStrValue(echogramExpansion.Name, echogramExpansion);
                writeState.SetStrValue(echogramCompression.Name, echogramCompression);
                writeState.SetStrValue(ping2PingFilter.Name, ping2PingFilter);
                writeState.SetLongValue(advanceSpeed.Name, advanceSpeed);
                writeState.SetLongValue(pingSpan.Name, pingSpan);
                writeState.SetLongValue(timeSpan.Name, timeSpan);
                writeState.SetDoubleValue(distanceSpan.Name, distanceSpan);

                writeState.SetLongValue(horizontalAxis.Name, horizontalAxis);
                writeState.SetLongValue(bottomLine.Name, bottomLine);
                writeState.SetDoubleValue(lowerBottomDetectorLimit.Name, lowerBottomDetectorLimit);
                writeState.SetDoubleValue(upperBottomDetectorLimit.Name, upperBottomDetectorLimit);
                writeState.SetDoubleValue(bottomBackstep.Name, bottomBackstep);
                writeState.SetLongValue(bottomDetectorActive.Name, bottomDetectorActive);
                writeState.SetBoolValue(showBiomass.Name, showBiomass);
                writeState.SetBoolValue(showTrawl.Name, showTrawl);
                writeState.SetLongValue(showAnnotation.Name, showAnnotation);
                writeState.SetBoolValue(autoRange.Name, autoRange);
                writeState.SetBoolValue(autoRangeStart.Name, autoRangeStart);
                writeState.SetBoolValue(depthMarkerEnabled.Name, depthMarkerEnabled);
                writeState.SetLongValue(tickEnabled.Name, tickEnabled);
                writeState.SetBoolValue(otherViewDisplay.Name, otherViewDisplay);

                writeState.SetBoolValue(rangeScaleActive.Name, rangeScaleActive);
                writeState.SetLongValue(rangeScaleNumber.Name, rangeScaleNumber);

                writeState.SetBoolValue(upwardLooking.Name, upwardLooking);
                // The background layer writes into its own "BackgroundLayer" subkey, and its
                // result replaces S_OK.
                if (null != backgroundLayer)
                    backgroundLayer.SaveState_r(writeState.OpenKey("BackgroundLayer"), persistStateFlag, pIUnkClientsEnum, out result);
            }
        }
    #endregion

    #region ILanguageUser Members


    /// <summary>
    /// Only acts when the sender is an ILanguageManager. It reloads the two resource strings for
    /// surface- and bottom-relative range.
    /// </summary>
    public void OnLanguageChanged(object sender, EventArgs e)
    {
        var languageManager = sender as ILanguageManager;
        if (null != languageManager)
        {
            rangeRelativeSurface = Properties.Resources.RangeRelativeSurface;
            rangeRelativeBottom = Properties.Resources.RangeRelativeBottom;
            if (null != windowManager)
            {
                var shortName = ChannelNameRemoveReplayString();
                if (!String.IsNullOrEmpty(shortName))
                {
                    // The top-bar item is keyed by the fixed text "Depth " plus the short channel
                    // name. Only its shown title is translated: for channel X the key stays "Depth
                    // X" while the title becomes the translated word plus " X".
                    var regName = "Depth " + shortName;
                    if (windowManager.TopBar.TopBarValues.RegisteredItems.ContainsKey(regName))
                    {
                        var tbValueDepth = windowManager.TopBar.TopBarValues.RegisteredItems[regName];

                        tbValueDepth.ForceTitleTranslate = languageManager.GetString("Channel", "Depth") + " " + shortName;
                        // tvi, when present, is given the same translated title as the top-bar
                        // item.
                        if (null != tvi)
                            tvi.ForceTitleTranslate = tbValueDepth.ForceTitleTranslate;
                    }
                }
            }
        }
    }
    #endregion

        #region GUI event handlers

        /// <summary>
        /// dmGrid2 fills the row above the splitter, so its new height is the splitter's distance
        /// from the top of the canvas. Dragging the splitter therefore updates the depth marker.
        /// </summary>
        private void Grid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            SetDepthMarker(e.NewSize.Height);
        }

        /// <summary>
        /// Turns a pixel height into a depth through Pixel2Depth and shows it in the unit's display
        /// format via DmText, which the marker label is bound to. Nothing happens when the marker
        /// is disabled, when there is no depth unit, or when Pixel2Depth reports a negative result.
        /// </summary>
        private void SetDepthMarker(double height)
        {
            if (depthMarkerEnabled)
            {
                int result;
                double dmDepth = Pixel2Depth(height, 0,out result);
                if (null != depthUnit && result >= 0)
                    DmText = ((IEngineeringUnitDisplayValue)depthUnit).DisplayValueWithUnit(dmDepth);
            }            
        }
        #endregion
        #region ISkinUser Members

        /// <summary>
        /// No setup is needed here; cursors are loaded when the skin changes.
        /// </summary>
        public void InitializeSkin(ISkinManager skinManager)
        {
            
        }


        #endregion
        #region Cursors

        public void OnSkinChanged(object sender, EventArgs e)
        {
            LoadCursors();
        }

        private void LoadCursors()
        {
            // cursorCross is the only cursor loaded here.
            cursorCross = Lornevia.CommonAndInterfaces.Utility.OurCursors.Cross;
        }
        #endregion

        #region IOptionProvider Members

        /// <summary>
        /// Queries both options again each time. biomassOption is only stored, while a change in
        /// the fishing-gear option rebuilds echogramType's list of choices.
        /// </summary>
        public void VerifyOptionState()
        {
            if (null != optionManager)
            {
                var oldFishingGear = fishingGearOption;
                biomassOption = optionManager.RequestOptionState("Biomass");
                fishingGearOption = optionManager.RequestOptionState("FishingGear");
                {
                    if (oldFishingGear != fishingGearOption)
                    {
                        // The three base types are always offered; ";Trawl" is appended only when
                        // fishing gear is enabled, giving "Surface;Bottom;Pelagic;Trawl".
                        var itemList = "Surface;Bottom;Pelagic";
                        if (fishingGearOption == true)
                            itemList +=  ";Trawl";
                        
                        echogramType.SetAttribute("ValueList", itemList);
                    }
                }
            }
        }
        #endregion
        #region IDataSourceObserver Members

        /// <summary>
        /// No action is needed when the access level changes.
        /// </summary>
        public  void NotifyActiveSourceAccessLevelChanged(object serverApplication)
        {
        }


        #endregion

        #region IDataSourceObserver Members

        /// <summary>
        /// A non-zero echoCookie marks open subscriptions. They and the parameter subscriptions are
        /// closed before switching source, so nothing stays attached to the old server.
        /// </summary>
        public void NotifyActiveSourceApplicationChanged(object serverApplication)
        {
            if (0 != echoCookie)
            {
                CloseDataSubscriptions();
                paramSet.Unsubscribe();
            }

            var dataProvider = serverApplication as IRemoteApplication;

            // A source that is not an IRemoteApplication leaves the view with no subscriptions.
            if (null == dataProvider)
                return;
            
            // The server's unique name becomes the prefix used when subscribing to parameters
            // below.
            serverApplicationPrefix = dataProvider.UniqueName;
            object obj = null;

            // The publisher is looked up by its interface GUID. If the service returns no
            // IProcessedDataPublisher, processingMgr is null.
            Guid guid = typeof(IProcessedDataPublisher).GUID;
            ((IObjectServiceProvider)dataProvider).QueryService(ref guid, ref obj);
            processingMgr = obj as IProcessedDataPublisher;

            // Data and parameter subscriptions are opened again only when a parameter set exists.
            if (null != paramSet)
            {
                OpenDataSubscriptions();
                paramSet.Subscribe(serverApplicationPrefix);
            }
        }

        /// <summary>
        /// No action is taken for a change reported by name.
        /// </summary>
        public  void NotifyActiveSourceChanged(string bstrServerApplication)
        {
        }

        #endregion
    }
}
