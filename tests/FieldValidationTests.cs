/*
 * Pins down FieldValidation's checks on form input through xUnit cases. Each case passes a text
 * with its bounds, a field name and flags, then compares the returned bool. Where a check takes
 * ref or out parameters, the case also checks what is written back, such as the bounds, the field
 * name or the reformatted value. Only the float case changes shared state: it sets the thread's
 * culture before parsing.
 */
using System.Globalization;
using Xunit;

namespace IPDU_Config_Tool.Tests
{
    public class FieldValidationTests
    {
        /// <summary>
        /// Against min 4 and max 16, the first case passes with a space and symbols. The second and
        /// third fail on '*', '+' or an apostrophe, and the last two fail on length, at 3 and 17
        /// characters.
        /// </summary>
        [Theory]
        [InlineData("A-1 #!$%&.@_", true)]
        [InlineData("a*b+c", false)]
        [InlineData("it's", false)]
        [InlineData("abc", false)]
        [InlineData("abcdefghijklmnopq", false)]
        public void TextInputAllowsOnlyListedCharactersWithinLength(string text, bool valid)
        {
            string field = "";
            int min = 0, max = 0;

            // Both overloads must give the same answer. The ref one also writes the bounds back,
            // and after the calls the field holds the name passed in, whether the text passed or
            // not.
            Assert.Equal(valid, FieldValidation.TextInput(text, 4, 16, "Name", ref field, false, true));
            Assert.Equal(valid, FieldValidation.TextInput(text, 4, ref min, 16, ref max, "Name", ref field, false, true));
            Assert.Equal("Name", field);
            Assert.Equal((4, 16), (min, max));
        }

        [Fact]
        public void TextInputSpacesAndEmptyOnlyWhereAllowed()
        {
            string field = "";

            // With the last flag false a space fails even within length, while the theory above,
            // with it true, accepts one. With the other flag true an empty text passes although
            // min is 4, but null fails.
            Assert.False(FieldValidation.TextInput("my name", 0, 16, "Name", ref field, true, false));
            Assert.True(FieldValidation.TextInput("", 4, 16, "Name", ref field, true, false));
            Assert.False(FieldValidation.TextInput(null, 4, 16, "Name", ref field, false, false));
        }

        [Fact]
        public void HostnameInputAllowsLettersDigitsHyphensAndDotsWhereAllowed()
        {
            Assert.True(FieldValidation.HostnameInput("PDU-1", 1, out _, 16, out _, "Hostname", out _, false, false));
            Assert.False(FieldValidation.HostnameInput("PDU_1", 1, out _, 16, out _, "Hostname", out _, false, false));
            // A dot fails here, and the next line shows it passing once the first flag after the
            // field is true.
            Assert.False(FieldValidation.HostnameInput("pdu.example", 1, out _, 16, out _, "Hostname", out _, false, false));
            Assert.True(FieldValidation.HostnameInput("pdu.example", 1, out _, 16, out _, "Hostname", out _, true, false));
            // At 16 characters against a max of 15 the check fails, yet it still fills in the
            // bounds and the field name.
            Assert.False(FieldValidation.HostnameInput("PDU-123456789012", 1, out int min, 15, out int max, "Hostname", out string field, false, false));
            Assert.Equal((1, 15, "Hostname"), (min, max, field));
        }

        [Theory]
        [InlineData("10.1.2.3", false, true)]
        [InlineData("00.1.2.3", false, false)]
        [InlineData("10.1.2.000", false, false)]
        [InlineData("10.0.0.1", false, true)]
        [InlineData("10.255.2.3", false, false)]
        [InlineData("256.1.2.3", false, false)]
        [InlineData("10.1.2", false, false)]
        [InlineData("0.0.0.0", false, false)]
        [InlineData("0.0.0.0", true, true)]
        public void IPAddNeedsFourOctetsWithNoZeroEndsAndNo255(string ip, bool allowEmpty, bool valid)
        {
            Assert.Equal(valid, FieldValidation.IPAdd(ip, allowEmpty));
        }

