/*
 * Tests of SnmpTrapServer over loopback, with datagrams that net-snmp's snmptrap sent. A drop is
 * shown by a good trap sent after it: the single receive loop takes datagrams in order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Sysavik.NetViewer.Plugins.SNMP;
using Xunit;

/// <summary>
/// Tests the trap server end to end over loopback. Each test gets a fresh server on a free port,
/// registered for the loopback sender and OID 1.3.6.1.4.1.99.1, sends hex datagrams from a
/// UdpClient and polls PopResults for up to five seconds. The tests expect a result per registered
/// OID carried by a trap from a registered sender, and nothing for anything else. Dispose closes
/// the server after each test, which frees the port.
/// </summary>
public class SnmpTrapServerTests : IDisposable
{
    // v1 trap: 1.3.6.1.4.1.99.1 i -5, 1.3.6.1.4.1.99.2 s "disk full"
    private const string V1Trap = "304b02010004067075626c6963a43e06062b060104016340047f000001020106020111430204d23024300c06072b0601040163010201fb301406072b06010401630204096469736b2066756c6c";
    // v2c trap: 1.3.6.1.4.1.99.3 c 4000000000, 1.3.6.1.4.1.99.4 C 12345678901234
    private const string V2Trap = "306802010104067075626c6963a75b02045b020ff2020100020100304d300e06082b06010201010300430210e13016060a2b06010603010104010006082b06010401630001301006072b060104016303410500ee6b2800301106072b06010401630446060b3a73ce2ff2";
    // v2c trap with long-form lengths: 1.3.6.1.4.1.99.2 as 130 bytes 0x78 of an unknown tag 0x47
    private static readonly string Hex78 = new string('x', 130).Replace("x", "78");
    private static readonly string LongV2Trap = "3081d602010104067075626c6963a781c8020414a6a2240201000201003081b9300e06082b06010201010300430210e13016060a2b06010603010104010006082b0601040163000130818e06072b060104016302478182" + Hex78;

    private readonly int port;
    private readonly SnmpTrapServer server;

    public SnmpTrapServerTests()
    {
        // LocalPort is the port given to the constructor, so a free one is found first.
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            // The probe is disposed before the server binds, so the port is not held when the
            // server takes it.
            this.port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
        }
        this.server = new SnmpTrapServer(new IPEndPoint(IPAddress.Loopback, this.port));
        this.server.Add(IPAddress.Loopback, "1.3.6.1.4.1.99.1");
    }

    public void Dispose() => this.server.Close();

    private void Send(string hex, string from = "127.0.0.1")
    {
        using var client = new UdpClient(new IPEndPoint(IPAddress.Parse(from), 0));
        byte[] data = Convert.FromHexString(hex);
        client.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, this.port));
    }

    private List<SnmpTrapResult> Collect(int count)
    {
        var list = new List<SnmpTrapResult>();
        var watch = Stopwatch.StartNew();
        // Stops at the count or after 5000 ms, so a missing result fails the assertions instead of
        // hanging; one pop can add more than the count.
        while (list.Count < count && watch.ElapsedMilliseconds < 5000)
        {
            Thread.Sleep(20);
            this.server.PopResults(list);
        }
        return list;
    }

    [Fact]
    public void V1TrapGivesOneResultPerRegisteredOid()
    {
        this.server.Add(IPAddress.Loopback, "1.3.6.1.4.1.99.2");
        this.Send(V1Trap);
        // One trap gives two results here because both of its binding OIDs are registered.
        var results = this.Collect(2);
        Assert.Equal(2, results.Count);
        Assert.Equal(IPAddress.Loopback, results[0].RemoteIP);
        Assert.Equal(this.port, results[0].LocalPort);
        Assert.Equal("1.3.6.1.4.1.99.1", results[0].Oid);
        Assert.Equal(-5, results[0].Value);
        // Details starts with a newline and has one "OID: x, Value: y" line per binding.
        Assert.Equal("\nOID: 1.3.6.1.4.1.99.1, Value: -5\nOID: 1.3.6.1.4.1.99.2, Value: disk full".Replace("\n", Environment.NewLine), results[0].Details);
        Assert.Equal("disk full", results[1].Value.ToString());
    }

    [Fact]
    public void V2TrapGivesUnsignedAndUnknownValuesAndInformIsDropped()
    {
        this.server.Add(IPAddress.Loopback, "1.3.6.1.4.1.99.2");
        this.server.Add(IPAddress.Loopback, "1.3.6.1.4.1.99.3");
        this.server.Add(IPAddress.Loopback, "1.3.6.1.4.1.99.4");
        // The changed PDU tag is no longer 0xA7, and this trap must give no result.
        this.Send(V2Trap.Replace("a75b", "a65b"));
        this.Send(LongV2Trap);
        this.Send(V2Trap);
        // Three results: one from the long-form trap for .99.2, then .99.3 and .99.4 from the last
        // trap, in sending order.
        var results = this.Collect(3);
        Assert.Equal(3, results.Count);
        Assert.Equal("[0x47] " + Hex78, results[0].Value.ToString());
        Assert.Equal(4000000000u, results[1].Value);
        Assert.Equal(12345678901234ul, results[2].Value);
        // Details lists bindings whose OIDs are not registered too.
        Assert.Contains("OID: 1.3.6.1.6.3.1.1.4.1.0, Value: 1.3.6.1.4.1.99.0.1", results[2].Details);
    }

    [Fact]
    public void UnregisteredSenderOrOidAndBadDatagramsAreDropped()
    {
        // Only the last datagram should give a result: the unregistered sender, the unregistered
        // OIDs, a short header and a trap cut by two bytes are dropped.
        this.Send(V1Trap, "127.0.0.2");
        this.Send(V2Trap);
        this.Send("30ff0201");
        this.Send(V1Trap.Substring(0, V1Trap.Length - 4));
        this.Send(V1Trap);
        var result = Assert.Single(this.Collect(1));
        Assert.Equal(IPAddress.Loopback, result.RemoteIP);
        Assert.EndsWith("disk full", result.Details);
    }

    [Fact]
    public void PopResultsAppendsAndEmptiesTheQueue()
    {
        this.Send(V1Trap);
        Assert.Single(this.Collect(1));
        // The null entry shows that PopResults appends, and that the queue was already emptied.
        var list = new List<SnmpTrapResult> { null };
        this.server.PopResults(list);
        Assert.Equal(new SnmpTrapResult[] { null }, list);
    }

    [Fact]
    public void CloseKeepsQueuedResultsAndReleasesThePort()
    {
        var endPoint = new IPEndPoint(IPAddress.Loopback, this.port);
        // A second bind to the endpoint fails while this server holds it.
        Assert.ThrowsAny<SocketException>(() => new SnmpTrapServer(endPoint));
        this.Send(V1Trap);
        // Waits for the result to be queued, not popped.
        var queued = (List<SnmpTrapResult>)typeof(SnmpTrapServer).GetField("results", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this.server);
        Assert.True(SpinWait.SpinUntil(() => { lock (queued) return queued.Count == 1; }, 5000));
        this.server.Close();
        // Binding again after Close succeeds, which shows the port was released.
        new SnmpTrapServer(endPoint).Close();
        // A result queued before Close can still be popped.
        Assert.Single(this.Collect(1));
    }
}
