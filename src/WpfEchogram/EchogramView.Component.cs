/*
 * Implements the component side of an echogram view: it exposes bindable display properties, gets
 * its services from a service provider, opens echogram and bottom-detection data subscriptions,
 * and drives a zoom rectangle from mouse events. AcquireServices has to run first, because it
 * stores the integrator, processing manager, parameter server and units that Start and
 * OpenDataSubscriptions read. LoadConfiguration and AcquireServices can both switch on sonar mode
 * through the shared sonarEchogram flag. That flag changes which parameters Start subscribes to
 * and whether the background layer starts. Resizing rebuilds the bitmap, repositions the vertical
 * lines and recomputes the time and distance covered by each pixel, while the persistence calls
 * are passed on to optional handlers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Lornevia.CommonAndInterfaces.Interop;
using Lornevia.CommonAndInterfaces.Interop.ComponentManagement;
using Lornevia.CommonAndInterfaces.Interop.GlobalDisplay;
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
using Lornevia.CommonAndInterfaces.Utility.Parameter.Provider;
using Lornevia.CommonAndInterfaces.Utility.Parameter.User;

namespace Lornevia.EchoSounderViews.WpfEchogram
{
    /// <summary>
    /// Interaction logic for EchogramView.xaml
    /// </summary>
    public partial class EchogramView : UserControl,
        IComponentInfo,
        IComponentRunControl,
        IScreenWindow,
        IProcessedDataSubscriber,
        IParameterProviderDN,
        IHistoryProvider,
        IPersistStateDN,
        ILanguageUser,
        ISkinUser,
        IScreenOpacity,
        IOptionProvider,
        INotifyPropertyChanged,
        IDataSourceObserver2,
        IEchogramView,
        IPaletteObserver,
        IParameterSubscriber2,
        IParameterProvider,
        IDataSourceObserver
    {
        #region User Properies

        /// <summary>
        /// Backing field for DmText; assign through the property so that bound elements receive
        /// PropertyChanged.
        /// </summary>
        private string dmText;

        /// <summary>
        /// Each set stores the value and raises PropertyChanged for "DmText", even when the new
        /// value equals the old one. The other string properties below follow the same pattern.
        /// </summary>
        public string DmText
        {
            get { return dmText; }
            set
            {
                dmText = value;
                Notify("DmText");
            }
        }

        private string rangeU;

        public string RangeU
        {
            get { return rangeU; }
            set
            {
                rangeU = value;
                Notify("RangeU");
            }
        }

        private string rangeL;

        public string RangeL
        {
            get { return rangeL; }
            set
            {
                rangeL = value;
                Notify("RangeL");
            }
        }


        /// <summary>
        /// Stores into dmVisibility. The name passed to Notify must match the property name
        /// exactly, or WPF bindings will not refresh.
        /// </summary>
        public System.Windows.Visibility DmVisibility
        {
            get { return dmVisibility; }
            set
            {
                dmVisibility = value;
                Notify("DmVisibility");
            }
        }


        public string TimeL
        {
            get { return _timeL; }
            set
            {
                _timeL = value;
                Notify("TimeL");
            }
        }


        public string TimeR
        {
            get { return _timeR; }
            set
            {
                _timeR = value;
                Notify("TimeR");
            }
        }

        /// <summary>
        /// Backing field for the opacity applied to the screen curtain. It is not range-checked
        /// here, so callers must supply a value WPF accepts as an opacity.
        /// </summary>
        private double screenCurtainOpacity;

        public double ScreenCurtainOpacity
        {
            get { return screenCurtainOpacity; }
            set
            {
                screenCurtainOpacity = value;
                Notify("ScreenCurtainOpacity");
            }
        }

        private string channelTooltip;

        public string ChannelTooltip
        {
            get { return channelTooltip; }
            set
            {
                channelTooltip = value;
                Notify("ChannelTooltip");
            }
        }

        private string channelLabelText;

        /// <summary>
        /// Start sets this label to the channel ID. SizeChanged toggles the visibility of the
        /// channelLabel element that displays it.
        /// </summary>
        public string ChannelLabel
        {
            get { return channelLabelText; }
            set
            {
                channelLabelText = value;
                Notify("ChannelLabel");
            }
        }

        #endregion

        #region INotifyPropertyChanged
        /// <summary>
        /// Raises PropertyChanged with the given name when at least one handler is attached; with
        /// no handlers it does nothing.
        /// </summary>
        protected void Notify(string propName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region IComponentInfo

        /// <summary>
        /// ComponentName does more than describe the component: AcquireServices sets it to
        /// "LowerEchogram" for a bottom echogram, and OpenDataSubscriptions checks that value to
        /// choose the bottom-detection query.
        /// </summary>
        protected string ComponentName { get; set; }
        protected string ComponentDescription { get; set; }
        protected int ComponentId { get; set; }

        /// <summary>
        /// The service locator object for this component.
        /// </summary>
        protected IServiceProvider Integrator { get; set; }

        /// <summary>
        /// Helper function to get arbitrary types of services.
        /// </summary>
        /// <typeparam name="T">The type to get.</typeparam>
        /// <returns>The requested service.</returns>
        public T LocateService<T>()
        {
            if (this.Integrator != null)
            {
                return (T)this.Integrator.GetService(typeof(T));
            }

            return default(T);
        }

        string IComponentInfo.Name
        {
            get
            {
                return this.ComponentName;
            }
            set
            {
                this.ComponentName = value;
            }
        }

        int IComponentInfo.Id
        {
            get
            {
                return this.ComponentId;
            }
            set
            {
                this.ComponentId = value;
            }
        }

        string IComponentInfo.Description
        {
            get
            {
                return this.ComponentDescription;
            }
            set
            {
                this.ComponentDescription = value;
            }
        }

        /// <summary>
        /// Exposes enumObjects as the child list; GetChildByName searches this same sequence.
        /// </summary>
        System.Collections.IEnumerable IComponentInfo.Children
        {
            get
            {
                return this.enumObjects;
            }
        }

        /// <summary>
        /// Scans the children in order and skips any that do not implement IComponentInfo. The
        /// first child whose Name matches exactly (case-sensitive) is returned, so with duplicate
        /// names the later ones are never found. Returns null when nothing matches.
        /// </summary>
        object IComponentInfo.GetChildByName(string child)
        {
            foreach (var obj in ((IComponentInfo)this).Children)
            {
                var childInfo = obj as IComponentInfo;
                if (childInfo != null)
                {
                    if (childInfo.Name == child)
                    {
                        return obj;
                    }
                }

            }

            return null;
        }

        #endregion

        #region Configuration

        protected IHierarchicalParameterStg ConfigStg
        {
            get;
            set;
        }

        /// <summary>
        /// Configuration function sets parameter provider interface to component data root.
        /// </summary>
        /// <param name="stg">The root component data directory storage object.</param>
        /// <returns>A value indicating if the configuration was successfully found.</returns>
        public bool LoadConfiguration(IHierarchicalParameterStg stg)
        {
            this.ConfigStg = stg;
            int sonarEchogramValue = this.ConfigStg.GetValue("SonarEchogram", 0); // default to off (0)
            if (sonarEchogramValue == 1)
            {
                this.tooltipFlag.SetValue(173);
                this.sonarEchogram = true;
            }

            return true;
        }

        #endregion

        #region Image Handling

        /// <summary>
        /// Any change to the upward-looking setting redraws the whole view.
        /// </summary>
        private void upwardLooking_ParameterValueChanged(BoolParameter sender, ParameterValueChangedEventArgs<bool> args)
        {
            this.RedrawView();
        }

        private void EchogramView_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }


        /// <summary>
        /// Rebuilds the image source at the new size. A null bitmap or an exception is only logged,
        /// so the caller goes on to redraw with whatever source image1 now holds.
        /// </summary>
        private void CreateBitmap(int width, int height)
        {
            try
            {
                image1.Source = this.writableBitmap.CreateBitmap(width, height);
                if (image1.Source == null)
                {
                    MsgLog.LogMaintenanceMessage("EchogramView: CreateBitmap failed.");
                }
            }
            catch (Exception e)
            {
                    MsgLog.LogMaintenanceMessage("EchogramView: exception in CreateBitmap. " + e.Message);
            }
        }

        #endregion

        #region Mouse
        /// <summary>
        /// While a zoom is being drawn (state 2), leaving the control moves to state 3 and closes
        /// the rectangle from (-20,-20) to the exit point.
        /// </summary>
        private void EchogramView_MouseLeave(object sender, MouseEventArgs e)
        {
            if (this.zoomActive == 2)
            {
                this.zoomActive.Set(3);
                Point pt = e.GetPosition(this);
                this.zoomRectangle.SetPosition(-20, -20, pt.X, pt.Y);
                this.zoomRectangle.CreateFinished();
            }

            // A rectangle still being dragged is released. The second argument is false when the
            // pointer is strictly inside the control and true otherwise, so a point on the edge,
            // such as X = 0, counts as outside.
            if (this.zoomRectangle.IsDragged())
            {
                /// Parameter react to mouse leave even if button is down
                Point pt = e.GetPosition(this);
                if (pt.X > 0 && pt.X < this.ActualWidth && pt.Y > 0 && pt.Y < this.ActualHeight)
                {
                    this.zoomRectangle.DragLost(pt,false);
                }
                else
                {
                    this.zoomRectangle.DragLost(pt, true);
                }
            }

        }

        /// <summary>
        /// Releasing the button completes a rectangle being drawn and always ends a drag with the
        /// outside flag set to true.
        /// </summary>
        private void EchogramView_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (this.zoomActive == 2)
            {
                this.zoomRectangle.CreateFinished();
            }
            if (this.zoomRectangle.IsDragged())
            {
                Point pt = e.GetPosition(this);
                this.zoomRectangle.DragLost(pt, true);
            }

        }

        /// <summary>
        /// Only the armed state (1) reacts: it moves to state 2 and starts a one-pixel rectangle at
        /// the click. For example, a click at (100,50) gives (100,50)-(101,51), which MouseUp or
        /// MouseLeave then finishes.
        /// </summary>
        private void EchogramView_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (this.zoomActive == 1)
            {
                this.zoomActive.Set(2);
                Point pt = e.GetPosition(this);
                this.zoomRectangle.SetPosition(pt.X, pt.Y, pt.X + 1, pt.Y + 1);
            }
        }
        #endregion



        /// <summary>
        /// The bitmap height excludes TOPMARGIN, and both sizes are truncated to int. The ping
        /// column is cleared on every resize. The bitmap is rebuilt only when both dimensions are
        /// positive, so a control no taller than TOPMARGIN keeps its old bitmap, although the grid
        /// widths below are still updated.
        /// </summary>
        private void EchogramView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            int res = 0;

            int width = (int)e.NewSize.Width;
            int height = (int)(e.NewSize.Height - TOPMARGIN);

            this.pingColumn = null;

            if (width > 0 && height > 0)
            {
                this.ResizeBitmap(res, width, height);
            }

            // The grid is 60 less than the control width, clamped at 0; a 50-wide control gives 0,
            // not -10.
            this.dmGrid.Width = System.Math.Max(0,this.ActualWidth - 60);
            this.dmGs.Width = this.dmGrid.Width;

            // The channel label shows only when the height is strictly above 200: 200 collapses it
            // and 201 shows it. This is checked only when the height actually changed.
            if (e.HeightChanged)
            {
                if (e.NewSize.Height > 200)
                {
                    this.channelLabel.Visibility = Visibility.Visible;
                }
                else
                {
                    this.channelLabel.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// The order matters here: the new bitmap must exist before RedrawView draws into it.
        /// Vertical lines are then re-placed from their stored depths, and each line stays visible
        /// only if its pixel lies above ActualHeight. The res argument is just reused as the out
        /// slot of Depth2Pixel.
        /// </summary>
        private void ResizeBitmap(int res, int width, int height)
        {

            this.CreateBitmap(width, height);
            this.RedrawView();

            foreach (VerticalLine vl in this.verticalLines)
            {
                double p = this.Depth2Pixel(vl.GetDepth(), 0, 0, out res);
                vl.SetDepth(vl.GetDepth(), p, (p < ActualHeight), false);
                vl.Resize(this.ActualWidth);
            }

            // Ping compression and the per-pixel intervals use ActualWidth rather than the width
            // argument.
            this.SetPingCompression();

            // Time per pixel is FTSECOND × timeSpan divided by the width, truncated to ulong. For
            // example, a 600 s span on a 1200-pixel view gives FTSECOND / 2 per pixel. Distance
            // per pixel is the distance span divided the same way, without truncation.
            this._timeInterval = (ulong)((ulong)((long)FTSECOND * (int)this.timeSpan) / this.ActualWidth);
            this._distanceInterval = this.distanceSpan / this.ActualWidth;

            // Forces a full garbage collection after the old bitmap has been replaced.
            GC.Collect();

        }

        #region IProcessedDataSubscriber

        /// <summary>
        /// Client whose OnNewCalculateStart event this view listens to.
        /// </summary>
        private IntegrationControlClient _integrationClient = null;

        public IntegrationControlClient IntegrationClient
        {

            // Write-only property. The setter unhooks the handler from the previous client before
            // storing the new one, so swapping clients never leaves two handlers attached.
            // Assigning null simply detaches.
            set
            {
                if (this._integrationClient != null)
                {
                    this._integrationClient.OnNewCalculateStart -= this._integrationClient_OnNewCalculateStart;
                }

                this._integrationClient = value;

                if (this._integrationClient != null)
                {
                    this._integrationClient.OnNewCalculateStart += this._integrationClient_OnNewCalculateStart;
                }
            }
        }



        /// <summary>
        /// Returns 0 while pingData is empty. Otherwise it returns the time of the entry at
        /// currentPingNumber, which must be a valid index into pingData.
        /// </summary>
        internal ulong LastPingTime
        {
            get
            {
                if (pingData.Count == 0) return 0;
                return pingData[currentPingNumber].PingTime;
            }
        }

        #endregion

        #region IComponentRunControl
        /// <summary>
        /// Does nothing until both a channel ID and a processing manager exist. A cookie of 0 means
        /// "not open", so calling this again only retries the subscriptions that failed. Numbers
        /// are formatted with the invariant culture so the query always uses '.' as the decimal
        /// point.
        /// </summary>
        private void OpenDataSubscriptions()
        {
            if (this.channelWindow.ChannelId != null && this.processingMgr != null)
            {
                IFormatProvider culture = CultureInfo.InvariantCulture;

                if (this.echoCookie == 0) // only if not already open
                {
                    // The scatter type is kept in scatterSubscription and also written into the
                    // query.
                    this.scatterSubscription = SetScatterType((string)this.selectedTVG, false);

                    string bottomTVGstring = (string)this.bottomTVG;
                    // The parameter value "User" is sent to the processing side as "UserTVG"; all
                    // other values pass through unchanged.
                    if (bottomTVGstring == "User")
                    {
                        bottomTVGstring = "UserTVG";
                    }

                    // The query is comma-separated Key=Value pairs. For example, range 50 and
                    // range start 0 give "Range=50.00,…,RangeStart=0.00"; bottom gain uses no
                    // decimals and the TVG function uses one.
                    string query = "Echogram,ChannelID=" + this.channelWindow.ChannelId + ","
                        + "Range=" + ((double)this.range).ToString("F2", culture) +
                        ",PixelCount=" + DATARESOLUTION +
                        ",ScatterType=" + this.scatterSubscription +
                        ",RangeStart=" + ((double)this.rangeStart).ToString("F2", culture) +
                        "," + GetPingFilterStateString((string)this.ping2PingFilter) +
                        ",BottomGain=" + ((double)this.bottomGain).ToString("F0", culture) +
                        ",CompressionType=" + (string)this.echogramCompression + ",ExpansionType=" + (string)this.echogramExpansion +
                        ",TVGBottomType=" + bottomTVGstring +
                        ",TVGFunction=" + ((double)this.userTVG).ToString("F1",culture);
                    if ((string)this.echogramType == "Bottom")
                    {
                        query += ",EchogramType=Bottom";
                    }
                    try
                    {
                        // The cookie is written back by reference; a zero after the call means the
                        // subscription was refused without an exception.
                        this.processingMgr.OpenSubscription(query, this, ref this.echoCookie);

                        if (this.echoCookie == 0) // not opened for some reason
                        {
                            MsgLog.LogDebugMessage("EchogramView failed to subscribe to " + query);
                        }
                    }
                    catch (COMException)
                    {
                        MsgLog.LogMaintenanceMessage("EchogramView failed to subcribe on " + query);
                        // Only the echogram subscription raises a system alarm on a COM failure,
                        // because without it the view stays empty.
                        MsgLog.LogSystemAlarmMessageByID("AJH1", "View failed to subscribe on echogram and will be empty.", "");
                    }
                }

                if (this.bottomCookie == 0) // only if not already open
                {
                    string query = "Bottomdetection,ChannelID=" + this.channelWindow.ChannelId;
                    try
                    {
                        // The lower echogram sends only the channel ID, while other views add
                        // detector limits and backstep.
                        if (this.ComponentName != "LowerEchogram")
                        {
                            double upperBottomDetectorLimit = (double)this.upperBottomDetectorLimit;
                            double lowerBottomDetectorLimit = (double)this.lowerBottomDetectorLimit;

                            // With the detector off, both limits are sent as 0. For example,
                            // limits of 5 and 500 become
                            // "UpperDetectorLimit=0.00,LowerDetectorLimit=0.00".
                            if ((int)this.bottomDetectorActive == 0) // detector is off
                            {
                                upperBottomDetectorLimit = 0.0;
                                lowerBottomDetectorLimit = 0.0;
                            }
                            query += ",UpperDetectorLimit=" + upperBottomDetectorLimit.ToString("F2", culture) +
                                ",LowerDetectorLimit=" + lowerBottomDetectorLimit.ToString("F2", culture) +
                                ",BottomBackstep=" + ((double)this.bottomBackstep).ToString("F1", culture);
                        }

                        this.processingMgr.OpenSubscription(query, this, ref this.bottomCookie);

                        if (this.bottomCookie == 0) // not opened for some reason
                        {
                            MsgLog.LogDebugMessage("EchogramView failed to subscribe to " + query);
                        }
                    }
                    catch (COMException)
                    {
                        MsgLog.LogMaintenanceMessage("EchogramView failed to subcribe on " + query);
                    }
                    catch (ArgumentException)
                    {
                        // In sonar mode an ArgumentException from the bottom subscription is
                        // swallowed silently; otherwise it is logged.
                        if (!this.sonarEchogram)
                        {
                            MsgLog.LogMaintenanceMessage("EchogramView failed to subcribe on " + query);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Opens subscriptions first, then wires tooltips and mouse moves, then builds a new
        /// parameter proxy set. Sonar mode adds only the sample interval. Other modes add pulse,
        /// gain, detector and noise parameters, plus change handlers for the detector limits and
        /// backstep. Always returns true.
        /// </summary>
        bool IComponentRunControl.Start()
        {
            OpenDataSubscriptions();

            // The tooltip show duration is given in milliseconds, so 100000 keeps tooltips up for
            // 100 s.
            ToolTipService.SetShowDuration(this, 100000);
            this.ToolTipOpening += new ToolTipEventHandler(EchogramView_ToolTipOpening);
            this.ToolTipClosing += new ToolTipEventHandler(EchogramView_ToolTipClosing);
            this.MouseMove += new MouseEventHandler(EchogramView_MouseMove);

            this.ChannelLabel = this.channelWindow.ChannelId;

            this.UpdateVerticalLines(true);

            // The per-channel paths are built from the channel ID, so channelWindow must already
            // be set when Start runs.
            this.paramSet = new ParameterProxySet(this.parameterServer);
            this.paramSet.Add(this.longitudeProxy.Initialize("TransceiverMgr/Longitude"));
            this.paramSet.Add(this.latitudeProxy.Initialize("TransceiverMgr/Latitude"));
            string transceiverHardwareChannel = "ProcessingMgr/" + this.channelWindow.ChannelId + "/ChannelProcessingCommon/";
            this.paramSet.Add(this.equivalentBeamAngle.Initialize(transceiverHardwareChannel + "EquivalentBeamAngle"));
            this.paramSet.Add(this.soundVelocity.Initialize("TransceiverMgr/" + this.channelWindow.ChannelId + "/SoundVelocity"));
            this.paramSet.Add(this.transducerDepth.Initialize("TransceiverMgr/" + this.channelWindow.ChannelId + "/TransducerDepth"));
            this.paramSet.Add(this.heave.Initialize("TransceiverMgr/Heave"));
            this.paramSet.Add(this.beamWidthAlong.Initialize("TransceiverMgr/" + this.channelWindow.ChannelId + "/BeamWidthAlongship"));
            this.paramSet.Add(this.beamWidthAthwart.Initialize("TransceiverMgr/" + this.channelWindow.ChannelId + "/BeamWidthAthwartship"));
            this.paramSet.Add(this.channelShort.Initialize("TransceiverMgr/" + this.channelWindow.ChannelId + "/ChannelIdShort"));
            this.paramSet.Add(this.annotationText.Initialize("AnnotationManager/AnnotationText"));
            this.paramSet.Add(this.useUTC.Initialize("WindowManager/BottomBar/UseUTC"));
            this.paramSet.Add(this.distanceSource.Initialize("OwnShip/VesselDistanceSource"));

            if (this.sonarEchogram)
            {
                this.paramSet.Add(this.sampleInterval.Initialize("TransceiverMgr/" + this.channelWindow.ChannelId + "/SampleInterval"));
            }
            else
            {
                this.paramSet.Add(this.pulseLength.Initialize(transceiverHardwareChannel + "PulseLength"));
                this.paramSet.Add(this.absorption.Initialize(transceiverHardwareChannel + "AbsorptionCoefficient"));
                this.paramSet.Add(this.gain.Initialize(transceiverHardwareChannel + "Gain"));
                this.paramSet.Add(this.saCorrection.Initialize(transceiverHardwareChannel + "SaCorrection"));
                this.paramSet.Add(this.power.Initialize(transceiverHardwareChannel + "TransmitPower"));
                this.paramSet.Add(this.frequency.Initialize(transceiverHardwareChannel + "Frequency"));
                this.paramSet.Add(this.directionX.Initialize("TransceiverMgr/" + this.channelWindow.ChannelId + "/DirectionX"));
                this.paramSet.Add(this.tooltipFlag.Initialize("WindowManager/ModeControl/EchogramTooltipFlag"));
                this.paramSet.Add(this.bdLower.Initialize(transceiverHardwareChannel + "LowerDetectorLimit"));
                this.bdLower.ValueChangeEvent+= bdLower_ValueChangeEvent;

                
                this.paramSet.Add(this.bdUpper.Initialize(transceiverHardwareChannel + "UpperDetectorLimit"));
                this.bdUpper.ValueChangeEvent+= BdUpperValueChangeEvent;

                this.paramSet.Add(this.noiseEstimate.Initialize(transceiverHardwareChannel + "NoiseEstimate"));
                this.paramSet.Add(this.equivalentNoise.Initialize(transceiverHardwareChannel + "EquivalentAmbientNoiseEstimate"));
                this.paramSet.Add(this.bdBackstep.Initialize(transceiverHardwareChannel + "BottomBackstep"));
                this.bdBackstep.ValueChangeEvent+= bdBackstep_ValueChangeEvent;
            }
         
            this.distanceSource.ValueChangeEvent += this.distanceSource_ValueChangeEvent;
            this.annotationText.ValueChangeEvent += this.annotationText_ValueChangeEvent;
            this.channelShort.ValueChangeEvent += this.channelShort_ValueChangeEvent;
            // Subscribe is called after every Add so the subscription covers the full proxy set,
            // including the branch-specific ones.
            this.paramSet.Subscribe(serverApplicationPrefix);

            // History registration happens only when the top-level control implements
            // IHistoryStorer; otherwise historyStorer stays null.
            this.historyStorer = this.channelWindow.TopLevelCtrl as IHistoryStorer;

            if (this.historyStorer != null)
            {
                this.historyStorer.AddClient(this);
            }

            // The background layer is started only outside sonar mode.
            if (this.backgroundLayer != null && !this.sonarEchogram)
            {
                ((IComponentRunControl)this.backgroundLayer).Start();
            }

            return true;
        }

        #endregion

        #region IScreenWindow

        /// <summary>
        /// The parameterserver interface obtained from the integrator.
        /// </summary>
        private IParameterServerDN parameterServer;
        /// <summary>
        /// Either the regular processing manager or, failing that, the sonar one, used through its
        /// IProcessedDataPublisher interface for subscriptions.
        /// </summary>
        private IProcessedDataPublisher processingMgr;
        private ISonarProcessingMgr sonarMgr;
        private int lastProcMgrCall;
        private uint lastProcessEcho = 0;

        /// <summary>
        /// Retrieves the required service references used by this class.
        /// </summary>
        /// <param name="integrator">The service locator object.</param>
        /// <returns>A value indicating if the required services were retrieved.</returns>
        public bool AcquireServices(IServiceProvider integrator)
        {
            try
            {
                ISkinManager skinMgr = null;

                this.Integrator = integrator;

                if (this.Integrator != null)
                {
                    if (!MsgLog.IsOk)
                    {
                        MsgLog.Initialize(LocateService<IStatusMessageSink3>());
                    }

                    this.languageManager = this.LocateService<ILanguageManager>();

                    if (this.languageManager != null)
                    {
                        this.languageManager.Advice(this);
                    }

                    skinMgr = this.LocateService<ISkinManager>();
                    if (skinMgr != null)
                    {
                        skinMgr.Advice(this);
                    }

                    this.parameterServer = this.LocateService<IParameterServerDN>();

                    // If no regular processing manager exists, the sonar manager is tried and
                    // sonar mode is turned on. Sonar mode is set even when that second lookup also
                    // returns null.
                    this.processingMgr = this.LocateService<IProcessingManager>() as IProcessedDataPublisher;
                    if (this.processingMgr == null)
                    {
                        this.processingMgr = this.LocateService<ISonarProcessingMgr>() as IProcessedDataPublisher;
                        this.tooltipFlag.SetValue(173);//sonarEchogram
                        this.sonarEchogram = true;
                    }

                    IDataSourceManager sourceMgr = this.LocateService<IDataSourceManager>();
                    if (sourceMgr != null)
                    {
                        sourceMgr.AddDataSourceObserver(this);
                    }

                    this.screenOpacity = new ScreenOpacity(integrator, this);

                    // A range table that is still unset falls back to the surface table in meters.
                    if (this._currentRangeTable == null) // in case of sonar
                    {
                        this._currentRangeTable = RangeSurfaceTableMeter;
                    }

                    object unitPtr = null;
                    IGlobalDisplayCtrl disp = this.LocateService<IGlobalDisplayCtrl>();
                    if (disp != null)
                    {
                        // The palette manager comes from the global display under "Palette". The
                        // current color table is pushed into NotifyPaletteChanged right away, so
                        // the view has colors before any change notification arrives.
                        disp.GetUnitPtr("Palette", out unitPtr);
                        this.paletteManager = unitPtr as IPaletteManager;
                        this.paletteManager.Attach(this);
                        int[] palette;
                        this.paletteManager.GetColorTable(out palette);
                        this.NotifyPaletteChanged(palette);
                        this.depthUnit = new EngineeringUnit("Depth", integrator, "F1");
                        if (this.depthUnit != null)
                        {
                            this.unitChangeSubscription = new SubscriptionDataChanged(this.OnUnitChange);

                            ((ISubscriptionServer)this.depthUnit).Subscribe(this.unitChangeSubscription);

                            // Calls OnUnitChange once directly so that depth texts are formatted
                            // before the first unit change event.
                            this.OnUnitChange(this.depthUnit, new EventSubscriptionArgs("UnitChange", ""));
                        }
                        // The distance unit shares the depth unit's subscription delegate. Meters
                        // are shown with no decimals and any other unit with three.
                        this.distanceUnit = new EngineeringUnit("Distance", integrator, "F1");
                        if (this.distanceUnit != null)
                        {
                            ((ISubscriptionServer)this.distanceUnit).Subscribe(this.unitChangeSubscription);
                            if (this.distanceUnit.Unit == "m")
                            {
                                ((EngineeringUnit)this.distanceUnit).Format = "F0";
                            }
                            else
                            {
                                ((EngineeringUnit)this.distanceUnit).Format = "F3";
                            }
                        }
                    }
                    else
                    {
                        MsgLog.LogDebugMessage("EchogramView failed to connect to GlobalDisplayCtrl");
                    }
                }


                // Runs even when the integrator is null, in which case parameterServer is still
                // null.
                this.paramProv.Initialize(this.parameterServer);

                this.optionManager = this.LocateService<IOptionsManager>();
                if (this.optionManager != null)
                {
                    this.biomassOption = optionManager.RequestOptionState("Biomass");
                    this.optionManager.RegisterOptionProvider(this);
                    this._marketSegment = this.optionManager.MarketSegment;
                }

                // A bottom echogram lets the range start go as low as -100, starts it at -6 with
                // range 10, hides the channel label and disables auto range. The Scientific
                // segment instead disables auto range and locks auto range start.
                if ((string)this.echogramType == "Bottom")
                {
                    this.rangeStart.MinValue = -100;
                    this.rangeStart.Set(-6);
                    this.range.Set(10);
                    this.channelLabel.Visibility = Visibility.Collapsed;
                    this.autoRange.SetAttribute("Enabled", 0);
                }
                else if (this._marketSegment == "Scientific")
                {
                    this.autoRange.SetAttribute("Enabled", 0);
                    this.autoRangeStart.Lock();
                }

                if (this.channelWindow != null)
                {
                    // In echogram we both "observe" and "send information" to the channel window
                    if ((string)this.echogramType == "Bottom")
                    {
                        this.channelWindow.RegisterOverlay(this, 2);
                        this.ComponentName = "LowerEchogram";
                    }
                    else
                    {
                        this.channelWindow.RegisterOverlay(this, 1);
                        this.windowManager = this.LocateService<IWindowManager>();
                    }
                }

                // The skin manager may be null here when there was no integrator.
                this.zoomRectangle.Initialize(this, skinMgr);
                this.zoomRectangle.OnZoomResized += this.zoomRectangle_OnZoomResized;

                // Trawl info is optional. Any failure, including an integrator that is not an
                // IComponentIntegrator2, is logged at debug level and the method continues.
                try
                {
                    object o = null;
                    Guid guid = typeof(IParameterProviderDN).GUID;
                    ((IComponentIntegrator2)integrator).QueryComponentService("FishingGearManager", ref guid, out o);
                    IParameterProviderDN fishingGearMgr = (IParameterProviderDN)o;
                    if (fishingGearMgr != null)
                    {
                        this.trawlInfo = new TrawlInfo(fishingGearMgr, this.parameterServer, this);
                        if (this.trawlInfo != null)
                        {
                            this.trawlInfo.OnNewMainDepth += this.trawlInfo_OnNewMainDepth;
                        }
                    }
                }
                catch (Exception e)
                {
                    MsgLog.LogDebugMessage("Trawl Info not available. " + e.Message);
                }

                this.InitVerticalLines();
                this.CreateBackgroundLayer(); // must be after initializeverticallines
                return true;
            }
            catch (Exception e)
            {
                MsgLog.LogDebugMessage("EchogramView:Exception in AcquireServices " + e.Message);
                return false;
            }
        }


        #endregion

        #region IPersistStateDN

        protected IPersistOverview persistHistoryManager;
        protected IPersistState persistHandler;

        /// <summary>
        /// Delegates to the history manager when one is set, and otherwise returns 0.
        /// </summary>
        public int MarkState(bool mark)
        {
            if (this.persistHistoryManager != null)
            {
                return this.persistHistoryManager.HistoryMark(mark);
            }
            return 0;
        }

        /// <summary>
        /// Ignores the name and returns 0 without touching pVal; SetState likewise ignores its
        /// arguments.
        /// </summary>
        public int GetState(string name, ref string pVal)
        {
            return 0;
        }

        public int SetState(string name, string val)
        {
            return 0;
        }

        /// <summary>
        /// Passes the request to the persist handler. Without one it returns 0 and leaves arrayStr
        /// as it was; SetStateAll and ClearState follow the same rule.
        /// </summary>
        public int GetStateAll(int type, ref string arrayStr)
        {
            if (this.persistHandler != null)
            {
                // get all state from a normal contents 
                return this.persistHandler.GetStateAll(type, out arrayStr);
            }
            return 0;
        }

        public int SetStateAll(int type, string arrayStr)
        {
            if (this.persistHandler != null)
            {
                // restore all state from a normal contents
                return this.persistHandler.SetStateAll(type, arrayStr);
            }
            return 0;
        }

        public int ClearState(int type)
        {
            if (this.persistHandler != null)
            {
                return this.persistHandler.ClearState(type);
            }
            return 0;
        }

        /// <summary>
        /// Fixed root element name for this view's persisted settings.
        /// </summary>
        public string XmlRootName
        {
            get
            {
                return "EchogramSettings";
            }
        }
        #endregion

        /// <summary>
        /// History storer taken from the channel window's top-level control in Start.
        /// </summary>
        IHistoryStorer historyStorer;
    }
}
