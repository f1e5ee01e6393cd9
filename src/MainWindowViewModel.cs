/*
 * Backs a WPF window that manages the locally installed Windows services whose names begin with
 * "Infusion Service". It lists them with their status and WCF ports, starts, stops and restarts
 * them, lets the user pick the SQL Server they use, and toggles a Private flag in the registry.
 * The constructor registers the ports dialog, wires the commands, starts a background worker that
 * lists SQL Server instances from the 64-bit registry view, loads the Private flag and the service
 * list, and then starts a one-second timer that keeps the statuses current. Ports are read from
 * and written back to each service executable's .config file, which is located through WMI.
 * Changing the SQL Server or the ports ends with an offer to restart or start the selected
 * service.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.ComponentModel.Composition;
using System.Text;
using Cinch;
using Microsoft.Win32;
using MEFedMVVM.ViewModelLocator;
using Infusion.CommonUtilities.Helpers;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Configuration;
using System.IO;
using System.Windows;
using Infusion.DataObjects;
using System.ServiceModel.Configuration;
using System.Management;
using System.Windows.Input;
using System.Windows.Threading;
using System.Timers;

namespace InfusionServiceStatusWPF
{
    /// <summary>
    /// Shared creation makes MEF hand every importer the same instance, and the export name is the
    /// key the view model locator resolves this view model by.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [ExportViewModel("MainWindowViewModel")]
    public class MainWindowViewModel : ViewModelBase
    {
        #region Data

        /// <summary>
        /// Used both as a prefix filter, so "Infusion Service" and any service whose name extends
        /// it are listed, and as the exact key name under the registry's Services branch when
        /// locating the executable.
        /// </summary>
        private const string _SERVICENAME = "Infusion Service";

        /// <summary>
        /// Injected through the importing constructor; every command reports its caught exceptions
        /// through this service.
        /// </summary>
        private IMessageBoxService _messageBoxService;
        /// <summary>
        /// Shows the modal ports editor registered under the "EditPortsWindow" key.
        /// </summary>
        private IUIVisualizerService _uiVisualizerService;

        /// <summary>
        /// A System.Timers.Timer raises Elapsed on thread-pool threads, not the UI thread, so its
        /// handler has to marshal onto the dispatcher.
        /// </summary>
        private System.Timers.Timer _timer;

        /// <summary>
        /// Runs the SQL instance lookup once, started from the constructor, so registry access
        /// doesn't block the window from appearing.
        /// </summary>
        private BackgroundWorker bgWorkerSQLServers = new BackgroundWorker();

        #endregion //Data

        #region Services Control

        #region Registry Functions

        /// <summary>
        /// Predefined Win32 root-key handles for RegOpenKeyEx; among them only HKEY_LOCAL_MACHINE
        /// is passed in this class.
        /// </summary>
        public static readonly UIntPtr HKEY_CLASSES_ROOT = new UIntPtr(0x80000000);
        public static readonly UIntPtr HKEY_CURRENT_USER = new UIntPtr(0x80000001);
        public static readonly UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002);
        public static readonly UIntPtr HKEY_USERS = new UIntPtr(0x80000003);
        public static readonly UIntPtr HKEY_PERFORMANCE_DATA = new UIntPtr(0x80000004);
        public static readonly UIntPtr HKEY_CURRENT_CONFIG = new UIntPtr(0x80000005);
        public static readonly UIntPtr HKEY_DYN_DATA = new UIntPtr(0x80000006);

        /// <summary>
        /// Access-mask flags that pick the 64-bit or the 32-bit registry view whatever the bitness
        /// of the running process.
        /// </summary>
        public static int KEY_WOW64_64KEY = 0x0100;
        public static int KEY_WOW64_32KEY = 0x0200;

        /// <summary>
        /// Static, so it holds the key opened by ReadRegKey between the open and close calls, and
        /// it is shared by every call.
        /// </summary>
        private static UIntPtr regKeyHandle;
        /// <summary>
        /// Access right that allows values to be read from the opened key.
        /// </summary>
        private const int KEY_QUERY_VALUE = 0x0001;
        private const int KEY_READ = 0x20019;

        /// <summary>
        /// Returns 0 on success and writes the opened key handle to hkResult.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        public static extern int RegOpenKeyEx(
            UIntPtr hKey,
            string subKey,
            int ulOptions,
            int samDesired,
            out UIntPtr hkResult);


        /// <summary>
        /// lpcbData goes in as the buffer size in bytes and comes back as the number of bytes
        /// written; a nonzero return, such as a value larger than the buffer, means failure.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern Int32 RegQueryValueEx(UIntPtr hKey, string lpValueName, int lpReserved, out uint lpType, byte[] lpData, ref uint lpcbData);



        /// <summary>
        /// Releases a handle opened by RegOpenKeyEx.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int RegCloseKey(UIntPtr hKey);
        #endregion //Registry Functions

        #endregion //Services Control

        #region Constructor

        [ImportingConstructor]
        public MainWindowViewModel(IMessageBoxService messageBoxService, IUIVisualizerService uiVisualizerService)
        {
            // Both services are kept for the view model's lifetime.
            _messageBoxService = messageBoxService;
            _uiVisualizerService = uiVisualizerService;

            // Must be registered before SavePortsCommand can show the dialog by this key.
            _uiVisualizerService.Register("EditPortsWindow", typeof(EditPortsWindow));

            #region Command Definitions

            // Set the SQL Server to use
            SetSQLServerCommand = new SimpleCommand<object, object>(
                x => CanExecuteSetSQLServerCommand,
                x => { ExecuteSetSQLServerCommand(); });

            // Restart selected Service
            RestartServiceCommand = new SimpleCommand<object, object>(
                x => CanExecuteRestartServiceCommand,
                x => { ExecuteRestartServiceCommand(); });

            // Stop selected Service
            StopServiceCommand = new SimpleCommand<object, object>(
                x => CanExecuteStopServiceCommand,
                x => { ExecuteStopServiceCommand(); });

            // Start selected Service
            StartServiceCommand = new SimpleCommand<object, object>(
                x => CanExecuteStartServiceCommand,
                x => { ExecuteStartServiceCommand(); });

            // Save the Currently Configured Ports for this service
            SavePortsCommand = new SimpleCommand<object, object>(
                x => CanExecuteSavePortsCommand,
                x => { ExecuteSavePortsCommand(); });
            #endregion //Command Definitions

            // Handlers are attached before RunWorkerAsync so the completion handler exists before
            // any result can arrive.
            this.SetupSQLServersBackgroundWorker();
            this.bgWorkerSQLServers.RunWorkerAsync();

            // Loads the Private flag into its field without writing it back to the registry.
            ReadPrivateStatus();


            // Fills the initially empty collection synchronously, so the list is populated before
            // the first timer tick.
            GetServices(InfusionServices);

            //prepare timer, with 1000 ms interval, which is 1 seconds
            _timer = new System.Timers.Timer(interval: 1000);
            _timer.Elapsed += _timer_Elapsed;
            // Started last, after the collection is filled and every command exists that the tick
            // relies on.
            _timer.Start();
        }

        /// <summary>
        /// Fires on a thread-pool thread every second. The collection is rebuilt only when it is
        /// empty; otherwise only statuses are refreshed, so services installed later are not added
        /// while the list still has entries. The bound collection is checked and filled on the UI
        /// dispatcher, so overlapping ticks can't both fill it.
        /// </summary>
        void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Invoke blocks this timer thread until the UI thread has finished the check and fill.
            _dispatcher.Invoke(new System.Action(() =>
            {
                if (this.InfusionServices == null ||
                    this.InfusionServices.Count <= 0)
                {
                    GetServices(this.InfusionServices);
                }
            }));
            // Runs on the timer thread after the dispatcher call returns.
            UpdateServicesStatus();
        }

        #endregion //Constructor

        #region Properties

        #region Command Properties

        // The Set SQL Server Command.
        public SimpleCommand<object, object> SetSQLServerCommand { get; private set; }

        // Check if property can be available.
        private bool CanExecuteSetSQLServerCommand
        {
            // Always enabled; whether anything changes is decided inside SetSqlServer.
            get { return true; }
        }

        // Sets the SQL Server Command.
        private void ExecuteSetSQLServerCommand()
        {
            try
            {
                // Any exception from the registry write or the follow-up dialogs ends here and is
                // shown to the user.
                SetSqlServer();
            }
            catch (Exception ex)
            {
                _messageBoxService.ShowError(ex.Message);
            }
        }


        /// <summary>
        /// Invokes the StartService Command
        /// </summary>
        private bool CanExecuteStartServiceCommand
        {
            get
            {
                // Start is offered only for a fully Stopped service, not for one that is pending.
                return this.SelectedService != null
                    && this.SelectedService.Status == ServiceControllerStatus.Stopped;
            }
        }

        public SimpleCommand<object, object> StartServiceCommand
        {
            get;
            private set;
        }

        private void ExecuteStartServiceCommand()
        {
            try
            {
                // FindService returns null when no service has that exact name, and the
                // dereference below then throws into the catch block.
                ServiceController service = this.FindService(this.SelectedService.ServiceName);
                service.Start();
                // Refresh reloads the cached status, which right after Start is typically
                // StartPending; the timer brings the final state later.
                service.Refresh();

                // Updating the row immediately re-evaluates the bound buttons without waiting for
                // the next tick.
                this.SelectedService.Status = service.Status;
            }
            catch (Exception ex)
            {
                _messageBoxService.ShowError(ex.Message);
            }
        }


        /// <summary>
        /// Invokes the StopService Command.
        /// </summary>
        private bool CanExecuteStopServiceCommand
        {
            get
            {
                // Only a Running service can be stopped; a paused or pending one leaves the
                // command disabled.
                return this.SelectedService != null
                    && this.SelectedService.Status == ServiceControllerStatus.Running;
            }
        }

        public SimpleCommand<object, object> StopServiceCommand
        {
            get;
            private set;
        }

        private void ExecuteStopServiceCommand()
        {
            try
            {
                ServiceController service = this.FindService(this.SelectedService.ServiceName);
                service.Stop();
                // Stop returns without waiting, so the refreshed status may still be StopPending.
                service.Refresh();

                this.SelectedService.Status = service.Status;
            }
            catch (Exception ex)
            {
                _messageBoxService.ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Prebuilt event args naming the Restart CanExecute property.
        /// </summary>
        public static readonly PropertyChangedEventArgs _canExecuteRestartServiceCommandEventArgs =
            ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.CanExecuteRestartServiceCommand);

        /// <summary>
        /// Invokes the ReStartService Command.
        /// </summary>
        private bool CanExecuteRestartServiceCommand
        {
            get
            {
                // Same condition as Stop, as a restart begins with a stop.
                return this.SelectedService != null
                    && this.SelectedService.Status == ServiceControllerStatus.Running;
            }
        }

        public SimpleCommand<object, object> RestartServiceCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Waits on the UI thread for up to 30 seconds for the service to report Stopped; a service
        /// that doesn't stop in that time is reported as an error and is not started.
        /// SelectedService.Status is not updated after Start; the timer picks it up later.
        /// </summary>
        private void ExecuteRestartServiceCommand()
        {
            try
            {
                ServiceController service = this.FindService(this.SelectedService.ServiceName);
                // An exception from Stop skips both the wait and the Start below.
                service.Stop();

                // WaitForStatus refreshes the cached Status itself and throws when the time runs
                // out.
                service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));

                // The reloaded ServiceController is used, so Start acts on the stopped service
                // whatever SelectedService still reports.
                service.Start();
            }
            catch (Exception ex)
            {
                _messageBoxService.ShowError(ex.Message);
            }
        }


        /// <summary>
        /// Invokes the SavePorts Command.
        /// </summary>
        public SimpleCommand<object, object> SavePortsCommand
        {
            get;
            private set;
        }

        private bool CanExecuteSavePortsCommand
        {
            // Enabled for any selected service whatever its status, since ports are edited in the
            // config file, not in the running service.
            get { return this.SelectedService != null; }
        }

        private void ExecuteSavePortsCommand()
        {
            try
            {
                // The dialog gets the selected row itself along with the full list of services.
                EditPortsViewModel viewModel = new EditPortsViewModel();
                viewModel.CurrentInfService = this.SelectedService;
                viewModel.Services = InfusionServices;

                // ShowDialog returns a nullable bool; null or false, as for a cancel, saves
                // nothing.
                var results = _uiVisualizerService.ShowDialog("EditPortsWindow", viewModel);
                if (results.HasValue && results.Value == true)
                {
                    // Saves whichever ports CurrentInfService holds once the dialog has accepted.
                    this.SetAndSaveServicePorts(viewModel.CurrentInfService);

                    // Ask to restart the service
                    if (_messageBoxService.ShowYesNo("The Infusion Service must be restarted for this to take effect." + Environment.NewLine + "Restart the service now?", CustomDialogIcons.Question) == CustomDialogResults.Yes)
                    {
                        // The Restart Service command is only enabled if the Service is currently running, so, check the CanExecute
                        // property for this Restart command and if we cannot execut this command, then just Start the service.

                        if (this.CanExecuteRestartServiceCommand == true)
                        {
                            // The argument passed to Execute is ignored, as the execute delegates
                            // built in the constructor discard their parameter.
                            this.RestartServiceCommand.Execute(true);
                        }
                        else if (this.CanExecuteStartServiceCommand == true)
                        {
                            this.StartServiceCommand.Execute(true);
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                _messageBoxService.ShowError(ex.Message);
            }
        }

        #endregion //Command Properties


        #region AvailableSQLServers

        /// <summary>
        /// Static args built once from the property expression so each notification doesn't rebuild
        /// the name.
        /// </summary>
        public static readonly PropertyChangedEventArgs _availableSQLServersEventArgs =
            ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.AvailableSQLServers);

        /// <summary>
        /// Captured by the field initializer on the thread that constructs the view model, which
        /// the worker and timer use to reach the UI thread.
        /// </summary>
        private Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;

        /// <summary>
        /// Starts empty; the worker first adds a placeholder entry, then the completion handler
        /// replaces everything with the real list.
        /// </summary>
        ObservableCollection<string> _availableSQLServers = new ObservableCollection<string>();
        public ObservableCollection<string> AvailableSQLServers
        {
            get { return _availableSQLServers; }
            set
            {

                // Reference comparison, so assigning the same collection again raises no
                // notification.
                if (_availableSQLServers == value)
                    return;

                _availableSQLServers = value;
                this.NotifyPropertyChanged(_availableSQLServersEventArgs);
            }
        }

        #endregion


        #region CurrentSQLServer

        public static readonly PropertyChangedEventArgs _currentSQLServerEventArgs =
          ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.CurrentSQLServer);

        /// <summary>
        /// The server saved in the registry under Software\Infusion, set by the worker and by
        /// SetSqlServer.
        /// </summary>
        private string _currentSQLServer;

        public string CurrentSQLServer
        {
            get { return _currentSQLServer; }
            set
            {
                // Skipping equal values avoids redundant notifications.
                if (_currentSQLServer == value)
                    return;

                _currentSQLServer = value;
                this.NotifyPropertyChanged(_currentSQLServerEventArgs);
            }
        }

        #endregion

        #region SelectedSQLServer

        public static readonly PropertyChangedEventArgs _selectedSQLServerEventArgs =
          ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.SelectedSQLServer);

        private string _selectedSQLServer;

        /// <summary>
        /// The server chosen in the UI; SetSqlServer acts only when it differs from
        /// CurrentSQLServer.
        /// </summary>
        public string SelectedSQLServer
        {
            get { return _selectedSQLServer; }
            set
            {
                if (_selectedSQLServer == value)
                    return;

                _selectedSQLServer = value;
                this.NotifyPropertyChanged(_selectedSQLServerEventArgs);
            }
        }

        #endregion //SelectedSQLServer

        #region IsPrivate

        public static readonly PropertyChangedEventArgs _isPrivateEventArgs =
            ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.IsPrivate);

        /// <summary>
        /// Mirrors the registry value Private under Software\Infusion.
        /// </summary>
        private bool _isPrivate;

        public bool IsPrivate
        {
            get { return _isPrivate; }
            set
            {
                if (_isPrivate == value)
                    return;

                // The field is assigned before SetPrivateStatus because that method writes the
                // field, not the incoming value.
                _isPrivate = value;

                // Each real change is written to the registry immediately; an exception here
                // propagates to the binding before any notification.
                SetPrivateStatus();

                this.NotifyPropertyChanged(_isPrivateEventArgs);
            }
        }

        #endregion //IsPrivate

        #region InfusionServices

        public static readonly PropertyChangedEventArgs _infusionServicesEventArgs =
            ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.InfusionServices);
        /// <summary>
        /// Starts as an empty collection, which the constructor fills in place.
        /// </summary>
        ObservableCollection<DOInfService> _infusionServices = new ObservableCollection<DOInfService>();



        public ObservableCollection<DOInfService> InfusionServices
        {
            get { return _infusionServices; }
            set
            {
                if (_infusionServices == value)
                    return;

                _infusionServices = value;
                this.NotifyPropertyChanged(_infusionServicesEventArgs);
            }
        }


        /// <summary>
        /// One row in the services list, holding a service's name, its last known status and the
        /// TCP and HTTP ports from its config; each setter raises a change only when the value
        /// differs.
        /// </summary>
        public class DOInfService : DOBase
        {
            #region ServiceName

            // The serviceName of the infusion service
            public static readonly PropertyChangedEventArgs _serviceNameEventArgs =
                ObservableHelper.CreateArgs<DOInfService>(x => x.ServiceName);

            private string _serviceName;
            public string ServiceName
            {
                get { return _serviceName; }
                set
                {
                    if (_serviceName == value)
                        return;

                    _serviceName = value;
                    this.NotifyPropertyChanged(_serviceNameEventArgs);
                }
            }

            #endregion //ServiceName

            #region Status

            // The status of the service. Running, Stopped etc
            public static readonly PropertyChangedEventArgs _statusEventArgs =
                ObservableHelper.CreateArgs<DOInfService>(x => x.Status);

            /// <summary>
            /// Defaults to the enum's zero value until the first read from a ServiceController.
            /// </summary>
            private ServiceControllerStatus _status;

            public ServiceControllerStatus Status
            {
                get { return _status; }
                set
                {
                    if (_status == value)
                        return;

                    _status = value;
                    this.NotifyPropertyChanged(_statusEventArgs);
                }
            }

            #endregion //Status

            #region PortTCP

            public static readonly PropertyChangedEventArgs _portTCPEventArgs =
                    ObservableHelper.CreateArgs<DOInfService>(x => x.PortTCP);

            /// <summary>
            /// Zero until a net.tcp base address is found in the service's config.
            /// </summary>
            private int _portTCP;

            public int PortTCP
            {
                get { return _portTCP; }
                set
                {
                    if (_portTCP == value)
                        return;

                    _portTCP = value;
                    this.NotifyPropertyChanged(_portTCPEventArgs);
                }
            }

            #endregion //PortTCP

            #region PortHTTP

            public static readonly PropertyChangedEventArgs _portHTTPEventArgs =
                    ObservableHelper.CreateArgs<DOInfService>(x => x.PortHTTP);

            /// <summary>
            /// Zero until a base address starting with http is found in the service's config.
            /// </summary>
            private int _portHTTP;

            public int PortHTTP
            {
                get { return _portHTTP; }
                set
                {
                    if (_portHTTP == value)
                        return;

                    _portHTTP = value;
                    this.NotifyPropertyChanged(_portHTTPEventArgs);
                }
            }

            #endregion //PortHTTP
        }

        #endregion //InfusionServices

        #region SelectedService

        public static readonly PropertyChangedEventArgs _selectedServiceEventArgs =
            ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.SelectedService);

        private DOInfService _selectedService;
        public DOInfService SelectedService
        {
            get { return _selectedService; }
            set
            {
                // Without an equality check, reassigning the same row still raises a notification.
                _selectedService = value;
                this.NotifyPropertyChanged(_selectedServiceEventArgs);
            }
        }

        #endregion //SelectedService

        #endregion //Properties

        #region Methods

        /// <summary>
        /// Attaches the worker's handlers; the constructor calls this before starting the worker.
        /// </summary>
        private void SetupSQLServersBackgroundWorker()
        {
            // Runs on a worker thread. It sets CurrentSQLServer there, while the placeholder goes
            // into the bound AvailableSQLServers on the UI dispatcher.
            this.bgWorkerSQLServers.DoWork += (s, e) =>
            {
                try
                {
                    // The cast leaves CurrentSQLServer null when the helper returns null; a
                    // failure of the helper goes to the empty catch.
                    this.CurrentSQLServer = (string)RegistryHelper.ReadRegistryKeyValue(
                        Registry.LocalMachine,
                        @"Software\Infusion",
                        "SQLServer");
                }
                catch
                {
                    // If there are any exceptions, then simply ignore them
                    // as this value will not exist on a new installation
                }

                // Populate the AvailableSQLServers Collection
                _dispatcher.Invoke(new System.Action(() => this.AvailableSQLServers.Add("Browsing for SQL Servers ...")));

                // The list is passed to RunWorkerCompleted through Result.
                e.Result = GetInfusionSQLInstanceConnections();
            };

            // RunWorkerCompleted is raised on the thread that started the worker when it has a
            // synchronization context, the UI thread here, so the collection is edited directly.
            this.bgWorkerSQLServers.RunWorkerCompleted += (s, e) =>
            {
                // Drops the placeholder added during DoWork.
                this.AvailableSQLServers.Clear();
                // Offered first so it is always available, even when no installed instance is
                // found.
                this.AvailableSQLServers.Add("(localdb)");
                // The cast fails if DoWork produced no list; GetInfusionSQLInstanceConnections
                // returns an empty list rather than null.
                foreach (string sqlServer in (List<string>)e.Result)
                {
                    this.AvailableSQLServers.Add(sqlServer);

                    // Exact, case-sensitive match, so the saved server is preselected only when
                    // spelled exactly as built here.
                    if (sqlServer == this.CurrentSQLServer)
                    {
                        this.SelectedSQLServer = sqlServer;
                    }
                }
            };
        }

        /// <summary>
        /// Turns the InstalledInstances registry value into connectable server names, or returns an
        /// empty list when the value can't be read.
        /// </summary>
        private List<string> GetInfusionSQLInstanceConnections()
        {
            List<string> result = new List<string>();
            string mssqlDBPath = "Software\\Microsoft\\Microsoft SQL Server";
            string mssqlKey = "InstalledInstances";

            string[] mssqlInstances = ReadRegKey(HKEY_LOCAL_MACHINE, mssqlDBPath, mssqlKey);
            if (mssqlInstances != null)
            {
                for (int j = 0; j <= mssqlInstances.GetUpperBound(0); j++)
                {
                    string serverName = string.Empty;
                    // MSSQLSERVER names the default instance, which is addressed by the machine
                    // name alone.
                    if (!mssqlInstances[j].Equals("MSSQLSERVER", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // For machine HOST and instance SQLEXPRESS this gives "HOST\SQLEXPRESS".
                        serverName = string.Format("{0}\\{1}", Environment.MachineName, mssqlInstances[j]);
                    }
                    else
                    {
                        serverName = Environment.MachineName;
                    }
                    result.Add(serverName);
                }
            }
            return result;
        }

        /// <summary>
        /// Reads a multi-string registry value through the Win32 API so the 64-bit view can be
        /// forced; returns null when the key can't be opened or the value can't be read.
        /// </summary>
        private static string[] ReadRegKey(UIntPtr rootKey, string keyPath, string valueName)
        {
            //(64 bit System only) We have to specify which version
            //of the registry we want to read.
            if (RegOpenKeyEx(rootKey, keyPath, 0, KEY_QUERY_VALUE | KEY_WOW64_64KEY, out regKeyHandle) == 0)
            {
                //Read registry value
                uint lpType;
                // At most 2048 bytes, or 1024 UTF-16 characters, are read; a larger value makes
                // the query fail and null is returned.
                byte[] lpData = new byte[2048];
                uint lpcbData = 2048;
                if (RegQueryValueEx(regKeyHandle, valueName, 0, out lpType, lpData, ref lpcbData) == 0)
                {
                    // The value is decoded as UTF-16, matching the Unicode charset of the
                    // RegQueryValueEx import.
                    var encode = new UnicodeEncoding();
                    // Closed before returning, as on the failure path below, so the handle is
                    // released in both outcomes.
                    RegCloseKey(regKeyHandle);
                    // Split the null separated list of DB instances.
                    return encode.GetString(lpData).Trim((Char)0).Split((Char)0);
                }
                RegCloseKey(regKeyHandle);
            }
            return null;
        }


        /// <summary>
        /// Reads the same InstalledInstances value through RegistryHelper and splits its string
        /// form on spaces rather than on nulls.
        /// </summary>
        private List<string> GetSqlServers()
        {
            List<string> result = new List<string>();

            string[] values = RegistryHelper
                .ReadRegistryKeyValue(
                    Registry.LocalMachine,
                    @"Software\Microsoft\Microsoft SQL Server",
                    "InstalledInstances")
                .ToString().Split(' ');

            string sqlInstance;

            foreach (string s in values)
            {
                sqlInstance = s;
                // Applies the same default-instance rule as GetInfusionSQLInstanceConnections.
                if (!sqlInstance.Equals("MSSQLSERVER", StringComparison.InvariantCultureIgnoreCase))
                {
                    sqlInstance = string.Format("{0}\\{1}", Environment.MachineName, s);
                }

                result.Add(sqlInstance);
            }

            return result;
        }

        private void ReadPrivateStatus()
        {
            // CreateSubKey opens the key, creating it if absent, so a new installation still gets
            // a key to read.
            var key = Registry.LocalMachine.CreateSubKey(@"Software\Infusion");

            // GetValue returns null for a missing value, and Convert.ToBoolean(null) gives false,
            // so the default is not private; setting the field bypasses the setter, which would
            // write the value back.
            _isPrivate = Convert.ToBoolean(key.GetValue("Private"));
            key.Close();

            // Raised by hand because the setter was bypassed.
            this.NotifyPropertyChanged(_isPrivateEventArgs);
        }

        private void SetPrivateStatus()
        {
            var key = Registry.LocalMachine.CreateSubKey(@"Software\Infusion");
            // A bool is stored as its string form, "True" or "False", which Convert.ToBoolean
            // parses back in ReadPrivateStatus.
            key.SetValue("Private", _isPrivate);
            key.Close();
        }


        /// <summary>
        /// Saves SelectedSQLServer as the registry SQL Server after confirmation, deletes the
        /// service's InfusionService.config, and offers to restart or start the selected service.
        /// </summary>
        private void SetSqlServer()
        {
            // Choosing the server already in use does nothing, with no prompt.
            if (this.SelectedSQLServer != this.CurrentSQLServer)
            {
                var sResult = _messageBoxService.ShowYesNo(string.Format("Are you sure you wish to set '{0}' as the SQL Server for Infusion to use?", SelectedSQLServer), CustomDialogIcons.Question);

                if (sResult == CustomDialogResults.Yes)
                {
                    // The in-memory value changes before the registry write; if the write throws,
                    // CurrentSQLServer already holds the new server.
                    this.CurrentSQLServer = this.SelectedSQLServer;
                    RegistryHelper.SaveRegistryKeyValue(Registry.LocalMachine, @"Software\Infusion", "SQLServer", CurrentSQLServer);

                    // Try to remove any *.config files from the InfusionService - This is part
                    // of the backup and restore process, so will force the service to use whatever
                    // database is in the InfusionService.config file.
                    try
                    {
                        // ImagePath is the service executable's command line as stored by the
                        // Service Control Manager for the service named exactly "Infusion
                        // Service".
                        var path = RegistryHelper.ReadRegistryKeyValue(Registry.LocalMachine, @"System\CurrentControlSet\Services\" + _SERVICENAME, "ImagePath") as string;

                        if (!string.IsNullOrWhiteSpace(path))
                        {
                            // Remove the service.exe part and the leading '\'
                            path = path.Substring(0, path.LastIndexOf("\\")).Remove(0, 1);
                            var configFilePath = Path.Combine(path, @"InfusionService.config");

                            FileInfo fi = new FileInfo(configFilePath);

                            if (fi.Exists)
                            {
                                // Deleting a file that isn't there would be harmless, but the
                                // existence check keeps the intent plain.
                                fi.Delete();
                            }
                        }
                    }
                    catch
                    {
                        // If there are any exceptions then simply ignore them.
                        // This file will not exist in a new installation and the
                        // code that checks the registry, above may throw an exception.
                    }

                    // On Yes, restart the service as after a port change, or start it if it is stopped.
                    var result = _messageBoxService.ShowYesNo("The change will only take affect after the Infusion Service has been restarted." + Environment.NewLine + "Do this now?", CustomDialogIcons.Question);
                    // With No, or with a service that can be neither restarted nor started,
                    // nothing further happens.
                    if (result == CustomDialogResults.Yes && this.CanExecuteRestartServiceCommand)
                        this.RestartServiceCommand.Execute(true);
                    else if (result == CustomDialogResults.Yes && this.CanExecuteStartServiceCommand)
                        this.StartServiceCommand.Execute(true);
                }
            }
        }


        /// <summary>
        /// Appends a row for each installed service whose name starts with the prefix, reading its
        /// ports, then removes rows whose service no longer exists; callers pass an empty
        /// collection, as rows are appended without checking for ones already present.
        /// </summary>
        private void GetServices(ObservableCollection<DOInfService> services)
        {
            // One snapshot of all services is used both for adding rows and for the removal check.
            ServiceController[] myServices = System.ServiceProcess.ServiceController.GetServices();
            foreach (ServiceController s in myServices)
            {
                if (s.ServiceName.StartsWith(_SERVICENAME))
                {
                    DOInfService service = new DOInfService();
                    service.Status = s.Status;
                    service.ServiceName = s.ServiceName;
                    // Reads the ports before the row is added, so the list never shows a row
                    // without its ports loaded.
                    this.GetServicePorts(service);

                    services.Add(service);
                }
            }

            // Finally, remove any of the ObservableCollection Items who's Service has been uninstalled.
            // Iterate the collection in reverse order, otherwise you'll get an exception.
            for (int i = services.Count - 1; i >= 0; i--)
            {
                // Exact, case-sensitive comparison of service names.
                var service = myServices.FirstOrDefault(x => x.ServiceName.Equals(services[i].ServiceName));
                if (service == null)
                {
                    services.RemoveAt(i);
                }
            }
        }


        /// <summary>
        /// Copies the current status of every listed service from a fresh snapshot; called from the
        /// timer thread.
        /// </summary>
        private void UpdateServicesStatus()
        {
            ServiceController[] myServices = System.ServiceProcess.ServiceController.GetServices();
            foreach (ServiceController service in myServices)
            {
                // Services outside the list are skipped, so newly installed ones get no row here.
                var currentService = this.InfusionServices.FirstOrDefault(x => x.ServiceName.Equals(service.ServiceName));
                if (currentService != null)
                {
                    // Set off the UI thread; WPF bindings marshal single-property changes for the
                    // view.
                    currentService.Status = service.Status;
                    _dispatcher.Invoke(new System.Action(() =>
                        {
                            // Makes WPF re-evaluate CanExecute on every command so the buttons
                            // follow the new status; it runs on the UI thread, once per listed
                            // service.
                            CommandManager.InvalidateRequerySuggested();
                        }), DispatcherPriority.Normal, null);
                }
            }
        }


        /// <summary>
        /// Enumerates every installed service and returns the one whose name matches exactly, or
        /// null.
        /// </summary>
        private ServiceController FindService(string serviceName)
        {
            ServiceController[] myServices = System.ServiceProcess.ServiceController.GetServices();
            return myServices.FirstOrDefault(x => x.ServiceName.Equals(serviceName));
        }

        /// <summary>
        /// Asks WMI for the executable path of the named service and returns the first match
        /// without surrounding quotes, or null when nothing matches.
        /// </summary>
        private static string GetPathOfService(string serviceName)
        {
            // Backslashes and single quotes are escaped for a WQL string literal, so "a'b" becomes
            // "a\'b"; null is treated as an empty name.
            var escapedName = (serviceName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
            WqlObjectQuery wqlObjectQuery = new WqlObjectQuery(string.Format("SELECT * FROM Win32_Service WHERE Name = '{0}'", escapedName));
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(wqlObjectQuery))
            using (ManagementObjectCollection retObjectCollection = searcher.Get())
            {
                foreach (ManagementObject retObject in retObjectCollection)
                {
                    var path = retObject.GetPropertyValue("PathName").ToString();

                    // A quoted path loses its first and last characters, so "\"C:\Svc\a.exe\""
                    // becomes "C:\Svc\a.exe".
                    if (path.StartsWith("\""))
                    {
                        path = path.Remove(0, 1);
                        path = path.Remove(path.Length - 1, 1);
                    }

                    // Returns on the first result; service names are unique, so at most one is
                    // expected.
                    return path;
                }
            }

            return null;
        }

        /// <summary>
        /// Fills PortTCP and PortHTTP from the base addresses of the first WCF service declared in
        /// the service executable's config; any failure leaves the ports unchanged.
        /// </summary>
        private void GetServicePorts(DOInfService infService)
        {
            try
            {
                var path = GetPathOfService(infService.ServiceName);
                // OpenExeConfiguration takes the executable path and opens the .config file next
                // to it.
                var config = ConfigurationManager.OpenExeConfiguration(path);

                var serviceModelSectionGroup = ServiceModelSectionGroup.GetSectionGroup(config);

                var servicesSection = serviceModelSectionGroup.Services;
                // Only the first service element is read, while SetAndSaveServicePorts rewrites
                // all of them.
                var serviceElement = servicesSection.Services[0];

                // Extract the ports from the InfusionService Uri's
                foreach (BaseAddressElement addressElement in serviceElement.Host.BaseAddresses)
                {
                    if (addressElement.BaseAddress.StartsWith("net.tcp"))
                    {
                        infService.PortTCP = Convert.ToInt32(addressElement.BaseAddress.Substring(addressElement.BaseAddress.LastIndexOf(":") + 1).Split('/')[0]);
                    }
                    else if (addressElement.BaseAddress.StartsWith("http"))
                    {
                        infService.PortHTTP = Convert.ToInt32(addressElement.BaseAddress.Substring(addressElement.BaseAddress.LastIndexOf(":") + 1).Split('/')[0]);
                    }
                }
            }
            catch (Exception ex)
            {
                // Ignore any Exceptions, as the Infusion Services config file may not be available yet
                System.Console.WriteLine(ex.ToString());
            }
        }


        /// <summary>
        /// Writes the row's ports into every WCF base address of every service element in the
        /// service executable's config; exceptions reach the caller, whose catch shows them.
        /// </summary>
        private void SetAndSaveServicePorts(DOInfService service)
        {
            var path = GetPathOfService(service.ServiceName);
            var config = ConfigurationManager.OpenExeConfiguration(path);

            var serviceModelSectionGroup = ServiceModelSectionGroup.GetSectionGroup(config);

            var servicesSection = serviceModelSectionGroup.Services;

            foreach (ServiceElement serviceElement in servicesSection.Services)
            {
                // Replace the ports in the InfusionService Uri's
                foreach (BaseAddressElement addressElement in serviceElement.Host.BaseAddresses)
                {
                    if (addressElement.BaseAddress.StartsWith("net.tcp"))
                    {
                        // Finds the current port text the same way as GetServicePorts.
                        var baseAddress = addressElement.BaseAddress.Substring(addressElement.BaseAddress.LastIndexOf(":") + 1).Split('/')[0];
                        addressElement.BaseAddress = addressElement.BaseAddress.Replace(baseAddress, service.PortTCP.ToString());
                    }
                    else if (addressElement.BaseAddress.StartsWith("http"))
                    {
                        var baseAddress = addressElement.BaseAddress.Substring(addressElement.BaseAddress.LastIndexOf(":") + 1).Split('/')[0];
                        addressElement.BaseAddress = addressElement.BaseAddress.Replace(baseAddress, service.PortHTTP.ToString());
                    }
                }
            }

            // Modified mode writes only the settings that changed; the running service reads them
            // only after a restart, which the caller offers.
            config.Save(ConfigurationSaveMode.Modified);
        }

        #endregion //Methods

    }
}
