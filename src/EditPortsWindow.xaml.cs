using System.Windows;
using System.Windows.Controls;
using Cinch;
using MEFedMVVM.ViewModelLocator;
using System.Management;
using System.ServiceProcess;

namespace InfusionServiceStatusWPF
{
    /// <summary>
    /// Interaction logic for EditPortsWindow.xaml
    /// </summary>
    public partial class EditPortsWindow : Window
    {
        /// <summary>
        /// Code-behind holds no logic. The view model is the one handed to
        /// IUIVisualizerService.ShowDialog, which sets it as the DataContext.
        /// </summary>
        public EditPortsWindow()
        {
            InitializeComponent();
        }
    }
}
