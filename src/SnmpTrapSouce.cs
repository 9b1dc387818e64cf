/*
 * Immutable record of a trap source: sender address, port and OID, each set once in the
 * constructor.
 */
using System.Net;

namespace Sysavik.NetViewer.Plugins.SNMP
{
    public class SnmpTrapSouce
    {
        public readonly IPAddress IPAddress;
        public readonly int Port;
        public readonly string Oid;
        public SnmpTrapSouce(IPAddress ipAddress, int port, string oid)
        {
            this.IPAddress = ipAddress;
            this.Port = port;
            this.Oid = oid;
        }
    }
}
