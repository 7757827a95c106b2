/*
 * Works out which ping an integration should start from and announces it whenever that ping
 * changes. The echogram feeds in the first visible and current ping numbers, and the parameter
 * server supplies a horizontal-axis mode together with its span and ratio settings. The mode picks
 * one of three rules: a fixed number of pings back, a fixed number of seconds back, or a fraction
 * of the visible pings. Any result that differs from the last one is sent out through
 * OnNewCalculateStart. AcquireServices creates the shared parameter set and subscribes the
 * handlers, and ReleaseServices undoes both.
 */
using System;
using Lornevia.CommonAndInterfaces.ManagedInterfaces;
using Lornevia.CommonAndInterfaces.Interop.Parameter2;
using Lornevia.CommonAndInterfaces.Interop.EKDefinitions;
using Lornevia.CommonAndInterfaces.Utility.Parameter.User;
using Lornevia.CommonAndInterfaces.Utility.Logging; 

namespace Lornevia.EchoSounderViews.WpfEchogram
{
    public partial class IntegrationControlClient : IComponentRunControl
    {
        //Int parameters section
        IntParameterProxy integrationAxis = new IntParameterProxy();
        IntParameterProxy timeSpan = new IntParameterProxy();
        IntParameterProxy pingSpan = new IntParameterProxy();
        IntParameterProxy viewRatio = new IntParameterProxy();

        /// <summary>
        /// Created in AcquireServices and set back to null in ReleaseServices.
        /// </summary>
        ParameterProxySet parameterSet; //Set of int parameters

        //Echogram object
        EchogramView _echogram;

        int _firstViewPing;
        int _currentPing;
        /// <summary>
        /// Holds the last start ping that was announced, so a repeated result raises no event.
        /// </summary>
        int _startPing = 1;       //if LastPing >= startPing then update.
        /// <summary>
        /// Holds 2 to the power of minus the ViewRatio parameter, and keeps it updated in every
        /// axis mode so that a later switch to view-size mode uses it.
        /// </summary>
        double _viewRatio = 1.0;

        public IntegrationControlClient()
        {}

        public void FirstViewPing(int first)
        {
            _firstViewPing = first;
            // The first visible ping only matters in view-size mode, so ping-number and time modes
            // skip any recalculation here.
            switch ((enumViewAxis)integrationAxis.GetValue())
            {
                case enumViewAxis.axisPingNumber:
                case enumViewAxis.axisTime:
                    break;
                default:
                    NewFirstViewRatio();
                    break;
            }
        }

        public void CurrentPing(int current)
        {
            _currentPing = current;
            // In view-size mode a new current ping does not trigger a recalculation on its own.
            switch ((enumViewAxis)integrationAxis.GetValue())
            {
                case enumViewAxis.axisTime:
                    NewCurrentTime();
                    break;
                case enumViewAxis.axisPingNumber:
                    NewCurrentPing();
                    break;
                default:
                    break;
            }
        }

        public void AddEchogram(IParameterProviderDN echogram)
        {
            // Only an EchogramView is kept, and it gets a reference back to this client; any other
            // provider is ignored.
            if (echogram is EchogramView)
            {
                _echogram = echogram as EchogramView;
                _echogram.IntegrationClient = this;
            }
        }

        //Start implement IComponentRunControl
        public bool AcquireServices(System.IServiceProvider integrator)
        {
            parameterSet = new ParameterProxySet(integrator.GetService(typeof(IParameterServerDN)));
            InitializeParameters();
            return true;
        }

        // The parameters are subscribed in AcquireServices, so starting and stopping have
        // nothing more to do.
        public bool Start()
        {
            return true;
        }

        public bool Stop()
        {
            return true;
        }

        public bool ReleaseServices()
        {
            // Handlers are removed before the set is torn down. A newly built delegate still
            // matches the one that was added, because it has the same target and method.
            integrationAxis.ValueChangeEvent -= new ParameterProxy.ValueChangeEventHandler(integrationAxis_ValueChangeEvent);
            viewRatio.ValueChangeEvent -= new ParameterProxy.ValueChangeEventHandler(viewRatio_ValueChangeEvent);
            pingSpan.ValueChangeEvent -= new ParameterProxy.ValueChangeEventHandler(pingSpan_ValueChangeEvent);
            timeSpan.ValueChangeEvent -= new ParameterProxy.ValueChangeEventHandler(timeSpan_ValueChangeEvent);
            // The null check skips the teardown when the set does not exist, for example when
            // ReleaseServices is called a second time.
            if (parameterSet != null)
            {
                parameterSet.Unsubscribe();
                parameterSet.Terminate();
                parameterSet = null;
            }
            return true;
        }
        //End implement IComponentRunControl

