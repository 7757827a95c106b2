/*
 * Backs the colour-scale form with five parameter proxies under a per-channel, per-view path:
 * minimum colour levels for no TVG, TVG 20, TVG 40 and user TVG, plus a threshold index.
 * AcquireServices reads the channel and view from the launch parameters, and InitializeParameters
 * then builds the paths from them, so the two must run in that order. Attribute updates from the
 * server fill the slider bounds and the current values, and any other kind of change turns Apply
 * on. Apply to all copies the current values to keys directly under WindowManager/ModeControl and
 * turns Apply off only when every write succeeds.
 */
using System;
using System.Windows;
using Lornevia.CommonAndInterfaces.Utility;
using Lornevia.CommonAndInterfaces.Utility.Logging;
using Lornevia.CommonAndInterfaces.Utility.Parameter.User;
using Lornevia.ScreenManagement.WindowManager.FormBase;

namespace Lornevia.EchoSounderViews
{
    /// <summary>
    /// Color Scale window
    /// </summary>
    public class ColourScaleFormViewModel : FormBaseViewModel
    {

        /// <summary>
        /// Each proxy is bound to one server parameter in InitializeParameters, and the Min* and
        /// Threshold properties read and write through them rather than through fields.
        /// </summary>
        private readonly DoubleParameterProxy colorMinNoTVG = new DoubleParameterProxy();
        private readonly DoubleParameterProxy colorMinTVG20 = new DoubleParameterProxy();
        private readonly DoubleParameterProxy colorMinTVG40 = new DoubleParameterProxy();
        private readonly DoubleParameterProxy colorMinUserTVG = new DoubleParameterProxy();
        private readonly IntParameterProxy svThreshold = new IntParameterProxy();

        /// <summary>
        /// Slider bounds filled from the Minimum and Maximum attributes in the value-change
        /// handlers. They are only stored and announced through Notify, and nothing in this class
        /// clamps a value to them.
        /// </summary>
        private double noTvgMinimumLimit;
        private double noTvgMaximumLimit;

        private double tvg20MinimumLimit;
        private double tvg20MaximumLimit;

        private double tvg40MinimumLimit;
        private double tvg40MaximumLimit;

        private double userTvgMinimumLimit;
        private double userTvgMaximumLimit;

        private int thresholdMinimum;
        private int thresholdMaximum;

        public ColourScaleFormViewModel()
        {
        }

        protected override void AcquireServices(IServiceProvider serviceProvider, object[] parameters)
        {
            // parameters[1] is the channel id and parameters[2] the view name. A null or short
            // array or a non-string entry throws here, and base.AcquireServices still runs
            // afterwards.
            try
            {
                channelId = (string)parameters[1];
                viewName = (string)parameters[2];
            }
            catch (Exception ex)
            {
                // The exception is only logged at debug level, and the fields keep whatever was
                // assigned before the failure, e.g. channelId alone when only parameters[2] is
                // missing.
                MsgLog.LogDebugMessage("ColourScaleForm:Exception reading parameters. " + ex.Message);
            }

            base.AcquireServices(serviceProvider, parameters);
        }

        /// <summary>
        /// Paramaters are initialized
        /// </summary>
        protected override void InitializeParameters()
        {
            // A null channelId or viewName concatenates as an empty string, giving segments such
            // as ModeControl//. With channel CH1 and view Echogram the first key is
            // WindowManager/ModeControl/CH1/Echogram/ColorMinNoTVG.
            var path = "WindowManager/ModeControl/" + channelId + "/" + viewName + "/";

            ParameterSet.Add(colorMinNoTVG.Initialize(path + "ColorMinNoTVG"));
            ParameterSet.Add(colorMinTVG20.Initialize(path + "ColorMinTVG20"));
            ParameterSet.Add(colorMinTVG40.Initialize(path + "ColorMinTVG40"));
            ParameterSet.Add(colorMinUserTVG.Initialize(path + "ColorMinUser"));
            ParameterSet.Add(svThreshold.Initialize(path + "ThresholdIndex"));

            // Handlers are attached before Subscribe, so values and attributes delivered through
            // the subscription pass through them.
            colorMinNoTVG.ValueChangeEvent += colorMinNoTVG_ValueChangeEvent;
            colorMinTVG20.ValueChangeEvent += colorMinTVG20_ValueChangeEvent;
            colorMinTVG40.ValueChangeEvent += colorMinTVG40_ValueChangeEvent;
            colorMinUserTVG.ValueChangeEvent += colorMinUserTVG_ValueChangeEvent;
            svThreshold.ValueChangeEvent += svThreshold_ValueChangeEvent;

            ParameterSet.Subscribe(ServerApplicationPrefix);
            
            base.InitializeParameters();
            
            // Apply is switched off after the base setup, so the form opens with nothing pending
            // even if a change event enabled it during subscription.
            ApplyIsEnabled = false;
        }

