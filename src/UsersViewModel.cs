using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System;
using System.Windows.Controls;
using System.Threading;

namespace IPDU_Config_Tool
{
    /// <summary>
    /// ViewModel for User feature.  Allows users to edit the users on the EWS devices
    /// </summary>
    public class UsersViewModel : BaseViewModel
    {
        // Dependencies given from constructor
        private VMDependencies vmd;

        // Password boxes of every user, locked in when 'Submit' is clicked
        private List<PasswordBox> passwordBoxes;

        // Backing value for SubmitButtonCanExecute
        private bool usersSubmitButtonCanExecute;

        // Progress bar task control
        private CancellationTokenSource cts;
        private Task progBarTask;
        private CancellationToken ct;

        public UsersViewModel(VMDependencies vmD)
        {
            vmd = vmD;

            UserEnabled = new ObservableCollection<bool>();
            // All user collections are parallel lists of 16 entries indexed by user number. Index
            // 0 is the fixed 'admin' account.
            UserEnabled.Add(true); // 'admin' always enabled
            for (uint i = 1; i < 16; i++)
            {
                UserEnabled.Add(false);
            }
            Username = new ObservableCollection<string>();
            Username.Add("admin"); // 'admin' always username
            for (uint i = 1; i < 16; i++)
            {
                Username.Add("");
            }

            AdminRadio = new ObservableCollection<bool>();
            PowerUserRadio = new ObservableCollection<bool>();
            UserRadio = new ObservableCollection<bool>();
            for (uint i = 0; i < 16; i++)
            {
                // Every slot starts as Admin. Because the radio groups are separate lists, the
                // view must keep exactly one of the three true per index.
                AdminRadio.Add(true);
                PowerUserRadio.Add(false);
                UserRadio.Add(false);
            }

            passwordBoxes = new List<PasswordBox>();

            // Set progress bar defaults
            ProgBarMaxTimeInSecs = 21;
            // User never has the ability to disable this option
            usersSubmitButtonCanExecute = true;
            // Set the submit button visibility
            SubmitButtonVis = true;
            // Initialise the command
            UsersUpdateButton = new RelayCommand(SubmitButtonExecute, SubmitButtonCanExecute);
        }

        // Property that handles the state of UserEnabled check boxes
        public ObservableCollection<bool> UserEnabled
        {
            get => _userEnabledBools;
            set
            {
                if (Equals(_userEnabledBools, value))
                    return;
                _userEnabledBools = value;
                OnPropertyChanged(nameof(UserEnabled));
            }
        }
        private ObservableCollection<bool> _userEnabledBools;

        // Property that handles the state of Username text boxes
        public ObservableCollection<string> Username
        {
            get => _username;
            set
            {
                if (Equals(_username, value))
                    return;
                _username = value;
                OnPropertyChanged(nameof(Username));
            }
        }
        private ObservableCollection<string> _username;

        // Property that handles the state of Admin check boxes
        public ObservableCollection<bool> AdminRadio
        {
            get => _adminBools;
            set
            {
                if (Equals(_adminBools, value))
                    return;
                _adminBools = value;
                OnPropertyChanged(nameof(AdminRadio));
            }
        }
        private ObservableCollection<bool> _adminBools;

        // Property that handles the state of PowerUser check boxes
        public ObservableCollection<bool> PowerUserRadio
        {
            get => _powerUserBools;
            set
            {
                if (Equals(_powerUserBools, value))
                    return;
                _powerUserBools = value;
                OnPropertyChanged(nameof(PowerUserRadio));
            }
        }
        private ObservableCollection<bool> _powerUserBools;

        // Property that handles the state of User check boxes
        public ObservableCollection<bool> UserRadio
        {
            get => _userBools;
            set
            {
                if (Equals(_userBools, value))
                    return;
                _userBools = value;
                OnPropertyChanged(nameof(UserRadio));
            }
        }
        private ObservableCollection<bool> _userBools;

        // Property that handles the state of 'SubmitButton'
        public RelayCommand UsersUpdateButton
        {
            get => _usersUpdateButtonBools;
            set
            {
                if (Equals(_usersUpdateButtonBools, value))
                    return;
                _usersUpdateButtonBools = value;
                OnPropertyChanged(nameof(UsersUpdateButton));
            }
        }
        private RelayCommand _usersUpdateButtonBools;