        [Theory]
        [InlineData("255.255.255.0", true)]
        [InlineData("255.255.255.252", true)]
        [InlineData("255.255.255.255", false)]
        [InlineData("255.0.255.0", false)]
        public void SubnetMaskMustBeContiguous(string mask, bool valid)
        {
            Assert.Equal(valid, FieldValidation.SubnetMask(mask));
        }

        [Fact]
        public void IPRangeNeedsBothEndsValid()
        {
            // One malformed end alone makes the range fail.
            Assert.True(FieldValidation.IPRange("10.0.0.1", "10.0.1.254"));
            Assert.False(FieldValidation.IPRange("10.0.0.1", "10..1."));
        }

        /// <summary>
        /// A space after a comma is tolerated, but an empty entry, a hostname entry or an empty
        /// list fails.
        /// </summary>
        [Theory]
        [InlineData("10.0.0.1, 10.0.0.2", true)]
        [InlineData("10.0.0.1,,10.0.0.2", false)]
        [InlineData("10.0.0.1,pdu", false)]
        [InlineData("", false)]
        public void IPCSVStringNeedsEveryEntryValid(string csv, bool valid)
        {
            Assert.Equal(valid, FieldValidation.IPCSVString(csv));
        }

        [Theory]
        [InlineData("pool.ntp.org", true)]
        [InlineData("10.0.0.5", true)]
        [InlineData("10.0.0.0", false)]
        [InlineData(" pool.ntp.org", false)]
        [InlineData("time_server", false)]
        [InlineData("", true)]
        public void ServerNameOrIPChecksDigitsAsAnAddressAndTheRestAsAHostname(string server, bool valid)
        {
            Assert.Equal(valid, FieldValidation.ServerNameOrIP(server, 1, out _, 64, out _, "Primary", out string field, true, true));
            Assert.Equal("Primary", field);
        }

        [Fact]
        public void FloatTextInputKeepsValuesInRangeInParsedForm()
        {
            // Parsing follows the current culture, so this makes '.' the decimal separator for the
            // rest of this thread. Without it, '12.50' could be misread under a culture that uses
            // a comma.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            string field = "";
            float min = 0, max = 0;
            string value = "12.50";

            // An accepted value is written back in parsed form: 12.50 becomes 12.5.
            Assert.True(FieldValidation.FloatTextInput(ref value, 0, ref min, 400, ref max, "Low", ref field, true));
            Assert.Equal("12.5", value);
            value = "-20";
            // The lower bound itself passes, so -20 is inside the range.
            Assert.True(FieldValidation.FloatTextInput(ref value, -20, ref min, 200, ref max, "Low", ref field, true));
            value = "400.5";
            // 400.5 is over the max of 400, so it fails and the text stays as typed, while the
            // bounds and field name are still written.
            Assert.False(FieldValidation.FloatTextInput(ref value, 0, ref min, 400, ref max, "High", ref field, true));
            Assert.Equal((0f, 400f, "High", "400.5"), (min, max, field, value));
            value = "abc";
            Assert.False(FieldValidation.FloatTextInput(ref value, 0, ref min, 400, ref max, "High", ref field, true));
            value = "";
            // With the last flag false an empty text fails.
            Assert.False(FieldValidation.FloatTextInput(ref value, 0, ref min, 400, ref max, "High", ref field, false));
        }

        [Fact]
        public void IntTextInputKeepsWholeNumbersInRangeWithoutLeadingZeros()
        {
            string field = "";
            int min = 0, max = 0;
            string value = "007";

            // 007 passes and is rewritten as 7.
            Assert.True(FieldValidation.IntTextInput(ref value, 0, ref min, 32767, ref max, "Heartbeat", ref field, false));
            Assert.Equal("7", value);
            // 32768 is one over the max and fails, and the bounds come back as given. A decimal
            // such as 1.5 fails too.
            value = "32768";
            Assert.False(FieldValidation.IntTextInput(ref value, 0, ref min, 32767, ref max, "Heartbeat", ref field, false));
            Assert.Equal((0, 32767), (min, max));
            value = "1.5";
            Assert.False(FieldValidation.IntTextInput(ref value, 0, ref min, 32767, ref max, "Heartbeat", ref field, false));
        }
    }
}
