// Stand-in for networked PDUs: a device can't be had here, so this program serves one stand-in
// PDU web server (StandInPdu) on port 443 of each loopback address given, 127.0.0.1 when none.
//   dotnet run --project stubs/PduStandIn -- 127.0.0.1 127.0.0.2
using System;
using System.Threading;
using System.Threading.Tasks;
using PduStandIn;

string[] addresses = args.Length > 0 ? args : new[] { "127.0.0.1" };
for (int i = 0; i < addresses.Length; i++)
{
    StandInPdu pdu = await StandInPdu.StartAsync(addresses[i], i + 1);
    Console.WriteLine($"{pdu.Hostname} ({pdu.Serial}) answers at https://{pdu.Address}/, login admin / admin");
}
await Task.Delay(Timeout.Infinite);