        // Property for toggling visibiltiy of 'Submit' button.  Becomes false when 'Submit' has been clicked (because it runs an async function)
        public bool SubmitButtonVis
        {
            get => _submitButtonVis;
            set
            {
                if (_submitButtonVis == value)
                    return;

                _submitButtonVis = value;
                OnPropertyChanged(nameof(SubmitButtonVis)); // Tell Bindings value has changed
            }
        }
        private bool _submitButtonVis;

        // Property for disabling 'SubmitButton' when within SubmitButtonExecute() scope
        public bool UsersUpdateInProgress
        {
            get => _usersUpdateInProg;
            set
            {
                if (_usersUpdateInProg == value)
                    return;

                _usersUpdateInProg = value;
                OnPropertyChanged(nameof(UsersUpdateInProgress)); // Tell Bindings value has changed
            }
        }
        private bool _usersUpdateInProg;

        // Property storing progress value for progress bar
        public int ProgBarVal
        {
            get => _progBarVal;
            set
            {
                if (_progBarVal == value)
                    return;
                _progBarVal = value;
                OnPropertyChanged(nameof(ProgBarVal)); // Tell Bindings value has changed
            }
        }
        private int _progBarVal;

        // Property storing the time in seconds the progress bar takes to fill
        private int ProgBarMaxTimeInSecs
        {
            get => _progBarMaxTimeInSecs;
            set
            {
                if (_progBarMaxTimeInSecs == value)
                    return;
                _progBarMaxTimeInSecs = value;
                OnPropertyChanged(nameof(ProgBarMaxTimeInSecs));
            }
        }
        private int _progBarMaxTimeInSecs;

