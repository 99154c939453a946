using System.Linq;
using System.Threading.Tasks;
using PduStandIn;
using Xunit;

namespace IPDU_Config_Tool.Tests
{
    /// <summary>
    /// The scan job: VMDependencies.ScanDevices over a range from Helpers, against stand-in PDUs
    /// on 127.0.0.2 and 127.0.0.3, with nothing on 127.0.0.4.
    /// </summary>
    public class ScanTests : IAsyncLifetime
    {
        /// <summary>
        /// Named for where it lands after sorting by hostname, not for its address.
        /// </summary>
        private StandInPdu second;
        private StandInPdu first;

        public async Task InitializeAsync()
        {
            // Numbered against address order, so the list must be sorted to come out right.
            second = await StandInPdu.StartAsync("127.0.0.2", 2);
            first = await StandInPdu.StartAsync("127.0.0.3", 1);
        }

        public async Task DisposeAsync()
        {
            await second.StopAsync();
            await first.StopAsync();
        }

        [Fact]
        public async Task RangeScanListsPdusSortedByHostnameAndRescanKeepsChecks()
        {
            var vmd = new VMDependencies(null);

            bool found = await vmd.ScanDevices(Helpers.GetIPAddressesInRange("127.0.0.2", "127.0.0.4"), true);

            Assert.True(found);
            Assert.Equal(new[] { "PDU-1", "PDU-2" }, vmd.DeviceList.Select(d => d.Hostname));
            // PDU-1 sits on the higher address, so this order proves the list is sorted by
            // hostname, not by address.
            Assert.Equal(new[] { "127.0.0.3", "127.0.0.2" }, vmd.DeviceList.Select(d => d.IpAddress));
            Assert.Equal("SN0002", vmd.DeviceList[1].Serial);
            Assert.EndsWith(" : Found 2 PDUs", vmd.Log[0].LogText);

            vmd.DeviceList[1].IsChecked = true;
            await vmd.ScanDevices(Helpers.GetIPAddressesInRange("127.0.0.2", "127.0.0.4"), true);

            Assert.Equal(2, vmd.DeviceList.Count);
            Assert.True(vmd.DeviceList.Single(d => d.IpAddress == "127.0.0.2").IsChecked);
            Assert.False(vmd.DeviceList.Single(d => d.IpAddress == "127.0.0.3").IsChecked);
        }
    }
}
