/*
 * Holds the observable state of one PDU found on the network. Every property setter compares the
 * new value with the stored one, ordinally for strings, and calls OnPropertyChanged only when it
 * differs, so assigning the same value raises nothing. The command built in the constructor runs
 * RemoveDeviceExecute, which puts the device's IpAddress into a RemoveDeviceEventArgs and raises
 * RemoveDeviceEvent. VMDependencies subscribes to that event when it inserts a device, then
 * removes the entry whose address matches.
 */
using System;

namespace IPDU_Config_Tool
{
    #region Device
    /// <summary>
    /// A networked PDU device
    /// </summary>
    public class Device : BaseViewModel
    {
        #region Private members
        private bool _isChecked;
        #endregion

        #region Public Properties
        public string Hostname
        {
            get => _hostname;
            set
            {
                // Ordinal comparison means a change of letter case alone, such as "pdu1" to
                // "PDU1", counts as a change and raises a notification.
                if (!string.Equals(_hostname, value, StringComparison.Ordinal))
                {
                    _hostname = value;
                    OnPropertyChanged(nameof(Hostname));
                }
            }
        }
        private string _hostname;
        /// <summary>
        /// Selection flag for the device. VMDependencies carries it over, along with IsExpanded,
        /// when a rescan replaces a device that has the same IpAddress.
        /// </summary>
        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                if (_isChecked != value)
                {
                    _isChecked = value;
                    OnPropertyChanged(nameof(IsChecked));
                }
            }
        }
        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    OnPropertyChanged(nameof(IsExpanded));
                }
            }
        }
        /// <summary>
        /// IpAddress is the key for removal and for rescan merges. Both look devices up by exact
        /// string equality on it, so two entries with the same address are treated as the same
        /// device.
        /// </summary>
        public string IpAddress
        {
            get => _ipAddress;
            set
            {
                if (!string.Equals(_ipAddress, value, StringComparison.Ordinal))
                {
                    _ipAddress = value;
                    OnPropertyChanged(nameof(IpAddress));
                }
            }
        }
        public string FwVersion
        {
            get => _fwVersion;
            set
            {
                if (!string.Equals(_fwVersion, value, StringComparison.Ordinal))
                {
                    _fwVersion = value;
                    OnPropertyChanged(nameof(FwVersion));
                }
            }
        }
        private string _ipAddress;
        private string _fwVersion;
        private bool _isExpanded;

        public bool CBCEnabled
        {
            get => _cbcEnabled;
            set
            {
                if (_cbcEnabled != value)
                {
                    _cbcEnabled = value;
                    OnPropertyChanged(nameof(CBCEnabled));
                }
            }
        }
        private bool _cbcEnabled;

        public uint Prots
        {
            get => _prots;
            set
            {
                if (_prots != value)
                {
                    _prots = value;
                    OnPropertyChanged(nameof(Prots));
                }
            }
        }
        private uint _prots;

        public string Model
        {
            get => _model;
            set
            {
                if (!string.Equals(_model, value, StringComparison.Ordinal))
                {
                    _model = value;
                    OnPropertyChanged(nameof(Model));
                }
            }
        }
        private string _model;

        public string Serial
        {
            get => _serial;
            set
            {
                if (!string.Equals(_serial, value, StringComparison.Ordinal))
                {
                    _serial = value;
                    OnPropertyChanged(nameof(Serial));
                }
            }
        }
        private string _serial;

        public string CommString
        {
            get => _commString;
            set
            {
                if (!string.Equals(_commString, value, StringComparison.Ordinal))
                {
                    _commString = value;
                    OnPropertyChanged(nameof(CommString));
                }
            }
        }
        private string _commString;

        public string FwUpdateStatus
        {
            get => _fwUpdateStatus;
            set
            {
                if (!string.Equals(_fwUpdateStatus, value, StringComparison.Ordinal))
                {
                    _fwUpdateStatus = value;
                    OnPropertyChanged(nameof(FwUpdateStatus));
                }
            }
        }
        private string _fwUpdateStatus;


        /// <summary>
        /// Bound command whose execution raises RemoveDeviceEvent. It is set in the constructor and
        /// can always execute, because RemoveDeviceCanExecute returns true.
        /// </summary>
        public RelayCommand RemoveDeviceButton
        {
            get => _removeDeviceButton;
            set
            {
                if (!Equals(_removeDeviceButton, value))
                {
                    _removeDeviceButton = value;
                    OnPropertyChanged(nameof(RemoveDeviceButton));
                }
            }
        }
        private RelayCommand _removeDeviceButton;
        #endregion

        #region Constructors
        public Device(string hostname, string ip, string fwv, bool cbcEnabled, uint prots, string model, string serial, bool isChecked, bool isExpanded)
        {
            Hostname = hostname;
            // Writes the backing field directly instead of going through the IsChecked setter, so
            // the initial selection is stored without calling OnPropertyChanged. The other
            // properties go through their setters.
            _isChecked = isChecked;
            IpAddress = ip;
            FwVersion = fwv;
            CBCEnabled = cbcEnabled;
            Prots = prots;
            Model = model;
            Serial = serial;
            IsExpanded = isExpanded;
            // RemoveDeviceExecute reads IpAddress only when the command runs, so the event carries
            // whatever address the device has at that moment.
            RemoveDeviceButton = new RelayCommand(RemoveDeviceExecute, RemoveDeviceCanExecute);
        }
        #endregion

        public bool RemoveDeviceCanExecute(object obj)
        {
            return true;
        }

        public void RemoveDeviceExecute(object obj)
        {
            RemoveDeviceEventArgs args = new RemoveDeviceEventArgs();
            args.IpAddress = IpAddress;
            OnRemoveDevice(args);
        }

        public event EventHandler<RemoveDeviceEventArgs> RemoveDeviceEvent;

        protected virtual void OnRemoveDevice(RemoveDeviceEventArgs e)
        {
            // The null-conditional call does nothing when no handler is attached, so a device that
            // was never passed through VMDependencies.AddAndSort can run its remove command with
            // no effect.
            RemoveDeviceEvent?.Invoke(this, e);
        }
    }
    #endregion

    /// <summary>
    /// Carries only the address, because the handler finds the device to remove by IpAddress rather
    /// than by the sender.
    /// </summary>
    public class RemoveDeviceEventArgs: EventArgs
    {
        public string IpAddress { get; set; }
    }
}