        // SubmitButton can only be clicked if this bool value is true.  All user input must be valid
        public bool SubmitButtonCanExecute(object obj)
        {
            // False while an update is in progress, because RaiseSubmitButtonCanExecute(false)
            // clears it until the run completes.
            return usersSubmitButtonCanExecute;
        }
        // method for starting/stopping the progress bar and enabling/disabling the submit button
        public void RaiseSubmitButtonCanExecute(bool b)
        {
            // False means an update is starting, which shows the progress bar and blocks the
            // button. True means it finished, which stops the bar and restores the button.
            if (!b)
            {
                // Run progress bar
                SubmitButtonVis = false;
                UsersUpdateInProgress = true;

                cts = new CancellationTokenSource();
                ct = cts.Token;

                progBarTask = Task.Run(() =>
                {
                    try
                    {
                        // The loop runs 20 ticks per second for ProgBarMaxTimeInSecs. With 21
                        // seconds that is 420 ticks of 50 ms, and ProgBarVal peaks at 99
                        // (419/420*100).
                        for (int i = 0; i < (ProgBarMaxTimeInSecs * 20); i++)
                        {
                            Thread.Sleep(50);
                            float progress = i / (ProgBarMaxTimeInSecs * 20f);
                            ProgBarVal = (int)(progress * 100);

                            if (ct.IsCancellationRequested)
                            {
                                // This is caught just below, so a cancelled bar ends the task
                                // normally instead of faulting it.
                                ct.ThrowIfCancellationRequested();
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                    }
                }, ct);
            }
            else
            {
                // Task completed successfully.  Stop the progress bar
                cts.Cancel();
                try
                {
                    // Waiting here means the worker cannot write ProgBarVal after it is reset to 0
                    // below. The catch covers cancellation before the task has started, since ct
                    // is also passed to Task.Run.
                    progBarTask.Wait();
                }
                catch (AggregateException)
                {
                    // Progress bar task was cancelled
                }
                finally
                {
                    // A new CancellationTokenSource is created per run, so this one is disposed
                    // once its task has ended.
                    cts.Dispose();
                }

                // Reset values
                ProgBarVal = 0;
                SubmitButtonVis = true;
                UsersUpdateInProgress = false;
            }

            // Update private bool value
            usersSubmitButtonCanExecute = b;

            UsersUpdateButton.RaiseCanExecuteChanged();
        }

        // Handles data validation and setting user details on EWS PDU's
        public async void SubmitButtonExecute(object obj)
        {
            // Create a list containg all the devices that are checked
            List<Device> selectedDevices = vmd.DeviceList.ToList().Where(i => i.IsChecked).ToList();

            if (selectedDevices.Count() < 1)
            {
                // With no device selected, no password boxes are read and nothing is sent.
                vmd.Log.Insert(0, new LogEntry("Select a device to update", "Red"));
            }
            else if (selectedDevices.Count() >= 1)
            {
                bool isValid = true;
                string errorInputType = "";

                // Lock in password boxes
                passwordBoxes = new List<PasswordBox>();
                // obj must be an object[] of PasswordBoxes in user order, index 0 being admin. The
                // boxes are read at click time and reused later in SetUsers.
                foreach (object passwordBox in (object[])obj)
                {
                    passwordBoxes.Add(passwordBox as PasswordBox);
                }
                // Validate every field of every user
                for (int userNum = 0; userNum < 16; userNum++)
                {
                    // Only enabled users are validated. Admin (index 0) is always enabled, so its
                    // name and password are always checked.
                    if (UserEnabled[userNum])
                    {
                        // Names and passwords must be 4 to 16 characters, which matches the rule
                        // text in the log message.
                        if (!FieldValidation.TextInput(Username[userNum], 4, 16, $"Username {userNum + 1}", ref errorInputType, false, false))
                        {
                            isValid = false;
                            // Validation stops at the first bad field, so errorInputType names
                            // only that field in the log.
                            break;
                        }
                        if (!FieldValidation.TextInput(passwordBoxes[userNum].Password, 4, 16, $"Password {userNum + 1}", ref errorInputType, false, false))
                        {
                            isValid = false;
                            break;
                        }
                    }
                }

                // If invalid input, make relevant log enty
                if (isValid == false)
                {
                    vmd.Log.Insert(0, new LogEntry($"{errorInputType} must be " +
                     $"(1)Between 4 and 16 characters " +
                     $"(2)Only contain alphanumeric and !#$%&-.@_",
                     "Red"));
                }
                else
                {
                    // Progress bar control
                    RaiseSubmitButtonCanExecute(false);

                    // User Logging
                    if (selectedDevices.Count() == 1)
                    {
                        vmd.Log.Insert(0, new LogEntry($"Updating User settings on {selectedDevices.Count()} PDU", "Black"));
                    }
                    else if (selectedDevices.Count() > 1)
                    {
                        vmd.Log.Insert(0, new LogEntry($"Updating User settings on {selectedDevices.Count()} PDUs", "Black"));
                    }

                    // Create form content for 'admin'
                    var firstUser = new FormUrlEncodedContent(new[]
                    {
                        // username changes are handled server side.
                        new KeyValuePair<string, string>("ua0", "1"), // Enable
                        new KeyValuePair<string, string>("ua1", Username[0]), // Username
                        new KeyValuePair<string, string>("ua2", passwordBoxes[0].Password), // Password
                        new KeyValuePair<string, string>("ua34", "1") // Admin is a fixed value for 'admin'
                    });

                    // Create form content for the rest of the users
                    List<KeyValuePair<string, string>> keyValueRestOfUsers = new List<KeyValuePair<string, string>>();
                    int userLevel = 0;
                    for (int i = 1; i < 16; i++)
                    {
                        if (UserEnabled[i] == true)
                        {
                            // The slot letter is 'a' plus the user index: index 1 gives 'b'
                            // ("ub0"), and index 15 gives 'p'. 'a' is left for the admin form. The
                            // suffix 0 is enable, 1 is name, 2 is password and 34 is access level.
                            keyValueRestOfUsers.Add(new KeyValuePair<string, string>($"u{(char)(i + 97)}0", (UserEnabled[i] ? "1" : "0"))); // username changes are handled server side..
                            keyValueRestOfUsers.Add(new KeyValuePair<string, string>($"u{(char)(i + 97)}1", Username[i])); // Username
                            keyValueRestOfUsers.Add(new KeyValuePair<string, string>($"u{(char)(i + 97)}2", passwordBoxes[i].Password)); // Password
                            // Access level codes sent to the unit: Admin is 1, PowerUser is 2 and
                            // User is 0.
                            if (AdminRadio[i] == true)
                            {
                                userLevel = 1;
                            }
                            else if (PowerUserRadio[i] == true)
                            {
                                userLevel = 2;
                            }
                            else if (UserRadio[i] == true)
                            {
                                userLevel = 0;
                            }
                            keyValueRestOfUsers.Add(new KeyValuePair<string, string>($"u{(char)(i + 97)}34", ($"{userLevel}"))); // User access
                        }
                        else
                        {
                            // If user is disabled, reset the values
                            keyValueRestOfUsers.Add(new KeyValuePair<string, string>($"u{(char)(i + 97)}0", "0"));
                            // A disabled slot is still sent, with all four fields set to "0", so
                            // every run writes all fifteen non-admin slots.
                            keyValueRestOfUsers.Add(new KeyValuePair<string, string>($"u{(char)(i + 97)}1", "0"));
                            keyValueRestOfUsers.Add(new KeyValuePair<string, string>($"u{(char)(i + 97)}2", "0"));
                            keyValueRestOfUsers.Add(new KeyValuePair<string, string>($"u{(char)(i + 97)}34", "0"));
                        }
                    }

                    FormUrlEncodedContent restOfUsers = new FormUrlEncodedContent(keyValueRestOfUsers);

                    // Set user details
                    await SetUsers(selectedDevices, firstUser, restOfUsers);

                    // Progress bar control
                    RaiseSubmitButtonCanExecute(true);
                }
            }
        }

        // To change username, must change password on PDU through 'admin' account.  That is why username methods are split.
        private async Task SetUsers(List<Device> selectedDevices, FormUrlEncodedContent firstUser, FormUrlEncodedContent restOfUsers)
        {
            // Convert username and password into array of bytes used for encoding
            byte[] asciicreds = System.Text.Encoding.ASCII.GetBytes(vmd.Creds.Username + ":" + vmd.Creds.Passwordbox.Password);
            // These are the admin credentials entered on this page. The second POST and the check
            // page use them, so the admin change must be applied before the rest of the users can
            // be written.
            byte[] firstUserCreds = System.Text.Encoding.ASCII.GetBytes(Username[0] + ":" + passwordBoxes[0].Password);

            // Create a list of async tasks.  Each time we create one request.
            List<Task<string[]>> updateFirstTasks = new List<Task<string[]>>();
            List<Task<string[]>> updateRestTasks = new List<Task<string[]>>();

            // Loop through all the devices we're going to update, adding tasks to the list
            foreach (var d in selectedDevices)
            {
                // Stage one sends only the admin form, using the operator's login, to every
                // selected unit at once.
                updateFirstTasks.Add(vmd.httpController.Post(asciicreds, d.IpAddress, "/users.cgi", firstUser));
            }

            // When the tasks finish, update the GUI and start the tasks for the rest of the users if required.
            // Once a PDU task is finished it is removed from the list.  If the list is empty (Count == 0) it means all tasks have finished.
            while (updateFirstTasks.Count > 0)
            {
                // Await for ANY task to return.
                Task<string[]> updateFirstTasksCompletedTask = await Task.WhenAny(updateFirstTasks);
                // Remove from task list
                updateFirstTasks.Remove(updateFirstTasksCompletedTask);
                // Await result
                string[] ipAndStatus = await updateFirstTasksCompletedTask;

                // if POST request succeeded
                if (ipAndStatus[1].Contains("Success"))
                {
                    // Check the admin user community string has been updated to its specified value.
                    string   checkResult = await vmd.httpController.DownloadCheckPage(firstUserCreds, ipAndStatus[0], CheckPostType.CommString);
                    // The check page is read with the new admin login. Only when it does not
                    // report "Error" is the stage-two POST queued for that IP.
                    if(checkResult.Contains("Error"))
                    {
                        vmd.Log.Insert(0, new LogEntry($"Failed to update user settings on EWS with IP : {ipAndStatus[0]}", "Red"));
                    }
                    else
                    {
                        // Stage two goes only to units whose admin update was confirmed, so a unit
                        // that failed stage one never gets its other users changed.
                        updateRestTasks.Add(vmd.httpController.Post(firstUserCreds, ipAndStatus[0], "/users.cgi", restOfUsers));
                    }
                }
                else
                {
                    // POST failed
                    vmd.Log.Insert(0, new LogEntry($"{ipAndStatus[1]}", "Red"));
                }

                // Await the tasks for the rest of the users.
                // Once a PDU task is finished it is removed from the list.  If the list is empty (Count == 0) it means all tasks have finished.
                while (updateRestTasks.Count > 0)
                {
                    // Await for ANY task to return.
                    Task<string[]> updateRestTasksCompletedTask = await Task.WhenAny(updateRestTasks);
                    // Remove from task list
                    updateRestTasks.Remove(updateRestTasksCompletedTask);
                    // Await result
                    string[] restIpAndStatus = await updateRestTasksCompletedTask;

                    // if POST request succeeded
                    if (restIpAndStatus[1].Contains("Success"))
                    {
                        vmd.Log.Insert(0, new LogEntry($"Successfully updated user settings on EWS at IP : {restIpAndStatus[0]}", "Green"));
                    }
                    else
                    {
                        // POST failed
                        vmd.Log.Insert(0, new LogEntry($"{restIpAndStatus[1]}", "Red"));
                    }
                }
            }
        }
    }
}