        /// <summary>
        /// An Attribute change carries the server's Minimum and Maximum and the current value.
        /// These are unboxed as double, so an attribute holding another numeric type throws. The
        /// value goes through MinNoTvg, which truncates it to one decimal and notifies the view,
        /// while every other change type enables Apply. The three colour handlers below follow the
        /// same pattern.
        /// </summary>
        private void colorMinNoTVG_ValueChangeEvent(object sender, ParameterProxy.ValueChangeEventArgs args)
        {
            if (args.changeType == ParameterProxy.ChangeType.Attribute)
            {
                NoTvgMinimumLimit = (double)args.Attributes["Minimum"].Value;
                NoTvgMaximumLimit = (double)args.Attributes["Maximum"].Value;

                MinNoTvg = (double)args.parameterValue;
            }
            else
            {
                ApplyIsEnabled = true;
            }
        }

        private void colorMinTVG20_ValueChangeEvent(object sender, ParameterProxy.ValueChangeEventArgs args)
        {
            if (args.changeType == ParameterProxy.ChangeType.Attribute)
            {
                Tvg20MinimumLimit = (double)args.Attributes["Minimum"].Value;
                Tvg20MaximumLimit = (double)args.Attributes["Maximum"].Value;

                MinTvg20 = (double)args.parameterValue;
            }
            else
            {
                ApplyIsEnabled = true;
            }
        }

        private void colorMinTVG40_ValueChangeEvent(object sender, ParameterProxy.ValueChangeEventArgs args)
        {
            if (args.changeType == ParameterProxy.ChangeType.Attribute)
            {
                Tvg40MinimumLimit = (double)args.Attributes["Minimum"].Value;
                Tvg40MaximumLimit = (double)args.Attributes["Maximum"].Value;

                MinTvg40 = (double)args.parameterValue;
            }
            else
            {
                ApplyIsEnabled = true;
            }
        }

        private void colorMinUserTVG_ValueChangeEvent(object sender, ParameterProxy.ValueChangeEventArgs args)
        {
            if (args.changeType == ParameterProxy.ChangeType.Attribute)
            {
                UserTvgMinimumLimit = (double)args.Attributes["Minimum"].Value;
                UserTvgMaximumLimit = (double)args.Attributes["Maximum"].Value;

                MinUserTvg = (double)args.parameterValue;
            }
            else
            {
                ApplyIsEnabled = true;
            }
        }

        /// <summary>
        /// Same pattern as the colour handlers, but the values are unboxed as int and the threshold
        /// is stored without truncation.
        /// </summary>
        private void svThreshold_ValueChangeEvent(object sender, ParameterProxy.ValueChangeEventArgs args)
        {
            if (args.changeType == ParameterProxy.ChangeType.Attribute)
            {
                ThresholdMinimum = (int)args.Attributes["Minimum"].Value;
                ThresholdMaximum = (int)args.Attributes["Maximum"].Value;

                Threshold = (int)args.parameterValue;
            }
            else
            {
                ApplyIsEnabled = true;
            }
        }

        /// <summary>
        /// Sends the current value of each of the five proxies with SetParameterNC_r and does
        /// nothing when ParameterServer is null. The paths carry no channel or view segment and no
        /// ServerApplicationPrefix, unlike the subscribed ones.
        /// </summary>
        public void applyToAll_Click(object sender, RoutedEventArgs e)
        {
            if (ParameterServer != null)
            {
                var path = "WindowManager/ModeControl/";

                int objErr = Constants.S_OK;
                // Each call reports its status through objErr, and failed ORs in every negative
                // result, so a single failing write among the five is enough.
                bool failed = false;
                ParameterServer.SetParameterNC_r(path + "ColorMinNoTVG", colorMinNoTVG.GetValue(), ref objErr);
                failed |= objErr < 0;
                ParameterServer.SetParameterNC_r(path + "ColorMinTVG20", colorMinTVG20.GetValue(), ref objErr);
                failed |= objErr < 0;
                ParameterServer.SetParameterNC_r(path + "ColorMinTVG40", colorMinTVG40.GetValue(), ref objErr);
                failed |= objErr < 0;
                ParameterServer.SetParameterNC_r(path + "ColorMinUser", colorMinUserTVG.GetValue(), ref objErr);
                failed |= objErr < 0;
                // ThresholdIndex is sent as the int held by svThreshold, while the other four
                // values are doubles.
                ParameterServer.SetParameterNC_r(path + "ThresholdIndex", svThreshold.GetValue(), ref objErr);
                failed |= objErr < 0;

                // A rejected write leaves Apply on, so the values can be sent again.
                if (!failed)
                    ApplyIsEnabled = false;
            }
        }

