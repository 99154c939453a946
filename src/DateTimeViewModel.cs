using System.Collections.Generic;
using System.Net.Http;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace IPDU_Config_Tool
{
    /// <summary>
    /// ViewModel for DateTime feature.  Controls the date and time of when the PDUs will run
    /// </summary>
    public class DateTimeViewModel : BaseViewModel
    {
        // Dependencies given from constructor
        private VMDependencies vmd;

        public DateTimeViewModel(VMDependencies vmD)
        {
            vmd = vmD;

            // These defaults pre-fill the server boxes and start in SNTP mode with the server
            // panel shown.
            PrimarySntpServer = "time.google.com";
            SecondarySntpServer = "pool.ntp.org";
            SntpEnableIsChecked = true;
            SntpEnablePanel = true;
            SntpEnableButton = new RelayCommand(SntpEnableButtonExecute, SntpEnableButtonCanExecute);
            SntpDisableButton = new RelayCommand(SntpDisableButtonExecute, SntpDisableButtonCanExecute);
            DateTimeUpdateButton = new RelayCommand(DateTimeUpdateButtonExecute, DateTimeUpdateButtonCanExecute);
            DateTimeSubmitButtonVis = true;
        }

        // Property for toggling SNTP Enable.
        public bool SntpEnableIsChecked
        {
            get => _sntpEnableIsChecked;
            set
            {
                if (_sntpEnableIsChecked == value)
                    return;

                _sntpEnableIsChecked = value;
                OnPropertyChanged(nameof(SntpEnableIsChecked)); // Tell Bindings value has changed
            }
        }
        private bool _sntpEnableIsChecked;

        // Property for toggling Syncronisation source panel visibility
        public bool SntpEnablePanel
        {
            get => _sntpEnablePanel;
            set
            {
                if (_sntpEnablePanel == value)
                    return;

                _sntpEnablePanel = value;
                OnPropertyChanged(nameof(SntpEnablePanel)); // Tell Bindings value has changed
            }
        }
        private bool _sntpEnablePanel;

        // RelayCommand for SntpEnable.
        public RelayCommand SntpEnableButton
        {
            get => _sntpEnableButton;
            set
            {
                if (Equals(_sntpEnableButton, value)) { return; }

                _sntpEnableButton = value;
                OnPropertyChanged(nameof(SntpEnableButton));
            }
        }
        private RelayCommand _sntpEnableButton;

        // Always return true.  Button will never be disabled.
        public bool SntpEnableButtonCanExecute(object obj)
        {
            return true;
        }

        public void SntpEnableButtonExecute(object obj)
        {
            // This only shows the server panel. The mode actually sent is decided by
            // SntpEnableIsChecked at submit time.
            SntpEnablePanel = true;
        }

        // Property for toggling SNTP Disable.
        public bool SntpDisableIsChecked
        {
            get => _sntpDisableIsChecked;
            set
            {
                if (_sntpDisableIsChecked == value)
                    return;

                _sntpDisableIsChecked = value;
                OnPropertyChanged(nameof(SntpDisableIsChecked)); // Tell Bindings value has changed
            }
        }
        private bool _sntpDisableIsChecked;

        // RelayCommand for SntpDisable.
        public RelayCommand SntpDisableButton
        {
            get => _sntpDisableButton;
            set
            {
                if (Equals(_sntpDisableButton, value)) { return; }

                _sntpDisableButton = value;
                OnPropertyChanged(nameof(SntpDisableButton));
            }
        }
        private RelayCommand _sntpDisableButton;

        // Always return true.  Button will never be disabled.
        public bool SntpDisableButtonCanExecute(object obj)
        {
            return true;
        }

        public void SntpDisableButtonExecute(object obj)
        {
            // This only hides the server panel and does not clear the server names, so they
            // survive switching back.
            SntpEnablePanel = false;
        }

        // Property for Text Box where user inputs primary SNTP server
        public string PrimarySntpServer
        {
            get => _primarySntpServer;
            set
            {
                if (string.Equals(_primarySntpServer, value, StringComparison.Ordinal))
                    return;

                _primarySntpServer = value;
                OnPropertyChanged(nameof(PrimarySntpServer)); // Tell Bindings value has changed
            }
        }
        private string _primarySntpServer;

        // Property for Text Box where user inputs secondary SNTP server
        public string SecondarySntpServer
        {
            get => _secondarySntpServer;
            set
            {
                if (string.Equals(_secondarySntpServer, value, StringComparison.Ordinal))
                    return;

                _secondarySntpServer = value;
                OnPropertyChanged(nameof(SecondarySntpServer)); // Tell Bindings value has changed
            }
        }
        private string _secondarySntpServer;

        // RelayCommand for DateTimeUpdateButton
        public RelayCommand DateTimeUpdateButton
        {
            get => _dateTimeUpdateButton;
            set
            {
                if (Equals(_dateTimeUpdateButton, value)) { return; }

                _dateTimeUpdateButton = value;
                OnPropertyChanged(nameof(DateTimeUpdateButton));
            }
        }
        private RelayCommand _dateTimeUpdateButton;

        // Property for toggling visibiltiy of 'Submit' button.  Becomes false when 'Submit' has been clicked (because it runs an async function)
        public bool DateTimeSubmitButtonVis
        {
            get => _dateTimeSubmitButtonVis;
            set
            {
                if (_dateTimeSubmitButtonVis == value)
                    return;

                _dateTimeSubmitButtonVis = value;
                OnPropertyChanged(nameof(DateTimeSubmitButtonVis)); // Tell Bindings value has changed
            }
        }
        private bool _dateTimeSubmitButtonVis;

        // Property for disabling 'SubmitButton' when within DateTimeUpdateButtonExecute() scope
        public bool DateTimeIsUpdating
        {
            get => _dateTimeIsUpdating;
            set
            {
                if (_dateTimeIsUpdating == value)
                    return;

                _dateTimeIsUpdating = value;
                OnPropertyChanged(nameof(DateTimeIsUpdating)); // Tell Bindings value has changed
            }
        }
        private bool _dateTimeIsUpdating;

        // Property for toggling visibiltiy of devices processed stats
        public bool DateTimeUpdateStatsVis
        {
            get => _dateTimeUpdateStatsVis;
            set
            {
                if (_dateTimeUpdateStatsVis == value)
                    return;

                _dateTimeUpdateStatsVis = value;
                OnPropertyChanged(nameof(DateTimeUpdateStatsVis)); // Tell Bindings value has changed
            }
        }
        private bool _dateTimeUpdateStatsVis;

        // Property for displaying number of devices that have been processed.
        public int DateTimeUpdateProcessed
        {
            get => _dateTimeUpdateProcessed;
            set
            {
                if (_dateTimeUpdateProcessed == value)
                    return;
                _dateTimeUpdateProcessed = value;
                OnPropertyChanged(nameof(DateTimeUpdateProcessed));
            }
        }
        private int _dateTimeUpdateProcessed;

        // Property for displaying total number of devices to process.
        public int DateTimeUpdateTotal
        {
            get => _dateTimeUpdateTotal;
            set
            {
                if (_dateTimeUpdateTotal == value)
                    return;
                _dateTimeUpdateTotal = value;
                OnPropertyChanged(nameof(DateTimeUpdateTotal));
            }
        }
        private int _dateTimeUpdateTotal;

        // CanExecute function for control the button based on user input and whether the app is updating (if true will always return false)
        public bool DateTimeUpdateButtonCanExecute(object obj)
        {
            // Returns false for the whole time an update is running, from validation success to
            // the end of PostDateTimeUpdates.
            if (DateTimeIsUpdating)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        public async void DateTimeUpdateButtonExecute(object obj)
        {
            // Reset counter
            DateTimeUpdateProcessed = 0;

            // Create a list containg all the devices that are checked
            List<Device> selectedDevices = vmd.DeviceList.ToList().Where(i => i.IsChecked).ToList();

            // Update counter
            DateTimeUpdateTotal = selectedDevices.Count();
            // If none of the devices in 'DeviceList' are checked, log message telling the user they need to check one.
            if (DateTimeUpdateTotal == 0)
            {
                // With no device selected, nothing is validated or sent.
                vmd.Log.Insert(0, new LogEntry($"Select at least one device to update", "Red"));
            }
            else
            {
                int                 minLength;
                int                 maxLength;
                string              errorInputType;
                // If inputs are invalid
                if (!FieldValidation.ServerNameOrIP(PrimarySntpServer, 1, out minLength, 64, out maxLength, "Primary", out errorInputType, true, true))
                {
                    vmd.Log.Insert(0, new LogEntry($"Invalid {errorInputType} SNTP Server", "Red"));
                }
                else if (!FieldValidation.ServerNameOrIP(SecondarySntpServer, 1, out minLength, 64, out maxLength, "Secondary", out errorInputType, true, true))
                {
                    // The field label is fixed in this message, unlike the primary branch, which
                    // uses errorInputType.
                    vmd.Log.Insert(0, new LogEntry($"Invalid Secondary SNTP Server", "Red"));
                }
                else
                {
                    // Change states to prevent multiple tasks being run.
                    DateTimeIsUpdating = true;
                    // Hiding the button and setting DateTimeIsUpdating together stop a second run
                    // from starting while the awaited POSTs are in flight.
                    DateTimeSubmitButtonVis = false;
                    DateTimeUpdateStatsVis = true;

                    // Change cursor
                    Mouse.OverrideCursor = Cursors.Wait;

                    // User Logging
                    vmd.Log.Insert(0, new LogEntry($"Updating Date and Time settings on {selectedDevices.Count()} PDU(s)", "Black"));

                    // Convert username and password into array of bytes used for encoding
                    byte[] asciicreds = System.Text.Encoding.ASCII.GetBytes(vmd.Creds.Username + ":" + vmd.Creds.Passwordbox.Password);

                    // Create POST form content.
                    List<KeyValuePair<string, string>> keyValueCGI = new List<KeyValuePair<string, string>>();
                    if (SntpEnableIsChecked)
                    {
                        // If SNTP is enabled
                        keyValueCGI.Add(new KeyValuePair<string, string>("ta", "1"));
                        // Both server entries go under the same "tb" key. The leading "1" or "2"
                        // tells the unit which slot the name is for, so FormUrlEncodedContent
                        // sends two "tb" pairs and their order is kept.
                        keyValueCGI.Add(new KeyValuePair<string, string>("tb", $"1{PrimarySntpServer}"));
                        keyValueCGI.Add(new KeyValuePair<string, string>("tb", $"2{SecondarySntpServer}"));
                    }
                    else
                    {
                        // SNTP not enabled.  Set the date and time to pc date and time (converted to UNIX time stamp)
                        int epoch_time = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                        // "ta" carries a mode digit first: "1" alone means SNTP is on, and "0"
                        // followed by the PC's UTC seconds since 1970 means a manual time. For
                        // example, epoch_time 1000 is sent as "01000".
                        keyValueCGI.Add(new KeyValuePair<string, string>("ta", $"0{epoch_time}"));
                    }

                    FormUrlEncodedContent formContent = new FormUrlEncodedContent(keyValueCGI);

                    await PostDateTimeUpdates(selectedDevices, formContent, asciicreds);

                    // This state is restored only after every unit's task has been awaited and
                    // logged.
                    DateTimeIsUpdating = false;
                    DateTimeSubmitButtonVis = true;
                    Mouse.OverrideCursor = Cursors.Arrow;
                }
            }
        }

        // method for requesting date and time updates and awaiting responses. (Entry function is 'DateTimeUpdateButtonExecute')
        private async Task PostDateTimeUpdates(List<Device> selectedDevices, FormUrlEncodedContent formContent, byte[] asciicreds)
        {   
            // Create a list of async tasks.  Each time we create one request.
            List<Task<string[]>> updateDateTimeTasks = new List<Task<string[]>>();

            // Loop through all the devices we're going to update, adding tasks to the list
            foreach (Device d in selectedDevices)
            {
                // Every POST is started before any is awaited, so all units are contacted at the
                // same time. The same formContent instance is handed to every request.
                updateDateTimeTasks.Add(vmd.httpController.Post(asciicreds, d.IpAddress, "/datetime.cgi", formContent));
            }

            // When the tasks finish, update the GUI.
            // Once a PDU task is finished it is removed from the list.  If the list is empty (Count == 0) it means all tasks have finished.
            while (updateDateTimeTasks.Count > 0)
            {
                // Await for ANY task to return.
                Task<string[]> updateDateTimeTasksCompletedTask = await Task.WhenAny(updateDateTimeTasks);
                // Remove from task list
                updateDateTimeTasks.Remove(updateDateTimeTasksCompletedTask);
                // Await result
                string[] ipAndStatus = await updateDateTimeTasksCompletedTask;

                // if POST request succeeded
                if(ipAndStatus[1].Contains("Success"))
                {
                    // Check the POST was applied
                    string   checkResult = await vmd.httpController.DownloadCheckPage(asciicreds, ipAndStatus[0], CheckPostType.DateTimeUpdateStatus);
                    // A successful POST is followed by a read-back of the check page, and a result
                    // containing "Error" is reported as a failure for that IP.
                    if(checkResult.Contains("Error"))
                    {
                        vmd.Log.Insert(0, new LogEntry($"Failed to check date and time settings on EWS with IP : {ipAndStatus[0]}", "Red"));
                    }
                    else
                    {
                        vmd.Log.Insert(0, new LogEntry($"Successfully updated date and time settings on EWS at IP : {ipAndStatus[0]}", "Green"));
                    }
                }
                else
                {
                    // POST failed
                    vmd.Log.Insert(0, new LogEntry($"{ipAndStatus[1]}", "Red"));
                }

                // This is counted for every finished unit, success or failure, so
                // DateTimeUpdateProcessed ends equal to DateTimeUpdateTotal.
                DateTimeUpdateProcessed++;
            }
        }
    }
}
