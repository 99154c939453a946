/*
 * Drives the submit commands of the alarms, external alarms, network and firmware panels into
 * their validation failures. Each case asserts the red message written to Log[0]. Every panel
 * shares one VMDependencies built with null and filled by hand. xUnit creates a fresh instance for
 * each test, so every test starts with an empty device list.
 */
using Xunit;

namespace IPDU_Config_Tool.Tests
{
    /// <summary>
    /// The panels' submit commands on the paths that stop before anything is posted.
    /// </summary>
    public class ViewModelTests
    {
        private readonly VMDependencies vmd = new VMDependencies(null);

        /// <summary>
        /// Builds the hostname and serial from the address so each added device is distinct;
        /// isChecked decides whether it counts as selected.
        /// </summary>
        private void AddDevice(string ip, bool isChecked)
        {
            vmd.DeviceList.Add(new Device("PDU-" + ip, ip, "1.2.3", true, 12, "IPDU-16", "SN" + ip, isChecked, false));
        }

        /// <summary>
        /// Log[0] is read as the newest entry. Its text ends with " : " and the message, and
        /// validation failures are coloured Red.
        /// </summary>
        private void AssertLogged(string text)
        {
            Assert.EndsWith(" : " + text, vmd.Log[0].LogText);
            Assert.Equal("Red", vmd.Log[0].LogColor);
        }

        [Fact]
        public void AlarmsNeedACheckedDevice()
        {
            // A device exists but is unchecked, which must fail the same way as having no device.
            AddDevice("10.0.0.1", false);

            new AlarmsViewModel(vmd).SubmitButtonExecute(null);

            AssertLogged("Select a device to update");
        }

        [Fact]
        public void AlarmsRejectValuesOutOfEachSlotsRange()
        {
            AddDevice("10.0.0.1", true);
            var alarms = new AlarmsViewModel(vmd);

            // The message numbers slots from one, so index 3 is slot 4; 401 is one past the 0 to
            // 400 range.
            alarms.CbfLowA[3] = "401";
            alarms.SubmitButtonExecute(null);
            AssertLogged("Feed A Circuit Breaker / Fuse 4 Low Current must be (1)Between 0 and 400 or (2)Empty");

            // Emptying the value makes it valid again, so the next failure is the busbar
            // temperature, where 250 exceeds its -20 to 200 limit.
            alarms.CbfLowA[3] = "";
            alarms.VctHighB[2] = "250";
            alarms.SubmitButtonExecute(null);
            AssertLogged("Feed B Busbar Temp High must be (1)Between -20 and 200 or (2)Empty");
            // A rejected submit leaves the button visible and no update flagged as running.
            Assert.True(alarms.SubmitButtonVis);
            Assert.False(alarms.AlarmUpdateInProgress);
        }

        [Fact]
        public void AlarmsRejectBadDescriptions()
        {
            AddDevice("10.0.0.1", true);
            var alarms = new AlarmsViewModel(vmd);

            // The space and parentheses fall outside the allowed set.
            alarms.CbfDescB[0] = "Rack (left)";
            alarms.SubmitButtonExecute(null);

            AssertLogged("Feed B CB/FS 1 Desc must be (1)Less than 64 characters (2)Only contain alphanumeric and !#$%&-.@_ (3)Empty");
        }

        [Fact]
        public void ExtAlarmsNeedACheckedDevice()
        {
            // No device is added at all here, unlike AlarmsNeedACheckedDevice.
            new ExtAlarmsViewModel(vmd).SubmitButtonExecute(null);

            AssertLogged("Select a device to update");
        }

        [Fact]
        public void ExtAlarmsRejectValuesOutOfEachSensorsRange()
        {
            AddDevice("10.0.0.1", true);
            var extAlarms = new ExtAlarmsViewModel(vmd);

            // The expected message names ThsHigh[1] as Humidity1 High with a 0 to 100 range; the
            // -20 in ThsLow[0] is not the failure reported.
            extAlarms.ThsLow[0] = "-20";
            extAlarms.ThsHigh[1] = "101";
            extAlarms.SubmitButtonExecute(null);

            AssertLogged("Humidity1 High must be (1)Between 0 and 100 or (2)Empty");
            Assert.True(extAlarms.SubmitButtonVis);
            Assert.False(extAlarms.ExAlarmUpdateInProgress);
        }

        [Fact]
        public void ExtAlarmsRejectBadDescriptions()
        {
            AddDevice("10.0.0.1", true);
            var extAlarms = new ExtAlarmsViewModel(vmd);

            // Index 3 is reported as Humidity2, and the comma and spaces are outside the allowed
            // set.
            extAlarms.ThsDesc[3] = "Aisle 3, top";
            extAlarms.SubmitButtonExecute(null);
            AssertLogged("Humidity2 Desc must be (1)Less than 64 characters (2)Only contain alphanumeric and !#$%&-.@_ (3)Empty");

            // ThsDesc[3] stays invalid, yet the expected newest message names IN3 (index 2), so
            // the input description check reports ahead of it.
            extAlarms.InsDesc[2] = "Door*";
            extAlarms.SubmitButtonExecute(null);
            AssertLogged("IN3 Desc must be (1)Less than 64 characters (2)Only contain alphanumeric and !#$%&-.@_ (3)Empty");
        }

        [Fact]
        public void NetworkNeedsExactlyOneCheckedDevice()
        {
            AddDevice("10.0.0.1", true);
            AddDevice("10.0.0.2", true);

            // A valid hostname is not enough when two devices are checked.
            new NetworkViewModel(vmd) { Hostname = "PDU-9" }.SubmitButtonExecute(null);

            AssertLogged("Select a single device to update");
        }

        [Fact]
        public void NetworkRejectsABadHostnameAddressOrMask()
        {
            AddDevice("10.0.0.1", true);
            var network = new NetworkViewModel(vmd) { Hostname = "PDU_9", IP1 = "10", IP2 = "0", IP3 = "0", IP4 = "0" };

            network.SubmitButtonExecute(null);
            AssertLogged("Hostname must be (1)Between 1 and 16 characters (2)Only contain alphanumeric and -");

            network.Hostname = "PDU-9";
            network.SubmitButtonExecute(null);
            AssertLogged("Invalid IP address");

            // With the address valid, setting SM2 to 0 is enough to refuse the mask.
            network.IP4 = "5";
            network.SM2 = "0";
            network.SubmitButtonExecute(null);
            AssertLogged("Invalid subnet mask");
        }

        [Fact]
        public void FirmwareNeedsACheckedDevice()
        {
            var firmware = new FirmwareViewModel(vmd);

            firmware.FirmwareUpdateButtonExecute(null);

            // The firmware panel words its message "Selected", and its command stays executable
            // after the refusal.
            AssertLogged("Selected a device to update");
            Assert.True(firmware.FirmwareUpdateButton.CanExecute(null));
        }
    }
}
