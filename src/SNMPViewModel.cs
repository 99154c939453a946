/*
 * Holds the state behind an SNMP settings form and sends those settings to the selected devices.
 * Radio-button commands switch visibility, enabled and opacity flags so that only the fields for
 * the chosen SNMP version, authentication, encryption and trap mode are active. Each property
 * raises a change notification only when its value actually changes. On submit,
 * SubmitButtonExecute checks the active fields in a fixed order and logs the first failure; if all
 * pass, it locks the submit button and starts a timed progress bar through
 * RaiseSubmitButtonCanExecute, then awaits SetSNMP. SetSNMP posts one form body to every selected
 * device at once, handles the replies as they finish, and reads back a check page to confirm the
 * stored string before logging the result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows;
using System;
using System.Threading;

namespace IPDU_Config_Tool
{
    public class SNMPViewModel : BaseViewModel
    {
        /// <summary>
        /// Shared dependencies used by this view model: the device list read on submit, the log
        /// that every message is inserted into at index 0 (newest first), the login credentials,
        /// and the HTTP controller that posts and reads back settings.
        /// </summary>
        VMDependencies vmd;
        #region constants
        /// <summary>
        /// Length limits, in characters, handed to FieldValidation.TextInput and HostnameInput.
        /// Every string field must be 4 to 64 characters. The authentication password and
        /// encryption key must be 8 to 64 characters.
        /// </summary>
        public const int SNMP_STRING_MINLEN = 4;
        public const int SNMP_STRING_MAXLEN = 64;
        public const int SNMP_PASSWORD_MINLEN = 8;

        /// <summary>
        /// Inclusive range for the trap heartbeat value, passed to FieldValidation.IntTextInput. A
        /// value outside it produces the "Heartbeat must be between" log line.
        /// </summary>
        public const int TRAP_HEARTBEAT_MINVAL = 0;
        public const int TRAP_HEARTBEAT_MAXVAL = 32767;
        #endregion

        /// <summary>
        /// Filled from the command parameter on each SNMPv3 submit. Index 0 is read as the
        /// authentication password and index 1 as the encryption key, both in validation and in
        /// SetSNMP.
        /// </summary>
        List<PasswordBox> passwordBoxes;

        /// <summary>
        /// Sets the form's starting state: SNMPv1 with community string "public", traps disabled,
        /// no authentication and no encryption. The encryption radio buttons and key box start
        /// disabled and dimmed, matching what AuthNoneButtonExecute produces, so the first view
        /// agrees with the "None" authentication choice.
        /// </summary>
        public SNMPViewModel(VMDependencies vmD)
        {
            vmd = vmD;
            CommString = "public";
            Context = "normal";
            Username = "admin";
            AuthNoneIsChecked = true;
            AuthPwdOpacity = 0.5;
            AuthPwdIsEnabled = false;
            EncTypeOpacity = 0.5;
            EncNoneIsChecked = true;
            // A chained assignment: all four encryption-related enabled flags take the value
            // false, each through its own setter.
            EncNoneIsEnabled = EncDESIsEnabled = EncAESIsEnabled = EncKeyIsEnabled = false;
            EncKeyOpacity = 0.5;
            passwordBoxes = new List<PasswordBox>();
            // Backing flag for SubmitButtonCanExecute. It must start true, or the submit command
            // would be disabled before any update has run.
            snmpSubmitButtonCanExecute = true;
            SubmitButtonVis = true;
            Snmpv1IsChecked = true;
            SnmpV1Vis = true;
            SnmpVersion = 1;
            TrapsVis = false;
            TrapsDisabledIsChecked = true;
            TrapsEnabledIsChecked = false;
            TrapPrimaryHost = "device.domain.com";
            TrapSecondaryHost = "192.168.1.1";
            TrapV1IsChecked = true;
            TrapV2IsChecked = false;
            TrapCommunityString = "public";
            TrapHeartbeatFrequency = "5";
            // The progress bar animation lasts this many seconds. RaiseSubmitButtonCanExecute
            // advances it in 50 ms steps, 20 per second.
            ProgBarMaxTimeInSecs = 21;
            // Each command pairs an Execute handler with a CanExecute predicate. Every predicate
            // except the submit one always returns true.
            SNMPUpdateButton = new RelayCommand(SubmitButtonExecute, SubmitButtonCanExecute);
            Snmpv1Button = new RelayCommand(Snmpv1ButtonExecute, Snmpv1ButtonCanExecute);
            Snmpv3Button = new RelayCommand(Snmpv3ButtonExecute, Snmpv3ButtonCanExecute);
            TrapsDisabledButton = new RelayCommand(TrapsDisabledButtonExecute, TrapsDisabledButtonCanExecute);
            TrapsEnabledButton = new RelayCommand(TrapsEnabledButtonExecute, TrapsEnabledButtonCanExecute);
            TrapV1Button = new RelayCommand(TrapV1ButtonExecute, TrapV1ButtonCanExecute);
            TrapV2Button = new RelayCommand(TrapV2ButtonExecute, TrapV2ButtonCanExecute);
            AuthNoneButton = new RelayCommand(AuthNoneButtonExecute, AuthNoneButtonCanExecute);
            AuthMD5Button = new RelayCommand(AuthMD5ButtonExecute, AuthMD5ButtonCanExecute);
            AuthSHAButton = new RelayCommand(AuthSHAButtonExecute, AuthSHAButtonCanExecute);
            EncNoneButton = new RelayCommand(EncNoneButtonExecute, EncNoneButtonCanExecute);
            EncDESButton = new RelayCommand(EncDESButtonExecute, EncDESButtonCanExecute);
            EncAESButton = new RelayCommand(EncAESButtonExecute, EncAESButtonCanExecute);
        }


        #region SNMP Version
        int _snmpVersion;
        /// <summary>
        /// The version number sent to the device as the first form field in SetSNMP. The v1 and v3
        /// handlers set it to 1 or 3. Validation and field selection branch on Snmpv1IsChecked
        /// instead.
        /// </summary>
        int SnmpVersion
        {
            get { return _snmpVersion; }
            set
            {
                // Every property in this class follows the same pattern: compare with the stored
                // value, and store and notify only on a real change. Setting the same value again
                // therefore raises nothing.
                if (_snmpVersion != value)
                {
                    _snmpVersion = value;
                    OnPropertyChanged("SnmpVersion");
                }
            }
        }
        #endregion

        #region SNMP v1
        bool _snmpv1Vis;
        public bool SnmpV1Vis
        {
            get { return _snmpv1Vis; }
            set
            {
                if (_snmpv1Vis != value)
                {
                    _snmpv1Vis = value;
                    OnPropertyChanged("SnmpV1Vis");
                }
            }
        }

        bool _snmpv1IsChecked;
        public bool Snmpv1IsChecked
        {
            get { return _snmpv1IsChecked; }
            set
            {
                if (_snmpv1IsChecked != value)
                {
                    _snmpv1IsChecked = value;
                    OnPropertyChanged("Snmpv1IsChecked");
                }
            }
        }

        RelayCommand _snmpv1Button;
        public RelayCommand Snmpv1Button
        {
            get { return _snmpv1Button; }
            set
            {
                if (!Equals(_snmpv1Button, value))
                {
                    _snmpv1Button = value;
                    OnPropertyChanged("Snmpv1Button");
                }
            }
        }

        public Boolean Snmpv1ButtonCanExecute(object obj)
        {
            return true;
        }

        /// <summary>
        /// Switches between the v1 and v3 field groups only through the visibility flags. Neither
        /// this handler nor Snmpv3ButtonExecute changes Snmpv1IsChecked or Snmpv3IsChecked.
        /// </summary>
        public void Snmpv1ButtonExecute(object obj)
        {
            SnmpVersion = 1;
            SnmpV3Vis = false;
            SnmpV1Vis = true;   
        }


        string _commString;
        public string CommString
        {
            get { return _commString; }
            set
            {
                // An ordinal comparison, so a change of letter case alone still counts as a change
                // and raises a notification.
                if (!string.Equals(_commString, value, StringComparison.Ordinal))
                {
                    _commString = value;
                    OnPropertyChanged("CommString");
                }
            }
        }
        #endregion

        #region SNMP v3
        bool _snmpv3Vis;
        public bool SnmpV3Vis
        {
            get { return _snmpv3Vis; }
            set
            {
                if (_snmpv3Vis != value)
                {
                    _snmpv3Vis = value;
                    OnPropertyChanged("SnmpV3Vis");
                }
            }
        }

        bool _snmpv3IsChecked;
        public bool Snmpv3IsChecked
        {
            get { return _snmpv3IsChecked; }
            set
            {
                if (_snmpv3IsChecked != value)
                {
                    _snmpv3IsChecked = value;
                    OnPropertyChanged("Snmpv3IsChecked");
                }
            }
        }
        RelayCommand _snmpv3Button;
        public RelayCommand Snmpv3Button
        {
            get { return _snmpv3Button; }
            set
            {
                if (!Equals(_snmpv3Button, value))
                {
                    _snmpv3Button = value;
                    OnPropertyChanged("Snmpv3Button");
                }
            }
        }

        public Boolean Snmpv3ButtonCanExecute(object obj)
        {
            return true;
        }

        /// <summary>
        /// The mirror of Snmpv1ButtonExecute: records version 3 and shows the v3 group in place of
        /// the v1 group.
        /// </summary>
        public void Snmpv3ButtonExecute(object obj)
        {
            SnmpVersion = 3;
            SnmpV3Vis = true;
            SnmpV1Vis = false;
        }

        string _context;
        public string Context
        {
            get { return _context; }
            set
            {
                if (!string.Equals(_context, value, StringComparison.Ordinal))
                {
                    _context = value;
                    OnPropertyChanged("Context");
                }
            }
        }

        string _username;
        public string Username
        {
            get { return _username; }
            set
            {
                if (!string.Equals(_username, value, StringComparison.Ordinal))
                {
                    _username = value;
                    OnPropertyChanged("Username");
                }
            }
        }

        RelayCommand _authNoneButton;
        public RelayCommand AuthNoneButton
        {
            get { return _authNoneButton; }
            set
            {
                if (!Equals(_authNoneButton, value))
                {
                    _authNoneButton = value;
                    OnPropertyChanged("AuthNoneButton");
                }
            }
        }

        public Boolean AuthNoneButtonCanExecute(object obj)
        {
            return true;
        }

        /// <summary>
        /// Choosing no authentication also forces the encryption choice back to None and locks
        /// every encryption control. In this form, encryption is only offered once an
        /// authentication method has been picked.
        /// </summary>
        public void AuthNoneButtonExecute(object obj)
        {
            //disables password
            AuthPwdOpacity = 0.5;
            AuthPwdIsEnabled = false;
            //disable encryption type radio buttons
            EncTypeOpacity = 0.5;
            EncNoneIsEnabled = false;
            // None is checked and the other two encryption options are unchecked, so
            // SubmitButtonExecute skips the encryption key check and SetSNMP sends no encryption
            // fields.
            EncNoneIsChecked = true;
            EncDESIsEnabled = false;
            EncDESIsChecked = false;    
            EncAESIsEnabled = false;
            EncAESIsChecked = false;
            //disable key password
            EncKeyOpacity = 0.5;
            EncKeyIsEnabled = false;

        }

        bool _authNoneIsChecked;
        public bool AuthNoneIsChecked
        {
            get { return _authNoneIsChecked; }
            set
            {
                if (_authNoneIsChecked != value)
                {
                    _authNoneIsChecked = value;
                    OnPropertyChanged("AuthNoneIsChecked");
                }
            }
        }

        RelayCommand _authMD5Button;
        public RelayCommand AuthMD5Button
        {
            get { return _authMD5Button; }
            set
            {
                if (!Equals(_authMD5Button, value))
                {
                    _authMD5Button = value;
                    OnPropertyChanged("AuthMD5Button");
                }
            }
        }

        public Boolean AuthMD5ButtonCanExecute(object obj)
        {
            return true;
        }

        /// <summary>
        /// Unlocks the password box and the encryption radio buttons but leaves their checked state
        /// alone. The key box stays disabled until DES or AES is chosen.
        /// </summary>
        public void AuthMD5ButtonExecute(object obj)
        {
            //enables password
            AuthPwdOpacity = 1;
            AuthPwdIsEnabled = true;
            //enables encryption type radio buttons
            EncTypeOpacity = 1;
            EncNoneIsEnabled = true;
            EncDESIsEnabled = true;
            EncAESIsEnabled = true;

        }

        bool _authMD5IsChecked;
        public bool AuthMD5IsChecked
        {
            get { return _authMD5IsChecked; }
            set
            {
                if (_authMD5IsChecked != value)
                {
                    _authMD5IsChecked = value;
                    OnPropertyChanged("AuthMD5IsChecked");
                }
            }
        }

        RelayCommand _authSHAButton;
        public RelayCommand AuthSHAButton
        {
            get { return _authSHAButton; }
            set
            {
                if (!Equals(_authSHAButton, value))
                {
                    _authSHAButton = value;
                    OnPropertyChanged("AuthSHAButton");
                }
            }
        }

        public Boolean AuthSHAButtonCanExecute(object obj)
        {
            return true;
        }

        /// <summary>
        /// Has the same effect on the controls as AuthMD5ButtonExecute. The two choices differ only
        /// in the value SetSNMP sends for the authentication type.
        /// </summary>
        public void AuthSHAButtonExecute(object obj)
        {
            //enables password
            AuthPwdOpacity = 1;
            AuthPwdIsEnabled = true;
            //enables encryption type radio buttons
            EncTypeOpacity = 1;
            EncNoneIsEnabled=true;
            EncDESIsEnabled = true;
            EncAESIsEnabled = true;

        }
        bool _authSHAIsChecked;
        public bool AuthSHAIsChecked
        {
            get { return _authSHAIsChecked; }
            set
            {
                if (_authSHAIsChecked != value)
                {
                    _authSHAIsChecked = value;
                    OnPropertyChanged("AuthSHAIsChecked");
                }
            }
        }

        double _authPwdOpacity;
        public double AuthPwdOpacity
        {
            get { return _authPwdOpacity; }
            set
            {
                if (_authPwdOpacity != value)
                {
                    _authPwdOpacity = value;
                    OnPropertyChanged("AuthPwdOpacity");
                }
            }
        }

        bool _authPwdIsEnabled;
        public bool AuthPwdIsEnabled
        {
            get { return _authPwdIsEnabled; }
            set
            {
                if (_authPwdIsEnabled != value)
                {
                    _authPwdIsEnabled = value;
                    OnPropertyChanged("AuthPwdIsEnabled");
                }
            }
        }

        double _encTypeOpacity;
        public double EncTypeOpacity
        {
            get { return _encTypeOpacity; }
            set
            {
                if (_encTypeOpacity != value)
                {
                    _encTypeOpacity = value;
                    OnPropertyChanged("EncTypeOpacity");
                }
            }
        }

        RelayCommand _encNoneButton;
        public RelayCommand EncNoneButton
        {
            get { return _encNoneButton; }
            set
            {
                if (!Equals(_encNoneButton, value))
                {
                    _encNoneButton = value;
                    OnPropertyChanged("EncNoneButton");
                }
            }
        }

        public Boolean EncNoneButtonCanExecute(object obj)
        {
            return true;
        }

        /// <summary>
        /// Locks only the key box. The encryption radio buttons stay enabled, so the user can still
        /// switch back to DES or AES.
        /// </summary>
        public void EncNoneButtonExecute(object obj)
        {
            //disables key
            EncKeyOpacity = 0.5;
            EncKeyIsEnabled = false;
        }

        bool _encNoneIsEnabled;
        public bool EncNoneIsEnabled
        {
            get { return _encNoneIsEnabled; }
            set
            {
                if (_encNoneIsEnabled != value)
                {
                    _encNoneIsEnabled = value;
                    OnPropertyChanged("EncNoneIsEnabled");
                }
            }
        }

        bool _encNoneIsChecked;
        public bool EncNoneIsChecked
        {
            get { return _encNoneIsChecked; }
            set
            {
                if (_encNoneIsChecked != value)
                {
                    _encNoneIsChecked = value;
                    OnPropertyChanged("EncNoneIsChecked");
                }
            }
        }

        RelayCommand _encDESButton;
        public RelayCommand EncDESButton
        {
            get { return _encDESButton; }
            set
            {
                if (!Equals(_encDESButton, value))
                {
                    _encDESButton = value;
                    OnPropertyChanged("EncDESButton");
                }
            }
        }

        public Boolean EncDESButtonCanExecute(object obj)
        {
            return true;
        }

        /// <summary>
        /// Each enabled-state change pairs IsEnabled with an opacity of 1 (full) or 0.5 (dimmed),
        /// and DES and AES produce the same state.
        /// </summary>
        public void EncDESButtonExecute(object obj)
        {
            //enables key
            EncKeyOpacity = 1;
            EncKeyIsEnabled = true;
        }

        bool _encDESIsEnabled;
        public bool EncDESIsEnabled
        {
            get { return _encDESIsEnabled; }
            set
            {
                if (_encDESIsEnabled != value)
                {
                    _encDESIsEnabled = value;
                    OnPropertyChanged("EncDESIsEnabled");
                }
            }
        }

        bool _encDESIsChecked;
        public bool EncDESIsChecked
        {
            get { return _encDESIsChecked; }
            set
            {
                if (_encDESIsChecked != value)
                {
                    _encDESIsChecked = value;
                    OnPropertyChanged("EncDESIsChecked");
                }
            }
        }

        RelayCommand _encAESButton;
        public RelayCommand EncAESButton
        {
            get { return _encAESButton; }
            set
            {
                if (!Equals(_encAESButton, value))
                {
                    _encAESButton = value;
                    OnPropertyChanged("EncAESButton");
                }
            }
        }

        public Boolean EncAESButtonCanExecute(object obj)
        {
            return true;
        }

        /// <summary>
        /// Has the same effect as EncDESButtonExecute. Which algorithm is sent depends on
        /// EncDESIsChecked and EncAESIsChecked, read in SetSNMP.
        /// </summary>
        public void EncAESButtonExecute(object obj)
        {
            //enables key
            EncKeyOpacity = 1;
            EncKeyIsEnabled = true;
        }
        bool _encAESIsEnabled;
        public bool EncAESIsEnabled
        {
            get { return _encAESIsEnabled; }
            set
            {
                if (_encAESIsEnabled != value)
                {
                    _encAESIsEnabled = value;
                    OnPropertyChanged("EncAESIsEnabled");
                }
            }
        }

        bool _encAESIsChecked;
        public bool EncAESIsChecked
        {
            get { return _encAESIsChecked; }
            set
            {
                if (_encAESIsChecked != value)
                {
                    _encAESIsChecked = value;
                    OnPropertyChanged("EncAESIsChecked");
                }
            }
        }
        double _encKeyOpacity;
        public double EncKeyOpacity
        {
            get { return _encKeyOpacity; }
            set
            {
                if (_encKeyOpacity != value)
                {
                    _encKeyOpacity = value;
                    OnPropertyChanged("EncKeyOpacity");
                }
            }
        }

        

        bool _encKeyIsEnabled;
        public bool EncKeyIsEnabled
        {
            get { return _encKeyIsEnabled; }
            set
            {
                if (_encKeyIsEnabled != value)
                {
                    _encKeyIsEnabled = value;
                    OnPropertyChanged("EncKeyIsEnabled");
                }
            }
        }
        #endregion

        #region SNMP Traps

        bool _trapsDisabledIsChecked;
        public bool TrapsDisabledIsChecked
        {
            get { return _trapsDisabledIsChecked; }
            set
            {
                if (_trapsDisabledIsChecked != value)
                {
                    _trapsDisabledIsChecked = value;
                    OnPropertyChanged("TrapsDisabledIsChecked");
                }
            }
        }

        RelayCommand _trapsDisabledButton;
        public RelayCommand TrapsDisabledButton
        {
            get { return _trapsDisabledButton; }
            set
            {
                if (!Equals(_trapsDisabledButton, value))
                {
                    _trapsDisabledButton = value;
                    OnPropertyChanged("TrapsDisabledButton");
                }
            }
        }

        public Boolean TrapsDisabledButtonCanExecute(object obj)
        {
            return true;
        }

        /// <summary>
        /// Hides the trap fields and sets the two radio flags directly, so exactly one of
        /// TrapsDisabledIsChecked and TrapsEnabledIsChecked is true. Validation and SetSNMP each
        /// read one of the two.
        /// </summary>
        public void TrapsDisabledButtonExecute(object obj)
        {
            TrapsVis = false;
            TrapsDisabledIsChecked = true;
            TrapsEnabledIsChecked = false;


        }

        bool _trapsEnabledIsChecked;
        public bool TrapsEnabledIsChecked
        {
            get { return _trapsEnabledIsChecked; }
            set
            {
                if (_trapsEnabledIsChecked != value)
                {
                    _trapsEnabledIsChecked = value;
                    OnPropertyChanged("TrapsEnabledIsChecked");
                }
            }
        }

        RelayCommand _trapsEnabledButton;
        public RelayCommand TrapsEnabledButton
        {
            get { return _trapsEnabledButton; }
            set
            {
                if (!Equals(_trapsEnabledButton, value))
                {
                    _trapsEnabledButton = value;
                    OnPropertyChanged("TrapsEnabledButton");
                }
            }
        }

        public Boolean TrapsEnabledButtonCanExecute(object obj)
        {
            return true;
        }

        /// <summary>
        /// Shows the trap fields. From then on, SubmitButtonExecute validates both hosts, the
        /// community string and the heartbeat.
        /// </summary>
        public void TrapsEnabledButtonExecute(object obj)
        {
            TrapsVis = true;
            TrapsDisabledIsChecked = false;
            TrapsEnabledIsChecked = true;
        }

        bool _trapsVis;
        public bool TrapsVis
        {
            get { return _trapsVis; }
            set
            {
                if (_trapsVis != value)
                {
                    _trapsVis = value;
                    OnPropertyChanged("TrapsVis");
                }
            }
        }

        string _trapPrimaryHost;
        public string TrapPrimaryHost
        {
            get { return _trapPrimaryHost; }
            set
            {
                if (!string.Equals(_trapPrimaryHost, value, StringComparison.Ordinal))
                {
                    _trapPrimaryHost = value;
                    OnPropertyChanged("TrapPrimaryHost");
                }
            }
        }

        string _trapSecondaryHost;
        public string TrapSecondaryHost
        {
            get { return _trapSecondaryHost; }
            set
            {
                if (!string.Equals(_trapSecondaryHost, value, StringComparison.Ordinal))
                {
                    _trapSecondaryHost = value;
                    OnPropertyChanged("TrapSecondaryHost");
                }
            }
        }


        bool _trapV1IsChecked;
        public bool TrapV1IsChecked
        {
            get { return _trapV1IsChecked; }
            set
            {
                if (_trapV1IsChecked != value)
                {
                    _trapV1IsChecked = value;
                    OnPropertyChanged("TrapV1IsChecked");
                }
            }
        }

        RelayCommand _trapV1Button;
        public RelayCommand TrapV1Button
        {
            get { return _trapV1Button; }
            set
            {
                if (!Equals(_trapV1Button, value))
                {
                    _trapV1Button = value;
                    OnPropertyChanged("TrapV1Button");
                }
            }
        }

        public Boolean TrapV1ButtonCanExecute(object obj)
        {
            return true;
        }

        /// <summary>
        /// Keeps the two trap-version flags exclusive. SetSNMP sends "1" when TrapV1IsChecked is
        /// true and "2" in every other case.
        /// </summary>
        public void TrapV1ButtonExecute(object obj)
        {
            TrapV1IsChecked = true;
            TrapV2IsChecked = false;
        }

        bool _trapV2IsChecked;
        public bool TrapV2IsChecked
        {
            get { return _trapV2IsChecked; }
            set
            {
                if (_trapV2IsChecked != value)
                {
                    _trapV2IsChecked = value;
                    OnPropertyChanged("TrapV2IsChecked");
                }
            }
        }

        RelayCommand _trapV2Button;
        public RelayCommand TrapV2Button
        {
            get { return _trapV2Button; }
            set
            {
                if (!Equals(_trapV2Button, value))
                {
                    _trapV2Button = value;
                    OnPropertyChanged("TrapV2Button");
                }
            }
        }

        public Boolean TrapV2ButtonCanExecute(object obj)
        {
            return true;
        }

        public void TrapV2ButtonExecute(object obj)
        {
            TrapV1IsChecked = false;
            TrapV2IsChecked = true;
        }

        string _trapCommunityString;
        public string TrapCommunityString
        {
            get { return _trapCommunityString; }
            set
            {
                if (!string.Equals(_trapCommunityString, value, StringComparison.Ordinal))
                {
                    _trapCommunityString = value;
                    OnPropertyChanged("TrapCommunityString");
                }
            }
        }

        /// <summary>
        /// Held as text so the bound box can hold anything the user types. It is parsed and
        /// range-checked only on submit, and IntTextInput may write a changed string back into it.
        /// </summary>
        string _trapHeartbeatFrequency;
        public string TrapHeartbeatFrequency
        {
            get { return _trapHeartbeatFrequency; }
            set
            {
                if (!string.Equals(_trapHeartbeatFrequency, value, StringComparison.Ordinal))
                {
                    _trapHeartbeatFrequency = value;
                    OnPropertyChanged("TrapHeartbeatFrequency");
                }
            }
        }

        #endregion

        #region Submit Button
        RelayCommand _SNMPUpdateButton;
        public RelayCommand SNMPUpdateButton
        {
            get { return _SNMPUpdateButton; }
            set
            {
                if (!Equals(_SNMPUpdateButton, value))
                {
                    _SNMPUpdateButton = value;
                    OnPropertyChanged("SNMPUpdateButton");
                }
            }
        }

        bool _submitButtonVis;
        public bool SubmitButtonVis
        {
            get { return _submitButtonVis; }
            set
            {
                if (_submitButtonVis != value)
                {
                    _submitButtonVis = value;
                    OnPropertyChanged("SubmitButtonVis");
                }
            }
        }

        /// <summary>
        /// True while an update runs. RaiseSubmitButtonCanExecute sets it opposite to
        /// SubmitButtonVis, so the progress display and the submit button take turns being shown.
        /// </summary>
        bool _snmpUpdateInProgress;
        public bool SNMPUpdateInProgress
        {
            get { return _snmpUpdateInProgress; }
            set
            {
                if (_snmpUpdateInProgress != value)
                {
                    _snmpUpdateInProgress = value;
                    OnPropertyChanged("SNMPUpdateInProgress");
                }
            }
        }
        /// <summary>
        /// Percent complete, from 0 to 99. It is set from the background progress task rather than
        /// the UI thread.
        /// </summary>
        int _progBarVal;
        public int ProgBarVal
        {
            get { return _progBarVal; }
            set
            {
                if (_progBarVal != value)
                {
                    _progBarVal = value;
                    OnPropertyChanged("ProgBarVal");
                }
            }
        }

        /// <summary>
        /// With the value 21, the loop runs 21 * 20 = 420 steps of 50 ms, about 21 seconds.
        /// </summary>
        int _progBarMaxTimeInSecs;
        int ProgBarMaxTimeInSecs
        {
            get { return _progBarMaxTimeInSecs; }
            set
            {
                if (_progBarMaxTimeInSecs != value)
                {
                    _progBarMaxTimeInSecs = value;
                    OnPropertyChanged("ProgBarMaxTimeInSecs");
                }
            }
        }

        /// <summary>
        /// Returned by SubmitButtonCanExecute. It changes only in RaiseSubmitButtonCanExecute,
        /// which then notifies the command.
        /// </summary>
        bool snmpSubmitButtonCanExecute;

        public bool SubmitButtonCanExecute(object obj)
        {
            return snmpSubmitButtonCanExecute;
        }

        /// <summary>
        /// Passing false starts a busy state: it hides the button, shows progress and starts a
        /// background loop that fills the bar over ProgBarMaxTimeInSecs. Passing true cancels that
        /// loop, waits for it to end, disposes the token source, resets the bar and shows the
        /// button. A call with true needs an earlier call with false, because cts and progBarTask
        /// are only created there.
        /// </summary>
        public void RaiseSubmitButtonCanExecute(bool b)
        {
            if(b == false)
            {
                SubmitButtonVis = false;
                SNMPUpdateInProgress = true;
                // A fresh token source is made for each run, because the previous one is disposed
                // when its run ends.
                cts = new CancellationTokenSource();
                ct = cts.Token;
                progBarTask = Task.Run(() =>
                {
                    // Cancellation is caught inside the loop, so the task normally ends without a
                    // fault. Passing ct to Task.Run as well means a cancel that arrives before the
                    // task starts leaves the task cancelled, which the Wait call below handles.
                    try
                    {
                        for (int x = 0; x < ProgBarMaxTimeInSecs * 20; x++)
                        {
                            Thread.Sleep(50);
                            // The bar value is x / 420 * 100, cut down to an int. For example, x =
                            // 210 gives 50, and the last step, x = 419, gives 99, so the loop
                            // itself never shows 100.
                            float progress = (float)x / (ProgBarMaxTimeInSecs * 20);
                            ProgBarVal = (int)(progress * 100);

                            // The token is checked after each 50 ms sleep, so a cancel is noticed
                            // within about one step.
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
                // Cancelling before waiting is required. Without it, Wait would block until the
                // full 21-second loop finished.
                cts.Cancel();
                try
                {
                    // Wait blocks the caller until the loop ends, and it throws AggregateException
                    // if the task was cancelled before it started. That exception is caught here.
                    progBarTask.Wait();
                }
                catch (AggregateException)
                {
                }
                finally
                {
                    cts.Dispose();
                }
                // The bar is reset only after the task has ended, so the background loop cannot
                // write a later value over this 0.
                ProgBarVal = 0;
                SubmitButtonVis = true;
                SNMPUpdateInProgress = false;


            }
            // The flag is stored before RaiseCanExecuteChanged is called, so the command reads the
            // new value when it queries SubmitButtonCanExecute again.
            snmpSubmitButtonCanExecute = b;
            SNMPUpdateButton.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// These three fields hold the progress run between the false and true calls of
        /// RaiseSubmitButtonCanExecute.
        /// </summary>
        CancellationTokenSource cts;

        Task progBarTask;

        CancellationToken ct;



        /// <summary>
        /// Runs when the submit command fires. It validates the active fields and either logs one
        /// error or pushes the settings to all checked devices. For SNMPv3, obj must be an object
        /// array whose first two items are the authentication and encryption password boxes.
        /// </summary>
        public async void SubmitButtonExecute(object obj)
        {
            // Only devices whose IsChecked flag is true are updated. With none checked, the method
            // logs a prompt and does nothing more.
            List<Device> selectedDevices = vmd.DeviceList.ToList().Where(i => i.IsChecked).ToList();
            if (selectedDevices.Count() > 0)
            {
                bool validate = true;
                bool isHostnameError = false;
                bool isHostname = false;
                string errorFieldName = "";
                bool includeRangeMessage = false;
                int min = 0;
                int max = 0;
                if (Snmpv1IsChecked)
                {
                    // Each check runs only while validate is still true. The first field that
                    // fails leaves its name in errorFieldName and its limits in min and max, and
                    // the log message is built from those.
                    if (validate) validate = FieldValidation.TextInput(CommString, SNMP_STRING_MINLEN, ref min, SNMP_STRING_MAXLEN, ref max, "SNMP Server Community String", ref errorFieldName, false, false);
                }
                else
                {
                    // The list is rebuilt on every v3 submit, so SetSNMP reads the boxes passed in
                    // with this click, not boxes from an earlier one.
                    passwordBoxes = new List<PasswordBox>();
                    foreach(var x in obj as object[])
                    {
                        passwordBoxes.Add(x as PasswordBox);
                    }
                    if (validate) validate = FieldValidation.TextInput(Context, SNMP_STRING_MINLEN, ref min, SNMP_STRING_MAXLEN, ref max, "Context", ref errorFieldName, false, false);
                    if (validate) validate = FieldValidation.TextInput(Username, SNMP_STRING_MINLEN, ref min, SNMP_STRING_MAXLEN, ref max, "Username", ref errorFieldName, false, false);
                    // The password is checked only when an authentication method other than None
                    // is chosen. It needs 8 to 64 characters, not 4 to 64.
                    if (validate && AuthNoneIsChecked == false) validate = FieldValidation.TextInput(passwordBoxes[0].Password, SNMP_PASSWORD_MINLEN, ref min, SNMP_STRING_MAXLEN, ref max, "Authentication Password", ref errorFieldName, false, false);
                    // The key is checked only when an encryption option other than None is
                    // checked. Because of the validate guard, it is checked only if every earlier
                    // field passed.
                    if (validate && EncNoneIsChecked == false) validate = FieldValidation.TextInput(passwordBoxes[1].Password, SNMP_PASSWORD_MINLEN, ref min, SNMP_STRING_MAXLEN, ref max, "Encryption Key", ref errorFieldName, false, false);
                }
                if (TrapsEnabledIsChecked)
                {
                    if (validate)
                    {
                        // HostnameInput uses out parameters, so it overwrites min, max and
                        // errorFieldName instead of adding to them. isHostname is set as soon as
                        // the primary host is checked.
                        validate = FieldValidation.HostnameInput(TrapPrimaryHost, SNMP_STRING_MINLEN, out min, SNMP_STRING_MAXLEN, out max, "Primary Host", out errorFieldName, true, true);
                        isHostname = true;
                    }
                    if (validate)
                    {
                        validate = FieldValidation.HostnameInput(TrapSecondaryHost, SNMP_STRING_MINLEN, out min, SNMP_STRING_MAXLEN, out max, "Secondary Host", out errorFieldName, true, true);
                        // Setting both flags marks the secondary host as the field that failed. A
                        // failure of the primary host leaves isHostname true and isHostnameError
                        // false.
                        if (validate == false) { isHostnameError = true; isHostname = true; }
                    }
                    // Clearing isHostname here means a later failure of the community string or
                    // heartbeat gets the general message, not a hostname message.
                    if (validate) { isHostname = false; validate = FieldValidation.TextInput(TrapCommunityString, SNMP_STRING_MINLEN, ref min, SNMP_STRING_MAXLEN, ref max, "SNMP Traps Community String", ref errorFieldName, false, false); }
                    if (validate)
                    {
                        // The value is copied into temp because IntTextInput takes it by ref and
                        // may rewrite it. The result is then written back through the property, so
                        // the box shows the checked text. The limits it returns in min and max
                        // feed the heartbeat message.
                        string temp = TrapHeartbeatFrequency; validate = FieldValidation.IntTextInput(ref temp, TRAP_HEARTBEAT_MINVAL, ref min, TRAP_HEARTBEAT_MAXVAL, ref max, "", ref errorFieldName, false); TrapHeartbeatFrequency = temp;
                        if (validate == false) { includeRangeMessage = true; }
                    }

                }


                // Only one message is logged per submit. The flags choose its wording, checked in
                // this order: heartbeat range, secondary host, primary host, then any other text
                // field.
                if (validate == false)
                {

                    if (includeRangeMessage == true)
                    {
                        vmd.Log.Insert(0, new LogEntry("Heartbeat must be between " + min.ToString() + " and " + max.ToString(), "Red"));
                    }
                    else if (isHostname & isHostnameError)
                    {
                        // This wording adds an "Empty" option and is used only when the secondary
                        // host fails. A primary host failure gets the two-condition wording below.
                        vmd.Log.Insert(0, new LogEntry(errorFieldName + " must be (1)Between " + min.ToString() + " and " + max.ToString() + " characters (2)Only contain alphanumeric and -. (3)Empty", "Red"));
                    }
                    else if (isHostname)
                    {
                        vmd.Log.Insert(0, new LogEntry(errorFieldName + " must be (1)Between " + min.ToString() + " and " + max.ToString() + " characters (2)Only contain alphanumeric and -. ", "Red"));

                    }
                    else
                    {
                        // Used for every failure of TextInput: community strings, context,
                        // username, password and key. errorFieldName, min and max come from
                        // whichever check failed.
                        vmd.Log.Insert(0, new LogEntry(errorFieldName + " must be (1)Between " + min.ToString() + " and " + max.ToString() + " characters (2)Only contain alphanumeric and !#$%&-.@_", "Red"));
                    }


                }
                else
                {
                    // The button is locked and the progress bar started before the network work
                    // begins, and the lock is lifted once SetSNMP finishes.
                    RaiseSubmitButtonCanExecute(false);
                    // The count chooses the singular or plural word. One device logs "1 PDU" and
                    // three log "3 PDUs".
                    if (selectedDevices.Count() == 1)
                    {
                        vmd.Log.Insert(0, new LogEntry("Updating SNMP settings on " + selectedDevices.Count().ToString() + " PDU", "Black"));
                    }
                    else if (selectedDevices.Count() > 1)
                    {
                        vmd.Log.Insert(0, new LogEntry("Updating SNMP settings on " + selectedDevices.Count().ToString() + " PDUs", "Black"));
                    }
                    await SetSNMP(selectedDevices);
                    RaiseSubmitButtonCanExecute(true);
                }

            }
            else
            {
                vmd.Log.Insert(0, new LogEntry("Select a device to update", "Red"));
            }

        }

        /// <summary>
        /// Builds one form body from the current field values, posts it to /snmp.cgi on every
        /// selected device at once, and logs one result line per device. A post whose status text
        /// contains "Success" is confirmed by downloading a check page and comparing it with the
        /// string that was sent.
        /// </summary>
        private async Task SetSNMP(List<Device> selectedDevices)
        {
            // The credentials are sent to the controller as ASCII bytes of "username:password",
            // built once and used for both the post and the check request on every device.
            var asciicreds = Encoding.ASCII.GetBytes(vmd.Creds.Username + ":" + vmd.Creds.Passwordbox.Password);
            string verifyCommStr;
            // The check page is compared with the community string for v1 and with the context for
            // v3, the same value sent as "s2" below.
            if (Snmpv1IsChecked == true)
            {
                verifyCommStr = CommString;
            }
            else
            {
                verifyCommStr = Context;
            }
            var values = new List<KeyValuePair<string, string>>();
            // The order of fields follows the order of these Add calls: version, the SNMP fields,
            // the "commit" marker, then the trap fields.
            values.Add(new KeyValuePair<string, string>("s1ab", SnmpVersion.ToString()));
            if (Snmpv1IsChecked == true)
            {
                values.Add(new KeyValuePair<string, string>("s2", CommString));
                
            }
            else
            {
                values.Add(new KeyValuePair<string, string>("s2", Context));
                values.Add(new KeyValuePair<string, string>("s1d", Username));
                // Authentication fields are added only when an authentication method is chosen. If
                // neither MD5 nor SHA is checked, no "s1e" field is added, but the password still
                // is.
                if (AuthNoneIsChecked == false)
                {
                    if (AuthMD5IsChecked == true)
                    {
                        values.Add(new KeyValuePair<string, string>("s1e", "1"));
                    }else if (AuthSHAIsChecked == true)
                    {
                        values.Add(new KeyValuePair<string, string>("s1e", "2"));
                    }
                    // Reads the boxes captured in SubmitButtonExecute, which must have run on the
                    // v3 path first. The v1 branch never reads passwordBoxes.
                    values.Add(new KeyValuePair<string, string>("s1f", passwordBoxes[0].Password));
                    if (EncNoneIsChecked == false)
                    {
                        
                        if (EncDESIsChecked == true)
                        {
                            values.Add(new KeyValuePair<string, string>("s1g", "1"));
                        }
                        else if (EncAESIsChecked == true)
                        {
                            values.Add(new KeyValuePair<string, string>("s1g", "2"));
                        }
                        values.Add(new KeyValuePair<string, string>("s1h", passwordBoxes[1].Password));
                    }
                }
            }
            // The "commit" field comes after all SNMP version fields and before every trap field.
            values.Add(new KeyValuePair<string, string>("s3", "commit"));


            // When traps are disabled, only "st1" = "0" and "st8" = "1" are sent, and the host,
            // version, community and heartbeat values are left out.
            if (TrapsDisabledIsChecked == true)
            {
                values.Add(new KeyValuePair<string, string>("st1", "0"));
                values.Add(new KeyValuePair<string, string>("st8", "1"));
            }
            else
            {
                values.Add(new KeyValuePair<string, string>("st1", "1"));
                values.Add(new KeyValuePair<string, string>("st21", TrapPrimaryHost));
                values.Add(new KeyValuePair<string, string>("st22", TrapSecondaryHost));
                // The trap version is sent as "1" for v1 and "2" otherwise.
                values.Add(new KeyValuePair<string, string>("st3", (TrapV1IsChecked ? "1" : "2")));
                values.Add(new KeyValuePair<string, string>("st4", TrapCommunityString));
                values.Add(new KeyValuePair<string, string>("st5", TrapHeartbeatFrequency));
                values.Add(new KeyValuePair<string, string>("st8", "1"));
            }


            // A single content object is created here and passed to every device's Post call.
            var postData = new FormUrlEncodedContent(values);

            List<Task<string[]>> updateSettingTasks = new List<Task<string[]>>();

            // All posts start before any reply is awaited, so the devices are updated in parallel
            // and not one after another.
            foreach (var device in selectedDevices)
            {
                updateSettingTasks.Add(vmd.httpController.Post(asciicreds, device.IpAddress, "/snmp.cgi", postData));
            }

            // Results are handled in the order the posts finish, not the order of the list. Each
            // finished task is removed so WhenAny does not return it again. For example, if
            // devices finish in the order B, A, C, the log shows C's line above A's line above
            // B's.
            while (updateSettingTasks.Count > 0)
            {
                Task<string[]> firstReceivedTask = await Task.WhenAny(updateSettingTasks);
                updateSettingTasks.Remove(firstReceivedTask);

                // The task has already finished, so awaiting it returns its result at once.
                // Element 0 is used as the device IP and element 1 as the status text.
                string[] ipAndStatus = await firstReceivedTask;

                if (ipAndStatus[1].Contains("Success"))
                {
                    // The check request goes to the IP reported back by the post, and its result
                    // is tested in order: any "Error" in the text means the check failed, an exact
                    // ordinal match means success, and anything else is a mismatch.
                    string snmpCommStringCheck = await vmd.httpController.DownloadCheckPage(asciicreds, ipAndStatus[0], CheckPostType.CommString);
                    if (snmpCommStringCheck.Contains("Error"))
                    {
                        vmd.Log.Insert(0, new LogEntry("Failed to check SNMP settings on EWS with IP : " + ipAndStatus[0], "Red"));
                    }
                    else if (string.Equals(snmpCommStringCheck, verifyCommStr))
                    {
                        vmd.Log.Insert(0, new LogEntry("Successfully updated SNMP Settings on EWS at IP : " + ipAndStatus[0], "Green"));
                    }
                    else
                    {
                        vmd.Log.Insert(0, new LogEntry("Failed to match SNMP settings on EWS with IP : " + ipAndStatus[0], "Red"));
                    }

                }
                else
                {
                    // On a failed post, the status text returned by the controller is logged
                    // unchanged, in red.
                    vmd.Log.Insert(0, new LogEntry(ipAndStatus[1], "Red"));
                }

            }

        }
        #endregion
    }
}
