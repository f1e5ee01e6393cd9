/*
 * View model for a dialog that edits the TCP and HTTP ports of one service picked from a list. The
 * caller assigns Services and CurrentInfService, and assigning the service copies its two ports as
 * text into the TCP and HTTP wrappers. Rules built once in the static constructor check those
 * wrappers, and the availability rules reach back through each wrapper's parent to read Services,
 * CurrentInfService and the other field. OK is enabled only while both fields pass every rule. It
 * writes the parsed ports back to the service and closes the popup with true only when a port
 * actually changed.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Net.NetworkInformation;
using System.Net;
using System.Collections.ObjectModel;
using Cinch;
using MEFedMVVM.ViewModelLocator;

namespace InfusionServiceStatusWPF
{
    /// <summary>
    /// NonShared makes MEF create a fresh instance for each request, so every dialog starts with
    /// its own wrappers and service selection.
    /// </summary>
    [ExportViewModel("EditPortsViewModel")]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class EditPortsViewModel : ViewModelBase
    {
        /// <summary>
        /// These rules are static and shared by every instance. The language runs the static
        /// constructor before the first instance constructor, so the rules are built before AddRule
        /// receives them.
        /// </summary>
        private static SimpleRule _emptyRule = null;
        private static SimpleRule _validTcpRangeRule = null;
        private static SimpleRule _validHttpRangeRule = null;
        private static SimpleRule _tcpPortAvailableRule = null;
        private static SimpleRule _httpPortAvailableRule = null;

        ObservableCollection<MainWindowViewModel.DOInfService> _services;
        public static readonly PropertyChangedEventArgs _servicesEventArgs = ObservableHelper.CreateArgs<EditPortsViewModel>(x => x.Services);
        public ObservableCollection<MainWindowViewModel.DOInfService> Services
        {
            get { return _services; }
            set
            {
                if (_services == value)
                    return;
                _services = value;
                NotifyPropertyChanged(_servicesEventArgs);
            }
        }

        MainWindowViewModel.DOInfService _currentInfService;
        public static readonly PropertyChangedEventArgs _currentInfServiceEventArgs = ObservableHelper.CreateArgs<EditPortsViewModel>(x => x.CurrentInfService);
        public MainWindowViewModel.DOInfService CurrentInfService
        {
            get { return _currentInfService; }
            set
            {
                if (_currentInfService == value)
                    return;
                _currentInfService = value;

                // A null service clears nothing, so the fields keep whatever text they held
                // before.
                if (_currentInfService != null)
                {
                    // The wrappers hold strings so the user can type any text, including
                    // non-numbers, and the rules flag it instead of a binding failure.
                    this.TCP.DataValue = _currentInfService.PortTCP.ToString();
                    this.HTTP.DataValue = _currentInfService.PortHTTP.ToString();
                }

                NotifyPropertyChanged(_currentInfServiceEventArgs);
            }
        }

        private static readonly PropertyChangedEventArgs _tcpChangeArgs = ObservableHelper.CreateArgs<EditPortsViewModel>(x => x.TCP);
        private DataWrapper<string> _tcp;
        public DataWrapper<string> TCP
        {
            get { return _tcp; }
            private set
            {
                if (_tcp == value)
                    return;
 
                _tcp = value;
 
                NotifyPropertyChanged(_tcpChangeArgs);
            }
        }

        private static readonly PropertyChangedEventArgs _httpChangeArgs = ObservableHelper.CreateArgs<EditPortsViewModel>(x => x.HTTP);
        private DataWrapper<string> _http;
        public DataWrapper<string> HTTP
        {
            get { return _http; }
            private set
            {
                if (_http == value)
                    return;

                _http = value;

                NotifyPropertyChanged(_httpChangeArgs);
            }
        }

        public EditPortsViewModel()
        {
            // Passing this as the parent is what lets the availability rules cast ParentViewModel
            // back to this type and read the sibling field and the service list.
            TCP = new DataWrapper<string>(this, _tcpChangeArgs);
            HTTP = new DataWrapper<string>(this, _httpChangeArgs);

            CancelCommand = new SimpleCommand<object, object>(x => CanExecuteCancelCommand, x => ExecuteCancelCommand());
            OKCommand = new SimpleCommand<object, object>(x => CanExecuteOKCommand, x => ExecuteOKCommand());
            
            // Each rule reports one problem. The range and availability rules skip blank text, so
            // an empty field shows only the empty-rule message.
            TCP.AddRule(_emptyRule);
            HTTP.AddRule(_emptyRule);
            TCP.AddRule(_validTcpRangeRule);
            HTTP.AddRule(_validHttpRangeRule);
            TCP.AddRule(_tcpPortAvailableRule);
            HTTP.AddRule(_httpPortAvailableRule);
        }

        static EditPortsViewModel()
        {
            _emptyRule = new SimpleRule("DataValue", "This cannot be empty.",
                (Object domainObject) =>
                {
                    bool broken = false;
                    DataWrapper<string> obj = (DataWrapper<string>)domainObject;
                    if (string.IsNullOrWhiteSpace(obj.DataValue))
                        broken = true;
                    return broken;
                });

            // For example, "14741" and "abc" are broken (the second because TryParse fails), while
            // "14742" and "65535" pass.
            _validTcpRangeRule = new SimpleRule("DataValue", "Must be between the range 14742 and 65535.",
                (Object domainObject) =>
                {
                    bool broken = false;
                    DataWrapper<string> obj = (DataWrapper<string>)domainObject;
                    if (!string.IsNullOrWhiteSpace(obj.DataValue))
                    {
                        int port;
                        if (!int.TryParse(obj.DataValue, out port) || port < 14742 || port > 65535)
                            broken = true;
                    }
                    return broken;
                });

            // The same check as the TCP range but with a lower bound of 80, so "79" is broken and
            // "80" passes.
            _validHttpRangeRule = new SimpleRule("DataValue", "Must be between the range 80 and 65535.",
                (Object domainObject) =>
                {
                    bool broken = false;
                    DataWrapper<string> obj = (DataWrapper<string>)domainObject;
                    if (!string.IsNullOrWhiteSpace(obj.DataValue))
                    {
                        int port;
                        if (!int.TryParse(obj.DataValue, out port) || port < 80 || port > 65535)
                            broken = true;
                    }
                    return broken;
                });

            _tcpPortAvailableRule = new SimpleRule("DataValue", "This port is not currently available.",
                (Object domainObject) =>
                {
                    bool broken = false;
                    DataWrapper<string> obj = (DataWrapper<string>)domainObject;
                    if (!string.IsNullOrWhiteSpace(obj.DataValue))
                    {
                        EditPortsViewModel vm = obj.ParentViewModel as EditPortsViewModel;
                        int port;
                        // A value equal to the service's own current TCP port is accepted without
                        // any scan. Without this, a running service would fail its own unchanged
                        // port, because it already listens there and the listener check would flag
                        // it.
                        if (int.TryParse(obj.DataValue, out port) && vm.CurrentInfService.PortTCP != port)
                        {
                            // The port clashes if any other service already uses it for either TCP
                            // or HTTP. The current service is skipped because its own old ports
                            // are being replaced.
                            foreach (MainWindowViewModel.DOInfService service in vm.Services)
                            {
                                if (service != vm.CurrentInfService)
                                {
                                    if (service.PortTCP == port || service.PortHTTP == port)
                                    {
                                        broken = true;
                                        break;
                                    }
                                }
                            }
                            // One service can't use a port for both TCP and HTTP, so the value the
                            // HTTP field holds is taken too.
                            int httpPort;
                            // If the HTTP field's text doesn't parse, this comparison is skipped
                            // and that field's own rules report the problem.
                            if (!broken && int.TryParse(vm.HTTP.DataValue, out httpPort))
                                broken = httpPort == port;
                            // The machine-wide listener query runs only after the cheaper
                            // in-memory checks found no clash.
                            if (!broken)
                                broken = !CheckAvailableServerPort(port);
                        }
                    }
                    return broken;
                });

            _httpPortAvailableRule = new SimpleRule("DataValue", "This port is not currently available.",
                (Object domainObject) =>
                {
                    bool broken = false;
                    DataWrapper<string> obj = (DataWrapper<string>)domainObject;
                    if (!string.IsNullOrWhiteSpace(obj.DataValue))
                    {
                        EditPortsViewModel vm = obj.ParentViewModel as EditPortsViewModel;
                        int port;
                        // This matches the TCP rule but compares against the current HTTP port and
                        // the value the TCP field holds.
                        if (int.TryParse(obj.DataValue, out port) && vm.CurrentInfService.PortHTTP != port)
                        {
                            // As in the TCP rule, a clash with either port of any other service
                            // breaks the rule.
                            foreach (MainWindowViewModel.DOInfService service in vm.Services)
                            {
                                if (service != vm.CurrentInfService)
                                {
                                    if (service.PortTCP == port || service.PortHTTP == port)
                                    {
                                        broken = true;
                                        break;
                                    }
                                }
                            }
                            int tcpPort;
                            if (!broken && int.TryParse(vm.TCP.DataValue, out tcpPort))
                                broken = tcpPort == port;
                            // For example, typing "8080" into HTTP fails here if some process on
                            // the machine is already listening on TCP port 8080.
                            if (!broken)
                                broken = !CheckAvailableServerPort(port);
                        }
                    }
                    return broken;
                });
        }

        #region OKCommand
        /// <summary>
        /// Both wrappers must pass all three of their rules for OK to be enabled.
        /// </summary>
        private bool CanExecuteOKCommand
        {
            get
            {
                if (TCP.IsValid && HTTP.IsValid)
                    return true;
                return false;
            }
        }

        public SimpleCommand<object, object> OKCommand
        {
            get;
            private set;
        }

        private void ExecuteOKCommand()
        {
            // Convert.ToInt32 relies on the rules having accepted the text. The range rules pass
            // only text that int.TryParse accepts and that lies within range.
            int newTcp = Convert.ToInt32(TCP.DataValue);
            int newHttp = Convert.ToInt32(HTTP.DataValue);
            // For example, with current ports 15000/80 and entered 15000/8080, the service is
            // updated and the popup closes with true. Entering 15000/80 closes with false, the
            // same as Cancel.
            if (newTcp != CurrentInfService.PortTCP || newHttp != CurrentInfService.PortHTTP)
            {
                CurrentInfService.PortTCP = newTcp;
                CurrentInfService.PortHTTP = newHttp;
                CloseActivePopUpCommand.Execute(true);
                return;
            }
            CloseActivePopUpCommand.Execute(false);
        }
        #endregion

        #region CancelCommand
        private bool CanExecuteCancelCommand
        {
            get
            {
                // Cancel is always enabled, even while the fields hold invalid text.
                return true;
            }
        }

        public SimpleCommand<object, object> CancelCommand
        {
            get;
            private set;
        }

        private void ExecuteCancelCommand()
        {
            CloseActivePopUpCommand.Execute(false);
        }
        #endregion

        /// <summary>
        /// Reports whether any active TCP listener on this machine uses the port, on any local
        /// address. It stops at the first match and returns false. It does not look at UDP or at
        /// outgoing connections.
        /// </summary>
        static bool CheckAvailableServerPort(int port)
        {
            bool isAvailable = true;

            IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            IPEndPoint[] tcpConnInfoArray = ipGlobalProperties.GetActiveTcpListeners();

            foreach (IPEndPoint endpoint in tcpConnInfoArray)
            {
                if (endpoint.Port == port)
                {
                    isAvailable = false;
                    break;
                }
            }
            return isAvailable;
        }
    }
}
