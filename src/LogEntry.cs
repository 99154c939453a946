/*
 * Holds one log line for display. The constructor prefixes the message with the local time from
 * DateTime.Now, formatted by the current culture, and stores the color as a plain name string.
 * Both setters call OnPropertyChanged only when the value changes ordinally.
 */
using System;

namespace IPDU_Config_Tool
{
    #region LogEntry
    /// <summary>
    /// A log entry for display to the user
    /// </summary>
    public class LogEntry : BaseViewModel
    {
        private string _logText;
        private string _logColor;

        public string LogText
        {
            get => _logText;
            set
            {
                if (!string.Equals(_logText, value, StringComparison.Ordinal))
                {
                    _logText = value;
                    OnPropertyChanged(nameof(LogText));
                }
            }
        }

        public string LogColor
        {
            get => _logColor;
            set
            {
                if (!string.Equals(_logColor, value, StringComparison.Ordinal))
                {
                    _logColor = value;
                    OnPropertyChanged(nameof(LogColor));
                }
            }
        }

        public LogEntry(string logText, string logcolor)
        {
            // The timestamp is added only here. Assigning LogText later replaces the whole text,
            // prefix included.
            LogText = DateTime.Now.ToString() + " : " + logText;
            LogColor = logcolor;
        }
    }
    #endregion
}
