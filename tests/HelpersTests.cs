/*
 * Checks Helpers' address-list expansion and sensor-name lookups on fixed inputs; the cases share
 * no state.
 */
using Xunit;

namespace IPDU_Config_Tool.Tests
{
    public class HelpersTests
    {
        [Fact]
        public void RangeRunsEitherWaySkippingNetworkAndBroadcastEnds()
        {
            string[] expected = { "10.0.0.254", "10.0.1.1", "10.0.1.2" };

            Assert.Equal(expected, Helpers.GetIPAddressesInRange("10.0.0.254", "10.0.1.2"));
            Assert.Equal(expected, Helpers.GetIPAddressesInRange("10.0.1.2", "10.0.0.254"));
            Assert.Equal(new[] { "10.0.0.9" }, Helpers.GetIPAddressesInRange("10.0.0.9", "10.0.0.9"));
        }

        [Fact]
        public void RangeWithAnInvalidEndIsEmpty()
        {
            // A non-numeric octet or an IPv6 end gives an empty list rather than an exception.
            Assert.Empty(Helpers.GetIPAddressesInRange("10.0.0.1", "10.0.0.x"));
            Assert.Empty(Helpers.GetIPAddressesInRange("::1", "10.0.0.5"));
        }

        [Fact]
        public void CsvKeepsValidAddressesOnceInOrder()
        {
            // Duplicates, empty entries, names and IPv6 addresses are dropped, and first-seen
            // order is kept.
            Assert.Equal(new[] { "10.0.0.2", "10.0.0.1" }, Helpers.GetIPAddressesInCSV("10.0.0.2, 10.0.0.1,,10.0.0.2, pdu, ::1"));
            Assert.Empty(Helpers.GetIPAddressesInCSV(" "));
        }

        [Fact]
        public void SensorNamesFollowTheirIndexes()
        {
            Assert.Equal("Busbar", Helpers.GetVCTTSensorNameFromIndex(2));
            Assert.Equal("Invalid Index", Helpers.GetVCTTSensorNameFromIndex(4));
            Assert.Equal("Temp1", Helpers.GetTHSensorNameFromIndex(0));
            Assert.Equal("Humidity3", Helpers.GetTHSensorNameFromIndex(5));
        }
    }
}
