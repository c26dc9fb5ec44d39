using System;
using System.Collections.Generic;
using System.Linq;

namespace MessageEngine
{
    /// <summary>
    /// A field of an ISO 8583 message: its number and its value as text.
    /// </summary>
    public class ISOField
    {
        public ISOField(int fieldNumber, string value)
        {
            FieldNumber = fieldNumber;
            Value = value;
        }

        public int FieldNumber { get; }
        public string Value { get; }
    }

    /// <summary>
    /// A field that carries raw bytes, such as the bitmap or the MAC.
    /// </summary>
    public class ISOBinaryField : ISOField
    {
        public ISOBinaryField(int fieldNumber, byte[] value)
            : base(fieldNumber, null)
        {
            Bytes = value;
        }

        public byte[] Bytes { get; }
    }

    /// <summary>
    /// An ISO 8583 message exchanged with the Pc Pos; the MTI is kept as field 0.
    /// </summary>
    public class PcPosMsg
    {
        private readonly SortedDictionary<int, ISOField> fields = new SortedDictionary<int, ISOField>();
        private ISOBasePackager packager;
        private byte[] header = new byte[0];

        public PcPosMsg(string mti)
        {
            set(new ISOField(0, mti));
        }

        public void set(ISOField field)
        {
            fields[field.FieldNumber] = field;
        }

        public string getMTI()
        {
            return getString(0);
        }

        /// <summary>
        /// The value of a field, or null when the field is absent.
        /// </summary>
        public string getString(int fieldNumber)
        {
            return fields.TryGetValue(fieldNumber, out var field) ? field.Value : null;
        }

        public bool hasField(int fieldNumber)
        {
            return fields.ContainsKey(fieldNumber);
        }

        public void setPackager(ISOBasePackager packager)
        {
            this.packager = packager;
        }

        /// <summary>
        /// Bytes put before the packed message.
        /// </summary>
        public void setHeader(byte[] header)
        {
            this.header = header;
        }

        public byte[] pack()
        {
            return header.Concat(packager.pack(fields.Values)).ToArray();
        }

        /// <summary>
        /// The packed bytes that the MAC covers: the message without field 64.
        /// </summary>
        public byte[] mac_pack()
        {
            return packager.pack(fields.Values.Where(f => f.FieldNumber != 64));
        }

        public void unpack(byte[] b)
        {
            packager.unpack(this, b);
        }
    }
}
