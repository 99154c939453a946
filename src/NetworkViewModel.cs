/*
 * Backs the network settings screen. It holds the hostname and the four octets of the IP address,
 * subnet mask, default gateway and two DNS servers as separate bindable strings, along with the
 * static/DHCP choice. When the update command runs, SubmitButtonExecute checks that exactly one
 * device in the shared device list is checked, validates the fields, and hands off to SetStatic or
 * SetDHCP, which post a form to /network.cgi on that device through the shared HTTP controller.
 * Around that awaited call, RaiseSubmitButtonCanExecute(false) hides the submit button and starts
 * a timed progress bar task, and RaiseSubmitButtonCanExecute(true) cancels it and restores the
 * button, so the two calls must be paired. After a successful static change, the old list entry is
 * dropped and the device is found again by scanning its new address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace IPDU_Config_Tool
{
    /// <summary>
    /// Every property setter returns early when the value is unchanged, so PropertyChanged fires
    /// only on real changes. Each notification names its property with a string literal, which must
    /// be kept in step if a property is renamed.
    /// </summary>
    public class NetworkViewModel : BaseViewModel
    {
        /// <summary>
        /// Supplies the device list, log, credentials, HTTP controller and device scanner. Every
        /// result and error is reported by inserting at index 0 of its log, so the newest entry
        /// comes first.
        /// </summary>
        private VMDependencies vmd;
        
        /// <summary>
        /// Controls which input panel is shown and is toggled by the DHCP and static commands,
        /// independently of the two IsChecked flags.
        /// </summary>
        private bool staticpanel;
        /// <summary>
        /// Decides the submit path: when true, address validation is skipped and SetDHCP is used.
        /// No code in this class assigns it, so its value comes from the view's binding.
        /// </summary>
        private bool dhcpIsChecked;
        private RelayCommand dhcpButton;
        private bool staticIsChecked;
        private RelayCommand staticButton;

        private string hostname;
        private string netwIP1;
        private string netwIP2;
        private string netwIP3;
        private string netwIP4;
        private string netwSM1;
        private string netwSM2;
        private string netwSM3;
        private string netwSM4;
        private string netwDG1;
        private string netwDG2;
        private string netwDG3;
        private string netwDG4;
        private string netwPDNS1;
        private string netwPDNS2;
        private string netwPDNS3;
        private string netwPDNS4;
        private string netwSDNS1;
        private string netwSDNS2;
        private string netwSDNS3;
        private string netwSDNS4;

        /// <summary>
        /// Returned by SubmitButtonCanExecute and changed only by RaiseSubmitButtonCanExecute,
        /// which then raises CanExecuteChanged so the bound button re-queries it.
        /// </summary>
        private bool networkSubmitButtonCanExecute;
        private RelayCommand networkUpdateButton;
        /// <summary>
        /// SubmitButtonVis and NetworkUpdateInProgress are always set together and to opposite
        /// values by RaiseSubmitButtonCanExecute.
        /// </summary>
        private bool submitButtonVis;
        private bool networkUpdateInProgress;
        /// <summary>
        /// Percentage shown by the progress bar, written from the background loop. It runs from 0
        /// up to 99 and is reset to 0 when the update ends.
        /// </summary>
        private int progBarVal;
        /// <summary>
        /// Length of the progress animation; the loop runs this many seconds times 20 ticks of 50
        /// ms.
        /// </summary>
        private int progBarMaxTimeInSecs;

        /// <summary>
        /// Created anew for each update by RaiseSubmitButtonCanExecute(false), then cancelled and
        /// disposed by the matching true call. ct holds its token so the loop can poll it.
        /// </summary>
        private CancellationTokenSource cts;
        private Task progBarTask;
        private CancellationToken ct;

        public NetworkViewModel(VMDependencies vmD)
        {
            vmd = vmD;
            SM1 = "255";
            SM2 = "255";
            SM3 = "255";
            SM4 = "0";

            // 20 seconds gives 20 × 20 = 400 ticks of 50 ms in the progress loop.
            ProgBarMaxTimeInSecs = 20;
            
            // Set on the field directly so the command built next starts enabled.
            networkSubmitButtonCanExecute = true;
            SubmitButtonVis = true;
            NetworkUpdateButton = new RelayCommand(SubmitButtonExecute, SubmitButtonCanExecute);
            DhcpButton = new RelayCommand(DhcpButtonExecute, DhcpButtonCanExecute);
            StaticButton = new RelayCommand(StaticButtonExecute, StaticButtonCanExecute);
            StaticIsChecked = true; // Initialize static on screen open
            // Panel visibility is separate from the radio state, so both are set to show the
            // static fields first.
            StaticPanel = true;
        }

        public bool StaticPanel
        {
            get => staticpanel;
            set
            {
                if (staticpanel == value)
                {
                    return;
                }
                staticpanel = value;
                OnPropertyChanged("StaticPanel");
            }
        }

        public bool DhcpIsChecked
        {
            get => dhcpIsChecked;
            set
            {
                if (dhcpIsChecked == value)
                {
                    return;
                }
                dhcpIsChecked = value;
                OnPropertyChanged("DhcpIsChecked");
            }
        }

        public RelayCommand DhcpButton
        {
            get => dhcpButton;
            set
            {
                if (object.Equals(dhcpButton, value))
                {
                    return;
                }
                dhcpButton = value;
                OnPropertyChanged("DhcpButton");
            }
        }

        public bool DhcpButtonCanExecute(object obj)
        {
            return true;
        }

        /// <summary>
        /// Only hides the static panel. SubmitButtonExecute reads DhcpIsChecked, not this panel, to
        /// choose the path.
        /// </summary>
        public void DhcpButtonExecute(object obj)
        {
            StaticPanel = false;
        }

        public bool StaticIsChecked
        {
            get => staticIsChecked;
            set
            {
                if (staticIsChecked == value)
                {
                    return;
                }
                staticIsChecked = value;
                OnPropertyChanged("StaticIsChecked");
            }
        }

        public RelayCommand StaticButton
        {
            get => staticButton;
            set
            {
                if (object.Equals(staticButton, value))
                {
                    return;
                }
                staticButton = value;
                OnPropertyChanged("StaticButton");
            }
        }

        public bool StaticButtonCanExecute(object obj)
        {
            return true;
        }

        /// <summary>
        /// Only shows the static panel; the submit path still depends on DhcpIsChecked.
        /// </summary>
        public void StaticButtonExecute(object obj)
        {
            StaticPanel = true;
        }

        /// <summary>
        /// Checked in SubmitButtonExecute against the bounds 1 and 16, and sent in both the static
        /// and the DHCP request.
        /// </summary>
        public string Hostname
        {
            get => hostname;

            set
            {
                if (string.Equals(hostname, value))
                {
                    return;
                }

                hostname = value;
                OnPropertyChanged("Hostname");
            }
        }

        /// <summary>
        /// string.Equals treats null and empty as different, so a change from null to empty still
        /// raises a notification.
        /// </summary>
        public string IP1
        {
            get => netwIP1;

            set
            {
                if (string.Equals(netwIP1, value))
                {
                    return;
                }

                netwIP1 = value;
                OnPropertyChanged("IP1");
            }
        }

        public string IP2
        {
            get => netwIP2;

            set
            {
                if (string.Equals(netwIP2, value))
                {
                    return;
                }

                netwIP2 = value;
                OnPropertyChanged("IP2");
            }
        }

        public string IP3
        {
            get => netwIP3;

            set
            {
                if (string.Equals(netwIP3, value))
                {
                    return;
                }

                netwIP3 = value;
                OnPropertyChanged("IP3");
            }
        }

        public string IP4
        {
            get => netwIP4;

            set
            {
                if (string.Equals(netwIP4, value))
                {
                    return;
                }

                netwIP4 = value;
                OnPropertyChanged("IP4");
            }
        }

        public string SM1
        {
            get => netwSM1;

            set
            {
                if (string.Equals(netwSM1, value))
                {
                    return;
                }

                netwSM1 = value;
                OnPropertyChanged("SM1");
            }
        }

        public string SM2
        {
            get => netwSM2;

            set
            {
                if (string.Equals(netwSM2, value))
                {
                    return;
                }

                netwSM2 = value;
                OnPropertyChanged("SM2");
            }
        }

        public string SM3
        {
            get => netwSM3;

            set
            {
                if (string.Equals(netwSM3, value))
                {
                    return;
                }

                netwSM3 = value;
                OnPropertyChanged("SM3");
            }
        }

        public string SM4
        {
            get => netwSM4;

            set
            {
                if (string.Equals(netwSM4, value))
                {
                    return;
                }

                netwSM4 = value;
                OnPropertyChanged("SM4");
            }
        }

        public string DG1
        {
            get => netwDG1;

            set
            {
                if (string.Equals(netwDG1, value))
                {
                    return;
                }

                netwDG1 = value;
                OnPropertyChanged("DG1");
            }
        }

        public string DG2
        {
            get => netwDG2;

            set
            {
                if (string.Equals(netwDG2, value))
                {
                    return;
                }

                netwDG2 = value;
                OnPropertyChanged("DG2");
            }
        }

        public string DG3
        {
            get => netwDG3;

            set
            {
                if (string.Equals(netwDG3, value))
                {
                    return;
                }

                netwDG3 = value;
                OnPropertyChanged("DG3");
            }
        }

        public string DG4
        {
            get => netwDG4;

            set
            {
                if (string.Equals(netwDG4, value))
                {
                    return;
                }

                netwDG4 = value;
                OnPropertyChanged("DG4");
            }
        }

        public string PDNS1
        {
            get => netwPDNS1;

            set
            {
                if (string.Equals(netwPDNS1, value))
                {
                    return;
                }

                netwPDNS1 = value;
                OnPropertyChanged("PDNS1");
            }
        }

        public string PDNS2
        {
            get => netwPDNS2;

            set
            {
                if (string.Equals(netwPDNS2, value))
                {
                    return;
                }

                netwPDNS2 = value;
                OnPropertyChanged("PDNS2");
            }
        }

        public string PDNS3
        {
            get => netwPDNS3;

            set
            {
                if (string.Equals(netwPDNS3, value))
                {
                    return;
                }

                netwPDNS3 = value;
                OnPropertyChanged("PDNS3");
            }
        }

        public string PDNS4
        {
            get => netwPDNS4;

            set
            {
                if (string.Equals(netwPDNS4, value))
                {
                    return;
                }

                netwPDNS4 = value;
                OnPropertyChanged("PDNS4");
            }
        }

        public string SDNS1
        {
            get => netwSDNS1;

            set
            {
                if (string.Equals(netwSDNS1, value))
                {
                    return;
                }

                netwSDNS1 = value;
                OnPropertyChanged("SDNS1");
            }
        }

        public string SDNS2
        {
            get => netwSDNS2;

            set
            {
                if (string.Equals(netwSDNS2, value))
                {
                    return;
                }

                netwSDNS2 = value;
                OnPropertyChanged("SDNS2");
            }
        }

        public string SDNS3
        {
            get => netwSDNS3;

            set
            {
                if (string.Equals(netwSDNS3, value))
                {
                    return;
                }

                netwSDNS3 = value;
                OnPropertyChanged("SDNS3");
            }
        }

        public string SDNS4
        {
            get => netwSDNS4;

            set
            {
                if (string.Equals(netwSDNS4, value))
                {
                    return;
                }

                netwSDNS4 = value;
                OnPropertyChanged("SDNS4");
            }
        }

        public RelayCommand NetworkUpdateButton
        {
            get => networkUpdateButton;
            set
            {
                if (object.Equals(networkUpdateButton, value))
                {
                    return;
                }
                networkUpdateButton = value;
                OnPropertyChanged("NetworkUpdateButton");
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
                OnPropertyChanged("SubmitButtonVis");
            }
        }
        public bool NetworkUpdateInProgress
        {
            get => networkUpdateInProgress;
            set
            {
                if (networkUpdateInProgress == value)
                {
                    return;
                }
                networkUpdateInProgress = value;
                OnPropertyChanged("NetworkUpdateInProgress");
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
                OnPropertyChanged("ProgBarVal");
            }
        }

        /// <summary>
        /// Not public; it is only set in the constructor and read by the progress loop.
        /// </summary>
        int ProgBarMaxTimeInSecs
        {
            get => progBarMaxTimeInSecs;
            set
            {
                if (progBarMaxTimeInSecs == value)
                {
                    return;
                }
                progBarMaxTimeInSecs = value;
                OnPropertyChanged("ProgBarMaxTimeInSecs");
            }
        }

        public bool SubmitButtonCanExecute(object obj)
        {
            return networkSubmitButtonCanExecute;
        }

        /// <summary>
        /// Pass false when an update starts and true when it ends. The UI state is switched first,
        /// then the flag is stored, then CanExecuteChanged is raised, so the button is re-queried
        /// against the new flag.
        /// </summary>
        public void RaiseSubmitButtonCanExecute(bool b)
        {
            if (!b)
            {
                SubmitButtonVis = false;
                NetworkUpdateInProgress = true;
                cts = new CancellationTokenSource();
                ct = cts.Token;
                // Worked example with 20 seconds: the loop runs 400 times, and at i = 200 the
                // progress is 200/400 = 0.5, giving 50. The last tick, i = 399, gives 99, so the
                // bar never reaches 100 by itself. If the update takes longer than 20 s, the bar
                // stays at 99 until it is reset.
                progBarTask = Task.Run(() =>
                {
                    try
                    {
                        for (int i = 0; i < (ProgBarMaxTimeInSecs * 20); i++)
                        {
                            System.Threading.Thread.Sleep(50);
                            // The 20f makes this a float division; in integer division every tick
                            // except the end would give 0.
                            var progress = i / (ProgBarMaxTimeInSecs * 20f);
                            ProgBarVal = (int)(progress * 100);
                            // Cancellation is polled after each 50 ms sleep, so a cancel is
                            // noticed within about one tick.
                            if (ct.IsCancellationRequested)
                            {
                                // The throw is caught by the empty catch below, so cancellation
                                // observed inside the loop ends the task normally rather than as
                                // Canceled.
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
                // Relies on an earlier false call, because cts and progBarTask are only assigned
                // there.
                cts.Cancel();
                try
                {
                    // Blocks the caller until the loop exits, which takes at most about one 50 ms
                    // tick after the cancel. If the token was cancelled before the task started,
                    // Task.Run marks the task Canceled and Wait throws an AggregateException,
                    // which is swallowed here.
                    progBarTask.Wait();
                }
                catch (AggregateException)
                {
                }
                finally
                {
                    // Disposed only after the task has stopped, so the loop no longer reads the
                    // token.
                    cts.Dispose();
                }
                // Reset so the next update starts the bar at zero.
                ProgBarVal = 0;
                SubmitButtonVis = true;
                NetworkUpdateInProgress = false;
            }
            networkSubmitButtonCanExecute = b;
            NetworkUpdateButton.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// async void because it is the RelayCommand's execute delegate. Exceptions from the
        /// awaited calls are not caught in this method.
        /// </summary>
        public async void SubmitButtonExecute(object obj)
        {
            // ToList takes a snapshot before filtering, so changes to the device list during the
            // later awaits do not alter checkedDevices.
            List<Device> checkedDevices = vmd.DeviceList.ToList().Where(i => i.IsChecked).ToList();
            // Exactly one checked device is required; zero or several devices lead to the message
            // at 780.
            if (checkedDevices.Count() == 1)
            {
                bool validInput = true;
                
                // Field Validation
                int minLength, maxLength;
                // The bounds 1 and 16 are passed in and returned through minLength and maxLength
                // for the error text, and fieldValidationOutput supplies the field label.
                if (!FieldValidation.HostnameInput(Hostname, 1, out minLength, 16, out maxLength, "Hostname", out string fieldValidationOutput, false, false))
                {
                    validInput = false;
                    vmd.Log.Insert(0, new LogEntry(fieldValidationOutput + " must be (1)Between " + minLength + " and " + maxLength + " characters (2)Only contain alphanumeric and -", "Red"));
                }

                // Index order is IP, subnet mask, gateway, primary DNS, secondary DNS. SetStatic
                // maps the indexes to form fields in that order.
                string[] addresses = new string[5];
                // Skipped when DHCP is checked or the hostname failed. addresses then stays all
                // null, and SetDHCP never reads it.
                if (validInput && !DhcpIsChecked)
                {
                    // IP
                    if ((string.IsNullOrEmpty(IP1)) && (string.IsNullOrEmpty(IP2)) && (string.IsNullOrEmpty(IP3)) && (string.IsNullOrEmpty(IP4))) {
                        // Only when all four octets are empty. A partly filled address, such as
                        // "10", "", "1", "5", becomes "10..1.5" and is left for the validator to
                        // reject.
                        addresses[0] = "0.0.0.0";
                    }
                    else
                    {
                        addresses[0] = IP1 + "." + IP2 + "." + IP3 + "." + IP4;
                    }

                    // Subnet Mask
                    if ((string.IsNullOrEmpty(SM1)) && (string.IsNullOrEmpty(SM2)) && (string.IsNullOrEmpty(SM3)) && (string.IsNullOrEmpty(SM4)))
                    {
                        addresses[1] = "0.0.0.0";
                    }
                    else
                    {
                        addresses[1] = SM1 + "." + SM2 + "." + SM3 + "." + SM4;
                    }

                    // Default Gateway
                    if ((string.IsNullOrEmpty(DG1)) && (string.IsNullOrEmpty(DG2)) && (string.IsNullOrEmpty(DG3)) && (string.IsNullOrEmpty(DG4)))
                    {
                        addresses[2] = "0.0.0.0";
                    }
                    else
                    {
                        addresses[2] = DG1 + "." + DG2 + "." + DG3 + "." + DG4;
                    }

                    // Primary DNS
                    if ((string.IsNullOrEmpty(PDNS1)) && (string.IsNullOrEmpty(PDNS2)) && (string.IsNullOrEmpty(PDNS3)) && (string.IsNullOrEmpty(PDNS4)))
                    {
                        addresses[3] = "0.0.0.0";
                    }
                    else
                    {
                        addresses[3] = PDNS1 + "." + PDNS2 + "." + PDNS3 + "." + PDNS4;
                    }

                    // Secondary DNS
                    if ((string.IsNullOrEmpty(SDNS1)) && (string.IsNullOrEmpty(SDNS2)) && (string.IsNullOrEmpty(SDNS3)) && (string.IsNullOrEmpty(SDNS4)))
                    {
                        addresses[4] = "0.0.0.0";
                    }
                    else
                    {
                        addresses[4] = SDNS1 + "." + SDNS2 + "." + SDNS3 + "." + SDNS4;
                    }

                    // IP valid
                    if (validInput && !FieldValidation.IPAdd(addresses[0], false))
                    {
                        vmd.Log.Insert(0, new LogEntry("Invalid IP address", "Red"));
                        validInput = false;
                    }

                    // SM valid
                    if (validInput && !FieldValidation.SubnetMask(addresses[1]))
                    {
                        vmd.Log.Insert(0, new LogEntry("Invalid subnet mask", "Red"));
                        validInput = false;
                    }

                    // DG valid, may be blank
                    if (validInput && !FieldValidation.IPAdd(addresses[2], true))
                    {
                        vmd.Log.Insert(0, new LogEntry("Invalid default gateway (may be blank)", "Red"));
                        validInput = false;
                    }

                    // PDNS valid, may be blank
                    if (validInput && !FieldValidation.IPAdd(addresses[3], true))
                    {
                        vmd.Log.Insert(0, new LogEntry("Invalid primary DNS (may be blank)", "Red"));
                        validInput = false;
                    }

                    // SDNS valid, may be blank
                    if (validInput && !FieldValidation.IPAdd(addresses[4], true))
                    {
                        vmd.Log.Insert(0, new LogEntry("Invalid secondary DNS (may be blank)", "Red"));
                        validInput = false;
                    }
                }

                if (validInput)
                {
                    // Called before the await so the button stays disabled and the progress bar
                    // runs through the post and the rescans. The call at 774 undoes this once
                    // either path returns normally.
                    RaiseSubmitButtonCanExecute(false);
                    vmd.Log.Insert(0, new LogEntry("Updating network settings on " + checkedDevices.First().IpAddress, "Black"));
                    if (!DhcpIsChecked)
                    {
                        await SetStatic(checkedDevices.First(), addresses);
                    }
                    else
                    {
                        await SetDHCP(checkedDevices.First());
                    }
                    RaiseSubmitButtonCanExecute(true);
                    return;
                }
            }
            else
            {
                vmd.Log.Insert(0, new LogEntry("Select a single device to update", "Red"));
                return;
            }
            // Reached with exactly one device but invalid input; the errors have already been
            // logged.
            return;
        }

        /// <summary>
        /// Posts the hostname, "0" under nb, and the five addresses under nc to ng. On success it
        /// waits for the device to come back at the new IP and confirms it by serial.
        /// </summary>
        async Task SetStatic(Device d, string[] netSets) 
        {
            // Captured up front because the device's list entry is removed below. It is used to
            // confirm that the device found at the new address is the same unit.
            string serial = d.Serial;

            // Username and password are joined with a colon and encoded as ASCII. The password is
            // read from the password box on every call.
            byte[] credentialBytes = Encoding.ASCII.GetBytes(vmd.Creds.Username + ":" + vmd.Creds.Passwordbox.Password);
            FormUrlEncodedContent form = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("na", Hostname),
                new KeyValuePair<string, string>("nb", "0"),
                new KeyValuePair<string, string>("nc", netSets[0]),
                new KeyValuePair<string, string>("nd", netSets[1]),
                new KeyValuePair<string, string>("ne", netSets[2]),
                new KeyValuePair<string, string>("nf", netSets[3]),
                new KeyValuePair<string, string>("ng", netSets[4])
            });

            // The result is used as two strings: index 0 is an address reported as the former IP,
            // and index 1 is status text. Any status without "Success" is logged as is, in red.
            string[] ipAndStatus = await vmd.httpController.Post(credentialBytes, d.IpAddress, "/network.cgi", form);
            if (ipAndStatus[1].Contains("Success"))
            {
                vmd.Log.Insert(0, new LogEntry("Network settings updated, waiting for EWS formerly at IP : " + ipAndStatus[0], "Black"));
                
                // The stale entry is matched by the address returned from Post and removed, so the
                // scan can add the device again under its new IP.
                Device old = vmd.DeviceList.ToList().Find(cr => cr.IpAddress == ipAndStatus[0]);
                if (old != null)
                {
                    vmd.DeviceList.Remove(old);
                }

                // Gives the device a 2 s start before the first of three scans, each made after
                // another 5 s wait. The last scan therefore starts about 2 + 3 × 5 = 17 s after
                // success, plus the time taken by the earlier scans.
                await Task.Delay(2000);

                bool found = false;

                for (uint i = 0; i < 3; i++)
                {
                    await Task.Delay(5000);
                    // Scans only the new static IP.
                    found = await vmd.ScanDevices(new List<string> { netSets[0] }, false);
                    if (found)
                    {
                        Device newDev = vmd.DeviceList.ToList().Find(j => j.IpAddress == netSets[0]);
                        // The serial check keeps a different PDU that already used the target IP
                        // from being taken for this one. A match is re-checked so the device stays
                        // selected for the next action.
                        if (newDev.Serial == serial)
                        {
                            newDev.IsChecked = true;
                            vmd.Log.Insert(0, new LogEntry("Successfully updated network settings on device, new IP : " + netSets[0], "Green"));
                            return;
                        }
                        else
                        {
                            vmd.Log.Insert(0, new LogEntry("PDU with different serial found on target IP : " + netSets[0], "Red"));
                            return;
                        }
                    }
                }
                // Reached only when all three scans failed, because a found result returns from
                // inside the loop.
                if (!found)
                {
                    vmd.Log.Insert(0, new LogEntry("Unable to contact PDU after reboot : " + ipAndStatus[0], "Red"));
                }
            }
            else
            {
                vmd.Log.Insert(0, new LogEntry(ipAndStatus[1], "Red"));
            }
        }

        /// <summary>
        /// Sends only the hostname and "1" under nb; none of the static addresses are posted.
        /// </summary>
        async Task SetDHCP(Device d)
        {
            string serial = d.Serial;

            byte[] credentialBytes = Encoding.ASCII.GetBytes(vmd.Creds.Username + ":" + vmd.Creds.Passwordbox.Password);
            FormUrlEncodedContent form = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("na", Hostname),
                new KeyValuePair<string, string>("nb", "1")
            });

            string[] ipAndStatus = await vmd.httpController.Post(credentialBytes, d.IpAddress, "/network.cgi", form);
            if (ipAndStatus[1].Contains("Success"))
            {
                // Removes the entry by serial rather than address, because the new DHCP address is
                // unknown. No rescan is made, and the log tells the user to scan for the device.
                Device old = vmd.DeviceList.ToList().Find(i => i.Serial == serial);
                if (old != null)
                {
                    vmd.DeviceList.Remove(old);
                }
                vmd.Log.Insert(0, new LogEntry("Successfully enabled DHCP on device formerly at : " + ipAndStatus[0] + ", scan new IP to re-discover", "Green"));
            }
            else
            {
                vmd.Log.Insert(0, new LogEntry(ipAndStatus[1], "Red"));
            }
        }
    }
}
