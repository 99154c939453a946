/*
 * Holds the state that several view models share: the device list, the log, the credentials, one
 * HttpController and the scan settings. ScanDevices requests /apiscan.cgi over HTTPS from each
 * address, keeping at most maxConcurrency requests in flight, and collects the non-null Device
 * results. It then merges them into DeviceList in hostname order. Log entries are inserted at
 * index 0, so the newest entry comes first. Every device added through AddAndSort has its
 * RemoveDeviceEvent wired to RemoveDevice, which removes it from DeviceList by IpAddress.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace IPDU_Config_Tool
{
    /// <summary>
    /// A class that holds the fundamental objects required for the ViewModels. This overcomes the limitation that only one
    /// ViewModel can be attached to a View and allows it to share resources with other ViewModels.
    /// </summary>
    public class VMDependencies
    {
        #region Public Properties
        public ObservableCollection<Device> DeviceList { get; set; }
        public ObservableCollection<LogEntry> Log { get; set; }
        public Creds Creds { get; set; }
        public HttpController httpController;
        /// <summary>
        /// Upper bound on simultaneous scan requests. With 0 the wait runs after every add, so
        /// requests go one at a time; a negative value makes the List constructor in ScanDevices
        /// throw.
        /// </summary>
        public int maxConcurrency { get; set; } = 50;
        public int httpClientTimeout { get; set; } = 30;
        #endregion

        #region Constructors
        public VMDependencies(Creds cr)
        {
            DeviceList = new ObservableCollection<Device>();
            Log = new ObservableCollection<LogEntry>();
            Log.Insert(0, new LogEntry("IPDU Config Tool started.", "Black"));
            httpController = new HttpController();
            Creds = cr;
        }
        #endregion

        #region Public Methods
        public async Task<bool> ScanDevices(List<string> addressList, bool enableLogging)
        {
            return await ScanDevices(addressList, enableLogging, null);
        }

        public async Task<bool> ScanDevices(List<string> addressList, bool enableLogging, IProgress<int> progress)
        {
            // A null or empty list returns false without touching DeviceList, which is the same
            // result as a scan that found nothing.
            if (addressList == null || addressList.Count == 0)
            {
                if (enableLogging)
                {
                    Log.Insert(0, new LogEntry("No addresses to scan", "Black"));
                }
                return false;
            }

            var running = new List<Task<Device>>(maxConcurrency);
            var foundDevices = new List<Device>();
            var processed = 0;

            foreach (string address in addressList)
            {
                string url = "https://" + address + "/apiscan.cgi";
                httpController.SetHTTPClientTimeout(httpClientTimeout);
                running.Add(httpController.DownloadAPIPage(url));

                // Once the pool is full, the loop waits for any one request to finish, which frees
                // a slot before the next address is started. With 120 addresses and the default of
                // 50, the first 50 start at once and each later start waits for one completion.
                if (running.Count >= maxConcurrency)
                {
                    Task<Device> finishedTask = null;

                    try
                    {
                        finishedTask = await Task.WhenAny(running);
                        running.Remove(finishedTask);

                        // Awaiting the finished task rethrows its failure, which is logged in red
                        // and then skipped. The finally block counts failures too, so progress
                        // ends at addressList.Count.
                        var device = await finishedTask;
                        if (device != null)
                        {
                            foundDevices.Add(device);
                        }
                    }
                    catch (Exception ex)
                    {
                        if (enableLogging)
                        {
                            Log.Insert(0, new LogEntry($"Scan request failed: {ex.Message}", "Red"));
                        }
                    }
                    finally
                    {
                        processed++;
                        progress?.Report(processed);
                    }
                }
            }

            while (running.Count > 0)
            {
                Task<Device> finishedTask = null;

                try
                {
                    finishedTask = await Task.WhenAny(running);
                    running.Remove(finishedTask);

                    var device = await finishedTask;
                    if (device != null)
                    {
                        foundDevices.Add(device);
                    }
                }
                catch (Exception ex)
                {
                    if (enableLogging)
                    {
                        Log.Insert(0, new LogEntry($"Scan request failed: {ex.Message}", "Red"));
                    }
                }
                finally
                {
                    processed++;
                    progress?.Report(processed);
                }
            }

            uint count = 0;

            foreach (var d in foundDevices)
            {
                if (d == null) continue;

                count++;

                // Merging by IpAddress keeps the user's IsChecked and IsExpanded for a PDU seen
                // before. The old entry is removed and a new Device is built, so it is placed by
                // its current hostname and gets the removal handler in AddAndSort.
                var duplicate = DeviceList.ToList().Find(i => i.IpAddress == d.IpAddress);
                if (duplicate != null)
                {
                    bool isChecked = duplicate.IsChecked;
                    bool isExpanded = duplicate.IsExpanded;
                    DeviceList.Remove(duplicate);
                    AddAndSort(new Device(d.Hostname, d.IpAddress, d.FwVersion, d.CBCEnabled, d.Prots, d.Model, d.Serial, isChecked, isExpanded));
                }
                else
                {
                    AddAndSort(new Device(d.Hostname, d.IpAddress, d.FwVersion, d.CBCEnabled, d.Prots, d.Model, d.Serial, false, false));
                }
            }

            if (enableLogging)
            {
                if (count == 1)
                {
                    Log.Insert(0, new LogEntry($"Found {count} PDU", "Black"));
                }
                else if (count > 1)
                {
                    Log.Insert(0, new LogEntry($"Found {count} PDUs", "Black"));
                }
                else
                {
                    Log.Insert(0, new LogEntry($"No PDUs were found", "Black"));
                }
            }

            // True when at least one device came back, even if every one of them replaced an
            // existing entry.
            return count != 0;
        }

        private void AddAndSort(Device d)
        {
            int index = 0;
            // Linear insertion: the new device goes after every entry whose hostname compares less
            // than or equal with string.Compare, so equal hostnames keep their arrival order.
            // Inserting "pdu-b" into [pdu-a, pdu-c] stops at index 1.
            while (index < DeviceList.Count && string.Compare(d.Hostname, DeviceList[index].Hostname) >= 0)
            {
                index++;
            }
            DeviceList.Insert(index, d);
            d.RemoveDeviceEvent += RemoveDevice;
        }

        private void RemoveDevice(object sender, RemoveDeviceEventArgs e)
        {
            // Searches a snapshot for the first device with the event's address. If none matches,
            // for example because it was already removed, nothing happens.
            Device d = DeviceList.ToList().Find(i => i.IpAddress == e.IpAddress);
            if (d != null)
            {
                DeviceList.Remove(d);
            }
        }
        #endregion
    }
}
