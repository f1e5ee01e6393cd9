using System.ComponentModel;

namespace Infusion.DataObjects
{
    /// <summary>
    /// The base of the data objects that the views bind to: it reports their property changes.
    /// </summary>
    public abstract class DOBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(PropertyChangedEventArgs args)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, args);
        }
    }
}
