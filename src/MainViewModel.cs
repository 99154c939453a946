/*
 * Drives the tool's main window: a first-run licence gate, device scanning by address range or
 * comma-separated list, and navigation between settings pages. The constructor reads a per-version
 * registry value to decide whether the licence panel or the main window is visible, then builds
 * one shared VMDependencies object and hands it to every page view model. Both scan commands
 * follow the same path: validate the input, lock the scan buttons, build the address list, await
 * vmd.ScanDevices with a progress callback, refresh the device-count flags, then unlock. The page
 * commands only swap SelectedViewModel among instances created once in the constructor, so each
 * page keeps its state while the user moves between pages.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;

namespace IPDU_Config_Tool
{
    /// <summary>
    /// Every property setter returns early when the value is unchanged, so OnPropertyChanged fires
    /// only on real changes and bindings are not refreshed needlessly.
    /// </summary>
    public class MainViewModel : BaseViewModel
    {
        /// <summary>
        /// Shared state (device list, log, credentials, scan settings) that this class and every
        /// page view model read and write; created once in the constructor and never replaced.
        /// </summary>
        private VMDependencies vmd;

        private ObservableCollection<Device> deviceList;
        /// <summary>
        /// Points at the same collection instance as vmd.DeviceList, so devices that a scan adds
        /// through vmd appear in the bound list without reassignment.
        /// </summary>
        public ObservableCollection<Device> DeviceList
        {
            get => deviceList;
            set
            {
                if (object.Equals(deviceList, value)) return;
                deviceList = value;
                OnPropertyChanged(nameof(DeviceList));
            }
        }

        private ObservableCollection<LogEntry> log;
        /// <summary>
        /// Same instance as vmd.Log; the scan methods insert at index 0, so the newest entry is
        /// always at the top.
        /// </summary>
        public ObservableCollection<LogEntry> Log
        {
            get => log;
            set
            {
                if (object.Equals(log, value)) return;
                log = value;
                OnPropertyChanged(nameof(Log));
            }
        }

        /// <summary>
        /// The registry check must run before the licence commands are created, because the accept
        /// and decline commands exist only when the licence is still pending; when it was already
        /// accepted, those two properties stay null.
        /// </summary>
        public MainViewModel(Creds cr)
        {
            // Any missing piece (no key, no value, or a value other than the marker text) leaves
            // this false, so the licence is shown again.
            bool eulaAccepted = false;
            RegistryKey rk = Registry.CurrentUser.OpenSubKey((@"Software\ExampleVendor\IPDUConfigTool"), true);
            if (rk != null)
            {
                // The value name is the executing assembly's version string, so an acceptance
                // recorded by one build is not found by a build with a different version, and that
                // build asks again.
                var value = rk.GetValue(Assembly.GetExecutingAssembly().GetName().Version.ToString());
                if (value != null)
                {
                    if (value.ToString() == "eulaAccepted")
                        eulaAccepted = true;
                }
                else eulaAccepted = false;
            }
            else eulaAccepted = false;
            // Exactly one of MainWindowVis and EULAVis is true after this branch, and
            // AcceptEulaButtonExecute later flips the same pair.
            if (eulaAccepted == false)
            {
                MainWindowVis = false;
                EULAVis = true;
                AcceptEulaButton = new RelayCommand(AcceptEulaButtonExecute, AcceptEulaButtonCanExecute);
                DeclineEulaButton = new RelayCommand(DeclineEulaButtonExecute, DeclineEulaButtonCanExecute);
            }
            else
            {
                MainWindowVis = true;
                EULAVis = false;
            }
            // The credentials passed in are handed on to the shared dependencies; Username reads
            // and writes them through vmd.Creds.
            vmd = new VMDependencies(cr);
            DeviceList = vmd.DeviceList;
            Log = vmd.Log;
 
            // Writes the backing field directly rather than calling RaiseSubmitButtonCanExecute,
            // so the cursor and progress flags are untouched at startup.
            submitButtonCanExecute = true;

            SubmitButtonVis = true;
            // The range-entry grid is the one shown first; the CSV and settings grids start hidden
            // because their flags default to false.
            ScanInputRangeGridVisibility = true;

            // DeviceCountGT0 keeps its default false, so the pair starts in the consistent "no
            // devices" state before any scan.
            DeviceCountEQ0 = true;

            // Both scan commands share SubmitButtonCanExecute, so while a scan of either kind
            // runs, submitButtonCanExecute is false for both.
            ScanInputRangeUpdateButton = new RelayCommand(SubmitButtonExecute, SubmitButtonCanExecute);
            ScanCSVButton = new RelayCommand(ScanCSVButtonExecute, SubmitButtonCanExecute);
 
            // The three grid switches share a predicate that always returns true, so they stay
            // usable even during a scan.
            ScanInputRangeGridButton = new RelayCommand(ScanInputRangeGridButtonExecute, ScanGridVisibilityCanExecute);
            ScanCSVGridButton = new RelayCommand(ScanCSVGridButtonExecute, ScanGridVisibilityCanExecute);
            ScanSettingsGridButton = new RelayCommand(ScanSettingsGridButtonExecute, ScanGridVisibilityCanExecute);

            AlarmsButton = new RelayCommand(AlarmsButtonExecute, AlarmsButtonCanExecute);
            DateTimePanelButton = new RelayCommand(DateTimePanelButtonExecute, DateTimePanelButtonCanExecute);
            ExtAlarmsButton = new RelayCommand(ExtAlarmsButtonExecute, ExtAlarmsButtonCanExecute);
            FirmwareButton = new RelayCommand(FirmwareButtonExecute, FirmwareButtonCanExecute);
            NetworkButton = new RelayCommand(NetworkButtonExecute, NetworkButtonCanExecute);
            SNMPButton = new RelayCommand(SNMPButtonExecute, SNMPButtonCanExecute);
            UsersButton = new RelayCommand(UsersButtonExecute, UsersButtonCanExecute);

            // Every page view model gets the same vmd, so a device list filled here is the one
            // those pages work on.
            avm = new AlarmsViewModel(vmd);
            dtvm = new DateTimeViewModel(vmd);
            evm = new ExtAlarmsViewModel(vmd);
            fvm = new FirmwareViewModel(vmd);
            nvm = new NetworkViewModel(vmd);
            svm = new SNMPViewModel(vmd);
            uvm = new UsersViewModel(vmd);
            wvm = new WelcomeViewModel();

            // The welcome page is shown until a navigation command replaces it.
            SelectedViewModel = wvm;
        }

        private bool eulaVis;
        /// <summary>
        /// Bound to the licence panel; set together with MainWindowVis so only one of the two is
        /// visible.
        /// </summary>
        public bool EULAVis
        {
            get { return eulaVis; }
            set
            {
                if (eulaVis == value)
                    return;
                eulaVis = value;
                OnPropertyChanged(nameof(EULAVis));
            }
        }

        private bool mainWindowVis;
        public bool MainWindowVis
        {
            get { return mainWindowVis; }
            set
            {
                if (mainWindowVis == value)
                    return;
                mainWindowVis = value;
                OnPropertyChanged(nameof(MainWindowVis));
            }
        }

        private RelayCommand acceptEulaButton;
        public RelayCommand AcceptEulaButton
        {
            get => acceptEulaButton;
            set
            {
                if (object.Equals(acceptEulaButton, value)) return;
                acceptEulaButton = value;
                OnPropertyChanged(nameof(AcceptEulaButton));
            }
        }

        public bool AcceptEulaButtonCanExecute(object obj)
        {
            return true;
        }

        /// <summary>
        /// Shows the main window first, then records acceptance under HKCU\Software, creating the
        /// vendor key and the tool key one level at a time when they are missing.
        /// </summary>
        public void AcceptEulaButtonExecute(object obj)
        {
            MainWindowVis = true;
            EULAVis = false;
            // Opens Software writable because CreateSubKey below is called on this handle.
            RegistryKey rk = Registry.CurrentUser.OpenSubKey("Software", true);
            if (rk.OpenSubKey("ExampleVendor") == null)
            {
                rk.CreateSubKey("ExampleVendor");
                // The handle is reopened at the new level in both branches so the next existence
                // check and CreateSubKey run one level deeper.
                rk = Registry.CurrentUser.OpenSubKey(@"Software\ExampleVendor", true);
            }
            else
                rk = Registry.CurrentUser.OpenSubKey(@"Software\ExampleVendor", true);
            if (rk.OpenSubKey("IPDUConfigTool") == null)
            {
                rk.CreateSubKey("IPDUConfigTool");
                rk = Registry.CurrentUser.OpenSubKey(@"Software\ExampleVendor\IPDUConfigTool", true);
            }
            else
                rk = Registry.CurrentUser.OpenSubKey(@"Software\ExampleVendor\IPDUConfigTool", true);
            // Stores the marker text under the current version string, which is exactly what the
            // constructor compares against on the next start.
            rk.SetValue(Assembly.GetExecutingAssembly().GetName().Version.ToString(), "eulaAccepted", RegistryValueKind.String);
        }

        private RelayCommand declineEulaButton;
        public RelayCommand DeclineEulaButton
        {
            get => declineEulaButton;
            set
            {
                if (object.Equals(declineEulaButton, value)) return;
                declineEulaButton = value;
                OnPropertyChanged(nameof(DeclineEulaButton));
            }
        }

        public bool DeclineEulaButtonCanExecute(object obj)
        {
            return true;
        }

        /// <summary>
        /// Ends the process with exit code 0 straight away; nothing is written to the registry, so
        /// the licence is shown again on the next start.
        /// </summary>
        public void DeclineEulaButtonExecute(object obj)
        {
            Environment.Exit(0);
        }

        private string sip1;
        /// <summary>
        /// Sip1 to Sip4 hold the four octets of the start address as typed text;
        /// SubmitButtonExecute joins them with dots and validates the result.
        /// </summary>
        public string Sip1
        {
            get => sip1;
            set
            {
                if (string.Equals(sip1, value, StringComparison.Ordinal)) return;
                sip1 = value;
                OnPropertyChanged(nameof(Sip1));
            }
        }

        private string sip2;
        public string Sip2
        {
            get => sip2;
            set
            {
                if (string.Equals(sip2, value, StringComparison.Ordinal)) return;
                sip2 = value;
                OnPropertyChanged(nameof(Sip2));
            }
        }

        private string sip3;
        public string Sip3
        {
            get => sip3;
            set
            {
                if (string.Equals(sip3, value, StringComparison.Ordinal)) return;
                sip3 = value;
                OnPropertyChanged(nameof(Sip3));
            }
        }

        private string sip4;
        public string Sip4
        {
            get => sip4;
            set
            {
                if (string.Equals(sip4, value, StringComparison.Ordinal)) return;
                sip4 = value;
                OnPropertyChanged(nameof(Sip4));
            }
        }

        private string eip1;
        /// <summary>
        /// Eip1 to Eip4 hold the end address octets; Eip1 is compared to Sip1 by plain string
        /// inequality before any range check.
        /// </summary>
        public string Eip1
        {
            get => eip1;
            set
            {
                if (string.Equals(eip1, value, StringComparison.Ordinal)) return;
                eip1 = value;
                OnPropertyChanged(nameof(Eip1));
            }
        }

        private string eip2;
        public string Eip2
        {
            get => eip2;
            set
            {
                if (string.Equals(eip2, value, StringComparison.Ordinal)) return;
                eip2 = value;
                OnPropertyChanged(nameof(Eip2));
            }
        }

        private string eip3;
        public string Eip3
        {
            get => eip3;
            set
            {
                if (string.Equals(eip3, value, StringComparison.Ordinal)) return;
                eip3 = value;
                OnPropertyChanged(nameof(Eip3));
            }
        }

        private string eip4;
        public string Eip4
        {
            get => eip4;
            set
            {
                if (string.Equals(eip4, value, StringComparison.Ordinal)) return;
                eip4 = value;
                OnPropertyChanged(nameof(Eip4));
            }
        }

        private string scanCsvString;
        /// <summary>
        /// Raw text for the list scan; FieldValidation.IPCSVString must accept it before
        /// Helpers.GetIPAddressesInCSV splits it.
        /// </summary>
        public string ScanCsvString
        {
            get => scanCsvString;
            set
            {
                if (string.Equals(scanCsvString, value, StringComparison.Ordinal)) return;
                scanCsvString = value;
                OnPropertyChanged(nameof(ScanCsvString));
            }
        }

        private bool submitButtonVis;
        /// <summary>
        /// Hidden while a scan runs and shown again afterwards; RaiseSubmitButtonCanExecute is the
        /// only place that changes it after construction.
        /// </summary>
        public bool SubmitButtonVis
        {
            get { return submitButtonVis; }
            set
            {
                if (submitButtonVis == value)
                    return;
                submitButtonVis = value;
                OnPropertyChanged(nameof(SubmitButtonVis));
            }
        }

        private bool scanInputRangeGridVisibility;
        /// <summary>
        /// One of three grid flags; the grid commands set the other two false before setting the
        /// chosen one true, so one grid shows at a time.
        /// </summary>
        public bool ScanInputRangeGridVisibility
        {
            get => scanInputRangeGridVisibility;
            set
            {
                if (scanInputRangeGridVisibility == value) return;
                scanInputRangeGridVisibility = value;
                OnPropertyChanged(nameof(ScanInputRangeGridVisibility));
            }
        }

        private bool scanCSVGridVisibility;
        public bool ScanCSVGridVisibility
        {
            get => scanCSVGridVisibility;
            set
            {
                if (scanCSVGridVisibility == value) return;
                scanCSVGridVisibility = value;
                OnPropertyChanged(nameof(ScanCSVGridVisibility));
            }
        }

        private bool scanSettingsGridVisibility;
        public bool ScanSettingsGridVisibility
        {
            get => scanSettingsGridVisibility;
            set
            {
                if (scanSettingsGridVisibility == value) return;
                scanSettingsGridVisibility = value;
                OnPropertyChanged(nameof(ScanSettingsGridVisibility));
            }
        }

        private RelayCommand scanInputRangeUpdateButton;
        public RelayCommand ScanInputRangeUpdateButton
        {
            get => scanInputRangeUpdateButton;
            set
            {
                if (object.Equals(scanInputRangeUpdateButton, value)) return;
                scanInputRangeUpdateButton = value;
                OnPropertyChanged(nameof(ScanInputRangeUpdateButton));
            }
        }

        private RelayCommand scanCSVButton;
        public RelayCommand ScanCSVButton
        {
            get => scanCSVButton;
            set
            {
                if (object.Equals(scanCSVButton, value)) return;
                scanCSVButton = value;
                OnPropertyChanged(nameof(ScanCSVButton));
            }
        }

        private RelayCommand scanInputRangeGridButton;
        public RelayCommand ScanInputRangeGridButton
        {
            get => scanInputRangeGridButton;
            set
            {
                if (object.Equals(scanInputRangeGridButton, value)) return;
                scanInputRangeGridButton = value;
                OnPropertyChanged(nameof(ScanInputRangeGridButton));
            }
        }

        private RelayCommand scanCSVGridButton;
        public RelayCommand ScanCSVGridButton
        {
            get => scanCSVGridButton;
            set
            {
                if (object.Equals(scanCSVGridButton, value)) return;
                scanCSVGridButton = value;
                OnPropertyChanged(nameof(ScanCSVGridButton));
            }
        }

        private RelayCommand scanSettingsGridButton;
        public RelayCommand ScanSettingsGridButton
        {
            get => scanSettingsGridButton;
            set
            {
                if (object.Equals(scanSettingsGridButton, value)) return;
                scanSettingsGridButton = value;
                OnPropertyChanged(nameof(ScanSettingsGridButton));
            }
        }

        private bool deviceScanInProgress;
        /// <summary>
        /// The inverse of SubmitButtonVis during a scan, letting the view show a busy indicator in
        /// place of the submit button.
        /// </summary>
        public bool DeviceScanInProgress
        {
            get { return deviceScanInProgress; }
            set
            {
                if (deviceScanInProgress == value)
                    return;
                deviceScanInProgress = value;
                OnPropertyChanged(nameof(DeviceScanInProgress));
            }
        }

        private int scanProcessed;
        /// <summary>
        /// Count of addresses the scan has reported as done, updated through the Progress callback;
        /// for example, with ScanTotal 20 a report of 5 sets this to 5.
        /// </summary>
        public int ScanProcessed
        {
            get => scanProcessed;
            set
            {
                if (scanProcessed == value) return;
                scanProcessed = value;
                OnPropertyChanged(nameof(ScanProcessed));
            }
        }

        private int scanTotal;
        /// <summary>
        /// Set to the address count before each scan starts and left at that value afterwards.
        /// </summary>
        public int ScanTotal
        {
            get => scanTotal;
            set
            {
                if (scanTotal == value) return;
                scanTotal = value;
                OnPropertyChanged(nameof(ScanTotal));
            }
        }

        /// <summary>
        /// Has no backing field: reads and writes vmd.maxConcurrency directly, so the value the
        /// scan uses is always the one the settings grid shows.
        /// </summary>
        public int MaxConcurrency
        {
            get => vmd.maxConcurrency;
            set
            {
                if (MaxConcurrency == value) return;
                vmd.maxConcurrency = value;
                OnPropertyChanged(nameof(MaxConcurrency));
            }
        }

        /// <summary>
        /// Forwards to vmd.httpClientTimeout in the same way; the property name says the unit is
        /// seconds.
        /// </summary>
        public int HttpClientTimeoutSeconds
        {
            get => vmd.httpClientTimeout;
            set
            {
                if (HttpClientTimeoutSeconds == value) return;
                vmd.httpClientTimeout = value;
                OnPropertyChanged(nameof(HttpClientTimeoutSeconds));
            }
        }


        private bool _selectAllDevices;
        /// <summary>
        /// Setting this pushes the value onto IsChecked of every device in the current list;
        /// devices added later are not touched until the value changes again.
        /// </summary>
        public bool SelectAllDevices
        {
            get { return _selectAllDevices; }
            set
            {
                if (_selectAllDevices == value)
                {
                    return;
                }

                _selectAllDevices = value;

                // Guard so the flag can still be stored while no list is assigned.
                if (DeviceList != null)
                {
                    foreach (Device d in DeviceList)
                    {
                        d.IsChecked = value;
                    }
                }
                OnPropertyChanged(nameof(SelectAllDevices));
            }
        }

        private bool deviceCountGT0;
        /// <summary>
        /// Kept as the exact complement of DeviceCountEQ0 by UpdateDeviceCount, so the view can
        /// bind each flag to a visibility without a converter.
        /// </summary>
        public bool DeviceCountGT0
        {
            get => deviceCountGT0;
            set
            {
                if (deviceCountGT0 == value) return;
                deviceCountGT0 = value;
                OnPropertyChanged(nameof(DeviceCountGT0));
            }
        }

        private bool deviceCountEQ0;
        public bool DeviceCountEQ0
        {
            get => deviceCountEQ0;
            set
            {
                if (deviceCountEQ0 == value) return;
                deviceCountEQ0 = value;
                OnPropertyChanged(nameof(DeviceCountEQ0));
            }
        }

        /// <summary>
        /// Value returned by SubmitButtonCanExecute; change it through RaiseSubmitButtonCanExecute
        /// so the buttons, cursor and busy flag stay in step.
        /// </summary>
        public bool submitButtonCanExecute;

        public bool SubmitButtonCanExecute(object obj)
        {
            return submitButtonCanExecute;
        }

        /// <summary>
        /// Passing false locks the scan: submit button hidden, busy flag set and wait cursor forced
        /// app-wide; passing true reverses all three. Mouse.OverrideCursor applies to the whole
        /// application until it is reset here.
        /// </summary>
        public void RaiseSubmitButtonCanExecute(bool b)
        {
            if (b == false)
            {
                SubmitButtonVis = false;
                DeviceScanInProgress = true;
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            }
            else
            {
                SubmitButtonVis = true;
                DeviceScanInProgress = false;
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
            }
            // The field must be stored before CanExecuteChanged is raised, because command sources
            // call SubmitButtonCanExecute again when the event arrives.
            submitButtonCanExecute = b;
            // Only the range command raises the event here.
            ScanInputRangeUpdateButton.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Joins the start and end octets into dotted strings, checks them, then scans every
        /// address that Helpers.GetIPAddressesInRange returns.
        /// </summary>
        public async void SubmitButtonExecute(object obj)
        {
            string ip1 = Sip1 + "." + Sip2 + "." + Sip3 + "." + Sip4;
            string ip2 = Eip1 + "." + Eip2 + "." + Eip3 + "." + Eip4;

            // Rejects the range before any validation when the first octets differ as text, and
            // logs the reason in red.
            if (Sip1 != Eip1)
            {
                vmd.Log.Insert(0, new LogEntry("IP address range too large. First octets must match.", "Red"));
            }
            else if (FieldValidation.IPRange(ip1, ip2))
            {
                // Locks both scan commands before the await, so a second click during the scan has
                // no effect.
                RaiseSubmitButtonCanExecute(false);

                List<String> inputRange = Helpers.GetIPAddressesInRange(ip1, ip2);
                vmd.Log.Insert(0, new LogEntry("Scanning " + inputRange.Count + " addresses between " + ip1 + " and " + ip2, "Black"));
  
                // Progress is reset before the total is set, so the view never shows a count left
                // over from the previous scan against the new total.
                ScanProcessed = 0;
                ScanTotal = inputRange.Count;
                // Progress<int> captures the synchronization context where it is created (the UI
                // thread here), so ScanProcessed is updated on that thread even when ScanDevices
                // reports from worker threads.
                var progress = new Progress<int>(processed =>
                {
                    ScanProcessed = processed;
                });
                // The second argument is true in both scan paths; its meaning is decided inside
                // ScanDevices.
                await vmd.ScanDevices(inputRange, true, progress);
                // Runs after the scan has finished, so the count flags reflect the devices it
                // found.
                UpdateDeviceCount();

                RaiseSubmitButtonCanExecute(true);
            }
            else
            {
                vmd.Log.Insert(0, new LogEntry("Invalid 'Start IP' or 'End IP'", "Red"));
            }
        }

        /// <summary>
        /// Same flow as the range scan, but the address list comes from the comma-separated text
        /// and there is no first-octet rule.
        /// </summary>
        public async void ScanCSVButtonExecute(object obj)
        {
            if (FieldValidation.IPCSVString(ScanCsvString))
            {
                RaiseSubmitButtonCanExecute(false);
 
                // Split only after validation, so GetIPAddressesInCSV receives text that
                // IPCSVString accepted.
                List<String> ipRange = Helpers.GetIPAddressesInCSV(ScanCsvString);
                vmd.Log.Insert(0, new LogEntry("Scanning " + ipRange.Count + " addresses.", "Black"));
  
                ScanProcessed = 0;
                ScanTotal = ipRange.Count;
                var progress = new Progress<int>(processed =>
                {
                    ScanProcessed = processed;
                });
                await vmd.ScanDevices(ipRange, true, progress);
                UpdateDeviceCount();

                RaiseSubmitButtonCanExecute(true);
            }
            else
            {
                // A rejected list is only logged; the scan state is never locked, so nothing needs
                // unlocking.
                vmd.Log.Insert(0, new LogEntry("Invalid CSV", "Red"));
            }
        }

        public bool ScanGridVisibilityCanExecute(object obj)
        {
            return true;
        }

        /// <summary>
        /// Hides the other two grids first, then shows the range grid; the settings grid is the one
        /// bound to MaxConcurrency and the timeout.
        /// </summary>
        public void ScanInputRangeGridButtonExecute(object obj)
        {
            ScanCSVGridVisibility = false;
            ScanSettingsGridVisibility = false;
            ScanInputRangeGridVisibility = true;
        }

        public void ScanCSVGridButtonExecute(object obj)
        {
            ScanInputRangeGridVisibility = false;
            ScanSettingsGridVisibility = false;
            ScanCSVGridVisibility = true;
        }

        public void ScanSettingsGridButtonExecute(object obj)
        {
            ScanInputRangeGridVisibility = false;
            ScanCSVGridVisibility = false;
            ScanSettingsGridVisibility = true;
        }

        /// <summary>
        /// Sets both flags from the list size: a list of 3 devices gives GT0 true and EQ0 false,
        /// and an empty list gives the reverse. DeviceList must not be null here.
        /// </summary>
        public void UpdateDeviceCount()
        {
            if (DeviceList.Count > 0)
            {
                DeviceCountGT0 = true;
                DeviceCountEQ0 = false;
            }
            else
            {
                DeviceCountGT0 = false;
                DeviceCountEQ0 = true;
            }
        }

        /// <summary>
        /// Forwards to the shared credentials, so a change here is seen by every page that reads
        /// vmd.Creds.
        /// </summary>
        public string Username
        {
            get => vmd.Creds.Username;
            set
            {
                if (string.Equals(Username, value, StringComparison.Ordinal)) return;
                vmd.Creds.Username = value;
                OnPropertyChanged(nameof(Username));
            }
        }

        private object selectedViewModel;
        /// <summary>
        /// Typed as object so any page view model can be assigned; the view picks how to show the
        /// current instance.
        /// </summary>
        public object SelectedViewModel
        {
            get => selectedViewModel;
            set
            {
                if (object.Equals(selectedViewModel, value)) return;
                selectedViewModel = value;
                OnPropertyChanged(nameof(SelectedViewModel));
            }
        }

        private RelayCommand alarmsButton;
        public RelayCommand AlarmsButton
        {
            get => alarmsButton;
            set
            {
                if (object.Equals(alarmsButton, value)) return;
                alarmsButton = value;
                OnPropertyChanged(nameof(AlarmsButton));
            }
        }

        private AlarmsViewModel avm;

        public bool AlarmsButtonCanExecute(object obj)
        {
            return true;
        }

        /// <summary>
        /// Each page command reassigns one of the instances built in the constructor rather than
        /// creating a new one, so the page keeps what the user entered.
        /// </summary>
        public void AlarmsButtonExecute(object obj)
        {
            SelectedViewModel = avm;
        }
 
        private RelayCommand dateTimePanelButton;
        public RelayCommand DateTimePanelButton
        {
            get => dateTimePanelButton;
            set
            {
                if (object.Equals(dateTimePanelButton, value)) return;
                dateTimePanelButton = value;
                OnPropertyChanged(nameof(DateTimePanelButton));
            }
        }

        private DateTimeViewModel dtvm;

        public bool DateTimePanelButtonCanExecute(object obj)
        {
            return true;
        }

        /// <summary>
        /// The same instance is reused on every visit to the date and time page.
        /// </summary>
        public void DateTimePanelButtonExecute(object obj)
        {
            SelectedViewModel = dtvm;
        }
           
        private RelayCommand extAlarmsButton;
        public RelayCommand ExtAlarmsButton
        {
            get => extAlarmsButton;
            set
            {
                if (object.Equals(extAlarmsButton, value)) return;
                extAlarmsButton = value;
                OnPropertyChanged(nameof(ExtAlarmsButton));
            }
        }

        private ExtAlarmsViewModel evm;

        public bool ExtAlarmsButtonCanExecute(object obj)
        {
            return true;
        }

        /// <summary>
        /// Shows the external alarms page instance created with the shared dependencies.
        /// </summary>
        public void ExtAlarmsButtonExecute(object obj)
        {
            SelectedViewModel = evm;
        }
  
        private RelayCommand firmwareButton;
        public RelayCommand FirmwareButton
        {
            get => firmwareButton;
            set
            {
                if (object.Equals(firmwareButton, value)) return;
                firmwareButton = value;
                OnPropertyChanged(nameof(FirmwareButton));
            }
        }

        private FirmwareViewModel fvm;

        public bool FirmwareButtonCanExecute(object obj)
        {
            return true;
        }

        /// <summary>
        /// Shows the firmware page; its CanExecute always returns true, so it can be opened during
        /// a scan.
        /// </summary>
        public void FirmwareButtonExecute(object obj)
        {
            SelectedViewModel = fvm;
        }

        private RelayCommand networkButton;
        public RelayCommand NetworkButton
        {
            get => networkButton;
            set
            {
                if (object.Equals(networkButton, value)) return;
                networkButton = value;
                OnPropertyChanged(nameof(NetworkButton));
            }
        }

        private NetworkViewModel nvm;

        public bool NetworkButtonCanExecute(object obj)
        {
            return true;
        }

        /// <summary>
        /// Shows the network page instance built in the constructor.
        /// </summary>
        public void NetworkButtonExecute(object obj)
        {
            SelectedViewModel = nvm;
        }

        private RelayCommand snmpButton;
        public RelayCommand SNMPButton
        {
            get => snmpButton;
            set
            {
                if (object.Equals(snmpButton, value)) return;
                snmpButton = value;
                OnPropertyChanged(nameof(SNMPButton));
            }
        }

        private SNMPViewModel svm;

        public bool SNMPButtonCanExecute(object obj)
        {
            return true;
        }

        /// <summary>
        /// Shows the SNMP page instance built in the constructor.
        /// </summary>
        public void SNMPButtonExecute(object obj)
        {
            SelectedViewModel = svm;
        }

        private RelayCommand usersButton;
        public RelayCommand UsersButton
        {
            get => usersButton;
            set
            {
                if (object.Equals(usersButton, value)) return;
                usersButton = value;
                OnPropertyChanged(nameof(UsersButton));
            }
        }

        private UsersViewModel uvm;

        public bool UsersButtonCanExecute(object obj)
        {
            return true;
        }

        public void UsersButtonExecute(object obj)
        {
            // Shows the users page, which receives the same vmd as every other page.
            SelectedViewModel = uvm;
        }

        /// <summary>
        /// The only page view model built without the shared dependencies; it is the initial
        /// SelectedViewModel, and no command selects it again.
        /// </summary>
        private WelcomeViewModel wvm;
    }
}
