/*
 * Builds and runs a two-echogram host window. Startup fills the integrator with services,
 * registers the host's parameter providers on the parameter server and starts the integration
 * control. It then creates the lower and upper views of one channel window, starts them and lays
 * them out under a button menu. One ParamStg, loaded from a per-user file, is shared across the
 * run: startup reads view, integration-control and detector keys from it, and Application_Exit
 * writes them back and saves the file. RegisterHostParameters must run before the views are
 * created, because it sets the channelProcessing and modeControl fields that later code uses.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Lornevia.CommonAndInterfaces.Interop.GlobalDisplay;
using Lornevia.CommonAndInterfaces.Interop.Parameter2;
using Lornevia.CommonAndInterfaces.Interop.ProcessingManagement;
using Lornevia.CommonAndInterfaces.Interop.RemoteCommandManagement;
using Lornevia.CommonAndInterfaces.Interop.ScreenManagement;
using Lornevia.CommonAndInterfaces.Interop.StatusMessageManagement;
using Lornevia.CommonAndInterfaces.ManagedInterfaces;
using Lornevia.CommonAndInterfaces.Utility;
using Lornevia.CommonAndInterfaces.Utility.EKDefinition;
using Lornevia.CommonAndInterfaces.Utility.Parameter.Provider;
using Lornevia.CommonAndInterfaces.Utility.Parameter.User;
using Lornevia.EchoSounderViews.Controls;
using Lornevia.EchoSounderViews.HostServices;
using Lornevia.EchoSounderViews.WpfEchogram;
using Lornevia.ScreenManagement.WindowManager.FormBase;

namespace EchogramHost
{
    /// <summary>
    /// The host's part: it hands the channel window's two echogram views their services, creates,
    /// starts and feeds them, keeps their state between runs, and starts the settings dialogs and
    /// the other jobs from a small menu.
    /// </summary>
    public partial class App : Application
    {
        private const string Channel = "1";
        /// <summary>
        /// Views are registered under ChannelPath plus their name, so ChannelPath + "UpperEchogram"
        /// is the same path as ViewPath, "WindowManager/ModeControl/1/UpperEchogram".
        /// </summary>
        private const string ChannelPath = "WindowManager/ModeControl/" + Channel + "/";
        private const string ViewPath = ChannelPath + "UpperEchogram";
        /// <summary>
        /// The file lies in the user's application data folder; Application_Exit creates the folder
        /// before saving, so the first run needs no folder in place.
        /// </summary>
        private static readonly string StateFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EchogramHost", "State.xml");
        /// <summary>
        /// Startup restores these names from the "BottomDetector" key and exit saves them back.
        /// Each must name a DoubleParameter in channelProcessing, because the restore casts it.
        /// </summary>
        private static readonly string[] DetectorSettings = { "UpperDetectorLimit", "LowerDetectorLimit", "BottomBackstep" };
        private readonly Integrator integrator = new Integrator();
        private readonly ParameterServer parameterServer = new ParameterServer();
        private readonly ProcessingManager processingManager = new ProcessingManager();
        /// <summary>
        /// This second processing manager backs only remoteSource; processingManager is the one
        /// registered with the integrator.
        /// </summary>
        private readonly ProcessingManager remoteProcessingManager = new ProcessingManager();
        private readonly DataSourceManager dataSourceManager = new DataSourceManager();
        private readonly FishingGearManager fishingGear = new FishingGearManager();
        private readonly IntegrationControl integrationControl = new IntegrationControl();
        /// <summary>
        /// Holds the keys "UpperEchogram", "LowerEchogram", "IntegrationControl" and
        /// "BottomDetector" between runs.
        /// </summary>
        private ParamStg state;
        /// <summary>
        /// Set in RegisterHostParameters; the proxies built in FollowView write the upper view's
        /// values into it.
        /// </summary>
        private ParameterProvider modeControl;
        private ParameterProvider channelProcessing;
        private ParameterProxySet modeControlFollower;
        private RemoteApplication localSource;
        private RemoteApplication remoteSource;
        /// <summary>
        /// Starts as localSource and is flipped by the "Source" button.
        /// </summary>
        private RemoteApplication activeSource;
        private EchogramView view;
        private EchogramView lowerView;

        private void App_Startup(object sender, StartupEventArgs e)
        {
            int result;
            // Loaded first, because the integration control, CreateView and RegisterHostParameters
            // all read keys from it.
            state = ParamStg.Load(StateFile);
            // Every service is added before any component calls AcquireServices(integrator), so
            // each component finds them when it acquires.
            integrator.Add<IParameterServerDN>(parameterServer);
            integrator.Add<IProcessingManager>(processingManager);
            integrator.Add<IGlobalDisplayCtrl>(new GlobalDisplayCtrl(new PaletteManager()));
            integrator.Add<ILanguageManager>(new LanguageManager());
            integrator.Add<ISkinManager>(new SkinManager());
            integrator.Add<IStatusMessageSink3>(new StatusMessageSink());
            integrator.Add<IDataSourceManager>(dataSourceManager);
            integrator.Add<IOptionsManager>(new OptionsManager());
            integrator.Add<IWindowManager>(new Lornevia.EchoSounderViews.HostServices.WindowManager());
            // The fishing gear manager is both a named integrator component and a parameter
            // provider under the same name.
            integrator.AddComponent("FishingGearManager", fishingGear);
            parameterServer.RegisterProvider("FishingGearManager", fishingGear);
            // This must come after the state load, since it restores the detector limits from it.
            // It must also come before CreateView, since it fills channelProcessing and
            // modeControl.
            RegisterHostParameters();

            localSource = new RemoteApplication("Local", processingManager);
            remoteSource = new RemoteApplication("Remote", remoteProcessingManager);
            activeSource = localSource;
            // Only the remote source's name is registered with the server; FollowView subscribes
            // under "Local".
            parameterServer.RegisterApplication(remoteSource.UniqueName);

            // Register, load saved state, acquire services, then start: the same order CreateView
            // follows for the views.
            parameterServer.RegisterProvider("WindowManager/ModeControl/IntegrationControl", integrationControl);
            integrationControl.LoadState_r(state.OpenKey("IntegrationControl"), 0, null, out result);
            integrationControl.AcquireServices(integrator);
            integrationControl.Start();

            // The lower view acquires its services first: a loaded OtherViewDisplay on the upper
            // view fetches it from the channel window at once.
            ChannelWindow channelWindow = new ChannelWindow(Channel, new HistoryStorer());
            // The lower view is always of type "Bottom"; CreateView sets the type after loading
            // state, so a saved type cannot replace it.
            lowerView = CreateView("LowerEchogram", channelWindow, "Bottom");
            view = CreateView("UpperEchogram", channelWindow, null);
            // Only the upper view gets a scope, docked 150 pixels wide to the right of it.
            ScopeView scope = new ScopeView { Width = 150 };
            view.SetParameter_r("ScopeView", scope, out result);
            // Called once view is assigned; the proxies follow parameters under ViewPath.
            FollowView();
            ((IComponentRunControl)view).Start();
            ((IComponentRunControl)lowerView).Start();

            StackPanel menu = new StackPanel { Orientation = Orientation.Horizontal };
            // These two dialogs are opened by setting a view parameter to 1 through the parameter
            // server, not by creating a form here.
            menu.Children.Add(MenuButton("Colour scale", () => SetViewParameter("ColorScaleDialog", 1)));
            menu.Children.Add(MenuButton("Histogram", () => SetViewParameter("HistogramForm", 1)));
            menu.Children.Add(MenuButton("Echogram", () => Open(new EchogramForm())));
            menu.Children.Add(MenuButton("Bottom detector", () => Open(new BottomDetectorForm())));
            // The axis dialog gets the upper view at [0] and the lower view at [1]; the
            // integration entry below passes null as [1].
            menu.Children.Add(MenuButton("Horizontal axis", () => OpenAxisForm(view, lowerView)));
            menu.Children.Add(MenuButton("Integration", () => OpenAxisForm(integrationControl, null)));
            menu.Children.Add(MenuButton("Zoom", () =>
            {
                object zoomActive;
                int zoomResult;
                // The current state decides the action: ZoomActive 0 gives ZoomAction_Create, any
                // other value ZoomAction_Close, so the button toggles.
                view.GetParameter_r("ZoomActive", out zoomActive, out zoomResult);
                SetViewParameter("ZoomActive", (int)zoomActive == 0 ? (int)enumZoomAction.ZoomAction_Create : (int)enumZoomAction.ZoomAction_Close);
            }));
            menu.Children.Add(MenuButton("Annotation", () =>
            {
                int annotationResult = 0;
                // The text is the local time, for example "14:05:09", set on the AnnotationManager
                // provider from RegisterHostParameters.
                parameterServer.SetParameterNC_r("AnnotationManager/AnnotationText", DateTime.Now.ToString("HH:mm:ss"), ref annotationResult);
            }));
            menu.Children.Add(MenuButton("Source", () =>
            {
                // Each click swaps between the two sources and hands the new one to the data
                // source manager.
                activeSource = activeSource == localSource ? remoteSource : localSource;
                dataSourceManager.SetActiveSource(activeSource);
            }));
            DockPanel root = new DockPanel();
            DockPanel.SetDock(menu, Dock.Top);
            DockPanel.SetDock(lowerView, Dock.Bottom);
            DockPanel.SetDock(scope, Dock.Right);
            lowerView.Height = 200;
            root.Children.Add(menu);
            root.Children.Add(lowerView);
            root.Children.Add(scope);
            // The view is added last, so with the DockPanel's default LastChildFill it takes the
            // space left after the menu, the lower view and the scope.
            root.Children.Add(view);
            Window window = new Window { Title = "Echogram host", Content = root, Width = 1000, Height = 700 };
            // Closing the window shuts the application down, which raises Exit and so runs
            // Application_Exit.
            window.Closed += (s, a) => Shutdown();
            window.Show();
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            int result;
            // State is saved while the components still run; they are stopped only below.
            view.SaveState_r(state.OpenKey("UpperEchogram"), 0, null, out result);
            lowerView.SaveState_r(state.OpenKey("LowerEchogram"), 0, null, out result);
            integrationControl.SaveState_r(state.OpenKey("IntegrationControl"), 0, null, out result);
            ParamStg detector = (ParamStg)state.OpenKey("BottomDetector");
            // The current detector values are copied from channelProcessing so that the next
            // RegisterHostParameters can restore them.
            foreach (string name in DetectorSettings)
                detector.SetValue(name, channelProcessing.Find(name).ObjectValue);
            // Each view is stopped before its services are released.
            foreach (EchogramView echogram in new[] { view, lowerView })
            {
                ((IComponentRunControl)echogram).Stop();
                ((IComponentRunControl)echogram).ReleaseServices();
            }
            integrationControl.Stop();
            integrationControl.ReleaseServices();
            processingManager.Dispose();
            remoteProcessingManager.Dispose();
            fishingGear.Dispose();
            // CreateDirectory does nothing when the folder exists, so this is needed only on the
            // first save.
            Directory.CreateDirectory(Path.GetDirectoryName(StateFile));
            state.Save(StateFile);
        }

        /// <summary>
        /// Creates a view of the channel window under its name, registers it and its background
        /// layer, loads its saved state and hands it its services; a type given is set before that.
        /// </summary>
        private EchogramView CreateView(string name, ChannelWindow channelWindow, string echogramType)
        {
            int result;
            EchogramView echogram = new EchogramView();
            // The provider is registered under ChannelPath + name, for example
            // "WindowManager/ModeControl/1/LowerEchogram".
            parameterServer.RegisterProvider(ChannelPath + name, echogram);
            echogram.SetWindowInfo(channelWindow);
            // The view gets an empty configuration; its settings come from the state key loaded
            // next.
            echogram.LoadConfiguration(new ParamStg(null));
            echogram.LoadState_r(state.OpenKey(name), 0, null, out result);
            if (echogramType != null)
                echogram.SetParameter_r("EchogramType", echogramType, out result);
            echogram.AcquireServices(integrator);
            object layer;
            // The background layer exists only after AcquireServices. It is registered as its own
            // provider only when the query returns a result of 0 or more.
            echogram.GetParameter_r("BackgroundLayer", out layer, out result);
            if (result >= 0)
                parameterServer.RegisterProvider(ChannelPath + name + "/BackgroundLayer", (IParameterProviderDN)layer);
            return echogram;
        }

        /// <summary>The mode control's copies of the echogram dialog's shared settings take the upper view's values.</summary>
        private void FollowView()
        {
            modeControlFollower = new ParameterProxySet(parameterServer);
            // Each of these names exists in modeControl too, so a change in the upper view is
            // copied to the same name there.
            foreach (string name in new[] { "ScatterType", "EchogramPingFilterState", "TVGFunction", "TVGBottomType", "ExpansionType" })
            {
                ParameterProxy proxy = new ParameterProxy().Initialize(ViewPath + "/" + name);
                // Each iteration's name is captured by its own lambda, so each proxy writes its
                // own parameter.
                proxy.ValueChangeEvent += (s, a) =>
                {
                    int result;
                    // Only changes of type Actual are copied.
                    if (a.changeType == ParameterProxy.ChangeType.Actual)
                        modeControl.SetParameter_r(name, a.parameterValue, out result);
                };
                modeControlFollower.Add(proxy);
            }
            // The proxies are subscribed as application "Local", the server's own side.
            modeControlFollower.Subscribe("Local");
        }

        /// <summary>The parameters of the host's other components that the view and its dialogs subscribe to.</summary>
        private void RegisterHostParameters()
        {
            Register("TransceiverMgr",
                new DoubleParameter().Initialize("Longitude", "Longitude", 5.32),
                new DoubleParameter().Initialize("Latitude", "Latitude", 60.39),
                new DoubleParameter().Initialize("Heave", "Heave", 0.0),
                new StringArrayParameter().Initialize("Channels", "Channels", new[] { Channel }));
            Register("TransceiverMgr/" + Channel,
                new DoubleParameter().Initialize("SoundVelocity", "Sound velocity", 1494.0),
                new DoubleParameter().Initialize("TransducerDepth", "Transducer depth", 5.0),
                new DoubleParameter().Initialize("BeamWidthAlongship", "Beam width alongship", 7.0),
                new DoubleParameter().Initialize("BeamWidthAthwartship", "Beam width athwartship", 7.0),
                new StringParameter().Initialize("ChannelIdShort", "Channel", "38 kHz"),
                new DoubleParameter().Initialize("SampleInterval", "Sample interval", 0.000256),
                new DoubleParameter().Initialize("DirectionX", "Direction", 0.0));
            // The provider is kept so the detector settings can be read and written by name at
            // startup and exit.
            channelProcessing = Register("ProcessingMgr/" + Channel + "/ChannelProcessingCommon",
                new DoubleParameter().Initialize("EquivalentBeamAngle", "Equivalent beam angle", -20.6),
                new DoubleParameter().Initialize("PulseLength", "Pulse length", 0.001024),
                new DoubleParameter().Initialize("AbsorptionCoefficient", "Absorption", 0.0098),
                new DoubleParameter().Initialize("Gain", "Gain", 26.0),
                new DoubleParameter().Initialize("SaCorrection", "Sa correction", -0.7),
                new DoubleParameter().Initialize("TransmitPower", "Transmit power", 2000.0),
                new DoubleParameter().Initialize("Frequency", "Frequency", 38000.0),
                new DoubleParameter().Initialize("UpperDetectorLimit", "Upper detector limit", 2.0, 0.0, 10000.0, 2.0),
                new DoubleParameter().Initialize("LowerDetectorLimit", "Lower detector limit", 1000.0, 0.0, 10000.0, 1000.0),
                new DoubleParameter().Initialize("BottomBackstep", "Bottom backstep", -50.0, -200.0, 0.0, -50.0),
                new DoubleParameter().Initialize("NoiseEstimate", "Noise estimate", -150.0),
                new DoubleParameter().Initialize("EquivalentAmbientNoiseEstimate", "Ambient noise", -155.0));
            // A processing manager keeps its bottom detector settings between runs; the values above are the first run's.
            ParamStg detector = (ParamStg)state.OpenKey("BottomDetector");
            foreach (string name in DetectorSettings)
            {
                DoubleParameter setting = (DoubleParameter)channelProcessing.Find(name);
                // A saved value replaces the default. With no saved value the default is kept, so
                // the first run gets 2.0, 1000.0 and -50.0.
                setting.Set(detector.GetValue(name, setting.Value));
            }
            Register("AnnotationManager", new StringParameter().Initialize("AnnotationText", "Annotation", ""));
            Register("WindowManager/BottomBar", new BoolParameter().Initialize("UseUTC", "UTC time", false));
            Register("OwnShip", new StringParameter().Initialize("VesselDistanceSource", "Distance source", "GPS"));
            modeControl = Register("WindowManager/ModeControl",
                new IntParameter().Initialize("EchogramTooltipFlag", "Tooltip lines", 127),
                new StringParameter().Initialize("ScatterType", "TVG", "Sv"),
                new StringParameter().Initialize("EchogramPingFilterState", "Ping filter", "Off"),
                new DoubleParameter().Initialize("TVGFunction", "User TVG", 20.0, 0.0, 100.0, 20.0),
                new StringParameter().Initialize("TVGBottomType", "TVG below bottom", "TS"),
                new StringParameter().Initialize("ExpansionType", "Expansion", "Interpolation"));
            // "Apply to all" sets a value at the mode-control level: the host hands it on to its view.
            modeControl.ParameterChanging += (s, a) =>
            {
                int result = a.Result;
                // Names the mode control owns are left to it; any other name is passed on to the
                // upper view, whose result becomes the change's result.
                if (modeControl.Find(a.Name) == null)
                    view.SetParameter_r(a.Name, a.Value, out result);
                a.Result = result;
            };
            modeControl.ParameterChanged += (s, a) =>
            {
                int result;
                // After a change of a mode-control parameter, the same name and value are set on
                // the upper view.
                view.SetParameter_r(a.Name, a.Value, out result);
            };
            Register("WindowManager/ModeControl/FishSpecies",
                new DoubleParameter().Initialize("CurrentConversion", "TS to length", -71.9),
                new DoubleParameter().Initialize("CurrentWeightFactor", "Weight factor", 0.01),
                new DoubleParameter().Initialize("CurrentWeightExponent", "Weight exponent", 3.0));
        }

        private ParameterProvider Register(string path, params ParameterBase[] parameters)
        {
            // Parameters are added in the order given, and the provider is returned so callers can
            // keep it.
            ParameterProvider provider = new ParameterProvider();
            foreach (ParameterBase p in parameters)
                provider.Add(p);
            parameterServer.RegisterProvider(path, provider);
            return provider;
        }

        private void SetViewParameter(string name, object value)
        {
            int result = 0;
            // Goes through the parameter server at ViewPath, so it reaches only the upper view;
            // the result is not checked.
            parameterServer.SetParameterNC_r(ViewPath + "/" + name, value, ref result);
        }

        private void Open(FormBase2 form)
        {
            // Forms opened here are tied to the upper view, its channel and the name
            // "UpperEchogram".
            form.Initialize(integrator, null, view, Channel, "UpperEchogram");
            form.Show();
        }

        /// <summary>The horizontal axis dialog on the provider at [0], and the bottom echogram at [1] or null.</summary>
        private void OpenAxisForm(params object[] parameters)
        {
            HorizontalAxisForm form = new HorizontalAxisForm();
            // The parameter array is handed on as it is; see the summary for what [0] and [1]
            // hold.
            form.Initialize(integrator, null, parameters);
            form.Show();
        }

        private static Button MenuButton(string text, System.Action click)
        {
            // Each button gets a 4-pixel margin and runs its action on Click.
            Button button = new Button { Content = text, Margin = new Thickness(4) };
            button.Click += (s, e) => click();
            return button;
        }
    }
}