        /// <summary>
        /// No Tvg minimum threshold in decibel
        /// </summary>
        public double MinNoTvg
        {
            set
            {
                // Truncates toward zero to one decimal before storing: 12.38 becomes 123.8, then
                // 123, then 12.3, and -70.37 becomes -70.3, not -70.4. MinTvg20, MinTvg40 and
                // MinUserTvg use the same cast.
                colorMinNoTVG.SetValue((int)(value * 10) / 10.0);
                Notify("MinNoTvg");
            }
            get
            {
                return colorMinNoTVG.GetValue();
            }
        }

        /// <summary>
        /// Sv related item
        /// </summary>
        public double NoTvgMinimumLimit
        {
            // Setting a limit only updates the field and raises Notify for that name. It does not
            // touch the proxies or enable Apply.
            set
            {
                noTvgMinimumLimit = value;
                Notify("NoTvgMinimumLimit");
            }
            get
            {
                return noTvgMinimumLimit;
            }
        }

        /// <summary>
        /// Sv related item
        /// </summary>
        public double NoTvgMaximumLimit
        {
            set
            {
                noTvgMaximumLimit = value;
                Notify("NoTvgMaximumLimit");
            }
            get
            {
                return noTvgMaximumLimit;
            }
        }

        /// <summary>
        /// TVG 20 minimum threshold in decibel
        /// </summary>
        public double MinTvg20
        {
            set
            {
                colorMinTVG20.SetValue((int)(value * 10) / 10.0);
                Notify("MinTvg20");
            }
            get
            {
                return colorMinTVG20.GetValue();
            }
        }


        /// <summary>
        /// Sv related item
        /// </summary>
        public double Tvg20MinimumLimit
        {
            set
            {
                tvg20MinimumLimit = value;
                Notify("Tvg20MinimumLimit");
            }
            get
            {
                return tvg20MinimumLimit;
            }
        }

        /// <summary>
        /// Sv related item
        /// </summary>
        public double Tvg20MaximumLimit
        {
            set
            {
                tvg20MaximumLimit = value;
                Notify("Tvg20MaximumLimit");
            }
            get
            {
                return tvg20MaximumLimit;
            }
        }

        /// <summary>
        /// TVG 40 minimum threshold in decibel
        /// </summary>
        public double MinTvg40
        {
            set
            {
                colorMinTVG40.SetValue((int)(value * 10) / 10.0);
                Notify("MinTvg40");
            }
            get
            {
                return colorMinTVG40.GetValue();
            }
        }

        /// <summary>
        /// Sv related item
        /// </summary>
        public double Tvg40MinimumLimit
        {
            set
            {
                tvg40MinimumLimit = value;
                Notify("Tvg40MinimumLimit");
            }
            get
            {
                return tvg40MinimumLimit;
            }
        }
        /// <summary>
        /// Sv related item
        /// </summary>
        public double Tvg40MaximumLimit
        {
            set
            {
                tvg40MaximumLimit = value;
                Notify("Tvg40MaximumLimit");
            }
            get
            {
                return tvg40MaximumLimit;
            }
        }

        /// <summary>
        /// User minimum threshold in decibel
        /// </summary>
        public double MinUserTvg
        {
            set
            {
                colorMinUserTVG.SetValue((int)(value * 10) / 10.0);
                Notify("MinUserTvg");
            }
            get
            {
                return colorMinUserTVG.GetValue();
            }
        }

        /// <summary>
        /// Sv related item
        /// </summary>
        public double UserTvgMinimumLimit
        {
            set
            {
                userTvgMinimumLimit = value;
                Notify("UserTvgMinimumLimit");
            }
            get
            {
                return userTvgMinimumLimit;
            }
        }

        /// <summary>
        /// Sv related item
        /// </summary>
        public double UserTvgMaximumLimit
        {
            set
            {
                userTvgMaximumLimit = value;
                Notify("UserTvgMaximumLimit");
            }
            get
            {
                return userTvgMaximumLimit;
            }
        }

        /// <summary>
        /// Unlike the colour minimums, the threshold index is an int and is written unchanged.
        /// </summary>
        public int Threshold
        {
            set
            {
                svThreshold.SetValue(value);
                Notify("Threshold");
            }
            get
            {
                return svThreshold.GetValue();
            }
        }

        /// <summary>
        /// Sv related item
        /// </summary>
        public int ThresholdMinimum
        {
            set
            {
                thresholdMinimum = value;
                Notify("ThresholdMinimum");
            }
            get
            {
                return thresholdMinimum;
            }
        }

        /// <summary>
        /// Sv related item
        /// </summary>
        public int ThresholdMaximum
        {
            set
            {
                thresholdMaximum = value;
                Notify("ThresholdMaximum");
            }
            get
            {
                return thresholdMaximum;
            }
        }

        /// <summary>
        /// The channel id
        /// </summary>
        private string channelId { get; set; }

        /// <summary>
        /// The name of the current view in WindowManager
        /// </summary>
        private string viewName { get; set; }
    }
}
