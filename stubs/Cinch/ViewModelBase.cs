// Stand-in for Cinch's ViewModelBase, written from what InfusionServiceStatusWPF calls: property
// change notification, and the command a dialog's view model runs to close itself with a result.
using System;
using System.ComponentModel;

namespace Cinch
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        protected ViewModelBase()
        {
            CloseActivePopUpCommand = new SimpleCommand<object, bool?>(
                x => true,
                result =>
                {
                    var handler = CloseRequest;
                    if (handler != null)
                        handler(this, result);
                });
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised by CloseActivePopUpCommand with the dialog result it was executed with; the
        /// IUIVisualizerService that shows the view model's window closes it with that result.
        /// </summary>
        public event EventHandler<bool?> CloseRequest;

        public SimpleCommand<object, bool?> CloseActivePopUpCommand { get; private set; }

        protected internal void NotifyPropertyChanged(PropertyChangedEventArgs args)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, args);
        }
    }
}
