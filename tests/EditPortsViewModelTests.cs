/*
 * Tests the port-editing dialog's view model. Each test builds one through OpenDialog, sets the
 * TCP and HTTP wrappers' DataValue strings, then checks three things: the rule message from the
 * wrapper's indexer, OKCommand.CanExecute, and the result passed to CloseRequest. xUnit makes a
 * new class instance for each test, so _service (20000/8080), _other (20010/8090) and _closedWith
 * start fresh every time. The indexer returns the first broken rule, in the order the rules were
 * added.
 */
using System.Collections.ObjectModel;
using System.Net;
using System.Net.Sockets;
using Xunit;
using DOInfService = InfusionServiceStatusWPF.MainWindowViewModel.DOInfService;

namespace InfusionServiceStatusWPF.Tests
{
    public class EditPortsViewModelTests
    {
        private const string NotAvailable = "This port is not currently available.";

        private readonly DOInfService _service = new DOInfService { ServiceName = "Infusion Service", PortTCP = 20000, PortHTTP = 8080 };
        private readonly DOInfService _other = new DOInfService { ServiceName = "Infusion Service 2", PortTCP = 20010, PortHTTP = 8090 };
        /// <summary>
        /// Stays null until CloseRequest fires, so null (no close) differs from false (closed with
        /// false).
        /// </summary>
        private bool? _closedWith;

        // Joined as MainWindowViewModel.ExecuteSavePortsCommand joins it: the service, then the list.
        private EditPortsViewModel OpenDialog()
        {
            var viewModel = new EditPortsViewModel();
            viewModel.CurrentInfService = _service;
            viewModel.Services = new ObservableCollection<DOInfService> { _service, _other };
            // Stands in for the visualizer service, which would set the window's DialogResult from
            // this value.
            viewModel.CloseRequest += (sender, result) => _closedWith = result;
            return viewModel;
        }

        [Fact]
        public void OkWithNewFreePortsClosesWithTrueAndTheServiceHoldsThem()
        {
            var viewModel = OpenDialog();
            viewModel.TCP.DataValue = "23456";
            viewModel.HTTP.DataValue = "8765";

            Assert.True(viewModel.OKCommand.CanExecute(null));
            viewModel.OKCommand.Execute(null);

            Assert.Equal(23456, _service.PortTCP);
            Assert.Equal(8765, _service.PortHTTP);
            Assert.True(_closedWith);
        }

        [Fact]
        public void BlankAndOutOfRangeValuesReportTheirRuleAndDisableOk()
        {
            var viewModel = OpenDialog();

            viewModel.TCP.DataValue = " ";
            // "DataValue" is the property name the wrapper's rules are keyed by; a blank string
            // yields the empty rule's message.
            Assert.Equal("This cannot be empty.", viewModel.TCP["DataValue"]);
            Assert.False(viewModel.OKCommand.CanExecute(null));

            viewModel.TCP.DataValue = "abc";
            // A non-numeric value gets the range message, the same as 14741, one below the lower
            // bound 14742.
            Assert.Equal("Must be between the range 14742 and 65535.", viewModel.TCP["DataValue"]);
            viewModel.TCP.DataValue = "14741";
            Assert.Equal("Must be between the range 14742 and 65535.", viewModel.TCP["DataValue"]);

            // TCP goes back to the service's own port, so only the HTTP rule can disable OK.
            viewModel.TCP.DataValue = "20000";
            viewModel.HTTP.DataValue = "79";
            Assert.Equal("Must be between the range 80 and 65535.", viewModel.HTTP["DataValue"]);
            Assert.False(viewModel.OKCommand.CanExecute(null));
        }

        [Fact]
        public void EitherPortOfAnotherServiceIsNotAvailable()
        {
            var viewModel = OpenDialog();

            viewModel.TCP.DataValue = _other.PortTCP.ToString();
            Assert.Equal(NotAvailable, viewModel.TCP["DataValue"]);
            // The other service's TCP port is refused in the HTTP field too, so either port of
            // another service counts.
            viewModel.HTTP.DataValue = _other.PortTCP.ToString();
            Assert.Equal(NotAvailable, viewModel.HTTP["DataValue"]);

            viewModel.TCP.DataValue = "20000";
            viewModel.HTTP.DataValue = _other.PortHTTP.ToString();
            Assert.Equal(NotAvailable, viewModel.HTTP["DataValue"]);
            Assert.False(viewModel.OKCommand.CanExecute(null));
        }

        [Fact]
        public void TheTwoFieldsMayNotHoldTheSamePort()
        {
            var viewModel = OpenDialog();

            // The service's own TCP port, 20000, is refused for HTTP while the TCP field holds it.
            viewModel.HTTP.DataValue = _service.PortTCP.ToString();
            Assert.Equal(NotAvailable, viewModel.HTTP["DataValue"]);
            Assert.False(viewModel.OKCommand.CanExecute(null));

            viewModel.HTTP.DataValue = "23456";
            // TCP takes the value HTTP already holds and reports it, so each field is checked
            // against the other's current value.
            viewModel.TCP.DataValue = "23456";
            Assert.Equal(NotAvailable, viewModel.TCP["DataValue"]);
        }

        [Fact]
        public void APortThatAListenerHoldsIsRefusedUnlessItIsTheServicesOwn()
        {
            // Port 0 lets the system pick a free port, and the listener keeps it bound while the
            // checks run.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                // Set before OpenDialog so the held port is the service's own, and the TCP field
                // shows no error.
                _service.PortTCP = port;
                var viewModel = OpenDialog();

                Assert.Equal(string.Empty, viewModel.TCP["DataValue"]);
                viewModel.HTTP.DataValue = port.ToString();
                Assert.Equal(NotAvailable, viewModel.HTTP["DataValue"]);
            }
            finally
            {
                // Runs in finally so the port is freed even when an assertion fails.
                listener.Stop();
            }
        }

        [Fact]
        public void OkWithoutAChangeAndCancelLeaveThePortsAndCloseWithFalse()
        {
            var viewModel = OpenDialog();
            // OK with the values left unchanged closes with false, not true.
            viewModel.OKCommand.Execute(null);
            Assert.False(_closedWith);

            // Reset so the second check cannot pass on the first close's false.
            _closedWith = null;
            viewModel = OpenDialog();
            viewModel.TCP.DataValue = "23456";
            viewModel.CancelCommand.Execute(null);
            Assert.False(_closedWith);

            // Cancel after editing TCP leaves the ports set in the field initializer.
            Assert.Equal(20000, _service.PortTCP);
            Assert.Equal(8080, _service.PortHTTP);
        }
    }
}
