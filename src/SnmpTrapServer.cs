/*
 * Receives SNMP traps over UDP and turns matching variables into queued results for the caller to
 * poll. The constructor binds the socket and starts one asynchronous receive. Each callback
 * handles one datagram and then starts the next receive, so the single buffer is never used by two
 * receives at once. A datagram is kept only if its sender was registered through Add and it
 * decodes as a trap. Each variable whose OID was registered for that sender becomes one result.
 * Close stops the receive loop by nulling the socket, and PopResults drains the queue under a
 * lock.
 */
using Sysavik.NetViewer.Plugins.API;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Sysavik.NetViewer.Plugins.SNMP
{
    public class SnmpTrapResult
    {
        public readonly IPAddress RemoteIP;
        public readonly int LocalPort;
        public readonly string Oid;
        public readonly object Value;
        public readonly string Details;
        public SnmpTrapResult(IPAddress remoteIp, int localPort, string oid, object value, string details)
        {
            this.RemoteIP = remoteIp;
            this.LocalPort = localPort;
            this.Oid = oid;
            this.Value = value;
            this.Details = details;
        }
    }

    public class SnmpTrapServer
    {
        private readonly int localPort;
        /// <summary>
        /// Null means closed; the receive loop checks this before each step and stops re-arming.
        /// </summary>
        private volatile Socket socket;
        /// <summary>
        /// Maps each sender address to the OID strings wanted from it; addresses absent here are
        /// dropped before decoding.
        /// </summary>
        private readonly ConcurrentDictionary<IPAddress, HashSet<string>> ip2oids = new ConcurrentDictionary<IPAddress, HashSet<string>>();
        /// <summary>
        /// Large enough for any UDP datagram.
        /// </summary>
        private readonly byte[] recvBuffer = new byte[65536];
        private readonly List<SnmpTrapResult> results = new List<SnmpTrapResult>();
        public SnmpTrapServer(IPEndPoint localPoint)
        {
            this.localPort = localPoint.Port;
            this.socket = new Socket(localPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            // If binding or the first receive fails, the socket is released before the exception
            // reaches the caller.
            try
            {
                this.socket.Bind(localPoint);
                this.BeginRecv();
            }
            catch
            {
                this.socket.Dispose();
                throw;
            }
        }
        public void Add(IPAddress ip, string oid)
        {
            // A new address gets a one-item set; adding an OID twice leaves the set unchanged. A
            // known address gets a copy, so the receive callback never reads a set being changed.
            ip2oids.AddOrUpdate(ip, address => new HashSet<string> { oid }, (address, oids) => new HashSet<string>(oids) { oid });
        }
        private void BeginRecv()
        {
            var socket = this.socket;
            if (socket == null)
            {
                return;
            }
            // Only a placeholder of the right address family; EndReceiveFrom replaces it with the
            // sender's endpoint.
            EndPoint endPoint = socket.LocalEndPoint;
            socket.BeginReceiveFrom(recvBuffer, 0, recvBuffer.Length, SocketFlags.None, ref endPoint, RecvCallback, null);
        }
        private void RecvCallback(IAsyncResult ar)
        {
            var socket = this.socket;
            if (socket == null)
            {
                ScannerUtils.Dispose(ar);
                return;
            }
            try
            {
                EndPoint endPoint = socket.LocalEndPoint;
                int recvLen = socket.EndReceiveFrom(ar, ref endPoint);
                IPAddress remoteIP = ((IPEndPoint)endPoint).Address;
                // Sender filtering comes first, so packets from unregistered addresses are never
                // decoded.
                if (ip2oids.TryGetValue(remoteIP, out var oids))
                {
                    var packet = this.TryDecodeTrap(recvLen);
                    if (packet != null)
                    {
                        // One trap can yield several results, one per registered OID in its
                        // variable list, each carrying the full list as details.
                        foreach (var vb in packet.Pdu.VbList)
                        {
                            string oid = vb.Oid.ToString();
                            if (oids.Contains(oid) == false)
                            {
                                continue;
                            }

                            this.Push(remoteIP, localPort, oid, vb.Value, packet.Pdu.VbList);
                        }
                    }
                }
            }
            catch
            {
            }
            // Re-arming only after processing keeps a single receive outstanding on the shared
            // buffer. A failed start is tried again until Close.
            while (this.socket != null)
            {
                try
                {
                    this.BeginRecv();
                    return;
                }
                catch
                {
                    // Paced, so a lasting error does not spin.
                    System.Threading.Thread.Sleep(100);
                }
            }
        }
        private SnmpPacket TryDecodeTrap(int len)
        {
            // Version 1 packets are returned without further checks. Version 2 packets count only
            // if their PDU is a V2 trap; anything else yields null.
            var version = SnmpPacket.GetProtocolVersion(this.recvBuffer, len);
            if (version == (int)Version.V1)
            {
                // Parse SNMP Version 1 TRAP packet
                var packet = new SnmpV1TrapPacket();
                packet.Decode(this.recvBuffer, len);
                return packet;
            }
            if (version == (int)Version.V2)
            {
                //Parse SNMP Version 2 TRAP packet
                var packet = new SnmpV2Packet();
                packet.Decode(this.recvBuffer, len);
                if (packet.Pdu.PduType == PduType.V2Trap)
                {
                    return packet;
                }
            }
            return null;
        }

        public void Close()
        {
            var socket = this.socket;
            if (socket == null)
            {
                return;
            }

            // Cleared before closing, so a pending callback sees null and does not start another
            // receive.
            this.socket = null;
            try
            {
                socket.Close();
            }
            catch
            {
            }
            try
            {
                socket.Dispose();
            }
            catch
            {
            }
            // Registrations are dropped, but results not yet popped stay queued.
            ip2oids.Clear();
        }

        private void Push(IPAddress remoteIP, int localPort, string oid, AsnType value, VbCollection data)
        {
            object plainValue;
            // Integer-like types are unwrapped to their plain value; any other type is kept as the
            // ASN object itself.
            if (value is Types.UInteger32 uInteger32)
            {
                plainValue = uInteger32.Value;
            }
            else if (value is Types.Integer32 integer32)
            {
                plainValue = integer32.Value;
            }
            else if (value is Types.Counter64 counter64)
            {
                plainValue = counter64.Value;
            }
            else
            {
                plainValue = value;
            }

            var details = new StringBuilder();
            // Each variable starts on a new line, so two variables give "\nOID: a, Value: x\nOID:
            // b, Value: y"; an empty list gives an empty string.
            foreach (var item in data)
            {
                details.AppendLine();
                details.Append("OID: ");
                details.Append(item.Oid);
                details.Append(", Value: ");
                details.Append(item.Value);
            }

            SnmpTrapResult trap = new SnmpTrapResult(remoteIP, localPort, oid, plainValue, details.ToString());
            lock (this.results)
            {
                this.results.Add(trap);
            }
        }
        public void PopResults(List<SnmpTrapResult> list)
        {
            lock (this.results)
            {
                // Appends without clearing the caller's list, then empties the queue so each
                // result is handed out once.
                list.AddRange(this.results);
                this.results.Clear();
            }
        }
    }
}
