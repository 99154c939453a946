using System.ComponentModel;

namespace IPDU_Config_Tool
{
    #region BaseViewModel
    /// <summary>
    /// Base of every view model and bound object: raises PropertyChanged so that WPF bindings
    /// follow the properties' setters.
    /// </summary>
    public class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Tells the bindings that the named property has a new value.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
    #endregion
}
