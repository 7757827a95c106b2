/*
 * Backs the echogram settings form. Each setting is a parameter proxy bound to a path on the
 * parameter server, and the form binds to boolean, numeric and string properties that mirror those
 * proxies. InitializeParameters binds shared settings to the base ModeControl path and the rest to
 * a path under this channel and view, then hooks one change handler per proxy. An Actual change
 * refreshes the mirrored properties and raises notifications, while a Requested change enables
 * Apply. AcceptChanges stores edits of shared settings as copies for this view only, and
 * applyToAll_Click pushes per-view settings up to the shared path. The paths use the channel and
 * view names read in AcquireServices, so that call has to come before InitializeParameters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Lornevia.CommonAndInterfaces.Interop.EKDefinitions;
using Lornevia.CommonAndInterfaces.ManagedInterfaces;
using Lornevia.CommonAndInterfaces.Utility;
using Lornevia.CommonAndInterfaces.Utility.Logging;
using Lornevia.CommonAndInterfaces.Utility.Parameter.User;
using Lornevia.ScreenManagement.WindowManager.FormBase;


namespace Lornevia.EchoSounderViews.WpfEchogram
{
    /// <summary>
    /// AcquireServices registers this form with the options manager as an IOptionProvider.
    /// VerifyOptionState is the member that reads the availability of optional features into the
    /// three *OptionAvailable properties.
    /// </summary>
    public class EchogramFormViewModel : FormBaseViewModel, IOptionProvider
    {
        /// <summary>
        /// InitializeParameters binds each proxy to one server path. Properties such as TrawlLines
        /// read their proxy directly, while the radio-button groups keep separate bool fields
        /// further down that mirror the proxy values.
        /// </summary>
        private WpfStringParameter selectedTVG = new WpfStringParameter();
        private IntParameterProxy bottomLine = new IntParameterProxy();
        private WpfStringParameter ping2pingFilter = new WpfStringParameter();
        private WpfStringParameter echogramType = new WpfStringParameter();
        private DoubleParameterProxy userTVG = new DoubleParameterProxy();
        private WpfStringParameter bottomTVG = new WpfStringParameter();
        private WpfStringParameter echogramExpansion = new WpfStringParameter();
        private WpfStringParameter echogramCompression = new WpfStringParameter();
        private BoolParameterProxy showTrawl = new BoolParameterProxy();
        private BoolParameterProxy showDepthMarker = new BoolParameterProxy();
        private BoolParameterProxy showBiomass = new BoolParameterProxy();
        private DoubleParameterProxy biomassScale = new DoubleParameterProxy();
        private BoolParameterProxy otherView = new BoolParameterProxy();
        private IntParameterProxy showAnnotation = new IntParameterProxy();
        private BoolParameterProxy showRangeLines = new BoolParameterProxy();
        private IntParameterProxy rangeLineNumber = new IntParameterProxy();
        private IntParameterProxy horizontalAxis = new IntParameterProxy();
        private IntParameterProxy axisLabel = new IntParameterProxy();
        private DoubleParameterProxy distanceSpan = new DoubleParameterProxy();
        private IntParameterProxy timeSpan = new IntParameterProxy();
        private IntParameterProxy pingSpan = new IntParameterProxy();
        private IntParameterProxy advanceSpeed = new IntParameterProxy();
        private IntParameterProxy tickStatus = new IntParameterProxy();
        /// <summary>
        /// Bounds for the user TVG value. Only their own setters change them, so they keep these
        /// defaults unless a caller sets them.
        /// </summary>
        private double userTvgMaximum = 40.0;
        /// <summary>
        /// This field and rangeLineMinimum are replaced from the Minimum and Maximum attributes of
        /// every Actual RangeScaleNumber update. These defaults hold only until the first such
        /// update.
        /// </summary>
        private double rangeLineMaximum = 10.0;
        /// <summary>
        /// Built once, on the first Actual biomass scale update, and never rebuilt. It stays null
        /// until that update arrives.
        /// </summary>
        private List<string> biomassScaleList;
        /// <summary>
        /// The biomass scale as text. Only the BiomassScale setter changes it, and only after the
        /// text parses.
        /// </summary>
        private string biomassScaleStr;
        private double userTvgMinimum = 0.0;
        private double rangeLineMinimum = 0.0;
        /// <summary>
        /// Null when the service provider has no IOptionsManager, or when AcquireServices failed
        /// before fetching it. Every use checks for null.
        /// </summary>
        private IOptionsManager optionManager;
        /// <summary>
        /// The availability flags start true, so each option counts as available until
        /// VerifyOptionState reads the real state.
        /// </summary>
        private bool bottomHardnessOptionAvailable = true;
        private bool biomassOptionAvailable = true;
        private bool fishingGearOptionAvailable = true;
        /// <summary>
        /// Mirror flags for the exclusive radio groups: TVG, bottom line, horizontal axis and axis
        /// label. In each group the setters clear the other members only when one member is set
        /// true.
        /// </summary>
        private bool expInterpolation;
        private bool compressionPeak;
        /// <summary>
        /// Selects which of the two ping variants AxisPing stores. It starts true, so ping mode
        /// means view size until a server value selects ping number.
        /// </summary>
        private bool axisViewSize = true;
        private bool noBottomLine;
        private bool bottomHardnessOn;
        private bool bottomLineOn;
        private bool whiteLineOn;
        private bool noTvg;
        private bool tvg20;
        private bool tvg40Sp;
        private bool tvg40TS;
        private bool tvg40SpTS;
        private bool tvgUser;
        private bool axisTime;
        private bool axisPing;
        private bool axisDistance;
        private bool axisPing2;
        /// <summary>
        /// With 1, Distance is shown as the stored value. With 0, it is shown multiplied by 1852.
        /// The distance defaults below are on the unit 1 scale.
        /// </summary>
        private int distanceUnit = 1;
        private double distance;
        private double distanceMaximum = 10;
        private double distanceMinimum = 0.1;
        private int distanceDecimalPlaces = 1;
        /// <summary>
        /// TimeInterval, TimeMinimum and TimeMaximum are always expressed in this unit, and the
        /// TimeUnit setter rescales them when it changes. The time defaults below are in unit 1 and
        /// hold until the first Actual TimeSpan update.
        /// </summary>
        private int timeUnit = 1;
        private int timeDecimalPlaces;
        private double timeInterval;
        private double timeMaximum = 300;
        private double timeMinimum = 1;
        /// <summary>
        /// Null until SliderAdvanceSpeed first matches one of its steps.
        /// </summary>
        private string sliderAdvanceFigure;
        /// <summary>
        /// Mirror flags for the axis label group. They are exclusive in the same way as the TVG
        /// flags.
        /// </summary>
        private bool labelNone;
        private bool labelTime;
        private bool labelDistance;
        private bool labelAuto;

        /// <summary>
        /// Sets only ScreenOpacity. Unlike the public constructor, it leaves HelpId unset.
        /// </summary>
        protected EchogramFormViewModel(ScreenOpacity screenOpacityStub)
        {
            ScreenOpacity = screenOpacityStub;
        }

        /// <summary>
        /// Only sets the help page name. Services and parameters arrive later through
        /// AcquireServices and InitializeParameters.
        /// </summary>
        public EchogramFormViewModel()
        {
            HelpId = "wes_echogram.html";
        }

        /// <summary>
        /// Expects parameters[1] to be the channel id and parameters[2] the view name, both
        /// strings. A short array or a non-string element throws inside the try; the exception is
        /// logged and swallowed. If the failure happens before the option manager is fetched,
        /// optionManager stays null.
        /// </summary>
        protected override void AcquireServices(IServiceProvider serviceProvider, object[] parameters)
        {
            try {
                channelId = (string)parameters[1];
                viewName = (string)parameters[2];
                optionManager = serviceProvider.GetService(typeof(IOptionsManager)) as IOptionsManager;
                // The form is registered as an option provider only when the service was found.
                if (optionManager != null) {
                    optionManager.RegisterOptionProvider(this);
                }
            }
            catch(Exception exception)
            {
                MsgLog.LogDebugMessage("EchogramForm:Exception reading parameters. " + exception.Message);
            }
            // Called outside the try, so the base class gets its services even when reading the
            // parameters failed.
            base.AcquireServices(serviceProvider, parameters);
        }

        /// <summary>
        /// Writes every changed proxy back. Per-view edits are committed through their own proxy,
        /// and horizontal-axis settings are also copied to the sibling view. Edits to shared
        /// settings are written only under this view's path.
        /// </summary>
        protected override bool AcceptChanges()
        {
            // Runs first so that Distance and TimeInterval, which are held in display units, are
            // converted into the distanceSpan and timeSpan proxies before the scan below reads
            // them.
            UpdateParameters();
            int status = 0;
            // Example: channel Ch1 and view UpperEchogram give
            // WindowManager/ModeControl/Ch1/UpperEchogram/, and otherViewPath below becomes
            // WindowManager/ModeControl/Ch1/LowerEchogram/.
            string viewPath = "WindowManager/ModeControl/" + channelId + "/" + viewName + "/";
            // otherViewPath names the sibling view: the lower view when this is not the lower view,
            // otherwise the upper view. The test is a substring match on the view path, so any
            // view name containing "LowerEchogram" counts as the lower view.
            string otherViewPath = "WindowManager/ModeControl/" + channelId + "/LowerEchogram/";
            if (viewPath.Contains("LowerEchogram"))
            {
                otherViewPath = "WindowManager/ModeControl/" + channelId + "/UpperEchogram/";
            }

            // Only proxies that report a change are written. Unchanged ones are left alone.
            foreach (IParameterProxy p in ParameterSet.Parameters)
            {
                if (p.HasChanged())
                {
                    // Per-view parameters carry channelId in their path because they were bound
                    // under registerPath. Shared parameters were bound under basePath and do not.
                    if (p.Path.Contains(channelId))
                    {
                        // These six horizontal-axis settings are also written to the sibling view,
                        // so both views get the same axis, advance speed, label and spans. The
                        // test is a substring match on the path.
                        if (p.Path.Contains("HorizontalAxis") || p.Path.Contains("AdvanceSpeed") || p.Path.Contains("AxisLabel") || p.Path.Contains("DistanceSpan") || p.Path.Contains("TimeSpan") || p.Path.Contains("PingSpan"))
                        {
                            string sName = GetParameterName(p);
                            // The sibling gets the same value this proxy holds, written before
                            // AcceptChanges commits it to this view.
                            ParameterServer.SetParameterNC_r(otherViewPath + sName, GetParameterValue(p), ref status);
                        }

                        p.AcceptChanges();
                    }
                    else
                    {
                        // Shared settings such as ScatterType or TVGFunction are not changed
                        // globally by Apply. The edited value is written under this view's path
                        // with the same name, and RejectChanges is then called on the shared proxy
                        // instead of AcceptChanges.
                        string sName = GetParameterName(p);
                        if (ParameterServer != null)
                        {
                            object value = GetParameterValue(p);
                            // A null value means the proxy is none of the four typed kinds that
                            // GetParameterValue handles. Such a parameter is neither written nor
                            // rejected.
                            if (value != null)
                            {
                                ParameterServer.SetParameterNC_r(viewPath + sName, value, ref status);
                                p.RejectChanges();
                            }
                        }
                    }
                }
            }

            // The return value comes from base.AcceptChanges.
            return base.AcceptChanges();
        }

        /// <summary>
        /// Boxes the current value by testing the string, int, bool and double proxy interfaces in
        /// that order; the first match wins. Any other proxy type gives null, which both callers
        /// treat as nothing to write.
        /// </summary>
        private object GetParameterValue(IParameterProxy p)
        {
            object ret = null;

            if (p is IStringParameterProxy)
            {
                ret = ((IStringParameterProxy)p).GetValue();
            }
            else if (p is IIntParameterProxy)
            {
                ret = ((IIntParameterProxy)p).GetValue();
            }
            else if (p is IBoolParameterProxy)
            {
                ret = ((IBoolParameterProxy)p).GetValue();
            }
            else if (p is IDoubleParameterProxy)
            {
                ret = ((IDoubleParameterProxy)p).GetValue();
            }

            return ret;
        }


        /// <summary>
        /// Copies the display-unit values into the proxies that get written. Example with
        /// DistanceUnit 0: a shown Distance of 926 stores 926 / 1852 = 0.5. With any other unit the
        /// value is stored as shown.
        /// </summary>
        private void UpdateParameters()
        {
            if (DistanceUnit == 0)
            {
                distanceSpan.SetValue(Distance / 1852.0);
            }
            else
            {
                distanceSpan.SetValue(Distance);
            }
            // The stored time span is whole seconds: hours and minutes are rounded to the nearest
            // second, seconds are truncated. Unit 2 is hours (1.5 h gives 5400 s), unit 1 is
            // minutes (2.5 min gives 150 s), and anything else is treated as seconds.
            if (TimeUnit == 2)
            {
                timeSpan.SetValue((int)Math.Round(TimeInterval * 3600.0));
            }
            else if (TimeUnit == 1)
            {
                timeSpan.SetValue((int)Math.Round(TimeInterval * 60.0));
            }
            else
            {
                timeSpan.SetValue((int)TimeInterval);
            }
        }


        /// <summary>
        /// Binds every proxy to its server path, attaches the change handlers, then subscribes.
        /// Five settings sit directly under basePath and are shared: scatter type, ping filter, TVG
        /// function, bottom TVG and expansion. The rest sit under registerPath, which is unique to
        /// this channel and view. The channelId test in AcceptChanges and applyToAll_Click relies
        /// on this split.
        /// </summary>
        protected override void InitializeParameters()
        {
            string basePath = "WindowManager/ModeControl/";
            string registerPath = "WindowManager/ModeControl/" + channelId + "/" + viewName + "/";
            ParameterSet.Add(selectedTVG.Initialize(basePath + "ScatterType"));
            ParameterSet.Add(bottomLine.Initialize(registerPath + "BottomLine"));
            ParameterSet.Add(ping2pingFilter.Initialize(basePath + "EchogramPingFilterState"));
            ParameterSet.Add(echogramType.Initialize(registerPath + "EchogramType"));
            ParameterSet.Add(userTVG.Initialize(basePath + "TVGFunction"));
            ParameterSet.Add(bottomTVG.Initialize(basePath + "TVGBottomType"));
            ParameterSet.Add(echogramExpansion.Initialize(basePath + "ExpansionType"));
            ParameterSet.Add(echogramCompression.Initialize(registerPath + "CompressionType"));
            ParameterSet.Add(showTrawl.Initialize(registerPath + "TrawlDisplay"));
            ParameterSet.Add(showDepthMarker.Initialize(registerPath + "DepthMarkerEnabled"));
            ParameterSet.Add(showBiomass.Initialize(registerPath + "BiomassDisplay"));
            ParameterSet.Add(biomassScale.Initialize(registerPath + "BiomassScaleFactor"));
            ParameterSet.Add(otherView.Initialize(registerPath + "OtherViewDisplay"));
            ParameterSet.Add(showAnnotation.Initialize(registerPath + "AnnotationDisplay"));
            ParameterSet.Add(showRangeLines.Initialize(registerPath + "RangeScaleActive"));
            ParameterSet.Add(rangeLineNumber.Initialize(registerPath + "RangeScaleNumber"));
            ParameterSet.Add(horizontalAxis.Initialize(registerPath + "HorizontalAxis"));
            ParameterSet.Add(axisLabel.Initialize(registerPath + "AxisLabel"));
            ParameterSet.Add(distanceSpan.Initialize(registerPath + "DistanceSpan"));
            ParameterSet.Add(timeSpan.Initialize(registerPath + "TimeSpan"));
            ParameterSet.Add(pingSpan.Initialize(registerPath + "PingSpan"));
            ParameterSet.Add(advanceSpeed.Initialize(registerPath + "AdvanceSpeed"));
            ParameterSet.Add(tickStatus.Initialize(registerPath + "TickStatus"));
            // Every handler tells Actual changes from Requested ones. Actual changes refresh the
            // mirrored properties, and Requested changes enable Apply.
            selectedTVG.ValueChangeEvent += new WpfStringParameter.ValueChangeEventHandler(selectedTVG_ValueChangeEvent);
            bottomLine.ValueChangeEvent += new IntParameterProxy.ValueChangeEventHandler(bottomLine_ValueChangeEvent);
            ping2pingFilter.ValueChangeEvent += new WpfStringParameter.ValueChangeEventHandler(ping2pingFilter_ValueChangeEvent);
            echogramType.ValueChangeEvent += new WpfStringParameter.ValueChangeEventHandler(echogramType_ValueChangeEvent);
            userTVG.ValueChangeEvent += new DoubleParameterProxy.ValueChangeEventHandler(userTVG_ValueChangeEvent);
            bottomTVG.ValueChangeEvent += new WpfStringParameter.ValueChangeEventHandler(bottomTVG_ValueChangeEvent);
            echogramExpansion.ValueChangeEvent += new WpfStringParameter.ValueChangeEventHandler(echogramExpansion_ValueChangeEvent);
            echogramCompression.ValueChangeEvent += new WpfStringParameter.ValueChangeEventHandler(echogramCompression_ValueChangeEvent);
            showTrawl.ValueChangeEvent += new BoolParameterProxy.ValueChangeEventHandler(showTrawl_ValueChangeEvent);
            showDepthMarker.ValueChangeEvent += new BoolParameterProxy.ValueChangeEventHandler(showDepthMarker_ValueChangeEvent);
            showBiomass.ValueChangeEvent += new BoolParameterProxy.ValueChangeEventHandler(showBiomass_ValueChangeEvent);
            biomassScale.ValueChangeEvent += new DoubleParameterProxy.ValueChangeEventHandler(biomassScale_ValueChangeEvent);
            otherView.ValueChangeEvent += new BoolParameterProxy.ValueChangeEventHandler(otherView_ValueChangeEvent);
            showAnnotation.ValueChangeEvent += new IntParameterProxy.ValueChangeEventHandler(showAnnotation_ValueChangeEvent);
            showRangeLines.ValueChangeEvent += new BoolParameterProxy.ValueChangeEventHandler(showRangeLines_ValueChangeEvent);
            rangeLineNumber.ValueChangeEvent += new IntParameterProxy.ValueChangeEventHandler(rangeLineNumber_ValueChangeEvent);
            horizontalAxis.ValueChangeEvent += new IntParameterProxy.ValueChangeEventHandler(horizontalAxis_ValueChangeEvent);
            axisLabel.ValueChangeEvent += new IntParameterProxy.ValueChangeEventHandler(axisLabel_ValueChangeEvent);
            distanceSpan.ValueChangeEvent += new DoubleParameterProxy.ValueChangeEventHandler(distanceSpan_ValueChangeEvent);
            timeSpan.ValueChangeEvent += new IntParameterProxy.ValueChangeEventHandler(timeSpan_ValueChangeEvent);
            pingSpan.ValueChangeEvent += new IntParameterProxy.ValueChangeEventHandler(pingSpan_ValueChangeEvent);
            advanceSpeed.ValueChangeEvent += new IntParameterProxy.ValueChangeEventHandler(advanceSpeed_ValueChangeEvent);
            tickStatus.ValueChangeEvent += new IntParameterProxy.ValueChangeEventHandler(tickStatus_ValueChangeEvent);
            // The handlers are attached before subscribing, so any value the subscription delivers
            // already finds them in place. base.InitializeParameters runs last.
            ParameterSet.Subscribe(ServerApplicationPrefix);
            base.InitializeParameters();
        }

        /// <summary>
        /// Re-reads the three optional-feature states from the option manager. Without a manager it
        /// does nothing, and the flags keep their last values, which start true.
        /// </summary>
        public void VerifyOptionState()
        {
            if(optionManager!=null)
            {
                this.BottomHardnessOptionAvailable = optionManager.RequestOptionState("BottomHardness");
                this.BiomassOptionAvailable = optionManager.RequestOptionState("Biomass");
                this.FishingGearOptionAvailable = optionManager.RequestOptionState("FishingGear");
            }
        }

        /// <summary>
        /// On an Actual scatter type, both names of a pair select one TVG flag. That flag's setter
        /// clears the others and writes its own name back: Sv becomes School, Sp becomes Fish, Pr
        /// becomes No, TargetMix becomes SpAndTS, Targets becomes TS and UserTVG becomes User. An
        /// unknown value changes no flag.
        /// </summary>
        private void selectedTVG_ValueChangeEvent(Object sender, WpfStringParameter.ValueChangeEventArgs args)
        {
            if (args.changeType == WpfStringParameter.ChangeType.Actual)
            {
                if ((String)args.parameterValue == "School" || (String)args.parameterValue == "Sv")
                {
                    Tvg20 = true;
                }
                else if ((String)args.parameterValue == "Fish" || (String)args.parameterValue == "Sp")
                {
                    Tvg40Sp = true;
                }
                else if ((String)args.parameterValue == "Pr" || (String)args.parameterValue == "No")
                {
                    NoTvg = true;
                }
                else if ((String)args.parameterValue == "SpAndTS" || (String)args.parameterValue == "TargetMix")
                {
                    Tvg40SpTS = true;
                }
                else if ((String)args.parameterValue == "TS" || (String)args.parameterValue == "Targets")
                {
                    Tvg40TS = true;
                }
                else if ((String)args.parameterValue == "UserTVG" || (String)args.parameterValue == "User")
                {
                    TvgUser = true;
                }
                // Runs after the flag setter has written its name into selectedTVG, and also when
                // no name matched.
                selectedTVG.RejectChanges();
            }
            else
            {
                // Any non-Actual change counts as an edit and enables Apply.
                ApplyIsEnabled = true;
            }
        }

        /// <summary>
        /// The value is a bit mask: 1 is the bottom line, 2 the white line, 4 bottom hardness.
        /// Example: 5 turns on BottomLineOn and BottomHardness. 1 turns on BottomLineOn and also
        /// NoBottomLine, because neither 2 nor 4 is set. Flags are only ever set true here; each
        /// setter clears the other choices.
        /// </summary>
        private void bottomLine_ValueChangeEvent(Object sender, IntParameterProxy.ValueChangeEventArgs args)
        {
            if (args.changeType == IntParameterProxy.ChangeType.Actual)
            {
                // Each of these setters calls SetBottomLine, which rebuilds the mask from the
                // flags and writes it back into bottomLine.
                BottomLineOn = ((int)args.parameterValue & 1) == 1;

                if (((int)args.parameterValue & 2) == 2)
                {
                    WhiteLineOn = true;
                }

                if (((int)args.parameterValue & 4) == 4)
                {
                    BottomHardness = true;
                }

                // Mask 6 covers the white-line and hardness bits, so the no-line choice is
                // selected only when both are clear. A mask with both bits, such as 7, ends with
                // hardness selected, because that setter runs last and clears the white line. The
                // mask is then rewritten as 5.
                if (((int)args.parameterValue & 6) == 0)
                {
                    NoBottomLine = true;
                }

                // The setters above wrote into bottomLine. RejectChanges and clearing
                // ApplyIsEnabled follow, so mirroring an Actual value leaves Apply disabled.
                bottomLine.RejectChanges();
                ApplyIsEnabled = false;
            }
            else
            {
                ApplyIsEnabled = true;
            }
        }

        /// <summary>
        /// The view binds to the ping filter proxy directly through Ping2pingSelection, so only a
        /// Requested change needs handling here, and it enables Apply.
        /// </summary>
        private void ping2pingFilter_ValueChangeEvent(Object sender, WpfStringParameter.ValueChangeEventArgs args)
        {

            if (args.changeType == WpfStringParameter.ChangeType.Requested)
            {
                ApplyIsEnabled = true;
            }

        }

        /// <summary>
        /// Same pattern as the ping filter: the proxy is exposed as EchogramType.
        /// </summary>
        private void echogramType_ValueChangeEvent(Object sender, WpfStringParameter.ValueChangeEventArgs args)
        {
            if (args.changeType == WpfStringParameter.ChangeType.Requested)
            {
                ApplyIsEnabled = true;
            }
        }

        /// <summary>
        /// Updates UserTVG on every change type. Its setter truncates to one decimal and writes the
        /// result back into userTVG.
        /// </summary>
        private void userTVG_ValueChangeEvent(Object sender, DoubleParameterProxy.ValueChangeEventArgs args)
        {
            if (args.changeType == DoubleParameterProxy.ChangeType.Requested)
            {
                ApplyIsEnabled = true;
            }
            UserTVG = (double)args.parameterValue;
        }

        /// <summary>
        /// The proxy is exposed directly through BottomTvgSelection, so only a Requested change
        /// matters here.
        /// </summary>
        private void bottomTVG_ValueChangeEvent(Object sender, WpfStringParameter.ValueChangeEventArgs args)
        {

            if (args.changeType == WpfStringParameter.ChangeType.Requested)
            {
                ApplyIsEnabled = true;
            }

        }

        /// <summary>
        /// ExpInterpolation is refreshed for every change type. Any value other than Interpolation
        /// turns it off, and its setter then writes Copy into the proxy. For an Actual change,
        /// RejectChanges follows that write.
        /// </summary>
        private void echogramExpansion_ValueChangeEvent(Object sender, WpfStringParameter.ValueChangeEventArgs args)
        {
            ExpInterpolation = ((string)args.parameterValue == "Interpolation");
            if (args.changeType == WpfStringParameter.ChangeType.Actual)
            {
                echogramExpansion.RejectChanges();
            }
            else
            {
                ApplyIsEnabled = true;
            }
        }

        /// <summary>
        /// Peak turns CompressionPeak on. Any other value turns it off, and the setter writes Mean
        /// into the proxy.
        /// </summary>
        private void echogramCompression_ValueChangeEvent(Object sender, WpfStringParameter.ValueChangeEventArgs args)
        {
            CompressionPeak = ((string)args.parameterValue == "Peak");
            if (args.changeType == WpfStringParameter.ChangeType.Actual)
            {
                echogramCompression.RejectChanges();
            }
            else
            {
                ApplyIsEnabled = true;
            }
        }

        /// <summary>
        /// TrawlLines reads showTrawl directly, so an Actual change only needs the notification
        /// raised.
        /// </summary>
        private void showTrawl_ValueChangeEvent(Object sender, BoolParameterProxy.ValueChangeEventArgs args)
        {
            if (args.changeType == BoolParameterProxy.ChangeType.Actual)
            {
                Notify("TrawlLines");
            }
            else
            {
                ApplyIsEnabled = true;
            }
        }

        /// <summary>
        /// DepthMarker reads showDepthMarker directly, so a notification is enough here.
        /// </summary>
        private void showDepthMarker_ValueChangeEvent(Object sender, BoolParameterProxy.ValueChangeEventArgs args)
        {
            if (args.changeType == BoolParameterProxy.ChangeType.Actual)
            {
                Notify("DepthMarker");
            }
            else
            {
                ApplyIsEnabled = true;
            }
        }

        /// <summary>
        /// BiomassLine reads showBiomass directly, so a notification is enough here.
        /// </summary>
        private void showBiomass_ValueChangeEvent(Object sender, BoolParameterProxy.ValueChangeEventArgs args)
        {
            if (args.changeType == BoolParameterProxy.ChangeType.Actual)
            {
                Notify("BiomassLine");
            }
            else
            {
                ApplyIsEnabled = true;
            }
        }

        /// <summary>
        /// The first Actual update fills the choices 10, 100 and so on up to 1000000, formatted
        /// with F0 in the invariant culture so that BiomassScale can parse them back. The list is
        /// notified once, when it is built.
        /// </summary>
        private void biomassScale_ValueChangeEvent(Object sender, DoubleParameterProxy.ValueChangeEventArgs args)
        {
            if (args.changeType == DoubleParameterProxy.ChangeType.Actual)
            {
                if (biomassScaleList == null)
                {
                    biomassScaleList = new List<string>();
                    biomassScaleList.Add(Convert.ToDouble(10).ToString("F0", CultureInfo.InvariantCulture));
                    biomassScaleList.Add(Convert.ToDouble(100).ToString("F0", CultureInfo.InvariantCulture));
                    biomassScaleList.Add(Convert.ToDouble(1000).ToString("F0", CultureInfo.InvariantCulture));
                    biomassScaleList.Add(Convert.ToDouble(10000).ToString("F0", CultureInfo.InvariantCulture));
                    biomassScaleList.Add(Convert.ToDouble(100000).ToString("F0", CultureInfo.InvariantCulture));
                    biomassScaleList.Add(Convert.ToDouble(1000000).ToString("F0", CultureInfo.InvariantCulture));
                    Notify("BiomassScaleList");
                }
                // Values below 0.001, zero included, leave the shown scale unchanged.
                if (biomassScale.GetValue() < 0.001)
                {
                    return;
                }
                // F0 rounds to a whole number: 1234.6 shows as 1235. Because that text differs
                // from the cached one, the setter writes 1235 back into biomassScale.
                BiomassScale = biomassScale.GetValue().ToString("F0", CultureInfo.InvariantCulture);
            }
            else
            {
                ApplyIsEnabled = true;
            }
        }

        /// <summary>
        /// OtherView reads the proxy directly, so a notification is enough here.
        /// </summary>
        private void otherView_ValueChangeEvent(Object sender, BoolParameterProxy.ValueChangeEventArgs args)
        {
            if (args.changeType == BoolParameterProxy.ChangeType.Actual)
            {
                Notify("OtherView");
            }
            else
            {
                ApplyIsEnabled = true;
            }
        }

        /// <summary>
        /// AnnotationLines and AnnotationText are both derived from the one mask, so both are
        /// notified.
        /// </summary>
        private void showAnnotation_ValueChangeEvent(Object sender, IntParameterProxy.ValueChangeEventArgs args)
        {
            if (args.changeType == IntParameterProxy.ChangeType.Actual)
            {
                Notify("AnnotationLines");
                Notify("AnnotationText");
            }
            else
            {
                ApplyIsEnabled = true;
            }
        }

        /// <summary>
        /// The server's Minimum and Maximum attributes become the bounds. They are read as int and
        /// stored as double.
        /// </summary>
        private void rangeLineNumber_ValueChangeEvent(Object sender, IntParameterProxy.ValueChangeEventArgs args)
        {
            if (args.changeType == IntParameterProxy.ChangeType.Actual)
            {
                RangeLineMinimum = (int)args.Attributes["Minimum"].Value;
                RangeLineMaximum = (int)args.Attributes["Maximum"].Value;
                Notify("RangeLineNumber");
            }
            else
            {
                ApplyIsEnabled = true;
            }
        }

        /// <summary>
        /// ShowRangeLines reads the proxy directly, so a notification is enough here.
        /// </summary>
        private void showRangeLines_ValueChangeEvent(Object sender, BoolParameterProxy.ValueChangeEventArgs args)
        {
            if (args.changeType == BoolParameterProxy.ChangeType.Actual)
            {
                Notify("ShowRangeLines");
            }
            else
            {
                ApplyIsEnabled = true;
            }
        }

        /// <summary>
        /// axisViewSize and any value outside the named cases take the default branch.
        /// </summary>
        private void horizontalAxis_ValueChangeEvent(Object sender, IntParameterProxy.ValueChangeEventArgs args)
        {

            if (args.changeType == IntParameterProxy.ChangeType.Actual)
            {
                // Ping-number mode also records that view size is off, and view-size mode records
                // that it is on. Both share the AxisPing radio button, which keeps PingSpanEnabled
                // correct.
                enumViewAxis viewaxis = (enumViewAxis)(int)args.parameterValue;
                switch (viewaxis)
                {
                    case enumViewAxis.axisDistance:
                        AxisDistance = true;
                        break;

                    case enumViewAxis.axisTime:
                        AxisTime = true;
                        break;
                    
                    // AxisPing runs while AxisViewSize may still be true, so it can first store
                    // axisViewSize. Setting AxisViewSize false afterwards overwrites that with
                    // axisPingNumber.
                    case enumViewAxis.axisPingNumber:
                        AxisPing = true;
                        AxisViewSize = false;
                        break;
                                    
                    case enumViewAxis.axisDistanceTravelled:
                        AxisPing2 = true;
                        break;

                    case enumViewAxis.axisViewSize:
                    default:
                        AxisPing = true;
                        AxisViewSize = true;
                        break;
                }
            }
            else
            {
                ApplyIsEnabled = true;
            }
        }

        /// <summary>
        /// Copies the server value and its Minimum and Maximum attributes into the display
        /// properties. With DistanceUnit 0 all three are scaled by 1852, so a stored 0.5 shows as
        /// 926.
        /// </summary>
        private void distanceSpan_ValueChangeEvent(Object sender, DoubleParameterProxy.ValueChangeEventArgs args)
        {
            if (args.changeType == DoubleParameterProxy.ChangeType.Actual)
            {
                if (DistanceUnit == 0)
                {
                    DistanceMaximum = 1852.0 * (double)args.Attributes["Maximum"].Value;
                    Distance = 1852.0 * distanceSpan.GetValue();
                    DistanceMinimum = 1852.0 * (double)args.Attributes["Minimum"].Value;
                }
                else
                {
                    DistanceMinimum = (double)args.Attributes["Minimum"].Value;
                    Distance = distanceSpan.GetValue();
                    DistanceMaximum = (double)args.Attributes["Maximum"].Value;
                }
            }
            else
            {
                ApplyIsEnabled = true;
            }
        }

        /// <summary>
        /// Converts the stored whole seconds and their bounds into the current TimeUnit. Unit 0
        /// keeps seconds, unit 2 divides by 3600, and every other unit divides by 60. Example: 5400
        /// shows as 1.5 in unit 2 and as 90 in unit 1.
        /// </summary>
        private void timeSpan_ValueChangeEvent(Object sender, IntParameterProxy.ValueChangeEventArgs args)
        {
            if (args.changeType == IntParameterProxy.ChangeType.Actual)
            {
                if (TimeUnit == 0)
                {
                    TimeMaximum = (int)(args.Attributes["Maximum"].Value);
                    TimeMinimum = (int)(args.Attributes["Minimum"].Value);
                    TimeInterval = timeSpan.GetValue();
                    return;
                }
                if (TimeUnit == 2)
                {
                    TimeMinimum = (int)(args.Attributes["Minimum"].Value) / 3600.0;
                    TimeInterval = timeSpan.GetValue() / 3600.0;
                    TimeMaximum = (int)(args.Attributes["Maximum"].Value) / 3600.0;
                    return;
                }
                TimeMinimum = (int)(args.Attributes["Minimum"].Value) / 60.0;
                TimeInterval = timeSpan.GetValue() / 60.0;
                TimeMaximum = (int)(args.Attributes["Maximum"].Value) / 60.0;
            }
            else
            {
                ApplyIsEnabled = true;
            }
        }

        /// <summary>
        /// PingSpan reads the proxy directly, so a notification is enough here.
        /// </summary>
        private void pingSpan_ValueChangeEvent(Object sender, IntParameterProxy.ValueChangeEventArgs args)
        {

            if (args.changeType == IntParameterProxy.ChangeType.Actual)
            {
                Notify("PingSpan");
            }
            else
            {
                ApplyIsEnabled = true;
            }

        }

        /// <summary>
        /// Passing the stored step through SliderAdvanceSpeed refreshes SliderAdvanceFigure, so
        /// step 2 shows 4, and writes the same step back. The setter raises no notification of its
        /// own, so it is raised here.
        /// </summary>
        private void advanceSpeed_ValueChangeEvent(Object sender, IntParameterProxy.ValueChangeEventArgs args)
        {
            if (args.changeType == IntParameterProxy.ChangeType.Actual)
            {
                SliderAdvanceSpeed = advanceSpeed.GetValue();
                Notify("SliderAdvanceSpeed");
            }
            else
            {
                ApplyIsEnabled = true;
            }
        }

        /// <summary>
        /// NoTick, TimeTick and DistanceTick are all derived from this one value, so each is
        /// notified.
        /// </summary>
        private void tickStatus_ValueChangeEvent(Object sender, IntParameterProxy.ValueChangeEventArgs args)
        {

            if (args.changeType == IntParameterProxy.ChangeType.Actual)
            {
                Notify("NoTick");
                Notify("TimeTick");
                Notify("DistanceTick");
            }
            else
            {
                ApplyIsEnabled = true;
            }

        }

        /// <summary>
        /// enumAxisLabel.Auto and any unrecognised value select LabelAuto.
        /// </summary>
        private void axisLabel_ValueChangeEvent(Object sender, IntParameterProxy.ValueChangeEventArgs args)
        {

            if (args.changeType == IntParameterProxy.ChangeType.Actual)
            {
                enumAxisLabel axislabel = (enumAxisLabel)(int)args.parameterValue;
                switch (axislabel)
                {
                    case enumAxisLabel.Distance:
                        LabelDistance = true;
                        break;

                    case enumAxisLabel.None:
                        LabelNone = true;
                        break;

                    case enumAxisLabel.Time:
                        LabelTime = true;
                        break;

                    default:
                        LabelAuto = true;
                        break;
                }
            }
            else
            {
                ApplyIsEnabled = true;
            }
        }

        /// <summary>
        /// The mirror image of AcceptChanges. Per-view settings, whose paths contain channelId, are
        /// written to the shared basePath under the same name, and shared settings are accepted as
        /// they are. Example: an edited WindowManager/ModeControl/Ch1/UpperEchogram/TimeSpan is
        /// written to WindowManager/ModeControl/TimeSpan.
        /// </summary>
        public void applyToAll_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Moves Distance and TimeInterval into their proxies first, as AcceptChanges does.
                UpdateParameters();
                string basePath = "WindowManager/ModeControl/";
                int status = 0;
                foreach (IParameterProxy p in ParameterSet.Parameters)
                {
                    if (p.HasChanged())
                    {
                        if (p.Path.Contains(channelId) == false)
                        {
                            p.AcceptChanges();
                        }
                        else
                        {
                            string sName = GetParameterName(p);
                            if (ParameterServer != null)
                            {
                                object value = GetParameterValue(p);
                                if (value != null)
                                {
                                    ParameterServer.SetParameterNC_r(basePath + sName, value, ref status);
                                    // A negative status is logged, and the loop continues with the
                                    // next parameter.
                                    if(status<0)
                                    {
                                        MsgLog.LogDebugMessage("EchogramForm failed to set " + sName + " as apply to all");
                                    }
                                }
                                // RejectChanges runs even when the value was null and nothing was
                                // written.
                                p.RejectChanges();
                            }
                        }
                    }
                }
                // Reached only if the loop completes. An exception skips it and is logged below.
                ApplyIsEnabled = false;
            }
            catch (Exception exception)
            {
                MsgLog.LogDebugMessage("EchogramForm: Exception in Apply to all. " + exception.Message);
            }
        }

        /// <summary>
        /// Returns the text after the last slash:
        /// WindowManager/ModeControl/Ch1/UpperEchogram/TimeSpan gives TimeSpan. A path without a
        /// slash gives LastIndexOf -1, so the start is 0 and the whole path comes back.
        /// </summary>
        private static string GetParameterName(IParameterProxy p)
        {
            string path = p.Path;
            int nameStart = path.LastIndexOf("/") + 1;
            return path.Substring(nameStart, path.Length - nameStart);
        }

        internal void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            string content = (string)((RadioButton)sender).Content;
        }

        /// <summary>
        /// The six TVG flags form one exclusive group. Setting one true clears the other five,
        /// whose setters take the false path, which neither cascades nor writes, and then stores
        /// this flag's name in selectedTVG. Setting a flag false only clears it and notifies, so
        /// the group can end with no flag set.
        /// </summary>
        public bool NoTvg
        {
            get
            {
                return noTvg;
            }
            set
            {
                noTvg = value;
                if (value)
                {
                    Tvg20 = false;
                    Tvg40Sp = false;
                    Tvg40TS = false;
                    Tvg40SpTS = false;
                    TvgUser = false;
                    selectedTVG.SetValue("No");
                }
                Notify("NoTvg");
            }
        }

        /// <summary>
        /// Writes School. An incoming Sv also lands here.
        /// </summary>
        public bool Tvg20
        {
            get
            {
                return tvg20;
            }
            set
            {
                tvg20 = value;
                if (value)
                {
                    NoTvg = false;
                    Tvg40Sp = false;
                    Tvg40TS = false;
                    Tvg40SpTS = false;
                    TvgUser = false;
                    selectedTVG.SetValue("School");
                }
                Notify("Tvg20");
            }
        }

        /// <summary>
        /// Writes Fish. An incoming Sp also lands here.
        /// </summary>
        public bool Tvg40Sp
        {
            get
            {
                return tvg40Sp;
            }
            set
            {
                tvg40Sp = value;
                if (value)
                {
                    NoTvg = false;
                    Tvg20 = false;
                    Tvg40TS = false;
                    Tvg40SpTS = false;
                    TvgUser = false;
                    selectedTVG.SetValue("Fish");
                }
                Notify("Tvg40Sp");
            }
        }

        /// <summary>
        /// Writes TS. An incoming Targets also lands here.
        /// </summary>
        public bool Tvg40TS
        {
            get
            {
                return tvg40TS;
            }
            set
            {
                tvg40TS = value;
                if (value)
                {
                    NoTvg = false;
                    Tvg20 = false;
                    Tvg40Sp = false;
                    Tvg40SpTS = false;
                    TvgUser = false;
                    selectedTVG.SetValue("TS");
                }
                Notify("Tvg40TS");
            }
        }

        /// <summary>
        /// Writes SpAndTS. An incoming TargetMix also lands here.
        /// </summary>
        public bool Tvg40SpTS
        {
            get
            {
                return tvg40SpTS;
            }
            set
            {
                tvg40SpTS = value;
                if (value)
                {
                    NoTvg = false;
                    Tvg20 = false;
                    Tvg40Sp = false;
                    Tvg40TS = false;
                    TvgUser = false;
                    selectedTVG.SetValue("SpAndTS");
                }
                Notify("Tvg40SpTS");
            }
        }

        /// <summary>
        /// Writes User. An incoming UserTVG also lands here.
        /// </summary>
        public bool TvgUser
        {
            get
            {
                return tvgUser;
            }
            set
            {
                tvgUser = value;
                if (value)
                {
                    NoTvg = false;
                    Tvg20 = false;
                    Tvg40Sp = false;
                    Tvg40TS = false;
                    Tvg40SpTS = false;
                    selectedTVG.SetValue("User");
                }
                Notify("TvgUser");
            }
        }

        /// <summary>
        /// Clears the white line and hardness, then rewrites the mask, which then holds only the
        /// bottom-line bit, so it is 0 or 1. BottomLineOn is independent of this choice.
        /// </summary>
        public bool NoBottomLine
        {
            get
            {
                return noBottomLine;
            }
            set
            {
                noBottomLine = value;
                if (noBottomLine)
                {
                    WhiteLineOn = false;
                    BottomHardness = false;
                    SetBottomLine();
                }
                Notify("NoBottomLine");
            }
        }

        /// <summary>
        /// Rewrites the mask for false as well as true, because bit 1 is independent of the none,
        /// white line and hardness group.
        /// </summary>
        public bool BottomLineOn
        {
            get
            {
                return bottomLineOn;
            }
            set
            {
                bottomLineOn = value;
                SetBottomLine();
                Notify("BottomLineOn");
            }
        }

        /// <summary>
        /// Rebuilds the mask: the bottom line adds 1, then the white line adds 2, or, only when the
        /// white line is off, hardness adds 4. Example: BottomLineOn with WhiteLineOn gives 3, and
        /// BottomLineOn with BottomHardness gives 5.
        /// </summary>
        private void SetBottomLine()
        {
            int newBottomLine = 0;
            if (BottomLineOn)
            {
                newBottomLine++;
            }
            if (WhiteLineOn)
            {
                newBottomLine += 2;
            }
            else if (BottomHardness)
            {
                newBottomLine += 4;
            }
            bottomLine.SetValue(newBottomLine);
        }

        /// <summary>
        /// Setting it true clears hardness and the no-line choice before rewriting the mask.
        /// Setting it false does not touch the mask.
        /// </summary>
        public bool WhiteLineOn
        {
            get
            {
                return whiteLineOn;
            }
            set
            {
                whiteLineOn = value;
                if (whiteLineOn)
                {
                    BottomHardness = false;
                    NoBottomLine = false;
                    SetBottomLine();
                }
                Notify("WhiteLineOn");
            }
        }

        /// <summary>
        /// Hardness reaches the mask only when WhiteLineOn is false, and setting this true makes
        /// sure of that.
        /// </summary>
        public bool BottomHardness
        {
            get
            {
                return bottomHardnessOn;
            }
            set
            {
                bottomHardnessOn = value;
                if (bottomHardnessOn)
                {
                    WhiteLineOn = false;
                    NoBottomLine = false;
                    SetBottomLine();
                }
                Notify("BottomHardness");
            }
        }

        /// <summary>
        /// Has no local copy: it reads and writes showTrawl directly.
        /// </summary>
        public bool TrawlLines
        {
            get
            {

                return showTrawl.GetValue();

            }
            set
            {
                showTrawl.SetValue(value);
                Notify("TrawlLines");
            }
        }

        /// <summary>
        /// Reads and writes showBiomass directly.
        /// </summary>
        public bool BiomassLine
        {
            get
            {
                return showBiomass.GetValue();

            }
            set
            {
                showBiomass.SetValue(value);
                Notify("BiomassLine");
            }
        }

        /// <summary>
        /// Null until the first Actual biomass scale update builds the list.
        /// </summary>
        public List<string> BiomassScaleList
        {
            get
            {
                return this.biomassScaleList;
            }
        }

        /// <summary>
        /// Parses with the invariant culture. Text that fails to parse is logged and
        /// biomassScaleStr keeps the old text, but the notification is still raised. Setting the
        /// same text again does nothing.
        /// </summary>
        public string BiomassScale
        {
            get
            {
                return biomassScaleStr;

            }
            set
            {
                if (value != biomassScaleStr)
                {
                    try
                    {
                        biomassScale.SetValue(double.Parse(value, CultureInfo.InvariantCulture));
                        biomassScaleStr = value;
                    }
                    catch(Exception exception)
                    {
                        MsgLog.LogDebugMessage(exception.Message);
                    }
                    Notify("BiomassScale");
                }
            }
        }

        /// <summary>
        /// Reads and writes otherView directly.
        /// </summary>
        public bool OtherView
        {
            get
            {
                return otherView.GetValue();

            }
            set
            {
                otherView.SetValue(value);
                Notify("OtherView");
            }
        }

        /// <summary>
        /// Reads and writes showDepthMarker directly.
        /// </summary>
        public bool DepthMarker
        {
            get
            {
                return showDepthMarker.GetValue();

            }
            set
            {
                showDepthMarker.SetValue(value);
                Notify("DepthMarker");
            }
        }

        /// <summary>
        /// Reads and writes showRangeLines directly.
        /// </summary>
        public bool ShowRangeLines
        {
            get
            {
                return showRangeLines.GetValue();

            }
            set
            {
                showRangeLines.SetValue(value);
                Notify("ShowRangeLines");
            }
        }

        /// <summary>
        /// Reads and writes rangeLineNumber directly. The bounds come from the server attributes
        /// through the handler.
        /// </summary>
        public int RangeLineNumber
        {

            get
            {
                return rangeLineNumber.GetValue();

            }
            set
            {
                rangeLineNumber.SetValue(value);
                Notify("RangeLineNumber");
            }
        }

        /// <summary>
        /// Set from the server's Maximum attribute for RangeScaleNumber.
        /// </summary>
        public double RangeLineMaximum
        {
            get
            {
                return rangeLineMaximum;

            }
            set
            {
                rangeLineMaximum = value;
                Notify("RangeLineMaximum");
            }
        }

        /// <summary>
        /// Set from the server's Minimum attribute for RangeScaleNumber.
        /// </summary>
        public double RangeLineMinimum
        {
            get
            {
                return rangeLineMinimum;

            }
            set
            {
                rangeLineMinimum = value;
                Notify("RangeLineMinimum");
            }
        }

        /// <summary>
        /// Reads bit 1 of the annotation mask.
        /// </summary>
        public bool AnnotationText
        {

            get
            {
                return (showAnnotation.GetValue() & 1) == 1;

            }
            set
            {
                //Gets set by both AnnotationLine and AnnotationText
                //Use bitwise
                if (value)
                {
                    // Example: with lines on (2), turning text on stores 1 + 2 = 3, and turning it
                    // off again stores 3 & 2 = 2.
                    showAnnotation.SetValue(1 + (showAnnotation.GetValue() & 2));
                }
                else
                {
                    showAnnotation.SetValue(showAnnotation.GetValue() & 2);
                }
                Notify("AnnotationText");
            }
        }

        /// <summary>
        /// Reads bit 2 of the annotation mask.
        /// </summary>
        public bool AnnotationLines
        {

            get
            {
                return (showAnnotation.GetValue() & 2) == 2;

            }
            set
            {
                //ShowAnnotation = false == 0
                //AnnotationText = true == 1
                //AnnotationLine = true == 2
                //Both = true == 3;
                if (value)
                {
                    // Example: from text only (1), turning lines on stores 2 + 1 = 3, and turning
                    // them off stores 3 & 1 = 1.
                    showAnnotation.SetValue(2 + (showAnnotation.GetValue() & 1));
                }
                else
                {
                    showAnnotation.SetValue(showAnnotation.GetValue() & 1);
                }
                Notify("AnnotationLines");
            }
        }

        /// <summary>
        /// Hands out the proxy itself, so the view binds to and edits it directly.
        /// </summary>
        public WpfStringParameter Ping2pingSelection
        {
            get
            {
                return ping2pingFilter;
            }
        }

        /// <summary>
        /// Hands out the proxy itself, like Ping2pingSelection.
        /// </summary>
        public WpfStringParameter EchogramType
        {
            get
            {
                return echogramType;
            }
        }

        /// <summary>
        /// The setter truncates toward zero to one decimal: 12.37 becomes (int)123.7 = 123 and is
        /// stored as 12.3, and -1.25 is stored as -1.2. The userTVG handler also goes through this
        /// setter, so server values are truncated and written back the same way.
        /// </summary>
        public double UserTVG
        {
            get
            {
                return (userTVG.GetValue());

            }
            set
            {
                userTVG.SetValue((int)(value * 10) / 10.0);
                Notify("UserTVG");

            }
        }

        /// <summary>
        /// A bound for the user TVG value. Only this setter changes it.
        /// </summary>
        public double UserTvgMaximum
        {
            get
            {
                return userTvgMaximum;
            }
            set
            {
                userTvgMaximum = value;
                Notify("UserTvgMaximum");
            }
        }

        public double UserTvgMinimum
        {
            get
            {
                return userTvgMinimum;
            }
            set
            {
                userTvgMinimum = value;
                Notify("UserTvgMinimum");
            }
        }

        /// <summary>
        /// Hands out the proxy itself. Only Requested changes to it are handled, and they enable
        /// Apply.
        /// </summary>
        public WpfStringParameter BottomTvgSelection
        {
            get
            {
                return bottomTVG;
            }
        }

        /// <summary>
        /// Writes Interpolation when true and Copy when false, so the proxy always gets one of the
        /// two names.
        /// </summary>
        public bool ExpInterpolation
        {
            get
            {
                return expInterpolation;
            }
            set
            {
                expInterpolation = value;
                if (value)
                {
                    echogramExpansion.SetValue("Interpolation");
                }
                else
                {
                    echogramExpansion.SetValue("Copy");
                }
                Notify("ExpInterpolation");
            }
        }

        /// <summary>
        /// Writes Peak when true and Mean when false.
        /// </summary>
        public bool CompressionPeak
        {
            get
            {
                return compressionPeak;
            }
            set
            {
                compressionPeak = value;
                if (value)
                {
                    echogramCompression.SetValue("Peak");
                }
                else
                {
                    echogramCompression.SetValue("Mean");
                }
                Notify("CompressionPeak");
            }
        }

        /// <summary>
        /// AxisTime, AxisPing, AxisDistance and AxisPing2 form one exclusive group. Setting one
        /// true clears the other three and stores its enumViewAxis value in horizontalAxis. Setting
        /// one false only clears it and notifies.
        /// </summary>
        public bool AxisTime
        {

            get
            {
                return axisTime;
            }
            set
            {
                axisTime = value;
                if (value)
                {
                    AxisPing = false;
                    AxisDistance = false;
                    AxisPing2 = false;
                    horizontalAxis.SetValue((int)enumViewAxis.axisTime);

                }
                Notify("AxisTime");
            }
        }

        public bool AxisPing
        {

            get
            {
                return axisPing;
            }
            set
            {
                axisPing = value;
                if (value)
                {
                    AxisTime = false;
                    AxisDistance = false;
                    AxisPing2 = false;
                    // Ping mode has two variants. The stored axis depends on AxisViewSize, and
                    // ping span can be edited only in ping-number mode.
                    if (AxisViewSize == true)
                    {
                        horizontalAxis.SetValue((int)enumViewAxis.axisViewSize);
                    }
                    else
                    {
                        horizontalAxis.SetValue((int)enumViewAxis.axisPingNumber);
                    }
                }
                Notify("AxisPing");
                Notify("PingSpanEnabled");
            }
        }

        public bool AxisDistance
        {

            get
            {
                return axisDistance;
            }
            set
            {
                axisDistance = value;
                
                if (value)
                {
                    AxisTime = false;
                    AxisPing = false;
                    AxisPing2 = false;
                    horizontalAxis.SetValue((int)enumViewAxis.axisDistance);
                }
                Notify("AxisDistance");
            }
        }

        /// <summary>
        /// Stores axisDistanceTravelled, not a ping value.
        /// </summary>
        public bool AxisPing2
        {

            get
            {
                return axisPing2;
            }
            set
            {
                axisPing2 = value;

                if (value)
                {
                    AxisTime = false;
                    AxisPing = false;
                    AxisDistance = false;
                    horizontalAxis.SetValue((int)enumViewAxis.axisDistanceTravelled);
                }
                Notify("AxisPing2");
            }
        }

        /// <summary>
        /// Writes horizontalAxis for both true and false, whichever axis flag is set. It also
        /// notifies PingSpanEnabled, which depends on it.
        /// </summary>
        public bool AxisViewSize
        {

            get
            {
                return axisViewSize;
            }
            set
            {
                axisViewSize = value;
                if (value)
                {
                    horizontalAxis.SetValue((int)enumViewAxis.axisViewSize);
                }
                else
                {
                    horizontalAxis.SetValue((int)enumViewAxis.axisPingNumber);
                }
                Notify("AxisViewSize");
                Notify("PingSpanEnabled");
            }
        }

        /// <summary>
        /// Held in the display unit chosen by DistanceUnit. UpdateParameters converts it into
        /// distanceSpan only when changes are applied.
        /// </summary>
        public double Distance
        {

            get
            {
                return distance;
            }
            set
            {
                distance = value;
                Notify("Distance");
            }
        }

        public double DistanceMaximum
        {

            get
            {
                return distanceMaximum;
            }
            set
            {
                distanceMaximum = value;
                Notify("DistanceMaximum");
            }
        }

        public double DistanceMinimum
        {

            get
            {
                return distanceMinimum;
            }
            set
            {
                distanceMinimum = value;
                Notify("DistanceMinimum");
            }
        }

        /// <summary>
        /// Rescales the shown distance and its bounds by 1852 when the unit changes: switching to 1
        /// divides, and switching to any other value multiplies. Example: 926 in unit 0 becomes 0.5
        /// in unit 1. The maximum grows before Distance and the minimum shrinks before it, so
        /// Distance stays between the bounds at each step. Setting the current unit again does
        /// nothing.
        /// </summary>
        public int DistanceUnit
        {
            get
            {
                return distanceUnit;
            }
            set
            {
                if (distanceUnit != value)
                {
                    if (value == 1)
                    {
                        DistanceDecimalPlaces = 1;
                        DistanceMinimum /= 1852.0;
                        Distance /= 1852.0;
                        DistanceMaximum /= 1852.0;
                    }
                    else
                    {
                        DistanceDecimalPlaces = 0;
                        DistanceMaximum *= 1852.0;
                        Distance *= 1852.0;
                        DistanceMinimum *= 1852.0;
                    }
                    distanceUnit = value;
                }

            }
        }

        /// <summary>
        /// 1 for unit 1 and 0 otherwise, as set by DistanceUnit.
        /// </summary>
        public int DistanceDecimalPlaces
        {
            get
            {
                return distanceDecimalPlaces;
            }
            set
            {
                distanceDecimalPlaces = value;
                Notify("DistanceDecimalPlaces");
            }
        }

        /// <summary>
        /// Held in the unit chosen by TimeUnit. UpdateParameters turns it into whole seconds for
        /// timeSpan.
        /// </summary>
        public double TimeInterval
        {

            get
            {
                return timeInterval;
            }
            set
            {
                timeInterval = value;
                Notify("TimeInterval");
            }
        }

        /// <summary>
        /// 1 for hours and 0 for minutes or seconds, as set by TimeUnit.
        /// </summary>
        public int TimeDecimalPlaces
        {
            get
            {
                return timeDecimalPlaces;
            }
            set
            {
                timeDecimalPlaces = value;
                Notify("TimeDecimalPlaces");
            }
        }

        public double TimeMaximum
        {

            get
            {
                return timeMaximum;
            }
            set
            {
                timeMaximum = value;
                Notify("TimeMaximum");
            }
        }

        public double TimeMinimum
        {

            get
            {
                return timeMinimum;
            }
            set
            {
                timeMinimum = value;
                Notify("TimeMinimum");
            }
        }

        /// <summary>
        /// Rescales the interval and its bounds between seconds (0), minutes (1) and hours (2),
        /// using 60 or 3600. Example: minutes to hours turns 90 into 1.5 and 300 into 5. The
        /// maximum grows before the interval when multiplying, and the minimum shrinks first when
        /// dividing, so the interval stays between the bounds. Any other value is stored without
        /// rescaling.
        /// </summary>
        public int TimeUnit
        {
            get
            {
                return timeUnit;
            }
            set
            {
                if (value != timeUnit)
                {
                    if (timeUnit == 1)
                    {
                        if (value == 2)
                        {
                            TimeDecimalPlaces = 1;
                            TimeMinimum /= 60.0;
                            TimeInterval /= 60.0;
                            TimeMaximum /= 60.0;
                        }
                        else if (value == 0)
                        {
                            TimeDecimalPlaces = 0;
                            TimeMaximum *= 60.0;
                            TimeInterval *= 60.0;
                            TimeMinimum *= 60.0;
                        }
                    }
                    if (timeUnit == 2)
                    {
                        if (value == 1)
                        {
                            TimeDecimalPlaces = 0;
                            TimeMaximum *= 60.0;
                            TimeInterval *= 60.0;
                            TimeMinimum *= 60.0;
                        }
                        else if (value == 0)
                        {
                            TimeDecimalPlaces = 0;
                            TimeMaximum *= 3600.0;
                            TimeInterval *= 3600.0;
                            TimeMinimum *= 3600.0;
                        }
                    }
                    if (timeUnit == 0)
                    {
                        if (value == 1)
                        {
                            TimeDecimalPlaces = 0;
                            TimeMinimum /= 60.0;
                            TimeInterval /= 60.0;
                            TimeMaximum /= 60.0;
                        }
                        else if (value == 2)
                        {
                            TimeDecimalPlaces = 1;
                            TimeMinimum /= 3600.0;
                            TimeInterval /= 3600.0;
                            TimeMaximum /= 3600.0;
                        }
                    }
                    timeUnit = value;
                }
            }
        }

        /// <summary>
        /// Writes and notifies only on a real change, so setting the current value again does
        /// neither.
        /// </summary>
        public int PingSpan
        {

            get
            {
                return pingSpan.GetValue();
            }
            set
            {
                if (value != pingSpan.GetValue())
                {
                    pingSpan.SetValue(value);
                    Notify("PingSpan");
                }
            }
        }

        /// <summary>
        /// Snaps to the step within 0.1 of the value, from -3 to 3, and sets the figure to 2 raised
        /// to that step. Example: 0.95 stores 1 and shows 2. A value near no step, such as 0.5 or
        /// 4, stores nothing and leaves the figure unchanged.
        /// </summary>
        public double SliderAdvanceSpeed
        {

            get
            {
                return advanceSpeed.GetValue();
            }
            set
            {
                if (Math.Abs(value) < .1)
                {
                    advanceSpeed.SetValue(0);
                    SliderAdvanceFigure = "1";
                }
                else if(Math.Abs(value-1.0) < .1)
                {
                    advanceSpeed.SetValue(1);
                    SliderAdvanceFigure = "2";
                }
                else if (Math.Abs(value - 2.0) < .1)
                {
                    advanceSpeed.SetValue(2);
                    SliderAdvanceFigure = "4";
                }
                else if (Math.Abs(value - 3.0) < .1)
                {
                    advanceSpeed.SetValue(3);
                    SliderAdvanceFigure = "8";
                }
                else if (Math.Abs(value + 1.0) < .1)
                {
                    advanceSpeed.SetValue(-1);
                    SliderAdvanceFigure = "1/2";
                }
                else if (Math.Abs(value + 2.0) < .1)
                {
                    advanceSpeed.SetValue(-2);
                    SliderAdvanceFigure = "1/4";
                }
                else if (Math.Abs(value + 3.0) < .1)
                {
                    advanceSpeed.SetValue(-3);
                    SliderAdvanceFigure = "1/8";
                } 
            }
        }

        /// <summary>
        /// Text for the current speed step, from 1/8 to 8.
        /// </summary>
        public string SliderAdvanceFigure
        {

            get
            {
                return sliderAdvanceFigure;
            }
            set
            {
                sliderAdvanceFigure = value;
                Notify("SliderAdvanceFigure");
            }
        }

        /// <summary>
        /// True only in ping-number mode, meaning AxisPing with AxisViewSize off. It has no setter,
        /// so AxisPing and AxisViewSize raise its notification.
        /// </summary>
        public bool PingSpanEnabled
        {
            get
            {
                return (AxisPing && !AxisViewSize);
            }
        }

        /// <summary>
        /// LabelNone, LabelTime, LabelDistance and LabelAuto form one exclusive group. Setting one
        /// true clears the others and stores its enumAxisLabel value in axisLabel. Setting one
        /// false only clears it and notifies.
        /// </summary>
        public bool LabelNone
        {

            get
            {
                return labelNone;
            }
            set
            {
                labelNone = value;
                if (value)
                {
                    LabelTime = false;
                    LabelDistance = false;
                    LabelAuto = false;
                    axisLabel.SetValue((int)enumAxisLabel.None);
                }
                Notify("LabelNone");
            }
        }

        public bool LabelTime
        {
            get
            {
                return labelTime;
            }
            set
            {
                labelTime = value;
                if (value)
                {
                    LabelNone = false;
                    LabelDistance = false;
                    LabelAuto = false;
                    axisLabel.SetValue((int)enumAxisLabel.Time);
                }
                Notify("LabelTime");
            }
        }

        public bool LabelDistance
        {

            get
            {
                return labelDistance;
            }
            set
            {
                labelDistance = value;
                if (value)
                {
                    LabelNone = false;
                    LabelTime = false;
                    LabelAuto = false;
                    axisLabel.SetValue((int)enumAxisLabel.Distance);
                }
                Notify("LabelDistance");
            }
        }

        public bool LabelAuto
        {
            get
            {
                return labelAuto;
            }
            set
            {
                labelAuto = value;
                if (value)
                {
                    LabelNone = false;
                    LabelTime = false;
                    LabelDistance = false;
                    axisLabel.SetValue((int)enumAxisLabel.Auto);
                }
                Notify("LabelAuto");
            }
        }


        /// <summary>
        /// The three tick properties are derived from tickStatus, so exclusivity comes from that
        /// single value. Setting one true stores its value, and the false assignments to the other
        /// two only raise their notifications. Setting one false leaves tickStatus unchanged.
        /// </summary>
        public bool NoTick
        {
            get
            {
                return ((int)enumTickStatus.None == tickStatus.GetValue());

            }
            set
            {
                if(value)
                {
                    tickStatus.SetValue((int)enumTickStatus.None);
                    TimeTick = false;
                    DistanceTick = false;
                }
                Notify("NoTick");
            }
        }

        /// <summary>
        /// True only while tickStatus holds enumTickStatus.Time.
        /// </summary>
        public bool TimeTick
        {
            get
            {
                return ((int)enumTickStatus.Time == tickStatus.GetValue());

            }
            set
            {
                if(value)
                {
                    tickStatus.SetValue((int)enumTickStatus.Time);
                    NoTick = false;
                    DistanceTick = false;
                }
                Notify("TimeTick");
            }
        }

        /// <summary>
        /// True only while tickStatus holds enumTickStatus.Distance.
        /// </summary>
        public bool DistanceTick
        {
            get
            {
                return ((int)enumTickStatus.Distance == tickStatus.GetValue());
                
            }
            set
            {
                if(value)
                {
                    tickStatus.SetValue((int)enumTickStatus.Distance);
                    NoTick = false;
                    TimeTick = false;
                }
                Notify("DistanceTick");
            }
        }

        /// <summary>
        /// Set by VerifyOptionState. It starts true.
        /// </summary>
        public bool BottomHardnessOptionAvailable
        {
            get { return bottomHardnessOptionAvailable; }
            set
            {
                bottomHardnessOptionAvailable = value;
                Notify("BottomHardnessOptionAvailable");
            }
        }

        /// <summary>
        /// Set by VerifyOptionState. It starts true.
        /// </summary>
        public bool BiomassOptionAvailable
        {
            get { return biomassOptionAvailable; }
            set
            {
                biomassOptionAvailable = value;
                Notify("BiomassOptionAvailable");
            }
        }

        /// <summary>
        /// Set by VerifyOptionState. It starts true.
        /// </summary>
        public bool FishingGearOptionAvailable
        {
            get { return fishingGearOptionAvailable; }
            set
            {
                fishingGearOptionAvailable = value;
                Notify("FishingGearOptionAvailable");
            }
        }

        /// <summary>
        /// Read from parameters[1] in AcquireServices. It is used to build the per-view paths and
        /// to tell per-view parameters from shared ones.
        /// </summary>
        private string channelId { get; set; }
        /// <summary>
        /// Read from parameters[2] in AcquireServices. It is the last segment of registerPath and
        /// viewPath.
        /// </summary>
        private string viewName { get; set; }
    }
}
