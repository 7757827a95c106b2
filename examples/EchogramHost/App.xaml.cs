using System.Windows;
using System.Windows.Controls;
using Lornevia.CommonAndInterfaces.Interop.Parameter2;
using Lornevia.CommonAndInterfaces.ManagedInterfaces;
using Lornevia.EchoSounderViews;
using Lornevia.EchoSounderViews.HostServices;
using Lornevia.EchoSounderViews.WpfEchogram;

namespace EchogramHost
{
    /// <summary>The host's part: it creates the integrator and opens the settings dialogs.</summary>
    public partial class App : Application
    {
        private const string Channel = "1";
        private readonly Integrator integrator = new Integrator();
        private readonly ParameterServer parameterServer = new ParameterServer();

        private void App_Startup(object sender, StartupEventArgs e)
        {
            integrator.Add<IParameterServerDN>(parameterServer);
            integrator.Add<IOptionsManager>(new OptionsManager());

            StackPanel menu = new StackPanel();
            menu.Children.Add(MenuButton("Colour scale", () => Open(new ColourScaleForm())));
            menu.Children.Add(MenuButton("Histogram", () => Open(new Histogramform())));
            menu.Children.Add(MenuButton("Echogram", () => Open(new EchogramForm())));
            menu.Children.Add(MenuButton("Horizontal axis", () =>
            {
                HorizontalAxisForm form = new HorizontalAxisForm();
                form.Initialize(integrator, null, null, null);
                form.Show();
            }));
            new Window { Title = "Echogram host", Content = menu, SizeToContent = SizeToContent.WidthAndHeight }.Show();
        }

        private void Open(Lornevia.ScreenManagement.WindowManager.FormBase.FormBase2 form)
        {
            form.Initialize(integrator, null, null, Channel, "UpperEchogram");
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
