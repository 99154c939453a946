using System.Text.RegularExpressions;

namespace IPDU_Config_Tool
{
    /// <summary>
    /// A class that holds methods to validate the inputs that are entered into text boxes
    /// </summary>
    public static class FieldValidation
    {
        /// <summary>
        /// refFieldName is always set, even when validation fails, so the caller can name the
        /// failing field.
        /// </summary>
        public static bool TextInput(string strIn, int minLen, int maxLen, string fieldName, ref string refFieldName, bool allowNull, bool allowSpace)
        {
            refFieldName = fieldName;

            // String may be null on initialization, so return these as true so this does not appear as a validation error
            if (allowNull && (string.IsNullOrEmpty(strIn)))
            {
                return true;
            }

            // Check if string exists
            if (string.IsNullOrEmpty(strIn))
            {
                return false;
            }

            // Check if it's big enough
            if (strIn.Length < minLen)
            {
                return false;
            }

            // Check if it's small enough
            if (strIn.Length > maxLen)
            {
                return false;
            }

            // Check against whitelist
            Regex r;
            if (allowSpace)
            {
                r = new Regex(@"^[a-zA-Z0-9 !#$%&\-.@_]*$");
            }
            else
            {
                r = new Regex(@"^[a-zA-Z0-9!#$%&\-.@_]*$");
            }

            if (r.IsMatch(strIn))
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Same check as above, but also reports the length limits back to the caller.
        /// </summary>
        public static bool TextInput(string strIn, int minLen, ref int refMinLen, int maxLen, ref int refMaxLen, string fieldName, ref string refFieldName, bool allowNull, bool allowSpace)
        {
            refMinLen = minLen;
            refMaxLen = maxLen;
            refFieldName = fieldName;

            // String may be null on initialization, so return these as true so this does not appear as a validation error
            if (allowNull && (string.IsNullOrEmpty(strIn)))
            {
                return true;
            }

            // Check if string exists
            if (string.IsNullOrEmpty(strIn))
            {
                return false;
            }

            // Check if it's big enough
            if (strIn.Length < minLen)
            {
                return false;
            }

            // Check if it's small enough
            if (strIn.Length > maxLen)
            {
                return false;
            }

            // Check against whitelist
            Regex r;
            if (allowSpace)
            {
                r = new Regex(@"^[a-zA-Z0-9 !#$%&\-.@_]*$");
            }
            else
            {
                r = new Regex(@"^[a-zA-Z0-9!#$%&\-.@_]*$");
            }

            if (r.IsMatch(strIn))
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Only letters, digits and hyphens, plus dots when allowDot is set.
        /// </summary>
        public static bool HostnameInput(string strIn, int minLen, out int refMinLen, int maxLen, out int refMaxLen, string fieldName, out string refFieldName, bool allowDot, bool allowNull)
        {
            refMinLen = minLen;
            refMaxLen = maxLen;
            refFieldName = fieldName;

            // String may be null on initialization, so return these as true so this does not appear as a validation error
            if (allowNull && (string.IsNullOrEmpty(strIn)))
            {
                return true;
            }

            // Check if string exists
            if (string.IsNullOrEmpty(strIn))
            {
                return false;
            }

            // Check if it's big enough
            if (strIn.Length < minLen)
            {
                return false;
            }

            // Check if it's small enough
            if (strIn.Length > maxLen)
            {
                return false;
            }

            // Check against whitelist
            Regex r;
            if (allowDot)
            {
                r = new Regex(@"^[a-zA-Z0-9-.]*$");
            }
            else
            {
                r = new Regex(@"^[a-zA-Z0-9-]*$");
            }

            if (r.IsMatch(strIn))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A value that is accepted is written back in its parsed form, using the current culture's
        /// number format.
        /// </summary>
        public static bool FloatTextInput(ref string fltStrIn, float minVal, ref float refMinVal, float maxVal, ref float refMaxVal, string fieldName, ref string refFieldName, bool allowNull)
        {
            refMinVal = minVal;
            refMaxVal = maxVal;
            refFieldName = fieldName;

            if (allowNull && (string.IsNullOrEmpty(fltStrIn)))
            {
                return true;
            }

            // Check input
            if (float.TryParse(fltStrIn, out float temp))
            {
                if (temp >= minVal && temp <= maxVal)
                {
                    fltStrIn = temp.ToString();
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Leading zeros and signs are removed from an accepted value, e.g. "007" becomes "7".
        /// </summary>
        public static bool IntTextInput(ref string intStrIn, int minVal, ref int refMinVal, int maxVal, ref int refMaxVal, string fieldName, ref string refFieldName, bool allowNull)
        {
            refMinVal = minVal;
            refMaxVal = maxVal;
            refFieldName = fieldName;

            if (allowNull && (string.IsNullOrEmpty(intStrIn)))
            {
                return true;
            }

            // Check input
            if (int.TryParse(intStrIn, out int temp))
            {
                if (temp >= minVal && temp <= maxVal)
                {
                    intStrIn = temp.ToString();
                    return true;
                }
            }

            return false;
        }

        public static bool IPRange(string startip, string endip)
        {
            if (IPAdd(startip, false) && IPAdd(endip, false))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public static bool IPCSVString(string csv)
        {
            if (string.IsNullOrEmpty(csv))
            {
                return false;
            }

            var values = csv.Split(',');
            if (values.Length == 0)
            {
                return false;
            }

            foreach (var value in values)
            {
                var candidate = value.Trim();
                if (string.IsNullOrEmpty(candidate))
                {
                    return false;
                }

                if (!IPAdd(candidate, false))
                {
                    return false;
                }
            }

            return true;
        }

        public static bool IPAdd(string ipString, bool allowEmptyIP)
        {
            if (string.IsNullOrEmpty(ipString))
            {
                return false;
            }

            if (allowEmptyIP && ipString == "0.0.0.0")
            {
                return true;
            }

            // Each of the four octets must parse as a byte; the first and last may not be 0, and
            // none may be 255.
            string[] octets = ipString.Split('.');
            if (octets.Length != 4)
            {
                return false;
            }

            int octetIndex = 0;
            foreach (string octet in octets)
            {
                // Check for byte overflow from the octet
                if (!byte.TryParse(octet, out byte octetValue))
                {
                    return false;
                }
                // Address cannot be 0.*.*.* or *.*.*.0
                if (octetIndex == 0 || octetIndex == 3)
                {
                    if (octetValue == 0)
                    {
                        return false;
                    }
                }

                // No octet can be 255
                if (octetValue == 255)
                {
                    return false;
                }

                octetIndex++;
            }

            return true;
        }

        public static bool SubnetMask(string ipString)
        {
            if (string.IsNullOrEmpty(ipString))
            {
                return false;
            }

            // Do the string comparison
            foreach (string mask in Constants.ALL_MASKS)
            {
                if (mask == ipString)
                {
                    return true;
                }  
            }

            return false;
        }

        /// <summary>
        /// A value made only of digits and dots is checked as an IP address; anything else is
        /// checked as a hostname.
        /// </summary>
        public static bool ServerNameOrIP(string strIn, int minLen, out int refMinLen, int maxLen, out int refMaxLen, string fieldName, out string refFieldName, bool allowDot, bool allowNull)
        {
            refMinLen = minLen;
            refMaxLen = maxLen;
            refFieldName = fieldName;

            if (allowNull && (string.IsNullOrEmpty(strIn)))
            {
                return true;
            }

            if (string.IsNullOrEmpty(strIn))
            {
                return false;
            }

            var candidate = strIn.Trim();
            if (Regex.IsMatch(candidate, @"^[0-9\.]+$"))
            {
                return IPAdd(candidate, allowNull);
            }

            // The untrimmed string is passed here, so surrounding spaces fail the hostname
            // pattern.
            if (HostnameInput(strIn, minLen, out refMinLen, maxLen, out refMaxLen, fieldName, out refFieldName, allowDot, allowNull))
            {
                return true;
            }

            return false;
        }
    }
}
