/*
 * Code-behind for the colour-scale form. It creates the form's view model, shows it in the bottom
 * line and connects the Apply-to-all button to it.
 */
using System.Windows;
using Lornevia.ScreenManagement.WindowManager.FormBase;

namespace Lornevia.EchoSounderViews
{
    /// <summary>
    /// Interaction logic for ColourScaleForm.xaml
    /// </summary>
    public partial class ColourScaleForm
    {
        public ColourScaleForm()
        {
            InitializeComponent();

            ViewModel = new ColourScaleFormViewModel();
            formBottomLine.Content = ViewModel;

            // The click handler lives on the view model and is reached through a cast of
            // ViewModel.
            applyToAll.Click += ((ColourScaleFormViewModel)ViewModel).applyToAll_Click;
        }
    }
}
