/*
 * View model for an external alarms tab. It holds four rows of input alarm flags and descriptions,
 * plus four rows of sensor thresholds, flags and descriptions, all bound through observable
 * collections. On submit it checks the threshold and description text and builds one URL-encoded
 * form. It posts that form to every checked device at once, then fetches a check page from each
 * device that answered with success, and logs each outcome newest-first.
 * RaiseSubmitButtonCanExecute(false) must run before the work and
 * RaiseSubmitButtonCanExecute(true) after it, because the first call creates the cancellation
 * source and progress task that the second cancels, waits on and disposes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace IPDU_Config_Tool
{
    /// <summary>
    /// Bindable state and submit logic for the external alarms tab; change notification comes from
    /// BaseViewModel.OnPropertyChanged.
    /// </summary>
    public class ExtAlarmsViewModel : BaseViewModel
    {
        /// <summary>
        /// Shared dependencies used here: the device list, the log, the credentials and the HTTP
        /// controller.
        /// </summary>
        private VMDependencies vmd;

        /// <summary>
        /// Each of these twelve collections holds exactly four entries, filled in the constructor,
        /// and the submit code indexes them 0 to 3; assigning a collection with fewer entries would
        /// make the submit path throw.
        /// </summary>
        private ObservableCollection<bool> insLED;
        private ObservableCollection<bool> insRelay;
        private ObservableCollection<bool> insSMTP;
        private ObservableCollection<bool> insSNMP;
        private ObservableCollection<string> insDesc;
        /// <summary>
        /// Thresholds are kept as text so an empty entry can pass validation; the validator may
        /// rewrite the text before it is sent.
        /// </summary>
        private ObservableCollection<string> thsLow;
        private ObservableCollection<string> thsHigh;
        private ObservableCollection<bool> thsLED;
        private ObservableCollection<bool> thsRelay;
        private ObservableCollection<bool> thsSMTP;
        private ObservableCollection<bool> thsSNMP;
        private ObservableCollection<string> thsDesc;

        /// <summary>
        /// Read by SubmitButtonCanExecute and changed only in RaiseSubmitButtonCanExecute, which
        /// then raises CanExecuteChanged so the button refreshes.
        /// </summary>
        private bool submitButtonCanExecute;
        private RelayCommand exAlarmsUpdateButton;
        private bool submitButtonVis;
        /// <summary>
        /// cts, ct and progBarTask are created by RaiseSubmitButtonCanExecute(false) and consumed
        /// by RaiseSubmitButtonCanExecute(true); calling the true branch first would dereference a
        /// null cts.
        /// </summary>
        private CancellationTokenSource cts;
        private Task progBarTask;
        private CancellationToken ct;
        private bool exAlarmUpdateInProgress;
        /// <summary>
        /// Progress percentage driven by the background timer task; it runs from 0 up to at most 99
        /// and is reset to 0 when the update ends.
        /// </summary>
        private int progBarVal;
        /// <summary>
        /// Length in seconds of the simulated progress bar; it is not tied to real request
        /// progress.
        /// </summary>
        private int progBarMaxTimeInSecs;

        public ObservableCollection<bool> InsLED
        {
            get => insLED;
            set
            {
                // ObservableCollection does not override Equals, so this is a reference check:
                // only assigning a different collection instance raises a notification, and edits
                // to items inside the collection do not go through here.
                if (Equals(insLED, value))
                {
                    return;
                }

                insLED = value;
                OnPropertyChanged(nameof(InsLED));
            }
        }
        public ObservableCollection<bool> InsRelay
        {
            get => insRelay;
            set
            {
                if (Equals(insRelay, value))
                {
                    return;
                }

                insRelay = value;
                OnPropertyChanged(nameof(InsRelay));
            }
        }
        public ObservableCollection<bool> InsSMTP
        {
            get => insSMTP;
            set
            {
                if (Equals(insSMTP, value))
                {
                    return;
                }

                insSMTP = value;
                OnPropertyChanged(nameof(InsSMTP));
            }
        }
        public ObservableCollection<bool> InsSNMP
        {
            get => insSNMP;
            set
            {
                if (Equals(insSNMP, value))
                {
                    return;
                }

                insSNMP = value;
                OnPropertyChanged(nameof(InsSNMP));
            }
        }
        public ObservableCollection<string> InsDesc
        {
            get => insDesc;
            set
            {
                if (Equals(insDesc, value))
                {
                    return;
                }

                insDesc = value;
                OnPropertyChanged(nameof(InsDesc));
            }
        }
        public ObservableCollection<string> ThsLow
        {
            get => thsLow;
            set
            {
                if (Equals(thsLow, value))
                {
                    return;
                }

                thsLow = value;
                OnPropertyChanged(nameof(ThsLow));
            }
        }
        public ObservableCollection<string> ThsHigh
        {
            get => thsHigh;
            set
            {
                if (Equals(thsHigh, value))
                {
                    return;
                }

                thsHigh = value;
                OnPropertyChanged(nameof(ThsHigh));
            }
        }
        public ObservableCollection<bool> ThsLED
        {
            get => thsLED;
            set
            {
                if (Equals(thsLED, value))
                {
                    return;
                }

                thsLED = value;
                OnPropertyChanged(nameof(ThsLED));
            }
        }
        public ObservableCollection<bool> ThsRelay
        {
            get => thsRelay;
            set
            {
                if (Equals(thsRelay, value))
                {
                    return;
                }

                thsRelay = value;
                OnPropertyChanged(nameof(ThsRelay));
            }
        }
        public ObservableCollection<bool> ThsSMTP
        {
            get => thsSMTP;
            set
            {
                if (Equals(thsSMTP, value))
                {
                    return;
                }

                thsSMTP = value;
                OnPropertyChanged(nameof(ThsSMTP));
            }
        }
        public ObservableCollection<bool> ThsSNMP
        {
            get => thsSNMP;
            set
            {
                if (Equals(thsSNMP, value))
                {
                    return;
                }

                thsSNMP = value;
                OnPropertyChanged(nameof(ThsSNMP));
            }
        }
        public ObservableCollection<string> ThsDesc
        {
            get => thsDesc;
            set
            {
                if (Equals(thsDesc, value))
                {
                    return;
                }

                thsDesc = value;
                OnPropertyChanged(nameof(ThsDesc));
            }
        }

        /// <summary>
        /// Builds four empty rows and enables the submit command; vmD must carry the log, device
        /// list, credentials and HTTP controller used on submit.
        /// </summary>
        public ExtAlarmsViewModel(VMDependencies vmD)
        {
            vmd = vmD;

            // Initialize tab's values
            InsLED  = [];
            InsRelay  = [];
            InsSMTP  = [];
            InsSNMP  = [];
            InsDesc  = [];
            ThsLow  = [];
            ThsHigh  = [];
            ThsLED  = [];
            ThsRelay  = [];
            ThsSMTP  = [];
            ThsSNMP  = [];
            ThsDesc  = [];

            // Four rows per collection; the submit loops and form keys assume indexes 0 to 3.
            for (uint i = 0; i < 4; i++)
            {
                InsLED.Add(false);
                InsRelay.Add(false);
                InsSMTP.Add(false);
                InsSNMP.Add(false);
                InsDesc.Add("");
                ThsLow.Add("");
                ThsHigh.Add("");
                ThsLED.Add(false);
                ThsRelay.Add(false);
                ThsSMTP.Add(false);
                ThsSNMP.Add(false);
                ThsDesc.Add("");
            }

            // 21 seconds at 20 ticks per second gives 420 progress steps of 50 ms each.
            ProgBarMaxTimeInSecs = 21;
            submitButtonCanExecute = true;
            SubmitButtonVis = true;

            // The command asks SubmitButtonCanExecute whether it may run and calls
            // SubmitButtonExecute on click.
            ExAlarmsUpdateButton = new RelayCommand(SubmitButtonExecute, SubmitButtonCanExecute);
        }

        #region VARIABLES
        public RelayCommand ExAlarmsUpdateButton
        {
            get => exAlarmsUpdateButton;
            set
            {
                if (Equals(exAlarmsUpdateButton, value))
                {
                    return;
                }

                exAlarmsUpdateButton = value;
                OnPropertyChanged(nameof(ExAlarmsUpdateButton));
            }
        }
        public bool SubmitButtonVis
        {
            get => submitButtonVis;
            set
            {
                if (submitButtonVis == value)
                {
                    return;
                }

                submitButtonVis = value;
                OnPropertyChanged(nameof(SubmitButtonVis));
            }
        }
        public bool ExAlarmUpdateInProgress
        {
            get => exAlarmUpdateInProgress;
            set
            {
                if (exAlarmUpdateInProgress == value)
                {
                    return;
                }

                exAlarmUpdateInProgress = value;
                OnPropertyChanged(nameof(ExAlarmUpdateInProgress));
            }
        }
        public int ProgBarVal
        {
            get => progBarVal;
            set
            {
                if (progBarVal == value)
                {
                    return;
                }

                progBarVal = value;
                OnPropertyChanged(nameof(ProgBarVal));
            }
        }

        private int ProgBarMaxTimeInSecs
        {
            get => progBarMaxTimeInSecs;
            set
            {
                if (progBarMaxTimeInSecs == value)
                {
                    return;
                }

                progBarMaxTimeInSecs = value;
                OnPropertyChanged(nameof(ProgBarMaxTimeInSecs));
            }
        }
        #endregion

        #region VARIABLES_METHODS
        /// <summary>
        /// Ignores the command parameter and reports the current flag.
        /// </summary>
        public bool SubmitButtonCanExecute(Object obj) => submitButtonCanExecute;
        /// <summary>
        /// Passing false disables and hides the submit button, marks an update as in progress and
        /// starts the progress timer; passing true stops the timer, resets the bar and shows the
        /// button again. The two calls must be paired, false then true.
        /// </summary>
        public void RaiseSubmitButtonCanExecute(bool b)
        {
            if (!b)
            {
                SubmitButtonVis = false;
                ExAlarmUpdateInProgress = true;

                cts = new CancellationTokenSource();
                ct = cts.Token;
                // The loop runs on a thread-pool thread and sets ProgBarVal from there; the token
                // is also passed to Task.Run so a task cancelled before it starts never runs.
                progBarTask = Task.Run(() =>
                {
                    try
                    {
                        // Worked example: with 21 seconds there are 420 steps; at i = 210,
                        // progress is 0.5 and ProgBarVal becomes 50, and the last step, i = 419,
                        // gives 99.76, which truncates to 99.
                        for (int i = 0; i < ProgBarMaxTimeInSecs * 20; i++)
                        {
                            Thread.Sleep(50);
                            float progress = (float)i / (ProgBarMaxTimeInSecs * 20);
                            ProgBarVal = (int)(progress * 100);

                            // Cancellation is checked once per 50 ms tick; the exception thrown
                            // here is caught just below, so the task ends normally rather than
                            // faulted.
                            if (ct.IsCancellationRequested)
                            {
                                ct.ThrowIfCancellationRequested();
                            }
                        }
                    }
                    catch (OperationCanceledException) { }
                }, ct);
            }
            else
            {
                // Signals the loop to stop; Wait then blocks the calling thread for up to about
                // one tick.
                cts.Cancel();
                try
                {
                    // If the token was cancelled before the task started, the task is in the
                    // cancelled state and Wait throws an AggregateException, which is caught and
                    // written to debug output.
                    progBarTask.Wait();
                }
                catch (AggregateException e)
                {
                    foreach (var v in e.InnerExceptions)
                        System.Diagnostics.Debug.WriteLine(e.Message + " " + v.Message);
                }
                finally
                {
                    // Disposed on every path; the next false call creates a new source.
                    cts.Dispose();
                }

                ProgBarVal = 0;
                SubmitButtonVis = true;
                ExAlarmUpdateInProgress = false;
            }

            // Stored after the branch work so the command sees the new state before the button
            // refreshes.
            submitButtonCanExecute = b;
            ExAlarmsUpdateButton.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Async void command handler. With no checked device it only logs and leaves the button
        /// state alone; otherwise every path that gets past validation or fails it ends with
        /// RaiseSubmitButtonCanExecute(true).
        /// </summary>
        public async void SubmitButtonExecute(Object obj)
        {
            // Get selected devices
            List<Device> selectedDevices = vmd.DeviceList.ToList().Where(i => i.IsChecked).ToList();

            if (selectedDevices.Count() > 0)
            {
                // Disables the button before validation, so a validation failure must re-enable it
                // before returning.
                RaiseSubmitButtonCanExecute(false);

                // Default and limits to compare floats against for validation
                bool validResult = true;
                bool nameResult = false;
                // minVal and maxVal are passed by reference to FloatTextInput and then printed in
                // the range error message.
                float minVal = 0;
                float maxVal = 400;
                float min = 0;
                float max = 400;
                string errorFieldName = "";
                string sensorName = "";
                string entry = "";

                // Per-row limits: row 0 is Temp1 (-20 to 200), row 1 Humidity1 (0 to 100), row 2
                // Temp2 (-20 to 200), row 3 Humidity2 (0 to 100).
                for (int i = 0; i < 4; i++)
                {
                    // Set correct limits for Temp and Humidity sensors
                    if (i == 0) { sensorName = "Temp1"; min = -20; max = 200; }
                    else if (i == 1) { sensorName = "Humidity1"; min = 0; max = 100; }
                    else if (i == 2) { sensorName = "Temp2"; min = -20; max = 200; }
                    else if (i == 3) { sensorName = "Humidity2"; min = 0; max = 100; }

                    // Input validation
                    entry = ThsLow[i];
                    // entry is passed by reference so the validator can normalise the text; it is
                    // written back to ThsLow only when valid, and the first failure stops the
                    // whole loop.
                    validResult = FieldValidation.FloatTextInput(ref entry, min, ref minVal, max, ref maxVal, sensorName + " Low", ref errorFieldName, true);
                    if (!validResult)
                    {
                        break;
                    }
                    ThsLow[i] = entry;

                    entry = ThsHigh[i];
                    validResult = FieldValidation.FloatTextInput(ref entry, min, ref minVal, max, ref maxVal, sensorName + " High", ref errorFieldName, true);
                    if (!validResult)
                    {
                        break;
                    }
                    ThsHigh[i] = entry;

                    if (validResult)
                    {
                        // Input descriptions are checked for length 0 to 64 under the label IN1
                        // Desc to IN4 Desc; a failure sets nameResult so the log shows the
                        // description rule rather than the range rule.
                        validResult = FieldValidation.TextInput(InsDesc[i], 0, 64, "IN" + (i + 1) + " Desc", ref errorFieldName, true, true);
                        if (!validResult) { nameResult = true; break; }
                    }
                    if (validResult)
                    {
                        // The label comes from Helpers.GetTHSensorNameFromIndex, so its wording
                        // depends on that helper.
                        validResult = FieldValidation.TextInput(ThsDesc[i], 0, 64, Helpers.GetTHSensorNameFromIndex(i) + " Desc", ref errorFieldName, true, true);
                        if (!validResult) { nameResult = true; break; }
                    }
                }
                // Only the first failing field is reported, because the loop breaks on the first
                // error.
                if (!validResult)
                {
                    if (nameResult)
                        vmd.Log.Insert(0, new LogEntry(errorFieldName + " must be (1)Less than 64 characters (2)Only contain alphanumeric and !#$%&-.@_ (3)Empty", "Red"));
                    else
                        vmd.Log.Insert(0, new LogEntry(errorFieldName + " must be (1)Between " + minVal.ToString() + " and " + maxVal.ToString() + " or (2)Empty", "Red"));
                    RaiseSubmitButtonCanExecute(true);
                    return;
                }

                // Logging
                if (selectedDevices.Count() == 1)
                {
                    // Singular or plural wording depends on the device count.
                    vmd.Log.Insert(0, new LogEntry("Updating Alarms settings on " + selectedDevices.Count() + " PDU", "Black"));
                }
                else if (selectedDevices.Count() > 1)
                {
                    vmd.Log.Insert(0, new LogEntry("Updating Alarms settings on " + selectedDevices.Count() + " PDUs", "Black"));
                }

                // Build HTML post form for all device alarms settings
                List<KeyValuePair<string, string>> formContent = [new("g0start", "1")]; // required post data to update exalarms settings
                // The form opens with g0start and closes with g0commit; in between, each row adds
                // its fields. Checkboxes are sent as 1 only when set and are left out entirely
                // when clear. Example for i = 2: InsLED gives g120, InsSNMP gives g123, InsDesc
                // gives gx0c, ThsLow gives g22l, ThsHigh gives g22u, ThsDesc gives gx1c.
                for (int i = 0; i < 4; i++)
                {
                    if (InsLED[i])
                    {
                        // (char)(i + '0') turns the row index 0 to 3 into the digit character '0'
                        // to '3'; the trailing digit picks the action: 0 LED, 1 relay, 2 SMTP, 3
                        // SNMP.
                        formContent.Add(new KeyValuePair<string, string>(("g1" + (char)(i + '0')) + '0', "1"));
                    }
                    if (InsRelay[i])
                    {
                        formContent.Add(new KeyValuePair<string, string>("g1" + (char)(i + '0') + '1', "1"));
                    }
                    if (InsSMTP[i])
                    {
                        formContent.Add(new KeyValuePair<string, string>("g1" + (char)(i + '0') + '2', "1"));
                    }
                    if (InsSNMP[i])
                    {
                        formContent.Add(new KeyValuePair<string, string>("g1" + (char)(i + '0') + '3', "1"));
                    }

                    // (char)(i + 'a') maps rows 0 to 3 to the letters a to d for the description
                    // keys.
                    formContent.Add(new KeyValuePair<string, string>("gx0" + (char)(i + 'a'), InsDesc[i]));

                    // The l and u suffixes carry the low and high threshold text, including empty
                    // strings.
                    formContent.Add(new KeyValuePair<string, string>("g2" + (char)(i + '0') + 'l', ThsLow[i]));
                    formContent.Add(new KeyValuePair<string, string>("g2" + (char)(i + '0') + 'u', ThsHigh[i]));
                    if (ThsLED[i])
                    {
                        formContent.Add(new KeyValuePair<string, string>("g2" + (char)(i + '0') + '0', "1"));
                    }
                    if (ThsRelay[i])
                    {
                        formContent.Add(new KeyValuePair<string, string>("g2" + (char)(i + '0') + '1', "1"));
                    }
                    if (ThsSMTP[i])
                    {
                        formContent.Add(new KeyValuePair<string, string>("g2" + (char)(i + '0') + '2', "1"));
                    }
                    if (ThsSNMP[i])
                    {
                        formContent.Add(new KeyValuePair<string, string>("g2" + (char)(i + '0') + '3', "1"));
                    }

                    formContent.Add(new KeyValuePair<string, string>("gx1" + (char)(i + 'a'), ThsDesc[i]));
                }
                formContent.Add(new KeyValuePair<string, string>("g0commit", "1"));

                // Debug: Print bool results from settings
                foreach (var a in formContent) { System.Diagnostics.Debug.Write("( " + a.Key + ", " + a.Value + "), "); }
                // A single content object is handed to every device's post.
                var httpContent = new FormUrlEncodedContent(formContent);

                // Awaited in full, so the button is re-enabled only after every device has been
                // posted to and checked.
                await SetExtAlarms(selectedDevices, httpContent);

                RaiseSubmitButtonCanExecute(true);
            }
            else
            {
                // Nothing is sent and the button is never disabled in this case.
                vmd.Log.Insert(0, new LogEntry("Select a device to update", "Red"));
            }
        }

        /// <summary>
        /// Posts the same form to every device concurrently, then handles the results in the order
        /// the posts finish, checking each success and logging one line per device.
        /// </summary>
        private async Task SetExtAlarms(List<Device> selectedDevices, FormUrlEncodedContent formContent)
        {
            // Builds "username:password" as ASCII bytes; how Post turns them into credentials is
            // up to the HTTP controller.
            byte[] asciicreds = Encoding.ASCII.GetBytes(vmd.Creds.Username + ":" + vmd.Creds.Passwordbox.Password);

            // Post http tasks of all devices
            var updateSettingTasks = new List<Task<string[]>>();
            // All posts are started before any is awaited, so the devices are contacted in
            // parallel.
            foreach (Device d in selectedDevices)
            {
                updateSettingTasks.Add(vmd.httpController.Post(asciicreds, d.IpAddress, "/exalarms.cgi", formContent));
            }

            // Wait on http tasks and then wait on check times
            while (updateSettingTasks.Count > 0)
            {
                // WhenAny returns the first completed task, so log order follows response order,
                // not selection order.
                Task<string[]> finishedTask = await Task.WhenAny(updateSettingTasks); // wait on first finished task
                // Removing the finished task lets the loop end once every post has been handled.
                updateSettingTasks.Remove(finishedTask); // remove form all so we don't await on a task multiple times

                // The task has already completed, so this await returns at once. Index 0 holds the
                // device IP and index 1 holds the status text.
                String[] ipAndStatus = await finishedTask; // get values from completed task

                // Send a request (GetCheck) to verify if changes were valid then log result of all operations
                if (ipAndStatus[1].Contains("Success"))
                {
                    // Only devices whose status contains "Success" get the follow-up check
                    // request, and these checks run one at a time inside the loop.
                    var result = await vmd.httpController.DownloadCheckPage(asciicreds, ipAndStatus[0], CheckPostType.ExtAlarmUpdateStatus);

                    // Any response containing "Error" counts as a failed check.
                    if (result.Contains("Error"))
                    {
                        vmd.Log.Insert(0, new LogEntry("Failed to check external alarms settings on EWS with IP : " + ipAndStatus[0], "Red"));
                    }
                    else
                    {
                        vmd.Log.Insert(0, new LogEntry("Successfully updated external alarms settings on EWS at IP : " + ipAndStatus[0], "Green"));
                    }
                }
                else
                {
                    // The controller's status text is logged as is for failed posts.
                    vmd.Log.Insert(0, new LogEntry(ipAndStatus[1], "Red"));
                }
            }
        }
        #endregion
    }
}
