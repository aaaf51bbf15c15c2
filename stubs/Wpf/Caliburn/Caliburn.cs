// Stand-in for Caliburn.Micro's WPF part, compiled where the real package is not served (off
// Windows): the members the Distributor calls. It does not bind views by convention.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;

[assembly: XmlnsDefinition("http://www.caliburnproject.org", "Caliburn.Micro")]

namespace Caliburn.Micro
{
    public interface IWindowManager
    {
        void ShowWindow(object rootModel);
    }

    /// <summary>
    /// Shows the window named after the view model (ViewModels.XViewModel: Views.XView) with the
    /// view model as its DataContext.
    /// </summary>
    public class WindowManager : IWindowManager
    {
        public void ShowWindow(object rootModel)
        {
            var type = rootModel.GetType();
            var viewName = type.FullName.Replace(".ViewModels.", ".Views.").Replace("ViewModel", "View");
            var window = (Window)Activator.CreateInstance(type.Assembly.GetType(viewName, true));
            window.DataContext = rootModel;
            window.Show();
        }
    }

    public static class Message
    {
        /// <summary>
        /// Setting Attach here only stores the text, whereas Caliburn.Micro parses it into triggers
        /// and actions, so in this stub no view event reaches a view model.
        /// </summary>
        public static readonly DependencyProperty AttachProperty =
            DependencyProperty.RegisterAttached("Attach", typeof(string), typeof(Message));

        public static void SetAttach(DependencyObject d, string attachText) { d.SetValue(AttachProperty, attachText); }
        public static string GetAttach(DependencyObject d) { return (string)d.GetValue(AttachProperty); }
    }

    public abstract class BootstrapperBase
    {
        private readonly bool useApplication;

        protected BootstrapperBase(bool useApplication = true)
        {
            this.useApplication = useApplication;
        }

        protected Application Application { get; set; }

        protected void Initialize()
        {
            // The selected assemblies are discarded, whereas Caliburn.Micro adds them to its
            // assembly source for finding views and view models.
            this.SelectAssemblies();
            if (this.useApplication)
            {
                this.Application = Application.Current;
                this.Application.DispatcherUnhandledException += this.OnUnhandledException;
                this.Application.Exit += this.OnExit;
            }
            this.Configure();
        }

        protected void DisplayRootViewFor<TViewModel>()
        {
            var windowManager = (IWindowManager)this.GetInstance(typeof(IWindowManager), null);
            windowManager.ShowWindow(this.GetInstance(typeof(TViewModel), null));
        }

        protected virtual void Configure() { }
        protected virtual IEnumerable<Assembly> SelectAssemblies() { return new[] { Assembly.GetEntryAssembly() }; }
        protected virtual object GetInstance(Type service, string key) { return Activator.CreateInstance(service); }
        protected virtual IEnumerable<object> GetAllInstances(Type service) { return new[] { this.GetInstance(service, null) }; }
        protected virtual void BuildUp(object instance) { }
        protected virtual void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e) { }
        protected virtual void OnExit(object sender, EventArgs e) { }
    }
}
