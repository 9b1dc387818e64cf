/*
 * BER decoding of SNMP messages: the v1 Trap-PDU of RFC 1157 and the v2c PDUs of RFC 3416, down to
 * their variable bindings. A malformed or cut message throws FormatException, so the caller can
 * drop it.
 */
using System;
using System.Collections.Generic;
using Sysavik.NetViewer.Plugins.SNMP.Types;

namespace Sysavik.NetViewer.Plugins.SNMP
{
    // The version numbers as they stand in the message.
    public enum Version
    {
        V1 = 0,
        V2 = 1,
    }

    public enum PduType
    {
        V2Trap = 0xA7,
    }

    // Reads the BER elements between two offsets of a buffer.
    internal class BerReader
    {
        private readonly byte[] buffer;
        private int pos;
        private readonly int end;
        public BerReader(byte[] buffer, int pos, int end)
        {
            this.buffer = buffer;
            this.pos = pos;
            this.end = end;
        }
        public bool More => this.pos < this.end;
        // Reads a tag and a short or long form length, and returns a reader over the contents.
        public BerReader Read(out byte tag)
        {
            tag = this.Next();
            int length = this.Next();
            if (length > 0x7F)
            {
                int count = length & 0x7F;
                // A datagram needs no more than three length bytes.
                if (count == 0 || count > 3)
                {
                    throw new FormatException("BER length");
                }
                for (length = 0; count > 0; count--)
                {
                    length = (length << 8) | this.Next();
                }
            }
            if (length > this.end - this.pos)
            {
                throw new FormatException("BER length");
            }
            var contents = new BerReader(this.buffer, this.pos, this.pos + length);
            this.pos += length;
            return contents;
        }
        public BerReader Read(byte expected)
        {
            var contents = this.Read(out byte tag);
            if (tag != expected)
            {
                throw new FormatException("BER tag");
            }
            return contents;
        }
        public byte Next()
        {
            if (this.pos >= this.end)
            {
                throw new FormatException("BER cut short");
            }
            return this.buffer[this.pos++];
        }
        // Two's complement, sign extended; a large unsigned value's leading zero byte falls off.
        public ulong Integer()
        {
            if (this.end - this.pos is < 1 or > 9)
            {
                throw new FormatException("BER integer");
            }
            ulong value = this.buffer[this.pos] >= 0x80 ? ulong.MaxValue : 0;
            while (this.More)
            {
                value = (value << 8) | this.Next();
            }
            return value;
        }
        public byte[] Bytes() => this.buffer[this.pos..this.end];
    }

    public abstract class SnmpPacket
    {
        public Pdu Pdu { get; protected set; }
        public static int GetProtocolVersion(byte[] buffer, int length)
        {
            return (int)new BerReader(buffer, 0, length).Read(0x30).Read(0x02).Integer();
        }
        // Skips the version and community, and returns a reader over the PDU.
        private protected static BerReader ReadPdu(byte[] buffer, int length, out byte tag)
        {
            var message = new BerReader(buffer, 0, length).Read(0x30);
            message.Read(0x02);
            message.Read(0x04);
            return message.Read(out tag);
        }
    }

    public class SnmpV1TrapPacket : SnmpPacket
    {
        public void Decode(byte[] buffer, int length)
        {
            var pdu = ReadPdu(buffer, length, out byte tag);
            if (tag != 0xA4)
            {
                throw new FormatException("Not a v1 Trap-PDU");
            }
            // enterprise, agent-addr, generic-trap, specific-trap, time-stamp
            pdu.Read(0x06);
            pdu.Read(0x40);
            pdu.Read(0x02);
            pdu.Read(0x02);
            pdu.Read(0x43);
            this.Pdu = new Pdu((PduType)tag, pdu.Read(0x30));
        }
    }

    public class SnmpV2Packet : SnmpPacket
    {
        // Any v2c PDU decodes, so that the caller tells a trap by its type.
        public void Decode(byte[] buffer, int length)
        {
            var pdu = ReadPdu(buffer, length, out byte tag);
            // request-id, error-status, error-index
            pdu.Read(0x02);
            pdu.Read(0x02);
            pdu.Read(0x02);
            this.Pdu = new Pdu((PduType)tag, pdu.Read(0x30));
        }
    }

    public class Pdu
    {
        public readonly PduType PduType;
        public readonly VbCollection VbList = new VbCollection();
        internal Pdu(PduType pduType, BerReader bindings)
        {
            this.PduType = pduType;
            while (bindings.More)
            {
                var binding = bindings.Read(0x30);
                this.VbList.Add(new Vb(new Oid(binding.Read(0x06)), AsnType.Decode(binding)));
            }
        }
    }

    public class VbCollection : List<Vb>
    {
    }

    public class Vb(Oid oid, AsnType value)
    {
        public readonly Oid Oid = oid;
        public readonly AsnType Value = value;
    }
}
