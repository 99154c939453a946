/*
 * Converts sensor indices into display names, and expands user-entered IPv4 ranges and
 * comma-separated lists into lists of address strings. Range expansion turns both ends into 32-bit
 * numbers with the first octet most significant, walks from the smaller to the larger, and drops
 * any address whose last octet is 0 or 255. Unparsable or non-IPv4 ends yield an empty list rather
 * than an exception.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace IPDU_Config_Tool
{
    #region Helpers
    public static class Helpers
    {
        /// <summary>
        /// Translates the sensor index to a name
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public static string GetVCTTSensorNameFromIndex(int index)
        {
            switch (index)
            {
                case 0:
                    return "Voltage";
                case 1:
                    return "Current";
                case 2:
                    return "Busbar";
                case 3:
                    return "Core";
                default:
                    return "Invalid Index";
            }
        }

        /// <summary>
        /// Translates the sensor index to a name
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public static string GetTHSensorNameFromIndex(int index)
        {
            // Sensors order: Sensor1Temp, Sensor1Humidity, Sensor2Temp, Sensor2Humidity, Sensor3Temp, Sensor3Humidity, ..., Sensor12Temp, Sensor12Humidity
            if (index % 2 == 0)
            {
                // Even indices are temperatures and odd ones are humidities of the same sensor.
                // Index 4 gives "Temp3", and index 5 gives "Humidity3" because 5 / 2 is 2 in
                // integer division.
                return "Temp" + ((index / 2) + 1);
            }
            else
            {
                return "Humidity" + ((index / 2) + 1);
            }
        }

        public static List<string> GetIPAddressesInRange(string startip, string endip)
        {
            List<string> output = new List<string>();

            if (!IPAddress.TryParse(startip, out IPAddress startAddress) ||
                startAddress.AddressFamily != AddressFamily.InterNetwork)
            {
                return output;
            }

            if (!IPAddress.TryParse(endip, out IPAddress endAddress) ||
                endAddress.AddressFamily != AddressFamily.InterNetwork)
            {
                return output;
            }

            uint start = IpToUint(startAddress);
            uint end = IpToUint(endAddress);
            uint min = Math.Min(start, end);
            uint max = Math.Max(start, end);

            for (uint currentip = min; currentip <= max; currentip++)
            {
                if (!IsReservedHostAddress(currentip))
                {
                    output.Add(UintToIp(currentip));
                }

                // prevent infinite loop
                if (output.Count > 1000000 || currentip == uint.MaxValue || currentip >= max)
                {
                    // The currentip >= max test ends the loop before currentip++ could wrap past
                    // uint.MaxValue back to 0. The list is also cut off once it holds more than
                    // 1,000,000 addresses.
                    break;
                }
            }

            return output;
        }

        private static bool IsReservedHostAddress(uint ipUint)
        {
            uint lastOctet = ipUint % 256;
            return lastOctet == 0 || lastOctet == 255;
        }

        private static uint IpToUint(IPAddress ipAddress)
        {
            byte[] bytes = ipAddress.GetAddressBytes();
            Array.Reverse(bytes);
            return BitConverter.ToUInt32(bytes, 0);
        }

        private static string UintToIp(uint ipUint)
        {
            byte[] bytes = BitConverter.GetBytes(ipUint);
            Array.Reverse(bytes);
            return new IPAddress(bytes).ToString();
        }

        public static List<string> GetIPAddressesInCSV(string csv)
        {
            var addresses = new List<string>();

            if (string.IsNullOrWhiteSpace(csv))
            {
                return addresses;
            }

            var values = csv.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var value in values)
            {
                var candidate = value.Trim();
                if (candidate.Length == 0)
                {
                    continue;
                }

                if (!IPAddress.TryParse(candidate, out var ip) ||
                    ip.AddressFamily != AddressFamily.InterNetwork)
                {
                    continue;
                }

                var normalized = ip.ToString();
                if (seen.Contains(normalized))
                {
                    continue;
                }

                seen.Add(normalized);
                addresses.Add(normalized);
            }

            return addresses;
        }
    }
    #endregion
}
