/*
 * Holds four integer settings for an integration view (the axis type, ping span, time span and a
 * view ratio) and registers them with the parameter provider base class under the names
 * HorizontalAxis, PingSpan, TimeSpan and ViewRatio. LoadState_r and SaveState_r copy the same four
 * values to and from a persisted-state store, keyed by each parameter's name. Acquiring services,
 * starting and stopping only report success, and releasing services cleans up the registered
 * parameters.
 */
using System;

using System.Windows;

using Lornevia.CommonAndInterfaces.Interop.Parameter2;
using Lornevia.CommonAndInterfaces.Utility.Parameter.Provider;
using Lornevia.CommonAndInterfaces.Utility.Logging;

using Lornevia.FormsAndControls.CommonWpfControls;
using Lornevia.ScreenManagement.WindowManager.FormBase;

using Lornevia.CommonAndInterfaces.Utility;


namespace Lornevia.EchoSounderViews.WpfEchogram
{
    public class IntegrationControl :
                      
        ParameterProviderComponent, Lornevia.CommonAndInterfaces.Interop.PersistState.IPersistStateDN
    {
        /// <summary>
        /// The names used as storage keys come from the Initialize calls in InitializeParameters,
        /// which the constructor runs before any load or save.
        /// </summary>
        private Lornevia.CommonAndInterfaces.Utility.Parameter.Provider.IntParameter integrationAxis = new Lornevia.CommonAndInterfaces.Utility.Parameter.Provider.IntParameter();
        private Lornevia.CommonAndInterfaces.Utility.Parameter.Provider.IntParameter timeSpan = new Lornevia.CommonAndInterfaces.Utility.Parameter.Provider.IntParameter();
        private Lornevia.CommonAndInterfaces.Utility.Parameter.Provider.IntParameter pingSpan = new Lornevia.CommonAndInterfaces.Utility.Parameter.Provider.IntParameter();
        private Lornevia.CommonAndInterfaces.Utility.Parameter.Provider.IntParameter viewRatio = new Lornevia.CommonAndInterfaces.Utility.Parameter.Provider.IntParameter();
       

        #region constructor
        public IntegrationControl()
        {
            ComponentName = "IntegrationControl";
            InitializeParameters();
        }
        #endregion

        #region overrides ParameterProviderComponent
        protected override Boolean OnAcquireServices()
        {
            return true;
        }

        protected override bool OnStart()
        {
            return true;
        }

        protected override Boolean OnStop()
        {

            return true;
        }

        protected override Boolean OnReleaseServices()
        {
            // The parameters registered in InitializeParameters are cleaned up here, on release,
            // rather than on stop.
            CleanupParameters();
            return true;
        }
        #endregion

        #region IPersistState Members

        /// <summary>
        /// The result is 0 once the storage wrapper has been built. Each value is looked up under
        /// the parameter's own name, with its current value passed beside it, and stored back
        /// through Set.
        /// </summary>
        public void LoadState_r(object pUnkStateContext, int persistStateFlag, object pIUnkClientsEnum, out int result)
        {
            result = -2;
            ParamStg s = new ParamStg(pUnkStateContext);

            if (s != null)
            {
                result = 0;

                integrationAxis.Set(s.GetLongValue(integrationAxis.Name, (int)integrationAxis));
                pingSpan.Set(s.GetLongValue(pingSpan.Name, (int)pingSpan));
                timeSpan.Set(s.GetLongValue(timeSpan.Name, (int)timeSpan));

                viewRatio.Set(s.GetLongValue(viewRatio.Name, (int)viewRatio));
            }
        }

        /// <summary>
        /// Writes the same four names that LoadState_r reads, so a saved state loads back into the
        /// matching parameters.
        /// </summary>
        public void SaveState_r(object pUnkStateContext, int persistStateFlag, object pIUnkClientsEnum, out int result)
        {
            result = -2;
            ParamStg s = new ParamStg(pUnkStateContext);

            if (s != null)
            {
                result = 0;

                s.SetLongValue(integrationAxis.Name, (int)integrationAxis);
                s.SetLongValue(pingSpan.Name, (int)pingSpan);
                s.SetLongValue(timeSpan.Name, (int)timeSpan);

                s.SetLongValue(viewRatio.Name, (int)viewRatio);

            }
        }

        #endregion
        #region privat functions
        private void InitializeParameters()
        {
            // The axis default is the view-size mode, which is also the value HorizontalAxisForm
            // falls back to for unknown axis types.
            Add(integrationAxis.Initialize("HorizontalAxis", "Axis type defining calculation interval", (int)Lornevia.CommonAndInterfaces.Interop.EKDefinitions.enumViewAxis.axisViewSize));
            Add(pingSpan.Initialize("PingSpan", "Calculation interval if ping numbers is selected", 1000, 10, 3500, 1000));
            Add(timeSpan.Initialize("TimeSpan", "Calculation interval if time is selected", 600, 30, 12000, 600)); // default is 10 minutes
            Add(viewRatio.Initialize("ViewRatio", "Portion of display used in histogram", 0, 0, 3, 0));
        }
        #endregion
    }
}
