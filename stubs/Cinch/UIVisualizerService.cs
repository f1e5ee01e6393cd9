// Stand-in for Cinch's dialog service, written from what InfusionServiceStatusWPF calls.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;

namespace Cinch
{
    public interface IUIVisualizerService
    {
        void Register(string key, Type winType);

        bool? ShowDialog(string key, object state);
    }

    [Export(typeof(IUIVisualizerService))]
    public class WPFUIVisualizerService : IUIVisualizerService
    {
        private readonly Dictionary<string, Type> _registeredWindows = new Dictionary<string, Type>();

        public void Register(string key, Type winType)
        {
            _registeredWindows[key] = winType;
        }

        /// <summary>
        /// Shows the window registered under the key modally, owned by the active window, with the
        /// state as its DataContext. A view model state closes it through its
        /// CloseActivePopUpCommand, and the result given there is returned.
        /// </summary>
        public bool? ShowDialog(string key, object state)
        {
            Window win = (Window)Activator.CreateInstance(_registeredWindows[key]);
            win.Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive);
            win.DataContext = state;

            EventHandler<bool?> closeRequest = (sender, result) => win.DialogResult = result;
            var viewModel = state as ViewModelBase;
            if (viewModel != null)
                viewModel.CloseRequest += closeRequest;
            try
            {
                return win.ShowDialog();
            }
            finally
            {
                if (viewModel != null)
                    viewModel.CloseRequest -= closeRequest;
            }
        }
    }
}
