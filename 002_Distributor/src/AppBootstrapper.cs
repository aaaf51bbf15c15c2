/*
 * Starts the WPF application through Caliburn.Micro on top of a MEF composition container. The
 * constructor runs the base initialization, in which SelectAssemblies builds the catalog container
 * and Configure adopts it and registers a window manager; Configure depends on SelectAssemblies
 * having run first. The constructor then holds a named system mutex so only one such updater runs
 * at a time, fills its own imports, merges the provided visual resources into the application and
 * shows the main view model's window. Later lookups go through GetInstance, GetAllInstances and
 * BuildUp against that one container, and exit raises a static event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Windows;
using System.Threading;
using System.Reflection;
using System.Windows.Threading;
using Caliburn.Micro;
using Common;
using Common.Interfaces;
using Distributor.ViewModels;
using NonWindowsCommon;
using Resources.Resources;
using System.IO;

namespace Distributor
{
    public class AppBootstrapper : BootstrapperBase
    {
        /// <summary>
        /// Set once OnExit starts; it is static so code without a bootstrapper reference can check
        /// whether shutdown is under way.
        /// </summary>
        public static bool Exiting { get; private set; }
        [IOCProperty]
        protected ILog Logger { get; set; }
        [IOCProperty]
        protected IResourceProvider Resources { get; set; }

        /// <summary>
        /// Assigned in Configure; every lookup override below reads it, so none of them works
        /// before Configure has run.
        /// </summary>
        protected CompositionContainer Container { get; set; }
        protected MefDI Di { get; set; }

        /// <summary>
        /// Kept in a property so the acquired mutex stays referenced for the life of the process.
        /// </summary>
        protected Mutex Mutex { get; set; }

        /// <summary>
        /// Raised from OnExit after Exiting is set, so handlers already see Exiting as true.
        /// </summary>
        public static event ExitDelegate OnExiting;

        public AppBootstrapper() : base(true)
        {
            // Must come first: it runs assembly selection and configuration, which create
            // Container, and the imports and the view display below need that container.
            Initialize();
            if (Caliburn.Micro.Execute.InDesignMode == false)
            {
                Mutex = new Mutex(false, "IxravoSoftware");
                // Waits at most 50 ms; if another process already holds the same named mutex, this
                // one shows a notice and exits with code 1 instead of running alongside it.
                if (!Mutex.WaitOne(50, false))
                {
                    MessageBox.Show("Distributor cannot run because of another update application. Please close any other update applications before trying to run Distributor again. If you have any other questions, please call Tech Support.", "Update Software Already Running", MessageBoxButton.OK);
                    Environment.Exit(1);
                }
            }
            else
            {
                if (Mutex != null)
                {
                    Mutex.ReleaseMutex();
                }
                Mutex = null;
            }
            try
            {
                // Fills this bootstrapper's own dependencies, such as Logger and Resources, from
                // the container; if Resources stays unset, the next line throws and control lands
                // in the catch below.
                AttributedModelServices.SatisfyImportsOnce(Container, this);
                Application.Current.Resources.MergedDictionaries.Add(Resources.GetVisualResources() as ResourceDictionary);
            }
            catch (Exception e)
            {
                // Logger may still be null when composition itself failed, hence the console
                // fallback.
                if (Logger != null)
                {
                    Logger.ExceptionReport(e);
                }
                else
                {
                    Console.WriteLine(e.Message);
                    Console.WriteLine(e.StackTrace);
                }
                // Outside the designer a failure here is fatal: the user is told a resource
                // assembly is missing and the process exits with code 1.
                if (Caliburn.Micro.Execute.InDesignMode == false)
                {
                    MessageBox.Show("Hey, remember to copy the Resources.{Company}.dll to the bin folder in Ignition. Otherwise it won't load.\n\nAlso, remember to only have one.", "Missing Resource DLL", MessageBoxButton.OK, MessageBoxImage.Hand);
                    Environment.Exit(1);
                }
            }
            // Shows the main window; its DataContext is then the main view model, whose
            // IsPlusVersion is turned on only when a marker file with a fixed name sits next to
            // the executing assembly.
            DisplayRootViewFor<DistributorMainViewModel>();
            (Application.MainWindow.DataContext as DistributorMainViewModel).IsPlusVersion = File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "b0redatw.0rk"));
        }
        protected override void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs args)
        {
            // With a real logger, the full exception text, stack trace and data go to the debug
            // log while the user sees only the type and message; otherwise the whole exception
            // text goes into the message box. Handled is left unset here.
            if (Logger is NullLog == false)
            {
                var exceptionType = args.Exception.GetType();
                string userMessage = $"An unknown error occurred. Please report this error.\r\nException Type: {exceptionType.Name}";
                string log = $"A fatal error occurred.\r\nException Message: {args.Exception.ToString()}";
                if (args.Exception != null)
                {
                    var error = args.Exception;
                    userMessage += $"\r\nException Message: {error.Message}";
                    log += $"\r\nException Message: {error.Message}\r\nException Stack Trace: {error.StackTrace}\r\nException Data: {error.Data}";
                }
                Logger.Debug(log);
                MessageBox.Show(userMessage, "Error!", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            else
            {
                MessageBox.Show("An error occurred. Please report this error.\r\n" + args.Exception.ToString(), "Error!", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        protected override void Configure()
        {
            // Takes the container that SelectAssemblies built, so SelectAssemblies must have run
            // before this.
            Container = Di.Container;
            CompositionBatch batch = new CompositionBatch();
            // Registers one WindowManager so that requests for IWindowManager resolve through
            // GetInstance.
            batch.AddExportedValue<IWindowManager>(new WindowManager());
            Container.Compose(batch);
        }

        protected override IEnumerable<Assembly> SelectAssemblies()
        {
            // The two listed file names are kept out of the catalog scan; this must be set before
            // the container is built on the next lines.
            MefDI.ExcludeMasks = new List<string>() { "ftd2xx.dll", "ftd2xx64.dll" };
            MefDI.IncludeEntryAssembly = true;
            Di = MefDI.AssemblyAndEmbeddedCatalogContainer(".") as MefDI;
            // Union drops duplicates, so an assembly that is both scanned and embedded appears
            // once; this list is what the method returns.
            var assemblies = Di.Assemblies.Union(Di.EmbeddedAssemblies.Values);

            base.SelectAssemblies();
            return assemblies;
        }

        protected override object GetInstance(Type serviceType, string key)
        {
            // A null or empty key falls back to the type's contract name, so asking for
            // IWindowManager with no key finds the WindowManager that Configure registered.
            string contract = string.IsNullOrEmpty(key) ? AttributedModelServices.GetContractName(serviceType) : key;
            var exports = Container.GetExportedValues<object>(contract);
            // When several exports share the contract, the first is returned; when there are none,
            // an exception naming the contract is thrown.
            if (exports.Count() > 0)
            {
                return exports.First();
            }
            throw new Exception(string.Format("Could not locate any instances of contract {0}.", contract));
        }

        protected override IEnumerable<object> GetAllInstances(Type serviceType)
        {
            return Container.GetExportedValues<object>(AttributedModelServices.GetContractName(serviceType));
        }

        protected override void BuildUp(object instance)
        {
            // Fills the imports of an object that already exists without adding it to the
            // container.
            AttributedModelServices.SatisfyImportsOnce(Container, instance);
        }
        protected override void OnExit(object sender, EventArgs e)
        {
            // Set before the event is raised so handlers and any other code see shutdown already
            // in progress.
            Exiting = true;
            OnExiting?.Invoke();
            base.OnExit(sender, e);
        }
    }
}
