/*
 * The values that SNMP variable bindings carry, each decoded from its BER contents and shown as
 * readable text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Sysavik.NetViewer.Plugins.SNMP.Types;

namespace Sysavik.NetViewer.Plugins.SNMP
{
    public abstract class AsnType
    {
        internal static AsnType Decode(BerReader reader)
        {
            var contents = reader.Read(out byte tag);
            switch (tag)
            {
                case 0x02:
                    return new Integer32((int)contents.Integer());
                case 0x04:
                    return new OctetString(Encoding.UTF8.GetString(contents.Bytes()));
                case 0x05:
                    return new Null();
                case 0x06:
                    return new Oid(contents);
                case 0x40:
                    return new IpAddress(string.Join(".", contents.Bytes()));
                // Counter32, Gauge32 and TimeTicks
                case 0x41:
                case 0x42:
                case 0x43:
                    return new UInteger32((uint)contents.Integer());
                case 0x46:
                    return new Counter64(contents.Integer());
                default:
                    // An unknown tag keeps its bytes, so the rest of the message still decodes.
                    return new Unknown($"[0x{tag:X2}] {Convert.ToHexString(contents.Bytes())}");
            }
        }
    }
}

namespace Sysavik.NetViewer.Plugins.SNMP.Types
{
    public abstract class AsnValue<T> : AsnType
    {
        public readonly T Value;
        protected AsnValue(T value)
        {
            this.Value = value;
        }
        public override string ToString() => this.Value.ToString();
    }

    public class Integer32(int value) : AsnValue<int>(value);

    public class UInteger32(uint value) : AsnValue<uint>(value);

    public class Counter64(ulong value) : AsnValue<ulong>(value);

    public class OctetString(string value) : AsnValue<string>(value);

    public class IpAddress(string value) : AsnValue<string>(value);

    public class Null() : AsnValue<string>("Null");

    public class Unknown(string value) : AsnValue<string>(value);

    // An OBJECT IDENTIFIER in dotted form with no leading dot.
    public class Oid : AsnValue<string>
    {
        internal Oid(BerReader contents) : base(Dotted(contents))
        {
        }
        // Each sub-identifier is base 128, high bit set on all bytes but its last; the first one
        // packs the first two arcs as 40 * x + y.
        private static string Dotted(BerReader contents)
        {
            var arcs = new List<ulong>();
            ulong arc = 0;
            byte last = 0;
            while (contents.More)
            {
                last = contents.Next();
                arc = (arc << 7) | (byte)(last & 0x7F);
                if (last < 0x80)
                {
                    arcs.Add(arc);
                    arc = 0;
                }
            }
            if (arcs.Count == 0 || last >= 0x80)
            {
                throw new FormatException("Bad OBJECT IDENTIFIER");
            }
            ulong first = Math.Min(arcs[0] / 40, 2);
            arcs[0] -= first * 40;
            arcs.Insert(0, first);
            return string.Join(".", arcs);
        }
    }
}
