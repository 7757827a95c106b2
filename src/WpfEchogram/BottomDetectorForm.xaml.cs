namespace Lornevia.EchoSounderViews.WpfEchogram
{
    /// <summary>
    /// The bottom detector dialog: its view model's two depth limit sliders, detector check box and
    /// backstep.
    /// </summary>
    public partial class BottomDetectorForm
    {
        public BottomDetectorForm()
        {
            InitializeComponent();

            RangeSlider minimumLimit = new RangeSlider();
            RangeSlider maximumLimit = new RangeSlider();
            minimumLimitHost.Content = minimumLimit;
            maximumLimitHost.Content = maximumLimit;

            BottomDetectorViewModel viewModel = new BottomDetectorViewModel();
            // The sliders must be known before the services are acquired, which sets them up.
            viewModel.SetSlides(minimumLimit, maximumLimit);
            ViewModel = viewModel;
            formBottomLine.Content = ViewModel;

            applyToAll.Click += viewModel.applyToAll_Click;
        }
    }
}
