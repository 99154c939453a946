/*
 * Backs an alarms tab for PDUs with two feeds, A and B. For each feed it holds a description and,
 * for 12 circuit breaker/fuse slots and 4 voltage/current/busbar temp/core temp slots, low and
 * high values, a description and four notification flags. The constructor builds every collection
 * at its fixed size and wires AlarmsUpdateButton to SubmitButtonExecute. A click takes the checked
 * devices from the shared VMDependencies, locks the button while a background task animates a
 * progress bar, and validates fields in a fixed order until the first failure. When all fields
 * pass, the values become one form body that SetAlarms posts to every selected device at once,
 * logging each result before the button is unlocked.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace IPDU_Config_Tool
{
    /// <summary>
    /// Inherits change notification from BaseViewModel; each setter below raises OnPropertyChanged
    /// only when the stored value really changes, so assigning the current value again does not
    /// refresh bindings.
    /// </summary>
    public class AlarmsViewModel : BaseViewModel
    {
        #region Private Members

        /// <summary>
        /// Shared dependencies handed to the constructor; this class reads the device list, the
        /// credentials and the HTTP controller from it and inserts every status message into its
        /// log.
        /// </summary>
        private VMDependencies vmd;

        /// <summary>
        /// Sent as form field ada on submit after a TextInput check with limits 0 and 64, reported
        /// under the label Description A.
        /// </summary>
        private string descriptionA; //Description of Feed A
        /// <summary>
        /// Sent as form field adb, validated the same way as Feed A's description under the label
        /// Description B.
        /// </summary>
        private string descriptionB; //Description of Feed B

        /// <summary>
        /// Each Cbf collection holds exactly 12 entries and each Vct collection exactly 4, set in
        /// the constructor; SubmitButtonExecute indexes them by these fixed counts, so a
        /// replacement collection with fewer items would throw during validation.
        /// </summary>
        private ObservableCollection<string> cbfLowA; //Feed A Circuit Break/Fuse Low Current
        private ObservableCollection<string> cbfHighA; //Feed A Circuit Break/Fuse High Current
        private ObservableCollection<string> cbfLowB; //Feed B Circuit Break/Fuse Low Current
        private ObservableCollection<string> cbfHighB; //Feed B Circuit Break/Fuse High Current
        /// <summary>
        /// Index order in every Vct collection is 0 Voltage, 1 Current, 2 Busbar Temp, 3 Core Temp,
        /// matching the switch in SubmitButtonExecute that picks each slot's allowed range.
        /// </summary>
        private ObservableCollection<string> vctLowA; //Feed A Voltage / Current / Busbar temp / Core temp Low Value
        private ObservableCollection<string> vctHighA; //Feed A Voltage / Current / Busbar temp / Core temp High Value
        private ObservableCollection<string> vctLowB; //Feed B Voltage / Current / Busbar temp / Core temp Low Value
        private ObservableCollection<string> vctHighB; //Feed B Voltage / Current / Busbar temp / Core temp High Value
        private ObservableCollection<string> cbfDescA; //Feed A Circuit Break/Fuse Description
        private ObservableCollection<string> cbfDescB; //Feed B Circuit Break/Fuse Description
        private ObservableCollection<string> vctDescA; //Feed A Voltage / Current / Busbar temp / Core temp Description
        private ObservableCollection<string> vctDescB; //Feed B Voltage / Current / Busbar temp / Core temp Description

        /// <summary>
        /// Flag collections start all false; on submit a true flag adds a form field with value 1,
        /// while a false flag adds no field at all, so the device receives only the options that
        /// are on.
        /// </summary>
        private ObservableCollection<bool> cbfLEDA; //Feed A Circuit Break/Fuse LED Enabled
        private ObservableCollection<bool> cbfRelayA; //Feed A Circuit Break/Fuse Relay Enabled
        private ObservableCollection<bool> cbfSMTPA; //Feed A Circuit Break/Fuse SMTP Enabled
        private ObservableCollection<bool> cbfSNMPA; //Feed A Circuit Break/Fuse SNMP Enabled
        private ObservableCollection<bool> cbfLEDB; //Feed B Circuit Break/Fuse LED Enabled
        private ObservableCollection<bool> cbfRelayB; //Feed B Circuit Break/Fuse Relay Enabled
        private ObservableCollection<bool> cbfSMTPB; //Feed B Circuit Break/Fuse SMTP Enabled
        private ObservableCollection<bool> cbfSNMPB; //Feed B Circuit Break/Fuse SNMP Enabled
        private ObservableCollection<bool> vctLEDA; //Feed A Voltage / Current / Busbar temp / Core temp LED Enabled
        private ObservableCollection<bool> vctRelayA; //Feed A Voltage / Current / Busbar temp / Core temp Relay Enabled
        private ObservableCollection<bool> vctSMTPA; //Feed A Voltage / Current / Busbar temp / Core temp SMTP Enabled
        private ObservableCollection<bool> vctSNMPA; //Feed A Voltage / Current / Busbar temp / Core temp SNMP Enabled
        private ObservableCollection<bool> vctLEDB; //Feed B Voltage / Current / Busbar temp / Core temp LED Enabled
        private ObservableCollection<bool> vctRelayB; //Feed B Voltage / Current / Busbar temp / Core temp Relay Enabled
        private ObservableCollection<bool> vctSMTPB; //Feed B Voltage / Current / Busbar temp / Core temp SMTP Enabled
        private ObservableCollection<bool> vctSNMPB; //Feed B Voltage / Current / Busbar temp / Core temp SNMP Enabled

        /// <summary>
        /// Returned by SubmitButtonCanExecute; it changes only inside RaiseSubmitButtonCanExecute,
        /// which then tells the command to requery it.
        /// </summary>
        private bool submitButtonCanExecute;
        private RelayCommand alarmsUpdateButton;
        /// <summary>
        /// Bound visibility of the submit button: false while an update runs, true again once it
        /// ends.
        /// </summary>
        private bool submitButtonVis;
        /// <summary>
        /// Created fresh by each RaiseSubmitButtonCanExecute(false) and disposed by the next
        /// RaiseSubmitButtonCanExecute(true); ct is its token and progBarTask the loop it cancels,
        /// so the true call depends on a preceding false call having set all three.
        /// </summary>
        private CancellationTokenSource cts;
        private Task progBarTask;
        private CancellationToken ct;
        private bool alarmUpdateInProgress;
        /// <summary>
        /// Progress percentage written by the background loop and set back to 0 when the update
        /// ends.
        /// </summary>
        private int progBarVal;
        /// <summary>
        /// Length of the progress animation in seconds; the loop runs this value times 20 ticks of
        /// 50 ms each.
        /// </summary>
        private int progBarMaxTimeInSecs;

        #endregion

        #region Public Members

        /// <summary>
        /// Feed A Description
        /// </summary>
        public string DescriptionA
        {
            get { return descriptionA; }
            set
            {
                // Ordinal comparison is case sensitive, so changing only the letter case still
                // counts as a change and notifies.
                if (!string.Equals(descriptionA, value, StringComparison.Ordinal))
                {
                    descriptionA = value;
                    OnPropertyChanged(nameof(DescriptionA));
                }
            }
        }

        /// <summary>
        /// Feed B Description
        /// </summary>
        public string DescriptionB
        {
            get { return descriptionB; }
            set
            {
                if (!string.Equals(descriptionB, value, StringComparison.Ordinal))
                {
                    descriptionB = value;
                    OnPropertyChanged(nameof(DescriptionB));
                }
            }
        }

        /// <summary>
        /// Feed A Circuit Break/Fuse Low Current
        /// </summary>
        public ObservableCollection<string> CbfLowA
        {
            get { return cbfLowA; }
            set
            {
                // Equals on two collections compares references, so this fires only when a
                // different collection object is assigned; edits to items inside the collection
                // are announced by the collection's own change events, not by this property.
                if (!Equals(cbfLowA, value))
                {
                    cbfLowA = value;
                    OnPropertyChanged(nameof(CbfLowA));
                }
            }
        }

        /// <summary>
        /// Feed A Circuit Break/Fuse High Current
        /// </summary>
        public ObservableCollection<string> CbfHighA
        {
            get { return cbfHighA; }
            set
            {
                if (!Equals(cbfHighA, value))
                {
                    cbfHighA = value;
                    OnPropertyChanged(nameof(CbfHighA));
                }
            }
        }

        /// <summary>
        /// Feed B Circuit Break/Fuse Low Current
        /// </summary>
        public ObservableCollection<string> CbfLowB
        {
            get { return cbfLowB; }
            set
            {
                if (!Equals(cbfLowB, value))
                {
                    cbfLowB = value;
                    OnPropertyChanged(nameof(CbfLowB));
                }
            }
        }

        /// <summary>
        /// Feed B Circuit Break/Fuse High Current
        /// </summary>
        public ObservableCollection<string> CbfHighB
        {
            get { return cbfHighB; }
            set
            {
                if (!Equals(cbfHighB, value))
                {
                    cbfHighB = value;
                    OnPropertyChanged(nameof(CbfHighB));
                }
            }
        }

        /// <summary>
        /// Feed A Voltage/Current/BusbarTemp/CoreTemp Low Value
        /// </summary>
        public ObservableCollection<string> VctLowA
        {
            get { return vctLowA; }
            set
            {
                if (!Equals(vctLowA, value))
                {
                    vctLowA = value;
                    OnPropertyChanged(nameof(VctLowA));
                }
            }
        }

        /// <summary>
        /// Feed A Voltage/Current/BusbarTemp/CoreTemp High Value
        /// </summary>
        public ObservableCollection<string> VctHighA
        {
            get { return vctHighA; }
            set
            {
                if (!Equals(vctHighA, value))
                {
                    vctHighA = value;
                    OnPropertyChanged(nameof(VctHighA));
                }
            }
        }

        /// <summary>
        /// Feed B Voltage/Current/BusbarTemp/CoreTemp Low Value
        /// </summary>
        public ObservableCollection<string> VctLowB
        {
            get { return vctLowB; }
            set
            {
                if (!Equals(vctLowB, value))
                {
                    vctLowB = value;
                    OnPropertyChanged(nameof(VctLowB));
                }
            }
        }

        /// <summary>
        /// Feed B Voltage/Current/BusbarTemp/CoreTemp High Value
        /// </summary>
        public ObservableCollection<string> VctHighB
        {
            get { return vctHighB; }
            set
            {
                if (!Equals(vctHighB, value))
                {
                    vctHighB = value;
                    OnPropertyChanged(nameof(VctHighB));
                }
            }
        }

        /// <summary>
        /// Feed A Circuit Break/Fuse Description
        /// </summary>
        public ObservableCollection<string> CbfDescA
        {
            get { return cbfDescA; }
            set
            {
                if (!Equals(cbfDescA, value))
                {
                    cbfDescA = value;
                    OnPropertyChanged(nameof(CbfDescA));
                }
            }
        }

        /// <summary>
        /// Feed B Circuit Break/Fuse Description
        /// </summary>
        public ObservableCollection<string> CbfDescB
        {
            get { return cbfDescB; }
            set
            {
                if (!Equals(cbfDescB, value))
                {
                    cbfDescB = value;
                    OnPropertyChanged(nameof(CbfDescB));
                }
            }
        }

        /// <summary>
        /// Feed A Voltage/Current/BusbarTemp/CoreTemp Description
        /// </summary>
        public ObservableCollection<string> VctDescA
        {
            get { return vctDescA; }
            set
            {
                if (!Equals(vctDescA, value))
                {
                    vctDescA = value;
                    OnPropertyChanged(nameof(VctDescA));
                }
            }
        }

        /// <summary>
        /// Feed B Voltage/Current/BusbarTemp/CoreTemp Description
        /// </summary>
        public ObservableCollection<string> VctDescB
        {
            get { return vctDescB; }
            set
            {
                if (!Equals(vctDescB, value))
                {
                    vctDescB = value;
                    OnPropertyChanged(nameof(VctDescB));
                }
            }
        }

        /// <summary>
        /// Feed A Circuit Break/Fuse LED On
        /// </summary>
        public ObservableCollection<bool> CbfLEDA
        {
            get { return cbfLEDA; }
            set
            {
                // Same reference check as the string collections: toggling one flag inside the
                // collection does not pass through this setter.
                if (!Equals(cbfLEDA, value))
                {
                    cbfLEDA = value;
                    OnPropertyChanged(nameof(CbfLEDA));
                }
            }
        }

        /// <summary>
        /// Feed A Circuit Break/Fuse Relay On
        /// </summary>
        public ObservableCollection<bool> CbfRelayA
        {
            get { return cbfRelayA; }
            set
            {
                if (!Equals(cbfRelayA, value))
                {
                    cbfRelayA = value;
                    OnPropertyChanged(nameof(CbfRelayA));
                }
            }
        }

        /// <summary>
        /// Feed A Circuit Break/Fuse SMTP on
        /// </summary>
        public ObservableCollection<bool> CbfSMTPA
        {
            get { return cbfSMTPA; }
            set
            {
                if (!Equals(cbfSMTPA, value))
                {
                    cbfSMTPA = value;
                    OnPropertyChanged(nameof(CbfSMTPA));
                }
            }
        }

        /// <summary>
        /// Feed A Circuit Break/Fuse SNMP on
        /// </summary>
        public ObservableCollection<bool> CbfSNMPA
        {
            get { return cbfSNMPA; }
            set
            {
                if (!Equals(cbfSNMPA, value))
                {
                    cbfSNMPA = value;
                    OnPropertyChanged(nameof(CbfSNMPA));
                }
            }
        }

        /// <summary>
        /// Feed B Circuit Break/Fuse LED on
        /// </summary>
        public ObservableCollection<bool> CbfLEDB
        {
            get { return cbfLEDB; }
            set
            {
                if (!Equals(cbfLEDB, value))
                {
                    cbfLEDB = value;
                    OnPropertyChanged(nameof(CbfLEDB));
                }
            }
        }

        /// <summary>
        /// Feed B Circuit Break/Fuse Relay on
        /// </summary>
        public ObservableCollection<bool> CbfRelayB
        {
            get { return cbfRelayB; }
            set
            {
                if (!Equals(cbfRelayB, value))
                {
                    cbfRelayB = value;
                    OnPropertyChanged(nameof(CbfRelayB));
                }
            }
        }

        /// <summary>
        /// Feed B Circuit Break/Fuse SMTP on
        /// </summary>
        public ObservableCollection<bool> CbfSMTPB
        {
            get { return cbfSMTPB; }
            set
            {
                if (!Equals(cbfSMTPB, value))
                {
                    cbfSMTPB = value;
                    OnPropertyChanged(nameof(CbfSMTPB));
                }
            }
        }

        /// <summary>
        /// Feed B Circuit Break/Fuse SNMP on
        /// </summary>
        public ObservableCollection<bool> CbfSNMPB
        {
            get { return cbfSNMPB; }
            set
            {
                if (!Equals(cbfSNMPB, value))
                {
                    cbfSNMPB = value;
                    OnPropertyChanged(nameof(CbfSNMPB));
                }
            }
        }

        /// <summary>
        /// Feed A Volatege/Current/BusbarTemp/CoreTemp LED On
        /// </summary>
        public ObservableCollection<bool> VctLEDA
        {
            get { return vctLEDA; }
            set
            {
                if (!Equals(vctLEDA, value))
                {
                    vctLEDA = value;
                    OnPropertyChanged(nameof(VctLEDA));
                }
            }
        }

        /// <summary>
        /// Feed A Volatege/Current/BusbarTemp/CoreTemp Relay On
        /// </summary>
        public ObservableCollection<bool> VctRelayA
        {
            get { return vctRelayA; }
            set
            {
                if (!Equals(vctRelayA, value))
                {
                    vctRelayA = value;
                    OnPropertyChanged(nameof(VctRelayA));
                }
            }
        }

        /// <summary>
        /// Feed A Volatege/Current/BusbarTemp/CoreTemp SMTP On
        /// </summary>
        public ObservableCollection<bool> VctSMTPA
        {
            get { return vctSMTPA; }
            set
            {
                if (!Equals(vctSMTPA, value))
                {
                    vctSMTPA = value;
                    OnPropertyChanged(nameof(VctSMTPA));
                }
            }
        }

        /// <summary>
        /// Feed A Volatege/Current/BusbarTemp/CoreTemp SNMP On
        /// </summary>
        public ObservableCollection<bool> VctSNMPA
        {
            get { return vctSNMPA; }
            set
            {
                if (!Equals(vctSNMPA, value))
                {
                    vctSNMPA = value;
                    OnPropertyChanged(nameof(VctSNMPA));
                }
            }
        }

        /// <summary>
        /// Feed B Volatege/Current/BusbarTemp/CoreTemp LED On
        /// </summary>
        public ObservableCollection<bool> VctLEDB
        {
            get { return vctLEDB; }
            set
            {
                if (!Equals(vctLEDB, value))
                {
                    vctLEDB = value;
                    OnPropertyChanged(nameof(VctLEDB));
                }
            }
        }

        /// <summary>
        /// Feed B Volatege/Current/BusbarTemp/CoreTemp Relay On
        /// </summary>
        public ObservableCollection<bool> VctRelayB
        {
            get { return vctRelayB; }
            set
            {
                if (!Equals(vctRelayB, value))
                {
                    vctRelayB = value;
                    OnPropertyChanged(nameof(VctRelayB));
                }
            }
        }

        /// <summary>
        /// Feed B Volatege/Current/BusbarTemp/CoreTemp SMTP On
        /// </summary>
        public ObservableCollection<bool> VctSMTPB
        {
            get { return vctSMTPB; }
            set
            {
                if (!Equals(vctSMTPB, value))
                {
                    vctSMTPB = value;
                    OnPropertyChanged(nameof(VctSMTPB));
                }
            }
        }

        /// <summary>
        /// Feed B Volatege/Current/BusbarTemp/CoreTemp SNMP On
        /// </summary>
        public ObservableCollection<bool> VctSNMPB
        {
            get { return vctSNMPB; }
            set
            {
                if (!Equals(vctSNMPB, value))
                {
                    vctSNMPB = value;
                    OnPropertyChanged(nameof(VctSNMPB));
                }
            }
        }

        /// <summary>
        /// Alarms Tab Submit Button Relay Command
        /// </summary>
        public RelayCommand AlarmsUpdateButton
        {
            get { return alarmsUpdateButton; }
            set
            {
                // Assigned once in the constructor; RaiseSubmitButtonCanExecute calls
                // RaiseCanExecuteChanged on whatever command this holds.
                if (!Equals(alarmsUpdateButton, value))
                {
                    alarmsUpdateButton = value;
                    OnPropertyChanged(nameof(AlarmsUpdateButton));
                }
            }
        }

        /// <summary>
        /// Hidden from the start of a submit that found checked devices until that submit finishes.
        /// </summary>
        public bool SubmitButtonVis
        {
            get { return submitButtonVis; }
            set
            {
                if (submitButtonVis != value)
                {
                    submitButtonVis = value;
                    OnPropertyChanged(nameof(SubmitButtonVis));
                }
            }
        }

        /// <summary>
        /// True from the moment a submit passes the device check until it ends, whether validation
        /// failed or the posts ran.
        /// </summary>
        public bool AlarmUpdateInProgress
        {
            get { return alarmUpdateInProgress; }
            set
            {
                if (alarmUpdateInProgress != value)
                {
                    alarmUpdateInProgress = value;
                    OnPropertyChanged(nameof(AlarmUpdateInProgress));
                }
            }
        }

        /// <summary>
        /// Written from the background progress task rather than the UI thread, and reset to 0 when
        /// the update stops.
        /// </summary>
        public int ProgBarVal
        {
            get { return progBarVal; }
            set
            {
                if (progBarVal != value)
                {
                    progBarVal = value;
                    OnPropertyChanged(nameof(ProgBarVal));
                }
            }
        }

        /// <summary>
        /// Private, so only this class sets it, though it still raises change notification like the
        /// public properties.
        /// </summary>
        private int ProgBarMaxTimeInSecs
        {
            get { return progBarMaxTimeInSecs; }
            set
            {
                if (progBarMaxTimeInSecs != value)
                {
                    progBarMaxTimeInSecs = value;
                    OnPropertyChanged(nameof(ProgBarMaxTimeInSecs));
                }
            }
        }
        #endregion

        #region Constructor

        /// <summary>
        /// Builds each collection, fills them with empty strings and false flags at their fixed
        /// sizes, and creates the command last, so SubmitButtonCanExecute already returns true when
        /// the button first asks.
        /// </summary>
        public AlarmsViewModel(VMDependencies vmD)
        {
            vmd = vmD;

            // initialize lists
            CbfLowA = new ObservableCollection<string>();
            CbfHighA = new ObservableCollection<string>();
            CbfLowB = new ObservableCollection<string>();
            CbfHighB = new ObservableCollection<string>();
            VctLowA = new ObservableCollection<string>();
            VctHighA = new ObservableCollection<string>();
            VctLowB = new ObservableCollection<string>();
            VctHighB = new ObservableCollection<string>();
            CbfDescA = new ObservableCollection<string>();
            CbfDescB = new ObservableCollection<string>();
            VctDescA = new ObservableCollection<string>();
            VctDescB = new ObservableCollection<string>();
            CbfLEDA = new ObservableCollection<bool>();
            CbfRelayA = new ObservableCollection<bool>();
            CbfSMTPA = new ObservableCollection<bool>();
            CbfSNMPA = new ObservableCollection<bool>();
            CbfLEDB = new ObservableCollection<bool>();
            CbfRelayB = new ObservableCollection<bool>();
            CbfSMTPB = new ObservableCollection<bool>();
            CbfSNMPB = new ObservableCollection<bool>();
            VctLEDA = new ObservableCollection<bool>();
            VctRelayA = new ObservableCollection<bool>();
            VctSMTPA = new ObservableCollection<bool>();
            VctSNMPA = new ObservableCollection<bool>();
            VctLEDB = new ObservableCollection<bool>();
            VctRelayB = new ObservableCollection<bool>();
            VctSMTPB = new ObservableCollection<bool>();
            VctSNMPB = new ObservableCollection<bool>();

            // Intialize 12 spaces for Circuit Breaker / Fuse Indexes
            for (uint i = 0; i < 12; i++)
            {
                // Empty strings are the starting values; the failure messages below name Empty as
                // one of the allowed choices.
                CbfLowA.Add("");
                CbfHighA.Add("");
                CbfLowB.Add("");
                CbfHighB.Add("");
                CbfDescA.Add("");
                CbfDescB.Add("");
                CbfLEDA.Add(false);
                CbfRelayA.Add(false);
                CbfSMTPA.Add(false);
                CbfSNMPA.Add(false);
                CbfLEDB.Add(false);
                CbfRelayB.Add(false);
                CbfSMTPB.Add(false);
                CbfSNMPB.Add(false);
            }

            // Intialize 4 spaces for Voltage, Current, BusbarTemp, CoreTemp Indexes
            for (uint i = 0; i < 4; i++)
            {
                VctLowA.Add("");
                VctHighA.Add("");
                VctLowB.Add("");
                VctHighB.Add("");
                VctDescA.Add("");
                VctDescB.Add("");
                VctLEDA.Add(false);
                VctRelayA.Add(false);
                VctSMTPA.Add(false);
                VctSNMPA.Add(false);
                VctLEDB.Add(false);
                VctRelayB.Add(false);
                VctSMTPB.Add(false);
                VctSNMPB.Add(false);
            }

            // 21 seconds gives 21 * 20 = 420 loop ticks of 50 ms in the progress task.
            ProgBarMaxTimeInSecs = 21;
            submitButtonCanExecute = true;
            SubmitButtonVis = true;
            // The command calls SubmitButtonExecute on click and SubmitButtonCanExecute to decide
            // whether the button is enabled.
            AlarmsUpdateButton = new RelayCommand(SubmitButtonExecute, SubmitButtonCanExecute);
        }

        #endregion

        #region Command Methods

        /// <summary>
        /// Ignores its argument and reports the field set by RaiseSubmitButtonCanExecute.
        /// </summary>
        public bool SubmitButtonCanExecute(object obj)
        {
            return submitButtonCanExecute;
        }

        /// <summary>
        /// Passing false starts an update: it hides the button, marks work in progress and starts
        /// the progress task; passing true cancels that task, waits for it, resets the bar and
        /// shows the button. A true call must follow a false one, because cts and progBarTask are
        /// only created in the false branch.
        /// </summary>
        public void RaiseSubmitButtonCanExecute(bool b)
        {
            if (b == false)
            {
                SubmitButtonVis = false;
                AlarmUpdateInProgress = true;

                // A new source each time, because the last true call disposed the previous one.
                cts = new CancellationTokenSource();
                ct = cts.Token;
                // Runs the progress loop on a thread pool thread so its 50 ms sleeps do not block
                // the UI; passing ct here as well means a cancel before the task starts leaves it
                // canceled, which makes the Wait below throw an AggregateException that is caught.
                progBarTask = Task.Run(() =>
                {
                    try
                    {
                        int updateCounter = 0;
                        // Example with 21 seconds: the loop runs while the counter is below 420;
                        // at counter 210 the fraction is 210 / 420 = 0.5, so ProgBarVal becomes
                        // 50, and the last pass uses 419, giving 99, so the loop itself never sets
                        // 100.
                        while (updateCounter < ProgBarMaxTimeInSecs * 20)
                        {
                            // Sleeps before each update, so the first value, 0, is written after
                            // 50 ms.
                            Thread.Sleep(50);
                            // The 20f literal makes the division floating point; integer division
                            // would give 0 for every counter below the limit.
                            float percentComplete = (updateCounter / (ProgBarMaxTimeInSecs * 20f));
                            ProgBarVal = (int)(percentComplete * 100);
                            updateCounter++;

                            // Checked after every tick, so a cancel takes effect within about 50
                            // ms; the exception thrown is caught below and the task then ends
                            // normally.
                            if (ct.IsCancellationRequested)
                            {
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
                // Signals the loop to stop; the Wait that follows blocks the calling thread until
                // the loop sees the request, at most about one tick.
                cts.Cancel();
                try
                {
                    // Wait for the task to complete
                    progBarTask.Wait();
                }
                catch (AggregateException)
                {
                }
                finally
                {
                    // Disposed in finally so the source is released even when waiting threw.
                    cts.Dispose();
                }
                // Reset only after the task has stopped, so the loop cannot overwrite the 0
                // afterwards.
                ProgBarVal = 0;
                SubmitButtonVis = true;
                AlarmUpdateInProgress = false;
            }
            // Stored after either branch, then the command requeries it, which disables the button
            // for false and enables it for true.
            submitButtonCanExecute = b;
            AlarmsUpdateButton.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Runs on each click. With no checked device it only logs a message; otherwise it locks
        /// the button, validates every field in a fixed order, and either logs the first failing
        /// field or builds the form and awaits SetAlarms, unlocking the button at the end in both
        /// cases.
        /// </summary>
        public async void SubmitButtonExecute(object obj)
        {
            // Snapshot taken at click time; only devices whose IsChecked compares equal to true
            // are included, and checking devices during the update does not change this list.
            List<Device> selectedDevices = vmd.DeviceList.Where(i => i.IsChecked == true).ToList();

            if (selectedDevices.Count() > 0)
            {
                // Locking first stops a second click from starting another submit while validation
                // and posts run.
                RaiseSubmitButtonCanExecute(false);

                //Declare Validation Variables
                bool validInput = true;
                // Records whether the first failure came from a text check rather than a number
                // check, which picks the error message later.
                bool setEmpty = false;
                // The v_ values set the range for each Vct slot in the loop below; the c_ values
                // are passed by ref to FloatTextInput, so after a failure they hold whatever that
                // call left in them, and those are the numbers printed in the error message.
                float v_MinValue = 0;
                float v_MaxValue = 400;
                float c_MinValue = 0;
                float c_MaxValue = 400;
                // Filled by the validation call that fails, so it names the first bad field.
                string errorFieldName = "";
                // Holds one value at a time because FloatTextInput takes it by ref; the possibly
                // changed text is written back into the collection after each call.
                string tempString = "";
                string measureableDescription = "";

                //Validate Descriptions
                if (validInput)
                {
                    // Each check runs only while validInput is still true, so validation stops at
                    // the first failure and later fields cannot overwrite errorFieldName.
                    validInput = FieldValidation.TextInput(DescriptionA, 0, 64, "Description A", ref errorFieldName, true, true);
                    if (validInput == false) { setEmpty = true; }
                }
                if (validInput)
                {
                    validInput = FieldValidation.TextInput(DescriptionB, 0, 64, "Description B", ref errorFieldName, true, true);
                    if (validInput == false) { setEmpty = true; }
                }

                //Validate Circuit Break/Fuses Low/High, Enabled, Descriptions
                for (int i = 0; i < 12; i++)
                {
                    // Order within each slot is Feed A low, Feed A high, Feed B low, Feed B high,
                    // then both descriptions; every current check here uses the range 0 to 400.
                    tempString = CbfLowA[i];
                    if (validInput)
                    {
                        validInput = FieldValidation.FloatTextInput(ref tempString, 0, ref c_MinValue, 400, ref c_MaxValue, "Feed A Circuit Breaker / Fuse " + (i + 1).ToString() + " Low Current", ref errorFieldName, true);
                        // Written back only when the check ran, so fields after a failure keep
                        // exactly the text the user typed.
                        CbfLowA[i] = tempString;
                    }
                    tempString = CbfHighA[i];
                    if (validInput)
                    {
                        validInput = FieldValidation.FloatTextInput(ref tempString, 0, ref c_MinValue, 400, ref c_MaxValue, "Feed A Circuit Breaker / Fuse " + (i + 1).ToString() + " High Current", ref errorFieldName, true);
                        CbfHighA[i] = tempString;
                    }

                    tempString = CbfLowB[i];
                    if (validInput)
                    {
                        validInput = FieldValidation.FloatTextInput(ref tempString, 0, ref c_MinValue, 400, ref c_MaxValue, "Feed B Circuit Breaker / Fuse " + (i + 1).ToString() + " Low Current", ref errorFieldName, true);
                        CbfLowB[i] = tempString;

                    }
                    tempString = CbfHighB[i];
                    if (validInput)
                    {
                        validInput = FieldValidation.FloatTextInput(ref tempString, 0, ref c_MinValue, 400, ref c_MaxValue, "Feed B Circuit Breaker / Fuse " + (i + 1).ToString() + " High Current", ref errorFieldName, true);
                        CbfHighB[i] = tempString;

                    }

                    if (validInput)
                    {
                        // Labels use the one-based slot number, so index 0 is reported as Feed A
                        // CB/FS 1 Desc.
                        validInput = FieldValidation.TextInput(CbfDescA[i], 0, 64, "Feed A CB/FS " + ((i + 1).ToString()) + " Desc", ref errorFieldName, true, true);
                        if (validInput == false) { setEmpty = true; }
                    }
                    if (validInput)
                    {
                        validInput = FieldValidation.TextInput(CbfDescB[i], 0, 64, "Feed B CB/FS " + ((i + 1).ToString()) + " Desc", ref errorFieldName, true, true);
                        if (validInput == false) { setEmpty = true; }
                    }
                }

                //Validate Voltage, Current, BusbarTemp, and CoreTemp Low/High, Enabled, and Descriptions
                for (int i = 0; i < 4; i++)
                {
                    // Example: i = 2 selects Busbar Temp with the range -20 to 200, so both feeds'
                    // busbar low and high values are checked against that range.
                    switch (i)
                    {
                        case 0:
                            measureableDescription = "Voltage";
                            v_MinValue = 0;
                            v_MaxValue = 400;
                            break;
                        case 1:
                            measureableDescription = "Current";
                            v_MinValue = 0;
                            v_MaxValue = 400;
                            break;
                        case 2:
                            measureableDescription = "Busbar Temp";
                            v_MinValue = -20;
                            v_MaxValue = 200;
                            break;
                        case 3:
                            measureableDescription = "Core Temp";
                            v_MinValue = -20;
                            v_MaxValue = 200;
                            break;
                    }

                    tempString = VctLowA[i];
                    if (validInput)
                    {
                        // Same ref pattern as the current checks, but with the per-slot range from
                        // the switch instead of the fixed 0 to 400.
                        validInput = FieldValidation.FloatTextInput(ref tempString, v_MinValue, ref c_MinValue, v_MaxValue, ref c_MaxValue, "Feed A " + measureableDescription + " Low", ref errorFieldName, true);
                        VctLowA[i] = tempString;
                    }
                    tempString = VctHighA[i];
                    if (validInput)
                    {
                        validInput = FieldValidation.FloatTextInput(ref tempString, v_MinValue, ref c_MinValue, v_MaxValue, ref c_MaxValue, "Feed A " + measureableDescription + " High", ref errorFieldName, true);
                        VctHighA[i] = tempString;
                    }

                    tempString = VctLowB[i];
                    if (validInput)
                    {
                        validInput = FieldValidation.FloatTextInput(ref tempString, v_MinValue, ref c_MinValue, v_MaxValue, ref c_MaxValue, "Feed B " + measureableDescription + " Low", ref errorFieldName, true);
                        VctLowB[i] = tempString;
                    }
                    tempString = VctHighB[i];
                    if (validInput)
                    {
                        validInput = FieldValidation.FloatTextInput(ref tempString, v_MinValue, ref c_MinValue, v_MaxValue, ref c_MaxValue, "Feed B " + measureableDescription + " High", ref errorFieldName, true);
                        VctHighB[i] = tempString;
                    }

                    if (validInput)
                    {
                        // The label here comes from Helpers.GetVCTTSensorNameFromIndex rather than
                        // from measureableDescription.
                        validInput = FieldValidation.TextInput(VctDescA[i], 0, 64, "Feed A " + Helpers.GetVCTTSensorNameFromIndex(i) + " Desc", ref errorFieldName, true, true);
                        if (validInput == false) { setEmpty = true; }
                    }
                    if (validInput)
                    {
                        validInput = FieldValidation.TextInput(VctDescB[i], 0, 64, "Feed B " + Helpers.GetVCTTSensorNameFromIndex(i) + " Desc", ref errorFieldName, true, true);
                        if (validInput == false) { setEmpty = true; }
                    }
                }

                // Prepare POST body when all inputs are valid
                if (!validInput)
                {
                    // setEmpty true means a description failed, so the message lists the text
                    // rules; otherwise a number failed and the message prints the range held in
                    // c_MinValue and c_MaxValue.
                    if (setEmpty)
                    {
                        // Inserting at index 0 puts the newest message at the top of the log.
                        vmd.Log.Insert(0, new LogEntry(errorFieldName + " must be (1)Less than 64 characters (2)Only contain alphanumeric and !#$%&-.@_ (3)Empty", "Red"));
                    }
                    else
                    {
                        vmd.Log.Insert(0, new LogEntry(errorFieldName + " must be (1)Between " + c_MinValue.ToString() + " and " + c_MaxValue.ToString() + " or (2)Empty", "Red"));
                    }
                }
                else
                {
                    #region POST Settings
                    // Only the noun changes, PDU for one device and PDUs for more; the count is at
                    // least 1 here because of the check at the top.
                    if (selectedDevices.Count() == 1)
                    {
                        vmd.Log.Insert(0, new LogEntry("Updating Alarms settings on " + selectedDevices.Count().ToString() + " PDU", "Black"));
                    }
                    else if (selectedDevices.Count() > 1)
                    {
                        vmd.Log.Insert(0, new LogEntry("Updating Alarms settings on " + selectedDevices.Count().ToString() + " PDUs", "Black"));
                    }

                    // Fields are sent in list order: a start marker, Feed A values, Feed B values,
                    // then a commit marker.
                    List<KeyValuePair<string, string>> allSettings = new List<KeyValuePair<string, string>>();

                    // Sent first, paired with a0commit as the final field.
                    allSettings.Add(new KeyValuePair<string, string>("a0start", "1"));

                    allSettings.Add(new KeyValuePair<string, string>("ada", DescriptionA));
                    // Form Content Lowercase A is Feed A
                    // Circuit Breaker/Fuse Indexes
                    for (int i = 0; i < 12; i++)
                    {
                        // The key suffix is a letter from the slot index: 97 + i gives 'a' for
                        // slot 0 up to 'l' for slot 11, so slot 2's low current is sent as ac1lc.
                        allSettings.Add(new KeyValuePair<string, string>("ac1l" + ((char)(97 + i)), CbfLowA[i])); //char (c97 = a) + i
                        allSettings.Add(new KeyValuePair<string, string>("ac1u" + ((char)(97 + i)), CbfHighA[i]));
                        if (CbfLEDA[i])
                        {
                            // Flag keys add a digit after the letter, 0 for LED, 1 relay, 2 SMTP
                            // and 3 SNMP; slot 0's relay flag on Feed A becomes at5a1 with value
                            // 1.
                            allSettings.Add(new KeyValuePair<string, string>("at5" + ((char)(97 + i)) + "0", "1"));
                        }
                        if (CbfRelayA[i])
                        {
                            allSettings.Add(new KeyValuePair<string, string>("at5" + ((char)(97 + i)) + "1", "1"));
                        }
                        if (CbfSMTPA[i])
                        {
                            allSettings.Add(new KeyValuePair<string, string>("at5" + ((char)(97 + i)) + "2", "1"));
                        }
                        if (CbfSNMPA[i])
                        {
                            allSettings.Add(new KeyValuePair<string, string>("at5" + ((char)(97 + i)) + "3", "1"));
                        }
                        // Descriptions are always sent, even when empty, unlike the flags, which
                        // appear only when true.
                        allSettings.Add(new KeyValuePair<string, string>("aw10" + ((char)(97 + i)), CbfDescA[i]));
                    }

                    // Voltage/Current/BusbarTemp/CoreTemp Indexes
                    for (int i = 0; i < 4; i++)
                    {
                        // Here the suffix is a digit: 48 + i gives '0' to '3', so the Feed A
                        // current low value (i = 1) is sent as av1l1.
                        allSettings.Add(new KeyValuePair<string, string>("av1l" + ((char)(48 + i)), VctLowA[i])); //char (c48 = 0) + i
                        allSettings.Add(new KeyValuePair<string, string>("av1u" + ((char)(48 + i)), VctHighA[i]));
                        if (VctLEDA[i])
                        {
                            allSettings.Add(new KeyValuePair<string, string>("av5" + ((char)(48 + i)) + "0", "1"));
                        }
                        if (VctRelayA[i])
                        {
                            allSettings.Add(new KeyValuePair<string, string>("av5" + ((char)(48 + i)) + "1", "1"));
                        }
                        if (VctSMTPA[i])
                        {
                            allSettings.Add(new KeyValuePair<string, string>("av5" + ((char)(48 + i)) + "2", "1"));
                        }
                        if (VctSNMPA[i])
                        {
                            allSettings.Add(new KeyValuePair<string, string>("av5" + ((char)(48 + i)) + "3", "1"));
                        }
                        // The description key uses a letter again, 97 + i giving 'a' to 'd', so
                        // the Feed A core temp description is sent as aw11d.
                        allSettings.Add(new KeyValuePair<string, string>("aw11" + ((char)(97 + i)), VctDescA[i]));
                    }

                    // Feed B repeats the Feed A layout with the digit in each key prefix raised by
                    // one: ac2, at6, aw20, av2, av6 and aw21 take the place of ac1, at5, aw10,
                    // av1, av5 and aw11.
                    allSettings.Add(new KeyValuePair<string, string>("adb", DescriptionB));
                    // Form Content Lowercase B is Feed B
                    // Circuit Breaker/Fuse Indexes
                    for (int i = 0; i < 12; i++)
                    {
                        allSettings.Add(new KeyValuePair<string, string>("ac2l" + ((char)(97 + i)), CbfLowB[i])); //char (c97 = a) + i
                        allSettings.Add(new KeyValuePair<string, string>("ac2u" + ((char)(97 + i)), CbfHighB[i]));
                        if (CbfLEDB[i])
                        {
                            allSettings.Add(new KeyValuePair<string, string>("at6" + ((char)(97 + i)) + "0", "1"));
                        }
                        if (CbfRelayB[i])
                        {
                            allSettings.Add(new KeyValuePair<string, string>("at6" + ((char)(97 + i)) + "1", "1"));
                        }
                        if (CbfSMTPB[i])
                        {
                            allSettings.Add(new KeyValuePair<string, string>("at6" + ((char)(97 + i)) + "2", "1"));
                        }
                        if (CbfSNMPB[i])
                        {
                            allSettings.Add(new KeyValuePair<string, string>("at6" + ((char)(97 + i)) + "3", "1"));
                        }
                        allSettings.Add(new KeyValuePair<string, string>("aw20" + ((char)(97 + i)), CbfDescB[i]));
                    }

                    // Voltage/Current/BusbarTemp/CoreTemp Indexes
                    for (int i = 0; i < 4; i++)
                    {
                        allSettings.Add(new KeyValuePair<string, string>("av2l" + ((char)(48 + i)), VctLowB[i])); //char (c48 = 0) + i
                        allSettings.Add(new KeyValuePair<string, string>("av2u" + ((char)(48 + i)), VctHighB[i]));
                        if (VctLEDB[i])
                        {
                            allSettings.Add(new KeyValuePair<string, string>("av6" + ((char)(48 + i)) + "0", "1"));
                        }
                        if (VctRelayB[i])
                        {
                            allSettings.Add(new KeyValuePair<string, string>("av6" + ((char)(48 + i)) + "1", "1"));
                        }
                        if (VctSMTPB[i])
                        {
                            allSettings.Add(new KeyValuePair<string, string>("av6" + ((char)(48 + i)) + "2", "1"));
                        }
                        if (VctSNMPB[i])
                        {
                            allSettings.Add(new KeyValuePair<string, string>("av6" + ((char)(48 + i)) + "3", "1"));
                        }
                        allSettings.Add(new KeyValuePair<string, string>("aw21" + ((char)(97 + i)), VctDescB[i]));
                    }

                    // Sent last, after every value.
                    allSettings.Add(new KeyValuePair<string, string>("a0commit", "1"));
                    #endregion

                    // Encodes the pairs as URL-encoded form data; this one content object is
                    // passed to every device's post.
                    FormUrlEncodedContent formContent = new FormUrlEncodedContent(allSettings);
                    // Awaited so the button stays locked and the progress bar keeps running until
                    // every device has answered.
                    await SetAlarms(selectedDevices, formContent);
                }
                // Reached after both a validation failure and a finished update, stopping the
                // progress task and enabling the button again.
                RaiseSubmitButtonCanExecute(true);
            }
            else
            {
                // The button was never locked on this path, so no RaiseSubmitButtonCanExecute call
                // is needed.
                vmd.Log.Insert(0, new LogEntry("Select a device to update", "Red"));
            }
        }

        #endregion

        #region HTTP Methods

        /// <summary>
        /// Starts one POST to /alarms.cgi per device before awaiting any of them, so all devices
        /// are updated at the same time, then handles each result in the order the requests finish.
        /// </summary>
        private async Task SetAlarms(List<Device> selectedDevices, FormUrlEncodedContent formContent)
        {
            // The username and password are joined as username:password and turned into ASCII
            // bytes once, then the same bytes are passed to every post and check request.
            byte[] asciicreds = System.Text.Encoding.ASCII.GetBytes(vmd.Creds.Username + ":" + vmd.Creds.Passwordbox.Password);
            List<Task<string[]>> updateSettingTasks = new List<Task<string[]>>();
            foreach (var device in selectedDevices)
            {
                // Each task yields a string array; the code below reads index 0 as the device IP
                // and index 1 as the status text.
                updateSettingTasks.Add(vmd.httpController.Post(asciicreds, device.IpAddress, "/alarms.cgi", formContent));
            }
            // The loop ends when the list is empty, so it runs once per device; with three devices
            // it awaits WhenAny three times.
            while (updateSettingTasks.Count > 0)
            {
                // WhenAny returns the first finished task; removing it before the next pass stops
                // the same task from being returned again.
                Task<string[]> finished = await Task.WhenAny(updateSettingTasks);
                updateSettingTasks.Remove(finished);
                // The task has already finished, so this await returns its result at once, or
                // rethrows its exception.
                string[] ipAndStatus = await finished;
                // A substring test: any status text containing Success counts as a posted update,
                // which is then confirmed by a separate GET of the check page for that IP.
                if (ipAndStatus[1].Contains("Success"))
                {
                    // GET Check Alarm Settings Update
                    if ((await vmd.httpController.DownloadCheckPage(asciicreds, ipAndStatus[0], CheckPostType.AlarmUpdateStatus)).Contains("Error"))
                    {
                        // A check page containing Error logs a failed check even though the post
                        // itself reported success.
                        vmd.Log.Insert(0, new LogEntry("Failed to check alarms settings on EWS with IP : " + ipAndStatus[0], "Red"));
                    }
                    else
                    {
                        // Logged in green only when both the post and the follow-up check passed.
                        vmd.Log.Insert(0, new LogEntry("Successfully updated alarms settings on EWS at IP : " + ipAndStatus[0], "Green"));
                    }
                }
                else
                {
                    // Any other status text is logged exactly as returned, in red.
                    vmd.Log.Insert(0, new LogEntry(ipAndStatus[1], "Red")); // will show the failure message in log panel
                }
            }
        }

        #endregion
    }
}
