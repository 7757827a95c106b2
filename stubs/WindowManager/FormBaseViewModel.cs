// Stand-in for the maker's form framework (WindowManager), which cannot be had: the view model
// under each settings form, with the plainest OK, Apply and Cancel. It carries no WPF type, so
// that it loads where WPF does not run.
using System;
using System.ComponentModel;
using System.Windows.Input;
using Lornevia.CommonAndInterfaces.Interop.Parameter2;
using Lornevia.CommonAndInterfaces.Utility;
using Lornevia.CommonAndInterfaces.Utility.Parameter.User;

namespace Lornevia.ScreenManagement.WindowManager.FormBase
{
    public class FormBaseViewModel : INotifyPropertyChanged
    {
        private bool applyIsEnabled;

        public FormBaseViewModel()
        {
            ServerApplicationPrefix = "Local";
            OkCommand = new FormCommand(o => Ok(), o => true);
            ApplyCommand = new FormCommand(o => Apply(), o => ApplyIsEnabled);
            CancelCommand = new FormCommand(o => Cancel(), o => true);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Raised by OK and Cancel: the form closes.</summary>
        public event EventHandler CloseRequested;

        public ParameterProxySet ParameterSet { get; private set; }
        public IParameterServerDN ParameterServer { get; private set; }
        public string ServerApplicationPrefix { get; set; }
        public string HelpId { get; set; }
        public ScreenOpacity ScreenOpacity { get; set; }

        public ICommand OkCommand { get; private set; }
        public ICommand ApplyCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }

        public bool ApplyIsEnabled
        {
            get { return applyIsEnabled; }
            set
            {
                applyIsEnabled = value;
                Notify("ApplyIsEnabled");
                ((FormCommand)ApplyCommand).RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// The form's entry: the parameter server and an empty parameter set first, so that they
        /// are there for every view model, then the view model's services and its parameters.
        /// </summary>
        public void Initialize(IServiceProvider serviceProvider, params object[] parameters)
        {
            ParameterServer = serviceProvider == null ? null : serviceProvider.GetService(typeof(IParameterServerDN)) as IParameterServerDN;
            ParameterSet = new ParameterProxySet(ParameterServer);
            AcquireServices(serviceProvider, parameters);
            InitializeParameters();
        }

        protected virtual void AcquireServices(IServiceProvider serviceProvider, object[] parameters)
        {
        }

        protected virtual void InitializeParameters()
        {
        }

        /// <summary>Writes the changed values to the server.</summary>
        protected virtual bool AcceptChanges()
        {
            ParameterSet.AcceptChanges();
            return true;
        }

        public void Apply()
        {
            if (AcceptChanges())
                ApplyIsEnabled = false;
        }

        public void Ok()
        {
            Apply();
            Close();
        }

        public void Cancel()
        {
            ParameterSet.RejectChanges();
            Close();
        }

        /// <summary>Ends the subscriptions when the form closes.</summary>
        public void ReleaseServices()
        {
            if (ParameterSet != null)
            {
                ParameterSet.Unsubscribe();
                ParameterSet.Terminate();
            }
        }

        protected void Notify(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        private void Close()
        {
            if (CloseRequested != null)
                CloseRequested(this, EventArgs.Empty);
        }

        private class FormCommand : ICommand
        {
            private readonly Action<object> execute;
            private readonly Func<object, bool> canExecute;

            public FormCommand(Action<object> execute, Func<object, bool> canExecute)
            {
                this.execute = execute;
                this.canExecute = canExecute;
            }

            public event EventHandler CanExecuteChanged;

            public bool CanExecute(object parameter) { return canExecute(parameter); }
            public void Execute(object parameter) { execute(parameter); }

            public void RaiseCanExecuteChanged()
            {
                if (CanExecuteChanged != null)
                    CanExecuteChanged(this, EventArgs.Empty);
            }
        }
    }
}
