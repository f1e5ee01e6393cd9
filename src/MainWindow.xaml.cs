/*
 * Code-behind for the main window, which only loads its XAML and holds no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;
using Cinch;
using MEFedMVVM.ViewModelLocator;
using System.Management;
using System.ServiceProcess;
using System.Net.Sockets;

namespace InfusionServiceStatusWPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
