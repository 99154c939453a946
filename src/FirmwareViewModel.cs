/*
 * Lets the user pick a firmware .bin file, checks its size and three CRC-protected sections, and
 * then pushes it to every checked device. The browse command loads the file into the shared
 * firmware array and shows the update button only after every check passes. The update command
 * reads that same array, so a successful browse has to come first. PostFirmware uploads to each
 * device in chunks through SplitAndPost, then polls each successful device with
 * CheckFirmwareUpdated, keeping at most maxConcurrency uploads and at most maxConcurrency checks
 * in flight. While an update runs, a one-second dispatcher timer counts elapsed seconds against an
 * estimate, and results go to the shared log newest first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Threading;


namespace IPDU_Config_Tool
{
    /// <summary>
    /// View model for the firmware tab. Each property setter skips unchanged values and otherwise
    /// raises OnPropertyChanged, so bound controls refresh only on real changes.
    /// </summary>
    public class FirmwareViewModel : BaseViewModel
    {
        // Firmware update tab

        private const int chunkSizeBytes = 6000;

        /// <summary>
        /// Shared dependencies handed in by the caller: the log, device list, credentials, HTTP
        /// controller, concurrency limit and device scanning all come from here.
        /// </summary>
        private VMDependencies vmd;

        // Number of post firmware mthods that are currently updating.
        // The wait cursor cannot be shown by the GUI thread, so we ue it to track
        // when an async thread is the one waiting on an operation to complete.
        private int _activePostFirmwareCount;

        /// <summary>
        /// Whole contents of the last file read by the browse command. It is assigned as soon as
        /// the file is read, before the checks run, and SplitAndPost slices this same array into
        /// chunks.
        /// </summary>
        byte[] firmware;
        private RelayCommand firmwareBrowseButton;
        private string _firmwarePath;
        private RelayCommand firmwareUpdateButton;
        /// <summary>
        /// Version text built from three 16-bit little-endian fields of the file; for example, byte
        /// pairs 01 00, 02 00 and 03 00 give "1.2.3".
        /// </summary>
        private string fwversion;
        private bool _firmwareUpdateButtonVis;
        /// <summary>
        /// Gates the update command. It is cleared while an update runs and set again when the run
        /// finishes.
        /// </summary>
        private bool _firmwareUpdateButtonCanExecute;
        private bool _firmwareIsUpdating;
        /// <summary>
        /// Seconds counted by the dispatcher timer since the current update started.
        /// </summary>
        private int _firmwareTimeElapsed;
        private int _firmwareTimeEstimated;
        /// <summary>
        /// Exists only while an update runs; SetFirmwareIsUpdating creates it and tears it down.
        /// </summary>
        DispatcherTimer firmwareTimer;

        public FirmwareViewModel(VMDependencies vmD)
        {
            vmd = vmD;

            // This update normally takes 3 mins, but sometimes it is quicker.
            // It can also be slightly slower.
            firmwareTimeEstimated = 200;

            // The update command starts enabled; the visibility flag, which defaults to false, is
            // what keeps it hidden until a valid file is chosen.
            firmwareUpdateButtonCanExecute = true;

            // Each command pairs an execute method with a can-execute method from this class.
            FirmwareBrowseButton = new RelayCommand(FirmwareBrowseButtonExecute, FirmwareBrowseButtonCanExecute);
            FirmwareUpdateButton = new RelayCommand(FirmwareUpdateButtonExecute, FirmwareUpdateButtonCanExecute);
        }
        public RelayCommand FirmwareBrowseButton
        {
            get { return firmwareBrowseButton; }
            set
            {
                // Reassigning the same command does nothing, so no change notification is raised.
                if (Equals(firmwareBrowseButton, value))
                    return;
                firmwareBrowseButton = value;
                OnPropertyChanged(nameof(FirmwareBrowseButton));
            }
        }

        public string FirmwarePath
        {
            get { return _firmwarePath; }
            set
            {
                // Ordinal comparison, so paths that differ only by case still count as a change.
                if (string.Equals(_firmwarePath, value, StringComparison.Ordinal))
                    return;
                _firmwarePath = value;
                OnPropertyChanged(nameof(FirmwarePath));
            }
        }

        /// <summary>
        /// Browsing is refused while firmwareIsUpdating is set, so the array that SplitAndPost
        /// reads cannot be replaced by a new selection during an upload.
        /// </summary>
        public bool FirmwareBrowseButtonCanExecute(object obj)
        {
            if (firmwareIsUpdating)
                return false;

            return true;
        }

        public void FirmwareBrowseButtonExecute(object obj)
        {
            // The button is hidden before the dialog opens, so a cancelled dialog or a rejected
            // file leaves it hidden.
            SetFirmwareUpdateButtonVisibility(false);
            OpenFileDialog fileDialog = new OpenFileDialog();
            fileDialog.Filter = "Binary File|*.bin";
            fileDialog.Title = "Select a Firmware File";
            // Status codes used below: 0 means passed so far, 1 means a read error, 2 means a size
            // out of range, 5 means bad section lengths and 4 means a CRC mismatch. Every nonzero
            // value ends in the same invalid-file handling.
            if (fileDialog.ShowDialog() == DialogResult.OK)
            {
                uint status = 0;
                string firmwareFile = fileDialog.FileName;
                long firmwareFileLength = 0;

                try
                {
                    firmware = File.ReadAllBytes(firmwareFile);
                    // Accepted lengths run from 32769 to 1114112 bytes, so a file of exactly 32768
                    // bytes gives status 2. The lower bound also keeps the header reads, at
                    // offsets up to 32535, inside the array.
                    firmwareFileLength = firmware.Length;

                    // Basic checks on file size
                    if (firmwareFileLength <= 32768 || firmwareFileLength > 1114112)
                        status = 2;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // A file that can't be read, or may not be, is status 1. Status 1 and status 2
                    // both lead to the same "Invalid firmware" path below.
                    status = 1;
                }

                // Reads little-endian fields at fixed offsets: three 32-bit values a, r and c,
                // then three 16-bit values joined as the version string. A set top bit in the last
                // byte of a 32-bit field makes the int negative.
                if (status == 0)
                {
                    // Checks complete, fix, and file should be ready to use
                    int a = firmware[32524] + (firmware[32525] << 8) + (firmware[32526] << 16) + (firmware[32527] << 24);
                    int r = firmware[32528] + (firmware[32529] << 8) + (firmware[32530] << 16) + (firmware[32531] << 24);
                    int c = firmware[32532] + (firmware[32533] << 8) + (firmware[32534] << 16) + (firmware[32535] << 24);
                    int f1 = firmware[32516] + (firmware[32517] << 8);
                    int f2 = firmware[32518] + (firmware[32519] << 8);
                    int f3 = firmware[32520] + (firmware[32521] << 8);
                    fwversion = f1 + "." + f2 + "." + f3;

                    byte[] array00 = new byte[4];
                    byte[] array01 = new byte[4];
                    byte[] array02 = new byte[4];

                    // a, r and c are treated as the lengths of three back-to-back sections, each
                    // ending in a 4-byte CRC. A length under 4, including a negative one, or a
                    // total longer than the file gives status 5. The sum is done in long so three
                    // ints do not overflow. For example, a=40000, r=20000 and c=10000 need at
                    // least 70000 bytes.
                    if (a < 4 || r < 4 || c < 4 || firmwareFileLength < ((long)a + r + c))
                    {
                        status = 5;
                    }

                    else
                    {
                        // The last 4 bytes of each section hold its recorded CRC. With a=40000,
                        // r=20000 and c=10000 they start at offsets 39996, 59996 and 69996.
                        Array.Copy(firmware, a - 4, array00, 0, 4);
                        Array.Copy(firmware, a + r - 4, array01, 0, 4);
                        Array.Copy(firmware, a + r + c - 4, array02, 0, 4);

                        // The first value is assembled as a signed int, so it is compared below
                        // against an unchecked cast of the computed CRC, while the other two are
                        // built as uint.
                        int recordedCRC0 = array00[0] + (array00[1] << 8) + (array00[2] << 16) + (array00[3] << 24);
                        uint recordedCRC1 = array01[0] + ((uint)array01[1] << 8) + ((uint)array01[2] << 16) + ((uint)array01[3] << 24);
                        uint recordedCRC2 = array02[0] + ((uint)array02[1] << 8) + ((uint)array02[2] << 16) + ((uint)array02[3] << 24);

                        // Each section minus its trailing CRC is copied out and hashed with
                        // Crc32.Compute. Any bytes past a+r+c are not covered by a check.
                        byte[] truncatedFirmwareImg0 = new byte[a - 4];
                        byte[] truncatedFirmwareImg1 = new byte[r - 4];
                        byte[] truncatedFirmwareImg2 = new byte[c - 4];

                        Array.Copy(firmware, 0, truncatedFirmwareImg0, 0, (a - 4));
                        Array.Copy(firmware, a, truncatedFirmwareImg1, 0, (r - 4));
                        Array.Copy(firmware, (a + r), truncatedFirmwareImg2, 0, (c - 4));

                        uint actualCRC0 = Crc32.Compute(truncatedFirmwareImg0);
                        uint actualCRC1 = Crc32.Compute(truncatedFirmwareImg1);
                        uint actualCRC2 = Crc32.Compute(truncatedFirmwareImg2);

                        // All three CRCs must match. Only then is the button shown, the version
                        // logged and FirmwarePath set to the chosen file.
                        if (recordedCRC0 == unchecked((int)actualCRC0) && recordedCRC1 == actualCRC1 && recordedCRC2 == actualCRC2)
                        {
                            SetFirmwareUpdateButtonVisibility(true);
                            // Inserting at index 0 keeps the log newest first.
                            vmd.Log.Insert(0, new LogEntry("Valid firmware selected, version " + fwversion, "Black"));
                            FirmwarePath = firmwareFile;
                        }

                        else
                            status = 4;
                    }
                }

                // A nonzero status replaces the path with a prompt, logs in red and keeps the
                // update button hidden.
                if (status > 0)
                {
                    FirmwarePath = "Select a valid file";
                    vmd.Log.Insert(0, new LogEntry("Invalid firmware selected", "Red"));
                    SetFirmwareUpdateButtonVisibility(false);
                }
            }
        }

        public RelayCommand FirmwareUpdateButton
        {
            get { return firmwareUpdateButton; }
            set
            {
                if (Equals(firmwareUpdateButton, value))
                    return;
                firmwareUpdateButton = value;
                OnPropertyChanged(nameof(FirmwareUpdateButton));
            }
        }
        /// <summary>
        /// Bound visibility of the update button, set only through
        /// SetFirmwareUpdateButtonVisibility.
        /// </summary>
        public bool firmwareUpdateButtonVis
        {
            get { return _firmwareUpdateButtonVis; }
            set
            {
                if (_firmwareUpdateButtonVis == value)
                    return;
                _firmwareUpdateButtonVis = value;
                OnPropertyChanged(nameof(firmwareUpdateButtonVis));
            }
        }

        bool firmwareUpdateButtonCanExecute
        {
            get { return _firmwareUpdateButtonCanExecute; }

            set
            {
                if (_firmwareUpdateButtonCanExecute == value)
                    return;
                _firmwareUpdateButtonCanExecute = value;
                OnPropertyChanged(nameof(firmwareUpdateButtonCanExecute));
            }
        }

        /// <summary>
        /// True from the start of an update until the last overlapping run finishes.
        /// FirmwareBrowseButtonCanExecute reads it.
        /// </summary>
        public bool firmwareIsUpdating
        {
            get { return _firmwareIsUpdating; }

            set
            {
                if (_firmwareIsUpdating == value)
                    return;
                _firmwareIsUpdating = value;
                OnPropertyChanged(nameof(firmwareIsUpdating));
            }
        }

        public int firmwareTimeElapsed
        {
            get { return _firmwareTimeElapsed; }

            set
            {
                if (_firmwareTimeElapsed == value)
                    return;
                _firmwareTimeElapsed = value;
                OnPropertyChanged(nameof(firmwareTimeElapsed));
            }
        }

        public int firmwareTimeEstimated
        {
            get { return _firmwareTimeEstimated; }

            set
            {
                if (_firmwareTimeEstimated == value)
                    return;
                _firmwareTimeEstimated = value;
                OnPropertyChanged(nameof(firmwareTimeEstimated));
            }
        }

        /// <summary>
        /// Returns the flag that FirmwareUpdateButtonExecute clears at the start of a run and
        /// restores at the end.
        /// </summary>
        public bool FirmwareUpdateButtonCanExecute(object obj)
        {
            return firmwareUpdateButtonCanExecute;
        }

        public void SetFirmwareUpdateButtonVisibility(bool b)
        {
            firmwareUpdateButtonVis = b;
        }

        /// <summary>
        /// Starting resets the elapsed count to 0 and replaces any existing timer, detaching its
        /// handler first so two timers never add to the same counter. Stopping tears the timer down
        /// and clears the flag, but leaves the elapsed count at its final value.
        /// </summary>
        public void SetFirmwareIsUpdating(bool isUpdating)
        {
            if (isUpdating)
            {
                firmwareTimeElapsed = 0;
                firmwareIsUpdating = true;
                if (firmwareTimer != null)
                {
                    firmwareTimer.Stop();
                    firmwareTimer.Tick -= FirmwareTimer_Tick;
                    firmwareTimer = null;
                }

                // A DispatcherTimer ticks on the dispatcher of the thread that creates it, so when
                // this is called from the UI thread the counter updates happen there.
                firmwareTimer = new DispatcherTimer();
                firmwareTimer.Interval = TimeSpan.FromSeconds(1);
                firmwareTimer.Tick += FirmwareTimer_Tick;
                firmwareTimer.Start();
            }
            else
            {
                if (firmwareTimer != null)
                {
                    firmwareTimer.Stop();
                    firmwareTimer.Tick -= FirmwareTimer_Tick;
                    firmwareTimer = null;
                }
                firmwareIsUpdating = false;
            }
        }

        /// <summary>
        /// Each one-second tick adds one to the elapsed count.
        /// </summary>
        private void FirmwareTimer_Tick(object sender, EventArgs e)
        {
            firmwareTimeElapsed += 1;
        }

        /// <summary>
        /// Hides the button and disables the command, uploads to a snapshot of the checked devices,
        /// and then enables and shows the button again. That last step happens after a finished run
        /// and also when no device was selected.
        /// </summary>
        public async void FirmwareUpdateButtonExecute(object obj)
        {
            SetFirmwareUpdateButtonVisibility(false);

            firmwareUpdateButtonCanExecute = false;

            // ToList copies the device list before filtering, so changes to vmd.DeviceList during
            // the run do not change its targets.
            List<Device> selectedDevices = vmd.DeviceList.ToList().Where(i => i.IsChecked).ToList();

            if (selectedDevices.Count() > 0)
            {
                // Counts overlapping runs. Only the run that brings the count back to zero clears
                // the updating state, so the timer keeps going until the last run finishes.
                Interlocked.Increment(ref _activePostFirmwareCount);
                try
                {
                    // Estimate takes 3:20 plus 5 seconds for each device.
                    firmwareTimeEstimated = 200 + (selectedDevices.Count() * 5);

                    // With 3 devices the estimate set above is 215 seconds, and the timer started
                    // here counts elapsed seconds toward it.
                    SetFirmwareIsUpdating(true);
                    // The count is at least 1 here, so one of the two messages is always logged,
                    // with "PDU" for one device and "PDUs" for more.
                    if (selectedDevices.Count() == 1)
                        vmd.Log.Insert(0, new LogEntry("Updating firmware on " + selectedDevices.Count().ToString() + " PDU", "Black"));
                    else if (selectedDevices.Count() > 1)
                        vmd.Log.Insert(0, new LogEntry("Updating firmware on " + selectedDevices.Count().ToString() + " PDUs", "Black"));

                    // The finally block runs whether this await completes normally or throws.
                    await PostFirmware(vmd.httpController, selectedDevices);
                }
                finally
                {
                    if (Interlocked.Decrement(ref _activePostFirmwareCount) == 0)
                        SetFirmwareIsUpdating(false);
                }
            }
            else
                vmd.Log.Insert(0, new LogEntry("Selected a device to update", "Red"));

            firmwareUpdateButtonCanExecute = true;
            SetFirmwareUpdateButtonVisibility(true);
        }
        /// <summary>
        /// Runs in three phases that share two bounded task lists and one queue: start the uploads,
        /// drain the remaining uploads, then drain the checks. Each upload whose reply contains
        /// "Success" queues its IP for a status check, and a queued check starts only while fewer
        /// than maxConc checks are running. Each upload or check that fails adds one to failCount.
        /// successCount grows only after a check succeeds and the device has been rescanned.
        /// </summary>
        private async Task PostFirmware(HttpController httpController, List<Device> selectedDevices)
        {
            uint successCount = 0;
            uint failCount = 0;

            // The username and password are joined as "user:password" and ASCII-encoded;
            // Encoding.ASCII turns any non-ASCII character into '?'. The same bytes go to every
            // upload and check.
            byte[] asciicreds = Encoding.ASCII.GetBytes(vmd.Creds.Username + ":" + vmd.Creds.Passwordbox.Password);

            // Bounded concurrency: run up to maxConcurrency posts/checks in parallel instead of
            // one-at-a-time. Number of devices is unlikely to exceed 1-20.
            int maxConc = vmd.maxConcurrency;
            // A limit of zero or below is treated as 1, which makes the uploads and checks run one
            // at a time.
            if (maxConc <= 0)
                maxConc = 1;

            // The capacity is only an initial size; the task lists are kept at or under maxConc by
            // the waits below.
            List<Task<string[]>> runningUploads = new List<Task<string[]>>(maxConc);
            List<Task<string[]>> runningChecks = new List<Task<string[]>>(maxConc);
            // IPs whose upload succeeded but which are still waiting for a free check slot.
            Queue<string> pendingChecks = new Queue<string>();

            // Kick off uploads, bounded to maxConcurrency in-flight posts.
            foreach (Device d in selectedDevices)
            {
                // SplitAndPost starts running when it is called, so the list holds uploads already
                // in flight. With maxConc 2 and 5 devices, adding the second upload triggers a
                // wait for one of them to finish before the third starts.
                runningUploads.Add(SplitAndPost(asciicreds, httpController, d));
                if (runningUploads.Count >= maxConc)
                {
                    // One slot freed up once an in-flight post completes.
                    Task<string[]> finishedUpload = await Task.WhenAny(runningUploads);
                    // Removal is by task reference, which frees one slot for the next device.
                    runningUploads.Remove(finishedUpload);

                    string[] uploadResult = null;
                    try
                    {
                        // Awaiting a completed task rethrows its exception. The catch below turns
                        // that into one failure instead of ending the whole run.
                        uploadResult = await finishedUpload;
                    }
                    catch (Exception ex)
                    {
                        failCount++;
                        vmd.Log.Insert(0, new LogEntry("Upload task failed: " + ex.Message, "Red"));
                    }

                    if (uploadResult != null)
                    {
                        // uploadResult[1] can be null when SplitAndPost ends without setting a
                        // status. Every path shown that returns a result sets index 1, except a
                        // firmware array of length zero.
                        if (uploadResult[1].Contains("Success"))
                        {
                            vmd.Log.Insert(0, new LogEntry("Uploaded firmware to EWS at IP : " + uploadResult[0] + ". Please wait 2 mins while firmware is applying", "Black"));
                            // Only successful uploads move on to the check phase; a failed upload
                            // is counted and logged here and is never checked.
                            pendingChecks.Enqueue(uploadResult[0]);
                        }
                        else
                        {
                            failCount++;
                            vmd.Log.Insert(0, new LogEntry(uploadResult[1] + " at IP : " + uploadResult[0], "Red"));
                        }
                    }

                    // Start pending checks while check slots are free (keeps concurrency bounded).
                    while (pendingChecks.Count > 0 && runningChecks.Count < maxConc)
                    {
                        string ip = pendingChecks.Dequeue();
                        // Checks start while uploads are still running, so a device's 90-second
                        // wait in CheckFirmwareUpdated can overlap with other devices' uploads.
                        runningChecks.Add(CheckFirmwareUpdated(asciicreds, ip, CheckPostType.FirmwareUpdateStatus));
                    }
                }
            }

            // Drain remaining uploads while continuing to start checks as upload results arrive.
            while (runningUploads.Count > 0)
            {
                // Handles the uploads still in flight after every device has been started; this is
                // the only phase for runs smaller than maxConc.
                Task<string[]> finishedUpload = await Task.WhenAny(runningUploads);
                runningUploads.Remove(finishedUpload);

                string[] uploadResult = null;
                try
                {
                    uploadResult = await finishedUpload;
                }
                catch (Exception ex)
                {
                    failCount++;
                    vmd.Log.Insert(0, new LogEntry("Upload task failed: " + ex.Message, "Red"));
                }

                if (uploadResult != null)
                {
                    if (uploadResult[1].Contains("Success"))
                    {
                        vmd.Log.Insert(0, new LogEntry("Uploaded firmware to EWS at IP : " + uploadResult[0] + ". Please wait 2 mins while firmware is applying", "Black"));
                        pendingChecks.Enqueue(uploadResult[0]);
                    }
                    else
                    {
                        failCount++;
                        vmd.Log.Insert(0, new LogEntry(uploadResult[1] + " at IP : " + uploadResult[0], "Red"));
                    }
                }

                while (pendingChecks.Count > 0 && runningChecks.Count < maxConc)
                {
                    string ip = pendingChecks.Dequeue();
                    runningChecks.Add(CheckFirmwareUpdated(asciicreds, ip, CheckPostType.FirmwareUpdateStatus));
                }
            }

            // Drain the checks, and process them in the order they complete.
            while (runningChecks.Count > 0)
            {
                // Checks are handled in the order they complete, not the order they started. Each
                // completion frees a slot for an IP still in the queue.
                Task<string[]> finishedCheck = await Task.WhenAny(runningChecks);
                runningChecks.Remove(finishedCheck);

                string[] ipAndStatus = null;
                try
                {
                    ipAndStatus = await finishedCheck;
                }
                catch (Exception ex)
                {
                    failCount++;
                    vmd.Log.Insert(0, new LogEntry("Check task failed: " + ex.Message, "Red"));
                }

                if (ipAndStatus != null)
                {
                    if (ipAndStatus[1].Contains("Success"))
                    {
                        // The device is rescanned by IP, and that scan is awaited, before the
                        // success is counted and logged.
                        await vmd.ScanDevices(new List<string> { ipAndStatus[0] }, false);
                        successCount++;
                        vmd.Log.Insert(0, new LogEntry("Successfully updated firmware on EWS at IP : " + ipAndStatus[0], "Green"));
                    }
                    else
                    {
                        failCount++;
                        vmd.Log.Insert(0, new LogEntry(ipAndStatus[1] + " at IP : " + ipAndStatus[0], "Red"));
                    }
                }

                // Start pending checks while check slots are free.
                while (pendingChecks.Count > 0 && runningChecks.Count < maxConc)
                {
                    string ip = pendingChecks.Dequeue();
                    runningChecks.Add(CheckFirmwareUpdated(asciicreds, ip, CheckPostType.FirmwareUpdateStatus));
                }
            }

            // The loops above guarantee runningUploads, runningChecks, and pendingChecks
            // are all empty by this point, so every check attempt has been accounted for.

            // Create messages for the log based on how many updates were successful and how many were not.
            if (failCount == 0)
            {
                // Each device ends up counted once, as a success or a failure. When neither count
                // is nonzero, no summary is logged.
                if (successCount == 1)
                    vmd.Log.Insert(0, new LogEntry("Successfully updated " + successCount.ToString() + " PDU", "Black"));
                else if (successCount > 1)
                    vmd.Log.Insert(0, new LogEntry("Successfully updated " + successCount.ToString() + " PDUs", "Black"));
            }

            // This will always be a failure
            else
            {
                // A single failure switches the summary to a failure message, even when other
                // devices succeeded.
                if (failCount == 1)
                    vmd.Log.Insert(0, new LogEntry("Failed to update " + failCount.ToString() + " PDU", "Red"));
                else if (failCount > 1)
                    vmd.Log.Insert(0, new LogEntry("Failed to update " + failCount.ToString() + " PDUs", "Red"));
            }
        }

        /// <summary>
        /// Waits 90 seconds, then fetches the status page once. Only a reply containing "Error -
        /// Reply not received" earns a single retry after 5 more seconds, and the retry's answer is
        /// returned as it is. Each check therefore takes at least 90 seconds, or 95 with the retry.
        /// </summary>
        private async Task<string[]> CheckFirmwareUpdated(byte[] creds, string ip, CheckPostType targetCheck)
        {
            // Index 0 holds the IP and index 1 the status text; PostFirmware reads the pair in
            // that order.
            string[] returnStatus = new string[2];

            returnStatus[0] = ip;

            // Wait for device to install firmware and reboot
            await Task.Delay(90000);

            // The FirmwareUpdateStatus page is requested here, whatever value targetCheck holds.
            string status = await vmd.httpController.DownloadCheckPage(creds, ip, CheckPostType.FirmwareUpdateStatus);
            if (status.Contains("Error - Reply not received"))
            {
                // Wait 5 seconds and try again
                await Task.Delay(5000);
                status = await vmd.httpController.DownloadCheckPage(creds, ip, CheckPostType.FirmwareUpdateStatus);
                returnStatus[1] = status;
            }

            else
                returnStatus[1] = status;

            return returnStatus;
        }

        /// <summary>
        /// Sends the firmware array to receiver.cgi in chunks of chunkSizeBytes, one multipart
        /// request per chunk and in order. After the last chunk it posts the form from
        /// RebootCommand to firmware.cgi. It returns the device IP and a status text, and the first
        /// nonzero post status ends the run with the message for that code.
        /// </summary>
        private async Task<string[]> SplitAndPost(byte[] creds, HttpController httpController, Device d)
        {
            string[] returnStatus = new string[2];
            returnStatus[0] = d.IpAddress;
            // The same boundary string goes to the content constructor and to the explicit
            // Content-Type header below.
            string strMultipartBoundary = "MyMadeUpBoundary-2320-332-567534";
            // Buffer reused for every full-size chunk.
            byte[] chunk = new byte[chunkSizeBytes];

            uint status = 0;
            int index = 0;
            int chunkNumber = 0;

            // Ceiling division: 13000 bytes gives 2 full chunks plus one of 1000 bytes, so
            // chunkCount is 3.
            int chunkCount = firmware.Length / chunkSizeBytes; if (firmware.Length % chunkSizeBytes != 0) chunkCount++;

            bool lastRun = false;

            while (index < firmware.Length)
            {
                // The last chunk is the one with 6000 bytes or fewer remaining. For a 12000-byte
                // file the second chunk is a full 6000 bytes and is still treated as the last.
                if ((firmware.Length - index) <= chunkSizeBytes)
                {
                    // A new array sized to what remains, so none of the previous chunk's bytes are
                    // sent with the final one.
                    chunk = new byte[firmware.Length - index];
                    Array.Copy(firmware, index, chunk, 0, (firmware.Length - index));
                    lastRun = true;
                }

                else
                {
                    Array.Copy(firmware, index, chunk, 0, chunkSizeBytes);
                }


                // The following code just builds an MIMEMultipart request to pass to the
                // chunk uploader, HTTPPostFile. The request almost certainly can be optimised.

                ByteArrayContent chunkData = new ByteArrayContent(chunk);

                // Each chunk gets its own request object holding a single part.
                MultipartFormDataContent requestContent = new MultipartFormDataContent(strMultipartBoundary);
                requestContent.Headers.ContentType = MediaTypeHeaderValue.Parse("multipart/form-data; " + "boundary=" + strMultipartBoundary);

                // Filename isn't important - the filename changes for every chunk so that the EWS knows to save it.
                string filename;
                // Only the first name carries the total. With 3 chunks the names are
                // "c0000_0003.dat", "c0001_.dat" and "c0002_.dat".
                if (chunkNumber == 0)
                    filename = "c" + chunkNumber.ToString().PadLeft(4, '0') + "_" + chunkCount.ToString().PadLeft(4, '0') + ".dat";
                else
                    filename = "c" + chunkNumber.ToString().PadLeft(4, '0') + "_" + ".dat";

                // Each part is sent with an empty form field name and the chunk file name.
                chunkData.Headers.Add("Content-Disposition", "form-data; name=\"\"; filename=\"" + filename + "\"");
                chunkData.Headers.ContentType = MediaTypeHeaderValue.Parse("application/octet-stream");

                requestContent.Add(chunkData);

                // Finished building MIMEMultipart request data. Now post it to the device.

                status = await httpController.HTTPPostFile(creds, "https://" + d.IpAddress + "/receiver.cgi", requestContent);


                // Status 0 means the chunk was accepted. For chunks before the last, the loop
                // simply moves on.
                if (status == 0)
                {
                    if (lastRun)
                    {
                        // The status text from the post to firmware.cgi becomes index 1, while
                        // index 0 stays the device IP.
                        string[] result = await httpController.Post(creds, d.IpAddress, "/firmware.cgi", RebootCommand());
                        returnStatus[1] = result[1];
                        return returnStatus;
                    }
                }
                else
                {
                    // Codes 1 to 3 map to fixed messages, and any other nonzero code is reported
                    // with its number.
                    if (status == 1)
                        returnStatus[1] = "Unable to connect to the EWS";

                    else if (status == 2)
                        returnStatus[1] = "Incorrect username or password received by the EWS";

                    else if (status == 3)
                        returnStatus[1] = "Reply not received by the EWS";

                    else
                        returnStatus[1] =  "Unknown error, device status : " + status.ToString();

                    // Error - fail on first device failure
                    return returnStatus;
                }

                // Reached only for chunks before the last, because the final chunk returns above
                // whichever way its post ends.
                index += chunkSizeBytes;
                chunkNumber++;
            }

            return returnStatus;
        }

        /// <summary>
        /// Builds a URL-encoded form body with the single field fa=0. Each call creates a new
        /// content object, so every device gets its own.
        /// </summary>
        private FormUrlEncodedContent RebootCommand()
        {
            var values = new[]
            {
                new KeyValuePair<string, string>("fa", "0"),
            };
            return new FormUrlEncodedContent(values);
        }
    }
}
