/*
 * Example start: one server per port for the <ip> <port> <oid> triples given, until a line is
 * entered or standard input ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Sysavik.NetViewer.Plugins.SNMP;

var sources = new List<SnmpTrapSouce>();
for (int i = 0; i + 2 < args.Length; i += 3)
{
    if (IPAddress.TryParse(args[i], out var ip) && ushort.TryParse(args[i + 1], out var port))
    {
        sources.Add(new SnmpTrapSouce(ip, port, args[i + 2]));
    }
}
if (args.Length == 0 || sources.Count * 3 != args.Length)
{
    Console.Error.WriteLine("usage: example <ip> <port> <oid> [<ip> <port> <oid> ...]");
    return 2;
}

var servers = new List<SnmpTrapServer>();
foreach (var group in sources.GroupBy(source => source.Port))
{
    var server = new SnmpTrapServer(new IPEndPoint(IPAddress.Any, group.Key));
    servers.Add(server);
    foreach (var source in group)
    {
        server.Add(source.IPAddress, source.Oid);
    }
}

// A line or the end of input (null) stops the program.
var input = Task.Run(Console.ReadLine);
while (input.Wait(1000) == false)
{
    Print(servers);
}
foreach (var server in servers)
{
    server.Close();
}
Print(servers);
return 0;

static void Print(List<SnmpTrapServer> servers)
{
    var results = new List<SnmpTrapResult>();
    foreach (var server in servers)
    {
        server.PopResults(results);
    }
    foreach (var result in results)
    {
        // Details has a line per variable; they are joined here.
        Console.WriteLine($"{result.RemoteIP} {result.LocalPort} {result.Oid} {result.Value}{result.Details.Replace(Environment.NewLine, " | ")}");
    }
}
