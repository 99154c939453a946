using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace IPDU_Config_Tool
{
    #region HttpController
    /// <summary>
    /// Talks HTTPS to the PDUs' web servers (EWS). One HttpClient serves every request; the PDUs'
    /// self-signed certificates are accepted.
    /// </summary>
    public class HttpController
    {
        private static readonly HttpClient client = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
        })
        {
            // Each request gets its own timeout instead, see SetHTTPClientTimeout.
            Timeout = Timeout.InfiniteTimeSpan
        };

        private int _timeoutSeconds = 30;

        /// <summary>
        /// Every request started afterwards gives up after this many seconds.
        /// </summary>
        public void SetHTTPClientTimeout(int seconds)
        {
            _timeoutSeconds = seconds;
        }

        /// <summary>
        /// Reads a PDU's /apiscan.cgi page (no login) into a Device whose IpAddress is the URL's
        /// host. Returns null when nothing answers or the reply is not the scan JSON.
        /// </summary>
        public async Task<Device> DownloadAPIPage(string url)
        {
            try
            {
                using HttpResponseMessage response = await Send(new HttpRequestMessage(HttpMethod.Get, url), null);
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    return null;
                }
                using JsonDocument json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                JsonElement root = json.RootElement;
                return new Device(root.GetProperty("hostname").GetString(), new Uri(url).Host, root.GetProperty("fwVersion").GetString(),
                    root.GetProperty("cbcEnabled").GetBoolean(), root.GetProperty("prots").GetUInt32(), root.GetProperty("model").GetString(),
                    root.GetProperty("serial").GetString(), false, false);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Posts the form to https://ip + page and returns [ip, status]: "Success" on 200, else a
        /// text that says what went wrong at that IP.
        /// </summary>
        public async Task<string[]> Post(byte[] creds, string ip, string page, FormUrlEncodedContent content)
        {
            // The same content object is posted to many PDUs at once, so each request sends its
            // own copy of the body.
            var body = new ByteArrayContent(await content.ReadAsByteArrayAsync());
            body.Headers.ContentType = content.Headers.ContentType;
            var request = new HttpRequestMessage(HttpMethod.Post, "https://" + ip + page) { Content = body };
            try
            {
                using HttpResponseMessage response = await Send(request, creds);
                switch (response.StatusCode)
                {
                    case HttpStatusCode.OK:
                        return new[] { ip, "Success" };
                    case HttpStatusCode.Unauthorized:
                        return new[] { ip, "Incorrect username or password received by the EWS at IP : " + ip };
                    default:
                        return new[] { ip, "Unknown error, device status : " + (int)response.StatusCode + " at IP : " + ip };
                }
            }
            catch (HttpRequestException)
            {
                return new[] { ip, "Unable to connect to the EWS at IP : " + ip };
            }
            catch (TaskCanceledException)
            {
                return new[] { ip, "Reply not received by the EWS at IP : " + ip };
            }
        }

        /// <summary>
        /// Reads /check.cgi?type=NAME: the page's text on 200, else a text starting "Error - ".
        /// </summary>
        public async Task<string> DownloadCheckPage(byte[] creds, string ip, CheckPostType type)
        {
            try
            {
                using HttpResponseMessage response = await Send(new HttpRequestMessage(HttpMethod.Get, "https://" + ip + "/check.cgi?type=" + type), creds);
                switch (response.StatusCode)
                {
                    case HttpStatusCode.OK:
                        return await response.Content.ReadAsStringAsync();
                    case HttpStatusCode.Unauthorized:
                        return "Error - Incorrect username or password";
                    default:
                        return "Error - device status " + (int)response.StatusCode;
                }
            }
            catch (HttpRequestException)
            {
                return "Error - Unable to connect";
            }
            catch (TaskCanceledException)
            {
                return "Error - Reply not received";
            }
        }

        /// <summary>
        /// Posts one multipart firmware chunk. Returns 0 on 200, 1 when unable to connect, 2 on a
        /// wrong login, 3 when no reply came in time, else the HTTP status code.
        /// </summary>
        public async Task<uint> HTTPPostFile(byte[] creds, string url, MultipartFormDataContent content)
        {
            try
            {
                using HttpResponseMessage response = await Send(new HttpRequestMessage(HttpMethod.Post, url) { Content = content }, creds);
                switch (response.StatusCode)
                {
                    case HttpStatusCode.OK:
                        return 0;
                    case HttpStatusCode.Unauthorized:
                        return 2;
                    default:
                        return (uint)response.StatusCode;
                }
            }
            catch (HttpRequestException)
            {
                return 1;
            }
            catch (TaskCanceledException)
            {
                return 3;
            }
        }

        /// <summary>
        /// Sends the request with HTTP Basic login from the "user:password" bytes (none when
        /// null), giving up after the timeout in force when it starts.
        /// </summary>
        private async Task<HttpResponseMessage> Send(HttpRequestMessage request, byte[] creds)
        {
            if (creds != null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(creds));
            }
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(_timeoutSeconds));
            return await client.SendAsync(request, cts.Token);
        }
    }
    #endregion
}
