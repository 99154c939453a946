/*
 * Drives HttpController over real HTTPS against a PDU server started in this process, and against
 * addresses where nothing or a silent listener waits. It checks how each method maps 200, 401,
 * refused connections and timeouts onto its result. xUnit builds a new instance per test and,
 * through IAsyncLifetime, starts a fresh PDU before each test and stops it after, so posted
 * alarms, community strings and uploads never carry over. Each test also has its own
 * HttpController, so a shortened timeout stays within its test.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using PduStandIn;
using Xunit;

namespace IPDU_Config_Tool.Tests
{
    /// <summary>
    /// HttpController against a stand-in PDU on 127.0.0.11; nothing answers on 127.0.0.13, and
    /// 127.0.0.14 takes connections without ever answering.
    /// </summary>
    public class HttpControllerTests : IAsyncLifetime
    {
        private const string Pdu = "127.0.0.11";
        /// <summary>
        /// Matches the account the PDU starts with, given as the user:password bytes that Send
        /// encodes.
        /// </summary>
        private static readonly byte[] Admin = Encoding.ASCII.GetBytes("admin:admin");
        private readonly HttpController httpController = new HttpController();
        private StandInPdu pdu;

        public async Task InitializeAsync()
        {
            // Number 1 makes it answer as PDU-1 with serial SN0001.
            pdu = await StandInPdu.StartAsync(Pdu, 1);
        }

        public Task DisposeAsync()
        {
            return pdu.StopAsync();
        }

        /// <summary>
        /// Takes alternating keys and values. With an odd count, Chunk(2) leaves the last key alone
        /// and kv[1] throws, so the count must be even.
        /// </summary>
        private static FormUrlEncodedContent Form(params string[] keysAndValues)
        {
            return new FormUrlEncodedContent(keysAndValues.Chunk(2).Select(kv => new KeyValuePair<string, string>(kv[0], kv[1])));
        }

        [Fact]
        public async Task PostIsAcceptedOnlyWithTheRightLogin()
        {
            FormUrlEncodedContent form = Form("a0start", "1", "ada", "Feed A", "a0commit", "1");

            Assert.Equal(new[] { Pdu, "Success" }, await httpController.Post(Admin, Pdu, "/alarms.cgi", form));
            // The check page echoes each posted field as a key=value line, so the form-encoded
            // space comes back decoded.
            Assert.Contains("ada=Feed A", await httpController.DownloadCheckPage(Admin, Pdu, CheckPostType.AlarmUpdateStatus));

            byte[] wrong = Encoding.ASCII.GetBytes("admin:wrong");
            // A wrong password gets a 401, which Post and DownloadCheckPage each turn into their
            // own text.
            Assert.Equal("Incorrect username or password received by the EWS at IP : " + Pdu, (await httpController.Post(wrong, Pdu, "/alarms.cgi", form))[1]);
            Assert.Equal("Error - Incorrect username or password", await httpController.DownloadCheckPage(wrong, Pdu, CheckPostType.AlarmUpdateStatus));
        }

        [Fact]
        public async Task CommStringCheckReturnsThePostedCommunity()
        {
            // The PDU keeps only the s2 field, as its community; the other fields are sent but not
            // stored.
            await httpController.Post(Admin, Pdu, "/snmp.cgi", Form("s1ab", "1", "s2", "private", "s3", "commit", "st1", "0", "st8", "1"));

            Assert.Equal("private", await httpController.DownloadCheckPage(Admin, Pdu, CheckPostType.CommString));
        }

        [Fact]
        public async Task UploadedFirmwareIsInstalledAndReported()
        {
            // A fresh PDU has no firmware yet, so the check starts with Error.
            Assert.StartsWith("Error", await httpController.DownloadCheckPage(Admin, Pdu, CheckPostType.FirmwareUpdateStatus));
            // An image of seven chunks whose header gives version 2.5.7.
            byte[] image = new byte[40000];
            image[32516] = 2;
            image[32518] = 5;
            image[32520] = 7;
            // Splitting 40000 bytes into 6000-byte chunks gives six full chunks and a last one of
            // 4000. The version bytes fall in chunk 5, which holds bytes 30000 to 35999.
            byte[][] chunks = image.Chunk(6000).ToArray();
            for (int i = 0; i < chunks.Length; i++)
            {
                var chunk = new ByteArrayContent(chunks[i]);
                // Chunk 0's file name starts c0000_, which makes the PDU drop any earlier upload;
                // the rest follow as c0001_ and so on.
                chunk.Headers.Add("Content-Disposition", "form-data; name=\"\"; filename=\"c" + i.ToString("D4") + "_" + (i == 0 ? "0007" : "") + ".dat\"");
                chunk.Headers.ContentType = MediaTypeHeaderValue.Parse("application/octet-stream");
                var content = new MultipartFormDataContent("MyMadeUpBoundary-2320-332-567534") { chunk };

                // 0 means the chunk got a 200.
                Assert.Equal(0u, await httpController.HTTPPostFile(Admin, "https://" + Pdu + "/receiver.cgi", content));
            }

            // fa=0 installs the upload, which must reach at least 32522 bytes to hold the version.
            Assert.Equal("Success", (await httpController.Post(Admin, Pdu, "/firmware.cgi", Form("fa", "0")))[1]);
            Assert.Equal("Success - firmware 2.5.7", await httpController.DownloadCheckPage(Admin, Pdu, CheckPostType.FirmwareUpdateStatus));
            // The scan page needs no login and now reports the installed version.
            Assert.Equal("2.5.7", (await httpController.DownloadAPIPage("https://" + Pdu + "/apiscan.cgi")).FwVersion);
        }

        [Fact]
        public async Task NoPduAtTheAddress()
        {
            // Nothing listens here, so the connection is refused. Each method gives its
            // unable-to-connect result: null, a text, or 1.
            const string empty = "127.0.0.13";

            Assert.Null(await httpController.DownloadAPIPage("https://" + empty + "/apiscan.cgi"));
            Assert.Equal(new[] { empty, "Unable to connect to the EWS at IP : " + empty }, await httpController.Post(Admin, empty, "/alarms.cgi", Form("a0start", "1")));
            Assert.Equal("Error - Unable to connect", await httpController.DownloadCheckPage(Admin, empty, CheckPostType.AlarmUpdateStatus));
            Assert.Equal(1u, await httpController.HTTPPostFile(Admin, "https://" + empty + "/receiver.cgi", new MultipartFormDataContent()));
        }

        [Fact]
        public async Task RequestsGiveUpAfterTheTimeout()
        {
            const string silent = "127.0.0.14";
            // It accepts TCP connections but never answers, so no TLS handshake completes and each
            // request waits until its timeout cancels it.
            var listener = new TcpListener(IPAddress.Parse(silent), 443);
            listener.Start();
            try
            {
                // One second per request keeps the four calls short. The cancellation then gives
                // the reply-not-received text, the Error text, 3, and null.
                httpController.SetHTTPClientTimeout(1);

                Assert.Equal("Reply not received by the EWS at IP : " + silent, (await httpController.Post(Admin, silent, "/alarms.cgi", Form("a0start", "1")))[1]);
                Assert.Equal("Error - Reply not received", await httpController.DownloadCheckPage(Admin, silent, CheckPostType.FirmwareUpdateStatus));
                Assert.Equal(3u, await httpController.HTTPPostFile(Admin, "https://" + silent + "/receiver.cgi", new MultipartFormDataContent()));
                Assert.Null(await httpController.DownloadAPIPage("https://" + silent + "/apiscan.cgi"));
            }
            finally
            {
                // Runs even when an assertion fails, so port 443 on this address is freed.
                listener.Stop();
            }
        }
    }
}
