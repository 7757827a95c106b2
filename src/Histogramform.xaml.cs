/*
 * Sets a histogram's lower and upper limits, resolution and maximum percentage, each held in a
 * parameter proxy bound to a server path under the selected view's background layer. The
 * code-behind creates HistogramformViewModel, shows it in the bottom line and forwards slider
 * mouse releases to it. The view model first obtains a view ID, either from its start parameters
 * or later through a SelectedView subscription, and only then builds and subscribes its parameter
 * set. Limits are stored in TS units and mirrored in UD properties converted by the histogram
 * mode: unchanged in mode 0, as a length in mode 1 and as a weight in mode 2. The setters on each
 * side update the other.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;


using Lornevia.ScreenManagement.WindowManager.FormBase;



namespace Lornevia.EchoSounderViews
{
    /// <summary>
    /// Interaction logic for Histogramform.xaml
    /// </summary>
   
    public partial class Histogramform : Lornevia.ScreenManagement.WindowManager.FormBase.FormBase2
    {
       #region Construction

        public Histogramform()
        {
            InitializeComponent();

            ViewModel = new HistogramformViewModel();
            // The view model is handed to the bottom line as its Content, so that control and this
            // form share the one instance that the handlers below cast back.
            formBottomLine.Content = ViewModel;

            // Each slider's mouse release is forwarded to the view model, which raises a
            // notification for the property that slider edits once the drag ends.
            slider_L.PreviewMouseUp += new MouseButtonEventHandler(slider_L_PreviewMouseUp);
            slider_U.PreviewMouseUp += new MouseButtonEventHandler(slider_U_PreviewMouseUp);
            slider_R.PreviewMouseUp += new MouseButtonEventHandler(slider_R_PreviewMouseUp);
            slider_P.PreviewMouseUp += new MouseButtonEventHandler(slider_P_PreviewMouseUp);
        }

        #endregion Construction

   
        /// <summary>
        /// The cast holds because the constructor always assigns a HistogramformViewModel to
        /// ViewModel.
        /// </summary>
        void slider_L_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            ((HistogramformViewModel)ViewModel).lower_mouseUp(sender, e);
        }

        void slider_U_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            ((HistogramformViewModel)ViewModel).upper_mouseUp(sender, e);
        }

        void slider_R_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            ((HistogramformViewModel)ViewModel).resolution_mouseUp(sender, e);
        }
        void slider_P_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            ((HistogramformViewModel)ViewModel).percentage_mouseUp(sender, e);
        }


    }


    /// <summary>
    /// Keeps the histogram settings in parameter proxies and implements IParameterSubscriber2 so
    /// the SelectedView subscription can report the view ID through NotifyValueChanged.
    /// </summary>
    public class HistogramformViewModel : Lornevia.ScreenManagement.WindowManager.FormBase.FormBaseViewModel, Lornevia.CommonAndInterfaces.Interop.Parameter2.IParameterSubscriber2
    {
        #region Fields

        /// <summary>
        /// UD copies of the two limits are plain fields, so only the TS values go through the
        /// proxies.
        /// </summary>
        private double upperLimitUD;
        private double lowerLimitUD;
        private double lowerLimitMinimum;
        /// <summary>
        /// Fields ending in Org hold the TS bounds read from parameter attributes; the matching
        /// fields without Org hold those bounds converted to UD units.
        /// </summary>
        private double lowerLimitMinOrg;
        private double lowerLimitMaximum;
        private double lowerLimitMaxOrg;
        private double upperLimitMinimum;
        private double upperLimitMinOrg;
        private double upperLimitMaximum;
        private double upperLimitMaxOrg;
        private double resolutionMinimum;
        private double resolutionMaximum;
        private double maxPercentageMinimum;
        private double maxPercentageMaximum;
        /// <summary>
        /// Null until a view is known; InitializeParameters does nothing while it is null.
        /// </summary>
        private string viewID;
        /// <summary>
        /// Cookie from the SelectedView subscription, compared in NotifyValueChanged to recognise
        /// that parameter's updates.
        /// </summary>
        private int viewCookie;
        /// <summary>
        /// Mode used by the unit conversions. It starts at 0, so conversions are identity until a
        /// mode event switches it, while hMode, which drives the three mode flags, starts at 1.
        /// </summary>
        private int currentHistogramMode;
        /// <summary>
        /// Set only inside SetHistogramMode, so that TSLowerLimitUD accepts a value that is not
        /// below the upper UD limit, which at that moment still holds units of the previous mode.
        /// </summary>
        private bool modeChange;
        private Visibility modeVisibility;
        private int hMode = 1;

        /// <summary>
        /// Proxies stay unbound until InitializeParameters gives each a server path;
        /// conversionFactor, weightFactor and weightExponent are only read, as inputs to the
        /// conversions.
        /// </summary>
        private CommonAndInterfaces.Utility.Parameter.User.DoubleParameterProxy lowerLimit = new CommonAndInterfaces.Utility.Parameter.User.DoubleParameterProxy();
        private CommonAndInterfaces.Utility.Parameter.User.DoubleParameterProxy upperLimit = new CommonAndInterfaces.Utility.Parameter.User.DoubleParameterProxy();
        private CommonAndInterfaces.Utility.Parameter.User.DoubleParameterProxy resolution = new CommonAndInterfaces.Utility.Parameter.User.DoubleParameterProxy();
        private CommonAndInterfaces.Utility.Parameter.User.DoubleParameterProxy maxPercentage = new CommonAndInterfaces.Utility.Parameter.User.DoubleParameterProxy();
        private CommonAndInterfaces.Utility.Parameter.User.IntParameterProxy histogramMode = new CommonAndInterfaces.Utility.Parameter.User.IntParameterProxy();
        private CommonAndInterfaces.Utility.Parameter.User.DoubleParameterProxy conversionFactor = new CommonAndInterfaces.Utility.Parameter.User.DoubleParameterProxy();
        private CommonAndInterfaces.Utility.Parameter.User.DoubleParameterProxy weightFactor = new CommonAndInterfaces.Utility.Parameter.User.DoubleParameterProxy();
        private CommonAndInterfaces.Utility.Parameter.User.DoubleParameterProxy weightExponent = new CommonAndInterfaces.Utility.Parameter.User.DoubleParameterProxy();

        #endregion

        #region Construction

        /// <summary>
        /// This constructor is required by WPF designer
        /// DO NOT CHANGE !
        /// </summary>
        /// <param name="screenOpacityStub"></param>
        protected HistogramformViewModel(Lornevia.CommonAndInterfaces.Utility.ScreenOpacity screenOpacityStub)
        {
            // Only the screen opacity is set on this path; no help ID is assigned.
            ScreenOpacity =  screenOpacityStub;
        }

        public HistogramformViewModel()
        {
            HelpId = "wes_size_distribution.html";
        }

        #endregion

        #region Event handlers

        internal void lower_mouseUp(object sender, MouseButtonEventArgs e)
        {
            // Raises the notification for the property the lower slider shows; the other three
            // handlers do the same for their own properties.
            Notify("TSLowerLimitUD");
        }

        internal void upper_mouseUp(object sender, MouseButtonEventArgs e)
        {
            Notify("TSUpperLimitUD");
        }

        internal void resolution_mouseUp(object sender, MouseButtonEventArgs e)
        {
            Notify("Resolution");
        }

        internal void percentage_mouseUp(object sender, MouseButtonEventArgs e)
        {
            Notify("MaxPercentage");
        }

        #endregion

        #region Properties

        public double TSLowerLimit
        {
            get { return lowerLimit.GetValue(); }
            set
            {
                // The value is stored only if it is below the upper limit. Otherwise the proxy
                // keeps its value but Notify still runs, so listeners hear the property again with
                // its old value.
                if (value < TSUpperLimit)
                {
                    // Changes under 0.9 return without storing or notifying. This tolerance also
                    // ends the back-and-forth updates between this setter and TSLowerLimitUD.
                    if (Math.Abs(lowerLimit.GetValue() - value) < 0.9)
                        return;

                    lowerLimit.SetValue(value);
                    // Example in mode 1 with conversion factor -70: setting -30 stores -30, and
                    // ToUDValue gives 10^((-30+70)/20)=100, so TSLowerLimitUD becomes 100. Its
                    // setter converts 100 back to -30, which differs by less than 0.9, so the
                    // chain stops.
                    if (Math.Abs(ToUDValue(value) - TSLowerLimitUD) > 0.9)
                        TSLowerLimitUD = ToUDValue(value);
                }

                Notify("TSLowerLimit");
            }
        }

        /// <summary>
        /// The TS bounds come from the parameter's Minimum and Maximum attributes; these setters
        /// only store the value and notify.
        /// </summary>
        public double TSLowerLimitMaximum
        {
            get { return lowerLimitMaxOrg; }
            set 
            { 
                lowerLimitMaxOrg = value;
                Notify("TSLowerLimitMaximum"); 
            }
        }

        public double TSLowerLimitMinimum
        {
            get { return lowerLimitMinOrg; }
            set
            {
                lowerLimitMinOrg = value;
                Notify("TSLowerLimitMinimum");
            }
        }

        public double TSLowerLimitUD
        {
            get { return lowerLimitUD; }
            set
            {
                // In UD units the value must lie below the upper UD limit, except while modeChange
                // is set.
                if ((value < TSUpperLimitUD)||(modeChange))
                {
                    if (Math.Abs(lowerLimitUD - value) < 0.9)
                        return;

                    lowerLimitUD = value;
                    // The value converted back to TS is pushed to TSLowerLimit only if it differs
                    // by more than 0.9, and that setter applies its own check against
                    // TSUpperLimit.
                    if (Math.Abs(FromUDValue(value) - TSLowerLimit) > 0.9)
                        TSLowerLimit = FromUDValue(value);
                }

                Notify("TSLowerLimitUD");
            }
        }

        public double TSLowerLimitMaximumUD
        {
            get { return lowerLimitMaximum; }
            set
            {
                lowerLimitMaximum = value;
                Notify("TSLowerLimitMaximumUD");
            }
        }

        public double TSLowerLimitMinimumUD
        {
            get { return lowerLimitMinimum; }
            set
            {
                lowerLimitMinimum = value;
                Notify("TSLowerLimitMinimumUD");
            }
        }

        public double TSUpperLimit
        {
            get { return upperLimit.GetValue(); }
            set
            {
                // The upper limit must exceed the stored lower limit. Rejected values still
                // notify, and changes under 0.9 return early, as in TSLowerLimit.
                if (value > lowerLimit.GetValue())
                {
                    if (Math.Abs(upperLimit.GetValue() - value) < 0.9)
                        return;

                    upperLimit.SetValue(value);
                    if (Math.Abs(ToUDValue(value) - TSUpperLimitUD) > 0.9)
                        TSUpperLimitUD = ToUDValue(value);
                }
                Notify("TSUpperLimit");
            }
            
        }

        public double TSUpperLimitMaximum
        {
            get { return upperLimitMaxOrg; }
            set
            {
                upperLimitMaxOrg = value;
                Notify("TSUpperLimitMaximum");
            }
        }

        public double TSUpperLimitMinimum
        {
            get { return upperLimitMinOrg; }
            set
            {
                upperLimitMinOrg = value;
                Notify("TSUpperLimitMinimum");
            }
        }

        public double TSUpperLimitUD
        {
            get { return upperLimitUD; }
            set
            {
                // The value must exceed lowerLimitUD, and there is no modeChange bypass here.
                // SetHistogramMode converts the lower limit first, so lowerLimitUD is already in
                // the new units when this runs.
                if (value > lowerLimitUD)
                {
                    if (Math.Abs(upperLimitUD - value) < 0.9)
                        return;

                    upperLimitUD = value;

                    if (Math.Abs(FromUDValue(value) - TSUpperLimit) > 0.9)
                        TSUpperLimit = FromUDValue(value);
                }
                Notify("TSUpperLimitUD");
            }
        }

        public double TSUpperLimitMaximumUD
        {
            get { return upperLimitMaximum; }
            set
            {
                upperLimitMaximum = value;
                Notify("TSUpperLimitMaximumUD");
            }
        }

        public double TSUpperLimitMinimumUD
        {
            get { return upperLimitMinimum; }
            set
            {
                upperLimitMinimum = value;
                Notify("TSUpperLimitMinimumUD");
            }
        }

        public double Resolution
        {
            get { return resolution.GetValue(); }
            set 
            {
                // Values below ResolutionMinimum are not stored, though Notify still runs, and
                // ResolutionMaximum is not checked here. Before any attributes arrive, the minimum
                // is 0.
                if (value >= resolutionMinimum)
                {
                    resolution.SetValue(value);
                }
                Notify("Resolution");
            }
        }

        public double ResolutionMaximum
        {
            get { return resolutionMaximum; }
            set
            {
                resolutionMaximum = value;
                Notify("ResolutionMaximum");
            }
        }

        public double ResolutionMinimum
        {
            get { return resolutionMinimum; }
            set
            {
                resolutionMinimum = value;
                Notify("ResolutionMinimum");
            }
        }
 

        public double MaxPercentage
        {
            get { return maxPercentage.GetValue(); }
            set 
            {
                // Unlike Resolution, the value must be strictly above the minimum, so a value
                // equal to MaxPercentageMinimum is not stored.
                if (value > maxPercentageMinimum)
                {
                    maxPercentage.SetValue(value);
                }
                Notify("MaxPercentage");
            }
        }

        public double MaxPercentageMaximum
        {
            get { return maxPercentageMaximum; }
            set
            {
                maxPercentageMaximum = value;
                Notify("MaxPercentageMaximum");
            }
        }

        public double MaxPercentageMinimum
        {
            get { return maxPercentageMinimum; }
            set
            {
                maxPercentageMinimum = value;
                Notify("MaxPercentageMinimum");
            }
        }

        /// <summary>
        /// Three radio-style flags share hMode: 1 for length, 0 for dB, 2 for weight. Setting one
        /// to true writes its mode to the histogramMode proxy every time, but notifies all three
        /// flags only when hMode changes. Setting a flag to false does nothing.
        /// </summary>
        public bool LengthUsed
        {
            get { return hMode == 1; }
            set
            {
                if (value)
                {
                    histogramMode.SetValue(1);
                    if (hMode != 1)
                    {
                        hMode = 1;
                        Notify("dBUsed");
                        Notify("LengthUsed");
                        Notify("WeightUsed");
                    }
                }
            }
        }

        public bool dBUsed
        {
            get { return hMode == 0; }
            set
            {
                if (value)
                {
                    histogramMode.SetValue(0);
                    if (hMode != 0)
                    {
                        hMode = 0;
                        Notify("LengthUsed");
                        Notify("dBUsed");
                        Notify("WeightUsed");
                    }
                }
            }
        }



        public bool WeightUsed
        {
            get { return hMode == 2; }
            set
            {
                if (value)
                {
                    histogramMode.SetValue(2);
                    if (hMode != 2)
                    {
                        hMode = 2;
                        Notify("LengthUsed");
                        Notify("dBUsed");
                        Notify("WeightUsed");
                    }
                }
            }
        }

        /// <summary>
        /// Default is Visible. AcquireServices sets it to Collapsed for the "Scientific" market
        /// segment, with no change notification.
        /// </summary>
        public Visibility ModeVisibility
        {
            get { return modeVisibility; }
        }

        #endregion
        protected override void AcquireServices(System.IServiceProvider serviceProvider, object[] parameters)
        {
            int returnValue = 0;
            //First get viewID parameter.
            if ((parameters != null) && (parameters.Length > 2))
            {
                // With at least three parameters, the view ID joins the second and third, so {x,
                // "A", 2} gives "A/2"; the first parameter is not used here.
                viewID = parameters[1].ToString() + "/" + parameters[2];
            }

            base.AcquireServices(serviceProvider, parameters);

            // Without a view ID the parameter set cannot be built, so the code subscribes to
            // SelectedView instead. NotifyValueChanged later supplies the ID and calls
            // InitializeParameters.
            if (viewID == null)
            {
                // Get and subscribe to the selected view
                ParameterServer.GetParameter_r("WindowManager/ModeControl/SelectedView", this, ref viewCookie, ref returnValue);
            }
            

	        Lornevia.CommonAndInterfaces.ManagedInterfaces.IOptionsManager optionsManager = serviceProvider.GetService(typeof(Lornevia.CommonAndInterfaces.ManagedInterfaces.IOptionsManager)) as Lornevia.CommonAndInterfaces.ManagedInterfaces.IOptionsManager;
            // A missing options service leaves ModeVisibility at its default.
            if (optionsManager != null)
            {
                if (optionsManager.MarketSegment == "Scientific")
                { 
                    modeVisibility = Visibility.Collapsed;
                }
            }
        }

        protected override bool AcceptChanges()
        {
            return base.AcceptChanges();
        }

        protected override void InitializeParameters()
        {
            // Returning when no view ID is known or the set already exists means repeated calls
            // build the set only once.
            if (viewID == null || ParameterSet.Parameters != null)
                return; //Already done it!

            // Example: view ID "A/2" gives the layer path
            // "WindowManager/ModeControl/A/2/BackgroundLayer/". The species paths are fixed and do
            // not depend on the view.
            string layerPath = "WindowManager/ModeControl/" + viewID + "/BackgroundLayer/";
            string speciesPath = "WindowManager/ModeControl/FishSpecies/";

            ParameterSet.Add(lowerLimit.Initialize(layerPath + "TSLowerLimit"));
            ParameterSet.Add(upperLimit.Initialize(layerPath + "TSUpperLimit"));

            ParameterSet.Add(resolution.Initialize(layerPath + "TSHistogramResolution"));
            ParameterSet.Add(maxPercentage.Initialize(layerPath + "TSHistogramPercent"));

            ParameterSet.Add(conversionFactor.Initialize(speciesPath + "CurrentConversion"));
            ParameterSet.Add(weightFactor.Initialize(speciesPath + "CurrentWeightFactor"));
            ParameterSet.Add(weightExponent.Initialize(speciesPath + "CurrentWeightExponent"));

            ParameterSet.Add(histogramMode.Initialize(layerPath + "HistogramMode"));


            // Handlers are attached before Subscribe so that events raised after subscribing reach
            // them. The species proxies get no handler, so a change in them alone does not
            // recompute the stored UD values.
            lowerLimit.ValueChangeEvent += new CommonAndInterfaces.Utility.Parameter.User.ParameterProxy.ValueChangeEventHandler(lowerLimit_ValueChangeEvent);
            upperLimit.ValueChangeEvent += new CommonAndInterfaces.Utility.Parameter.User.ParameterProxy.ValueChangeEventHandler(upperLimit_ValueChangeEvent);

            resolution.ValueChangeEvent += new CommonAndInterfaces.Utility.Parameter.User.ParameterProxy.ValueChangeEventHandler(resolution_ValueChangeEvent);

            maxPercentage.ValueChangeEvent += new CommonAndInterfaces.Utility.Parameter.User.ParameterProxy.ValueChangeEventHandler(maxPercentage_ValueChangeEvent);

            histogramMode.ValueChangeEvent += new CommonAndInterfaces.Utility.Parameter.User.ParameterProxy.ValueChangeEventHandler(histogramMode_ValueChangeEvent);

            base.ParameterSet.Subscribe(ServerApplicationPrefix);
            base.InitializeParameters();
        }

      
        /// <summary>
        /// Attribute notifications from the SelectedView subscription are ignored; only value
        /// changes are used.
        /// </summary>
        public void NotifyAttributeChanged(int lCookie, string bstrAttribName, object vAttribValue, object pIUnkParam)
        {
            // Not used
        }

        public void NotifyValueChanged(int lCookie, object vPar, ulong dwlTime, object pIUnkParam)
        {
            // Only updates from the SelectedView subscription are handled, and the new value is
            // taken as the view ID string.
            if (lCookie == viewCookie)
            {
                viewID = (string)vPar;
                lCookie = 0;

                // If the set already exists, a later selection changes only viewID, and the
                // proxies stay bound to the paths built for the earlier view.
                if (ParameterSet.Parameters == null)
                    InitializeParameters();
            }
        }


        private void SetHistogramMode(int newMode)
        {
            // A repeated event with the same mode does nothing. Because currentHistogramMode
            // starts at 0, a first event reporting mode 0 also returns here without recomputing.
            if (newMode == currentHistogramMode)
                return;

            currentHistogramMode = newMode;

            // Update values...
            try
            {
                // Bounds are converted before values and the lower limit before the upper. Each UD
                // setter therefore compares against values already in the new units, except the
                // upper UD limit seen by TSLowerLimitUD, whose check modeChange skips.
                modeChange = true;
                TSLowerLimitMinimumUD = ToUDValue(TSLowerLimitMinimum);
                TSLowerLimitMaximumUD = ToUDValue(TSLowerLimitMaximum);
                TSLowerLimitUD = ToUDValue(lowerLimit.GetValue());

                TSUpperLimitMinimumUD = ToUDValue(TSUpperLimitMinimum);
                TSUpperLimitMaximumUD = ToUDValue(TSUpperLimitMaximum);
                TSUpperLimitUD = ToUDValue(upperLimit.GetValue());
                modeChange = false;
            }
            catch (Exception ex)
            {
                // On any exception the message is logged at debug level and modeChange is cleared,
                // so later UD edits are checked normally. Values converted before the failure keep
                // their new units.
                CommonAndInterfaces.Utility.Logging.MsgLog.LogDebugMessage("Exception in Histogram mode change. " + ex.Message);
                modeChange = false;
            }
        }

        /// <summary>
        /// Converts a TS value to UD units: a weight in mode 2, a length in mode 1, and unchanged
        /// for any other mode.
        /// </summary>
        private double ToUDValue(double ts)
        {
            if (currentHistogramMode == 2)
                return ts2Weight(ts);
            else if (currentHistogramMode == 1)
                return ts2Length(ts);

            return ts;
        }

        private double ts2Length(double ts)
        {
            // Length is 10^((ts - factor)/20), rounded down to hundreds above 1000 and to tens
            // above 100; otherwise it becomes a whole number, with a fraction of .6 or more
            // rounding up. Example: ts -20 with factor -70 gives about 316.2, which becomes 310.
            double l = Math.Pow(10, (ts - conversionFactor.GetValue()) / 20);
            if (l > 1000)
                l = (int)(l / 100.0) * 100.0;
            else if (l > 100)
                l = (int)(l / 10.0) * 10.0;
            else
                l = (int)(l + 0.4);
            return l;
        }

        private double ts2Weight(double ts)
        {
            double l = Math.Pow(10, (ts - conversionFactor.GetValue()) / 20);
            // Weight is weightFactor × length^weightExponent, computed from the unrounded length,
            // then rounded down to thousands above 10000, hundreds above 1000 and tens above 100.
            // Example: length 100, factor 0.01 and exponent 3 give 10000, which stays 10000.
            l = weightFactor.GetValue() * Math.Pow(l, weightExponent.GetValue());

            if (l > 10000)
                l = (int)(l / 1000.0) * 1000.0;
            else if (l > 1000)
                l = (int)(l / 100.0) * 100.0;
            else if (l > 100)
                l = (int)(l / 10.0) * 10.0;
            else
                l = (int)(l + 0.4);
            return l;
        }

        private double FromUDValue(double udValue)
        {
            if (currentHistogramMode == 2)
            {
                // The inverse is computed only when the exponent exceeds 1 and the factor exceeds
                // 0.00001; otherwise the UD value is returned unchanged as TS.
                if (weightExponent.GetValue() > 1 && weightFactor.GetValue() > 0.00001)
                {
                    // The weight is turned back into a length, then into TS as 20·log10(length) +
                    // factor. Subtracting 0.5 before the int cast, which truncates toward zero,
                    // turns -20.006 into -20 and 9.9 into 9.
                    double l = Math.Pow(udValue / weightFactor.GetValue(), 1 / weightExponent.GetValue());
                    double ts = 20 * Math.Log10(l) + conversionFactor.GetValue();
                    ts = (int)(ts - 0.5);
                    return ts;
                }
                return udValue;
            }
            else if (currentHistogramMode == 1)
            {
                // Example: UD 100 with factor -70 gives 20·2 - 70 = -30, and the int cast
                // truncates -30.5 to -30.
                double ts = 20 * Math.Log10(udValue) + conversionFactor.GetValue();
                ts = (int)(ts - 0.5);
                return ts;
            }

            return udValue;
        }

        #region Private Methods

        //***********************  EVENT HANDLING  *****************************

        private void lowerLimit_ValueChangeEvent(object sender, CommonAndInterfaces.Utility.Parameter.User.ParameterProxy.ValueChangeEventArgs args)
        {
            // Attribute changes carry new Minimum and Maximum values, cast directly to double. The
            // TS bounds are stored, converted to UD bounds with the current mode, and the UD value
            // is recomputed from the proxy. A value change only enables Apply.
            if (args.changeType == CommonAndInterfaces.Utility.Parameter.User.ParameterProxy.ChangeType.Attribute)
            {
                TSLowerLimitMinimum = (double)args.Attributes["Minimum"].Value;
                TSLowerLimitMaximum = (double)args.Attributes["Maximum"].Value;

                TSLowerLimitMinimumUD = ToUDValue(TSLowerLimitMinimum);
                TSLowerLimitMaximumUD = ToUDValue(TSLowerLimitMaximum);
 
                TSLowerLimitUD = ToUDValue(lowerLimit.GetValue());

                Notify("TSLowerLimit");
            }
            else
                ApplyIsEnabled = true;
        }

        /// <summary>
        /// UpperLimit Value sent
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void upperLimit_ValueChangeEvent(object sender, CommonAndInterfaces.Utility.Parameter.User.ParameterProxy.ValueChangeEventArgs args)
        {
            // Same sequence as the lower-limit handler, applied to the upper limit.
            if (args.changeType == CommonAndInterfaces.Utility.Parameter.User.ParameterProxy.ChangeType.Attribute)
            {
                TSUpperLimitMinimum = (double)args.Attributes["Minimum"].Value;
                TSUpperLimitMaximum = (double)args.Attributes["Maximum"].Value;

                TSUpperLimitMinimumUD = ToUDValue(TSUpperLimitMinimum);
                TSUpperLimitMaximumUD = ToUDValue(TSUpperLimitMaximum);
 
                TSUpperLimitUD = ToUDValue(upperLimit.GetValue());

                Notify("TSUpperLimit");
            }
            else
                ApplyIsEnabled = true;
        }

        /// <summary>
        /// Resolution Value sent
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void resolution_ValueChangeEvent(object sender, CommonAndInterfaces.Utility.Parameter.User.ParameterProxy.ValueChangeEventArgs args)
        {
            // Resolution has no UD form, so only its bounds are stored before the property is
            // notified again.
            if (args.changeType == CommonAndInterfaces.Utility.Parameter.User.ParameterProxy.ChangeType.Attribute)
            {
                ResolutionMinimum = (double)args.Attributes["Minimum"].Value;
                ResolutionMaximum = (double)args.Attributes["Maximum"].Value;

                Notify("Resolution");
            }
            else
                ApplyIsEnabled = true;
        }

        /// <summary>
        /// Max Percentage Value sent
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void maxPercentage_ValueChangeEvent(object sender, CommonAndInterfaces.Utility.Parameter.User.ParameterProxy.ValueChangeEventArgs args)
        {
            if (args.changeType == CommonAndInterfaces.Utility.Parameter.User.ParameterProxy.ChangeType.Attribute)
            {
                MaxPercentageMinimum = (double)args.Attributes["Minimum"].Value;
                MaxPercentageMaximum = (double)args.Attributes["Maximum"].Value;

                Notify("MaxPercentage");
            }
            else
                ApplyIsEnabled = true;
        }

        /// <summary>
        /// Histogram mode Value sent
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void histogramMode_ValueChangeEvent(object sender, CommonAndInterfaces.Utility.Parameter.User.ParameterProxy.ValueChangeEventArgs args)
        {
            // adjust settings
            if (args.changeType == CommonAndInterfaces.Utility.Parameter.User.ParameterProxy.ChangeType.Actual)
            {
                // Only an Actual change enables Apply; the mode flags and conversions are updated
                // for every change type.
                ApplyIsEnabled = true;
            }
            // Only the flag whose comparison is true acts, since false assignments are ignored. A
            // value outside 0 to 2 sets no flag but still reaches SetHistogramMode, where the
            // conversions then treat it like mode 0.
            dBUsed = (int)args.parameterValue == 0;
            LengthUsed = (int)args.parameterValue == 1;
            WeightUsed = (int)args.parameterValue == 2;
           
            SetHistogramMode((int)args.parameterValue);
        }

        #endregion


    }
}
