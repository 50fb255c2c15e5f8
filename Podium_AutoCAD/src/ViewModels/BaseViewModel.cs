using System.ComponentModel;

namespace Podium_AutoCAD.ViewModels
{
    /// <summary>
    /// Base of the view models: raises PropertyChanged so bound views update.
    /// </summary>
    public class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Tells the bindings that the named property has a new value.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