        private void InitializeParameters()
        {
            string baseString = "WindowManager/ModeControl/IntegrationControl/";
            parameterSet.Add(integrationAxis.Initialize(baseString + "HorizontalAxis"));
            parameterSet.Add(timeSpan.Initialize(baseString + "TimeSpan"));
            parameterSet.Add(pingSpan.Initialize(baseString + "PingSpan"));
            parameterSet.Add(viewRatio.Initialize(baseString + "ViewRatio"));

            // Handlers are attached before Subscribe("Local") is called.
            integrationAxis.ValueChangeEvent += new ParameterProxy.ValueChangeEventHandler(integrationAxis_ValueChangeEvent);
            viewRatio.ValueChangeEvent += new ParameterProxy.ValueChangeEventHandler(viewRatio_ValueChangeEvent);
            pingSpan.ValueChangeEvent += new ParameterProxy.ValueChangeEventHandler(pingSpan_ValueChangeEvent);
            timeSpan.ValueChangeEvent += new ParameterProxy.ValueChangeEventHandler(timeSpan_ValueChangeEvent);

            parameterSet.Subscribe("Local");
        }

        private void integrationAxis_ValueChangeEvent(object sender, ParameterProxy.ValueChangeEventArgs args)
        {
            switch ((enumViewAxis)integrationAxis.GetValue())
            {
                case enumViewAxis.axisTime:
                    NewCurrentTime();
                    break;
                case enumViewAxis.axisPingNumber:
                    NewCurrentPing();
                    break;
                default:
                    NewFirstViewRatio();
                    break;
            }
        }

        private void viewRatio_ValueChangeEvent(object sender, ParameterProxy.ValueChangeEventArgs args)
        {
            // Example: a parameter of 0 gives a ratio of 1.0, 1 gives 0.5 and 2 gives 0.25.
            _viewRatio = Math.Pow(2.0, -1.0 * Convert.ToInt32(args.parameterValue));
            if ((int)enumViewAxis.axisViewSize == integrationAxis.GetValue())
            {
                NewFirstViewRatio();
            }
        }

        private void pingSpan_ValueChangeEvent(object sender, ParameterProxy.ValueChangeEventArgs args)
        {
            if ((int)enumViewAxis.axisPingNumber == integrationAxis.GetValue())
            {
                NewCurrentPing();
            }
        }

        private void timeSpan_ValueChangeEvent(object sender, ParameterProxy.ValueChangeEventArgs args)
        {
            if ((int)enumViewAxis.axisTime == integrationAxis.GetValue())
            {
                NewCurrentTime();
            }
        }

        private void NewCurrentPing()
        {
            // The span is capped at the buffer length. Example: current 500 and PingSpan 100, with
            // a larger buffer, gives start 400.
            int start = _currentPing - Math.Min(EchogramView.PingBufferLength, pingSpan.GetValue());
            if (start == _startPing)
                return;
            NewCalculate(start);
        }

        private void NewCurrentTime()
        {
            if (_echogram != null)
            {
                int retval = 0;
                UInt64 time = _echogram.Ping2Time(_currentPing, 0, out retval);
                // If the current ping's time cannot be found, nothing is announced and the
                // previous start stays in place.
                if (retval < 0)
                {
                    MsgLog.LogDebugMessage("Failed to find time of cuttent ping " + _currentPing.ToString());
                    return;     //don't just want to do ping 0
                }
                // TimeSpan is in seconds and is scaled by FTSECOND into the units that Ping2Time
                // returns.
                time -= (UInt64)timeSpan.GetValue() * EchogramView.FTSECOND;  //convert to windos time units here.	
                // The ping found for the earlier time is raised to current minus buffer length if
                // it lies further back than that.
                int start = Math.Max(_currentPing - EchogramView.PingBufferLength, (int)_echogram.Time2Ping(time, 0, out retval));
                if (start == _startPing)
                    return;
                NewCalculate(start);
            }
        }

        private void NewFirstViewRatio()
        {
            // Example: current 1000, first visible 600 and ratio 0.5 give 200 pings back, so the
            // start is 800, capped at the buffer length.
            int start = _currentPing - Math.Min(EchogramView.PingBufferLength, (int)(_viewRatio * (_currentPing - _firstViewPing)));
            if (start == _startPing)
                return;
            NewCalculate(start);
        }

        public delegate void NewCalculateStart(int start);
        public event NewCalculateStart OnNewCalculateStart;
        internal void NewCalculate(int start)
        {
            // The event fires before _startPing is updated. The new start is recorded even when
            // there are no subscribers.
            if (OnNewCalculateStart != null)
                OnNewCalculateStart(start);
            _startPing = start;
        }

    }
}
