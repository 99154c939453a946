// Stand-in for one networked PDU's web server (EWS), as ../shared/pdu-protocol.md describes it:
// a device can't be had here. It keeps its own state and applies what the tool posts to it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace PduStandIn
{
    public class StandInPdu
    {
        private static readonly Lazy<X509Certificate2> certificate = new Lazy<X509Certificate2>(MakeCertificate);

        private readonly object stateLock = new object();
        private WebApplication app;

        // Accounts by slot letter, 'a' being admin: name and password; only enabled ones log in.
        private readonly Dictionary<char, (bool Enabled, string Name, string Password)> accounts = new Dictionary<char, (bool, string, string)>();
        private string commString = "public";
        private string alarms = "";
        private string extAlarms = "";
        private string dateTime = "";
        private readonly MemoryStream upload = new MemoryStream();
        private string installedFirmware;

        public string Address { get; private set; }
        public string Hostname { get; private set; }
        public string Serial { get; }
        public string Model { get; } = "IPDU-16";
        public string FwVersion { get; private set; } = "1.2.3";

        private StandInPdu(string address, int number)
        {
            Address = address;
            Hostname = "PDU-" + number;
            Serial = "SN" + number.ToString("D4");
            accounts['a'] = (true, "admin", "admin");
        }

        /// <summary>
        /// Starts PDU number n, answering HTTPS on port 443 of the address.
        /// </summary>
        public static async Task<StandInPdu> StartAsync(string address, int number)
        {
            var pdu = new StandInPdu(address, number);
            await pdu.ListenAsync();
            return pdu;
        }

        public async Task StopAsync()
        {
            await app.StopAsync();
            await app.DisposeAsync();
        }

        private async Task ListenAsync()
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Parse(Address), 443, l => l.UseHttps(certificate.Value)));
            app = builder.Build();
            app.Run(Answer);
            await app.StartAsync();
        }

        private async Task Answer(HttpContext context)
        {
            HttpRequest request = context.Request;
            (int status, string text) = request.Path == "/apiscan.cgi"
                ? (200, $"{{\"hostname\":\"{Hostname}\",\"fwVersion\":\"{FwVersion}\",\"cbcEnabled\":true,\"prots\":12,\"model\":\"{Model}\",\"serial\":\"{Serial}\"}}")
                : !LoggedIn(request) ? (401, "Unauthorized")
                : request.Method == "GET" && request.Path == "/check.cgi" ? (200, CheckPage(request.Query["type"]))
                : request.Method == "POST" && request.Path == "/receiver.cgi" ? await Receive(request)
                : request.Method == "POST" ? Apply(request.Path, await request.ReadFormAsync(), context)
                : (404, "Not found");
            if (status == 401)
            {
                context.Response.Headers.WWWAuthenticate = "Basic realm=\"PDU\"";
            }
            context.Response.StatusCode = status;
            await context.Response.WriteAsync(text);
            Console.WriteLine($"{Address} {request.Method} {request.Path}{request.QueryString} -> {status}");
        }

        private bool LoggedIn(HttpRequest request)
        {
            string header = request.Headers.Authorization;
            if (header == null || !header.StartsWith("Basic "))
            {
                return false;
            }
            string login = Encoding.ASCII.GetString(Convert.FromBase64String(header.Substring(6)));
            lock (stateLock)
            {
                return accounts.Values.Any(a => a.Enabled && a.Name + ":" + a.Password == login);
            }
        }

        private string CheckPage(string type)
        {
            lock (stateLock)
            {
                switch (type)
                {
                    case "AlarmUpdateStatus":
                        return alarms;
                    case "ExtAlarmUpdateStatus":
                        return extAlarms;
                    case "DateTimeUpdateStatus":
                        return dateTime;
                    case "CommString":
                        return commString;
                    case "FirmwareUpdateStatus":
                        return installedFirmware == null ? "Error - no firmware installed" : "Success - firmware " + installedFirmware;
                    default:
                        return "Error - unknown check";
                }
            }
        }

        /// <summary>
        /// Stores one firmware chunk; chunk 0 (file name c0000_...) starts a new image.
        /// </summary>
        private async Task<(int, string)> Receive(HttpRequest request)
        {
            IFormFile chunk = (await request.ReadFormAsync()).Files.FirstOrDefault();
            if (chunk == null)
            {
                return (400, "Error - no chunk");
            }
            using var bytes = new MemoryStream();
            await chunk.CopyToAsync(bytes);
            lock (stateLock)
            {
                if (chunk.FileName.StartsWith("c0000_"))
                {
                    upload.SetLength(0);
                }
                upload.Write(bytes.ToArray());
            }
            return (200, "Success");
        }

        private (int, string) Apply(string page, IFormCollection form, HttpContext context)
        {
            string fields = string.Concat(form.SelectMany(f => f.Value.Select(v => f.Key + "=" + v + "\n")));
            lock (stateLock)
            {
                switch (page)
                {
                    case "/alarms.cgi":
                        alarms = fields;
                        break;
                    case "/exalarms.cgi":
                        extAlarms = fields;
                        break;
                    case "/datetime.cgi":
                        dateTime = fields;
                        break;
                    case "/snmp.cgi":
                        commString = form["s2"];
                        break;
                    case "/users.cgi":
                        foreach (char slot in "abcdefghijklmnop".Where(s => form.ContainsKey("u" + s + "0")))
                        {
                            accounts[slot] = (form["u" + slot + "0"] == "1", form["u" + slot + "1"], form["u" + slot + "2"]);
                        }
                        break;
                    case "/network.cgi":
                        Hostname = form["na"];
                        if (form["nb"] == "0" && IPAddress.TryParse(form["nc"], out IPAddress moveTo) && IPAddress.IsLoopback(moveTo) && form["nc"] != Address)
                        {
                            context.Response.OnCompleted(() => MoveAsync(form["nc"]));
                        }
                        break;
                    case "/firmware.cgi":
                        if (form["fa"] != "0" || upload.Length < 32522)
                        {
                            return (400, "Error - no firmware uploaded");
                        }
                        // The image's version is three little-endian 16-bit numbers from byte 32516.
                        byte[] image = upload.ToArray();
                        FwVersion = installedFirmware = string.Join(".", new[] { 32516, 32518, 32520 }.Select(i => image[i] + (image[i + 1] << 8)));
                        upload.SetLength(0);
                        break;
                    default:
                        return (404, "Not found");
                }
            }
            return (200, "Success");
        }

        /// <summary>
        /// Stops answering at the old address and answers at the new one, as a PDU does once its
        /// new static address applies.
        /// </summary>
        private Task MoveAsync(string address)
        {
            _ = Task.Run(async () =>
            {
                await Task.Delay(200);
                await StopAsync();
                Address = address;
                await ListenAsync();
                Console.WriteLine($"{Hostname} moved to https://{Address}/");
            });
            return Task.CompletedTask;
        }

        private static X509Certificate2 MakeCertificate()
        {
            using RSA key = RSA.Create(2048);
            var request = new CertificateRequest("CN=PDU stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
        }
    }
}
