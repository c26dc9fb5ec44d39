using System;
using System.Linq;
using System.Text;

namespace MessageEngine.ISOFields
{
    /// <summary>
    /// Packs one field of an ISO 8583 message in its binary form and reads it back.
    /// </summary>
    public abstract class ISOFieldPackager
    {
        protected readonly int Length;
        protected readonly string Description;
        // Kept as the callers give it; the packing does not depend on it.
        protected readonly bool pad;

        protected ISOFieldPackager(int length, string description, bool pad = false)
        {
            Length = length;
            Description = description;
            this.pad = pad;
        }

        public abstract byte[] pack(ISOField field);

        /// <summary>
        /// Reads the field at offset and moves offset past it.
        /// </summary>
        public abstract ISOField unpack(int fieldNumber, byte[] b, ref int offset);

        protected string check(ISOField field)
        {
            if (field.Value.Length > Length)
            {
                throw new ArgumentException($"Field {field.FieldNumber} ({Description}) is longer than {Length}.");
            }
            return field.Value;
        }

        /// <summary>
        /// Digits packed two to a byte, left-padded with a zero to an even count.
        /// </summary>
        protected static byte[] bcd(string digits)
        {
            digits = digits.PadLeft(digits.Length + digits.Length % 2, '0');
            return Enumerable.Range(0, digits.Length / 2)
                .Select(i => (byte)((digits[2 * i] - '0') << 4 | (digits[2 * i + 1] - '0'))).ToArray();
        }

        protected static string readBcd(byte[] b, ref int offset, int digits)
        {
            var s = Convert.ToHexString(b, offset, (digits + 1) / 2).Substring(digits % 2);
            offset += (digits + 1) / 2;
            return s;
        }

        protected static byte[] readBytes(byte[] b, ref int offset, int count)
        {
            var bytes = b.AsSpan(offset, count).ToArray();
            offset += count;
            return bytes;
        }
    }

    public class IFB_NUMERIC : ISOFieldPackager
    {
        public IFB_NUMERIC(int length, string description, bool pad)
            : base(length, description, pad)
        {
        }

        public override byte[] pack(ISOField field)
        {
            return bcd(check(field).PadLeft(Length, '0'));
        }

        public override ISOField unpack(int fieldNumber, byte[] b, ref int offset)
        {
            return new ISOField(fieldNumber, readBcd(b, ref offset, Length));
        }
    }

    /// <summary>
    /// A C or D sign, then the digits in BCD; the length counts the sign.
    /// </summary>
    public class IFB_AMOUNT : ISOFieldPackager
    {
        public IFB_AMOUNT(int length, string description, bool pad)
            : base(length, description, pad)
        {
        }

        public override byte[] pack(ISOField field)
        {
            var value = check(field);
            return new[] { (byte)value[0] }.Concat(bcd(value.Substring(1).PadLeft(Length - 1, '0'))).ToArray();
        }

        public override ISOField unpack(int fieldNumber, byte[] b, ref int offset)
        {
            var sign = (char)b[offset++];
            return new ISOField(fieldNumber, sign + readBcd(b, ref offset, Length - 1));
        }
    }

    /// <summary>
    /// Digits in BCD after their count, one BCD byte.
    /// </summary>
    public class IFB_LLNUM : ISOFieldPackager
    {
        public IFB_LLNUM(int length, string description, bool pad)
            : base(length, description, pad)
        {
        }

        public IFB_LLNUM(int length, string description, bool pad, bool isTrack2)
            : base(length, description, pad)
        {
        }

        public override byte[] pack(ISOField field)
        {
            var value = check(field);
            return bcd(value.Length.ToString("D2")).Concat(bcd(value)).ToArray();
        }

        public override ISOField unpack(int fieldNumber, byte[] b, ref int offset)
        {
            var count = int.Parse(readBcd(b, ref offset, 2));
            return new ISOField(fieldNumber, readBcd(b, ref offset, count));
        }
    }

    /// <summary>
    /// ASCII characters of a fixed length, padded with spaces.
    /// </summary>
    public class IF_CHAR : ISOFieldPackager
    {
        public IF_CHAR(int length, string description)
            : base(length, description)
        {
        }

        public IF_CHAR(int length, string description, bool pad)
            : base(length, description, pad)
        {
        }

        public override byte[] pack(ISOField field)
        {
            return Encoding.ASCII.GetBytes(check(field).PadRight(Length));
        }

        public override ISOField unpack(int fieldNumber, byte[] b, ref int offset)
        {
            return new ISOField(fieldNumber, Encoding.ASCII.GetString(readBytes(b, ref offset, Length)));
        }
    }

    /// <summary>
    /// ASCII characters after their count in BCD: one byte for LL.
    /// </summary>
    public class IFB_LLCHAR : ISOFieldPackager
    {
        private readonly int prefixDigits;

        public IFB_LLCHAR(int length, string description)
            : this(length, description, 2)
        {
        }

        protected IFB_LLCHAR(int length, string description, int prefixDigits)
            : base(length, description)
        {
            this.prefixDigits = prefixDigits;
        }

        public override byte[] pack(ISOField field)
        {
            var value = check(field);
            return bcd(value.Length.ToString("D" + prefixDigits)).Concat(Encoding.ASCII.GetBytes(value)).ToArray();
        }

        public override ISOField unpack(int fieldNumber, byte[] b, ref int offset)
        {
            var count = int.Parse(readBcd(b, ref offset, prefixDigits));
            return new ISOField(fieldNumber, Encoding.ASCII.GetString(readBytes(b, ref offset, count)));
        }
    }

    /// <summary>
    /// ASCII characters after their count in BCD: two bytes for LLL.
    /// </summary>
    public class IFB_LLLCHAR : IFB_LLCHAR
    {
        public IFB_LLLCHAR(int length, string description)
            : base(length, description, 3)
        {
        }
    }

    /// <summary>
    /// Raw bytes of a fixed length.
    /// </summary>
    public class IFB_BINARY : ISOFieldPackager
    {
        public IFB_BINARY(int length, string description)
            : base(length, description)
        {
        }

        public override byte[] pack(ISOField field)
        {
            return ((ISOBinaryField)field).Bytes;
        }

        public override ISOField unpack(int fieldNumber, byte[] b, ref int offset)
        {
            return new ISOBinaryField(fieldNumber, readBytes(b, ref offset, Length));
        }
    }

    /// <summary>
    /// The bitmap: 8 bytes, or 16 when its first bit announces the secondary bitmap.
    /// </summary>
    public class IFB_BITMAP : IFB_BINARY
    {
        public IFB_BITMAP(int length, string description)
            : base(length, description)
        {
        }

        public override ISOField unpack(int fieldNumber, byte[] b, ref int offset)
        {
            return new ISOBinaryField(fieldNumber, readBytes(b, ref offset, (b[offset] & 0x80) != 0 ? 16 : 8));
        }
    }
}
