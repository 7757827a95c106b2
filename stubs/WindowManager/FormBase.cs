// Stand-in for the maker's form framework (WindowManager), which cannot be had: the windows of the
// settings forms. FormBase2 shows its view model's OK, Apply and Cancel wherever the form puts the
// view model (its formBottomLine); FormBase, the older form without a view model, adds the same
// three buttons below its content and calls its own AcceptChanges.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Lornevia.CommonAndInterfaces.Interop.Parameter2;
using Lornevia.CommonAndInterfaces.Utility;

namespace Lornevia.ScreenManagement.WindowManager.FormBase
{
    public class FormBase2 : Window
    {
        private FormBaseViewModel viewModel;

        public FormBase2()
        {
            SizeToContent = SizeToContent.WidthAndHeight;
            Resources.Add(new DataTemplateKey(typeof(FormBaseViewModel)), BottomLineTemplate());
            Closed += (s, e) => { if (viewModel != null) viewModel.ReleaseServices(); };
        }

        public FormBaseViewModel ViewModel
        {
            get { return viewModel; }
            set
            {
                viewModel = value;
                DataContext = value;
                viewModel.CloseRequested += (s, e) => Close();
            }
        }

        public void Initialize(IServiceProvider serviceProvider, IHierarchicalParameterStg storage, params object[] parameters)
        {
            ViewModel.Initialize(serviceProvider, parameters);
        }

        public void Show(object owner, bool modal)
        {
            Owner = owner as Window;
            if (modal)
                ShowDialog();
            else
                Show();
        }

        /// <summary>OK, Apply and Cancel, bound to the view model's commands.</summary>
        private static DataTemplate BottomLineTemplate()
        {
            FrameworkElementFactory panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            panel.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right);
            foreach (string name in new[] { "Ok", "Apply", "Cancel" })
            {
                FrameworkElementFactory button = new FrameworkElementFactory(typeof(Button));
                button.SetValue(ContentControl.ContentProperty, name == "Ok" ? "OK" : name);
                button.SetValue(FrameworkElement.MarginProperty, new Thickness(4));
                button.SetValue(FrameworkElement.MinWidthProperty, 70.0);
                button.SetBinding(Button.CommandProperty, new Binding(name + "Command"));
                panel.AppendChild(button);
            }
            return new DataTemplate(typeof(FormBaseViewModel)) { VisualTree = panel };
        }
    }

    public class FormBase : Window
    {
        protected IParameterServerDN parameterServer;

        public FormBase()
        {
            SizeToContent = SizeToContent.WidthAndHeight;
            Closed += (s, e) => ReleaseServices();
        }

        public void Initialize(IServiceProvider serviceProvider, IHierarchicalParameterStg storage, params object[] parameters)
        {
            AddBottomLine();
            AcquireServices(serviceProvider, parameters);
        }

        public void Show(object owner, bool modal)
        {
            Owner = owner as Window;
            if (modal)
                ShowDialog();
            else
                Show();
        }

        protected virtual void AcquireServices(IServiceProvider serviceProvider, object[] parameters)
        {
        }

        protected virtual bool AcceptChanges()
        {
            return true;
        }

        protected virtual void ReleaseServices()
        {
        }

        private void AddBottomLine()
        {
            Button ok = new Button { Content = "OK", Margin = new Thickness(4), MinWidth = 70 };
            Button applyButton = new Button { Content = "Apply", Margin = new Thickness(4), MinWidth = 70 };
            Button cancel = new Button { Content = "Cancel", Margin = new Thickness(4), MinWidth = 70 };
            ok.Click += (s, e) => { if (AcceptChanges()) Close(); };
            applyButton.Click += (s, e) => AcceptChanges();
            cancel.Click += (s, e) => Close();
            StackPanel bottomLine = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            bottomLine.Children.Add(ok);
            bottomLine.Children.Add(applyButton);
            bottomLine.Children.Add(cancel);
            object content = Content;
            Content = null;
            DockPanel root = new DockPanel();
            DockPanel.SetDock(bottomLine, Dock.Bottom);
            root.Children.Add(bottomLine);
            root.Children.Add((UIElement)content);
            Content = root;
        }
    }
}
