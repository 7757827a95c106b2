/*
 * Code-behind for the echogram settings form. It creates the view model, shows it in the bottom
 * line and forwards the Apply-to-all button and radio-button checks to it.
 */
using System.Windows;
using System.Windows.Controls;
using Lornevia.ScreenManagement.WindowManager.FormBase;
using Lornevia.FormsAndControls.CommonWpfControls;

namespace Lornevia.EchoSounderViews.WpfEchogram
{
    /// <summary>
    /// Interaction logic for EchogramForm.xaml
    /// </summary>
    public partial class EchogramForm
    {
        public EchogramForm()
        {
            InitializeComponent();

            ViewModel = new EchogramFormViewModel();
            formBottomLine.Content = ViewModel;

            applyToAll.Click += ((EchogramFormViewModel)ViewModel).applyToAll_Click;
        }

        private void tabControl1_Loaded(object sender, RoutedEventArgs e)
        {
            // Resizes the tab control to fit its largest tab once it has loaded.
            TabControlHelper.AdjustToLargestTab(tabControl1);
        }

        /// <summary>
        /// Forwarded as is, with the original sender and event arguments.
        /// </summary>
        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            ((EchogramFormViewModel)ViewModel).RadioButton_Checked(sender, e);
        }
    }
}
