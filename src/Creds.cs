using System;
using System.Windows.Controls;

namespace IPDU_Config_Tool
{
    #region Credentials    
    /// <summary>
    /// The finalized credentials used to interface with the network equipment.
    /// </summary>
    public class Creds : BaseViewModel
    {
        // Store a reference to the password box so that the password can be read directly from it.

        // Store the username as the user enters it. We can't reference a property of the textbox because masked text doesn't have a text to reference.
        private string _username;
        /// <summary>
        /// Holding the control itself means the password is read from the box when it is needed
        /// rather than copied into a string here.
        /// </summary>
        private PasswordBox _passwordbox;

        public string Username
        {
            get => _username;
            set
            {
                if (!string.Equals(_username, value, StringComparison.Ordinal))
                {
                    _username = value;
                    OnPropertyChanged(nameof(Username));
                }
            }
        }

        public PasswordBox Passwordbox
        {
            get => _passwordbox;
            set
            {
                if (!Equals(_passwordbox, value))
                {
                    _passwordbox = value;
                    OnPropertyChanged(nameof(Passwordbox));
                }
            }
        }

        /// <summary>
        /// Assigning through the properties raises change notifications even during construction.
        /// </summary>
        public Creds(string username, PasswordBox passwordbox)
        {
            Username = username;
            Passwordbox = passwordbox;
        }
    }
    #endregion
}
