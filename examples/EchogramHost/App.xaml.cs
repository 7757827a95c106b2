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
using Lornevia.CommonAndInterfaces.Utility.Parameter.Provider;
using Lornevia.EchoSounderViews.HostServices;
using Lornevia.EchoSounderViews.WpfEchogram;
using Lornevia.ScreenManagement.WindowManager.FormBase;

namespace EchogramHost
{
    /// <summary>
    /// The host's part: it hands the echogram view its services, creates, starts and feeds it, and
    /// opens the settings dialogs from a small menu.
    /// </summary>
    public partial class App : Application
    {
        private const string Channel = "1";
        private const string ViewPath = "WindowManager/ModeControl/" + Channel + "/UpperEchogram";
        private readonly Integrator integrator = new Integrator();
        private readonly ParameterServer parameterServer = new ParameterServer();
        private readonly ProcessingManager processingManager = new ProcessingManager();
        private readonly FishingGearManager fishingGear = new FishingGearManager();
        private readonly IntegrationControl integrationControl = new IntegrationControl();
        private EchogramView view;

        private void App_Startup(object sender, StartupEventArgs e)
        {
            integrator.Add<IParameterServerDN>(parameterServer);
            integrator.Add<IProcessingManager>(processingManager);
            integrator.Add<IGlobalDisplayCtrl>(new GlobalDisplayCtrl(new PaletteManager()));
            integrator.Add<ILanguageManager>(new LanguageManager());
            integrator.Add<ISkinManager>(new SkinManager());
            integrator.Add<IStatusMessageSink3>(new StatusMessageSink());
            integrator.Add<IDataSourceManager>(new DataSourceManager());
            integrator.Add<IOptionsManager>(new OptionsManager());
            integrator.Add<IWindowManager>(new Lornevia.EchoSounderViews.HostServices.WindowManager());
            integrator.AddComponent("FishingGearManager", fishingGear);
            parameterServer.RegisterProvider("FishingGearManager", fishingGear);
            RegisterHostParameters();

            parameterServer.RegisterProvider("WindowManager/ModeControl/IntegrationControl", integrationControl);
            integrationControl.AcquireServices(integrator);
            integrationControl.Start();

            view = new EchogramView();
            parameterServer.RegisterProvider(ViewPath, view);
            view.SetWindowInfo(new ChannelWindow(Channel, new HistoryStorer()));
            view.LoadConfiguration(new ParamStg(null));
            view.AcquireServices(integrator);
            object layer;
            int result;
            view.GetParameter_r("BackgroundLayer", out layer, out result);
            if (result >= 0)
                parameterServer.RegisterProvider(ViewPath + "/BackgroundLayer", (IParameterProviderDN)layer);
            ((IComponentRunControl)view).Start();

            StackPanel menu = new StackPanel { Orientation = Orientation.Horizontal };
            menu.Children.Add(MenuButton("Colour scale", () => SetViewParameter("ColorScaleDialog", 1)));
            menu.Children.Add(MenuButton("Histogram", () => SetViewParameter("HistogramForm", 1)));
            menu.Children.Add(MenuButton("Echogram", () => Open(new EchogramForm())));
            menu.Children.Add(MenuButton("Bottom detector", () => Open(new BottomDetectorForm())));
            menu.Children.Add(MenuButton("Horizontal axis", () =>
            {
                HorizontalAxisForm form = new HorizontalAxisForm();
                form.Initialize(integrator, null, view, null);
                form.Show();
            }));
            DockPanel root = new DockPanel();
            DockPanel.SetDock(menu, Dock.Top);
            root.Children.Add(menu);
            root.Children.Add(view);
            Window window = new Window { Title = "Echogram host", Content = root, Width = 1000, Height = 700 };
            window.Closed += (s, a) => Shutdown();
            window.Show();
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            ((IComponentRunControl)view).Stop();
            ((IComponentRunControl)view).ReleaseServices();
            integrationControl.Stop();
            integrationControl.ReleaseServices();
            processingManager.Dispose();
            fishingGear.Dispose();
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
            Register("ProcessingMgr/" + Channel + "/ChannelProcessingCommon",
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
            Register("AnnotationManager", new StringParameter().Initialize("AnnotationText", "Annotation", ""));
            Register("WindowManager/BottomBar", new BoolParameter().Initialize("UseUTC", "UTC time", false));
            Register("OwnShip", new StringParameter().Initialize("VesselDistanceSource", "Distance source", "GPS"));
            ParameterProvider modeControl = Register("WindowManager/ModeControl",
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
                if (modeControl.Find(a.Name) == null)
                    view.SetParameter_r(a.Name, a.Value, out result);
                a.Result = result;
            };
            modeControl.ParameterChanged += (s, a) =>
            {
                int result;
                view.SetParameter_r(a.Name, a.Value, out result);
            };
            Register("WindowManager/ModeControl/FishSpecies",
                new DoubleParameter().Initialize("CurrentConversion", "TS to length", -71.9),
                new DoubleParameter().Initialize("CurrentWeightFactor", "Weight factor", 0.01),
                new DoubleParameter().Initialize("CurrentWeightExponent", "Weight exponent", 3.0));
        }

        private ParameterProvider Register(string path, params ParameterBase[] parameters)
        {
            ParameterProvider provider = new ParameterProvider();
            foreach (ParameterBase p in parameters)
                provider.Add(p);
            parameterServer.RegisterProvider(path, provider);
            return provider;
        }

        private void SetViewParameter(string name, object value)
        {
            int result = 0;
            parameterServer.SetParameterNC_r(ViewPath + "/" + name, value, ref result);
        }

        private void Open(FormBase2 form)
        {
            form.Initialize(integrator, null, view, Channel, "UpperEchogram");
            form.Show();
        }

        private static Button MenuButton(string text, System.Action click)
        {
            Button button = new Button { Content = text, Margin = new Thickness(4) };
            button.Click += (s, e) => click();
            return button;
        }
    }
}
