using MessageEngine.ISOFields;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MessageEngine
{
    /// <summary>
    /// Packs and unpacks an ISO 8583 message with one field packager per field number:
    /// the MTI (field 0), the bitmap (field 1), then each present field in order.
    /// </summary>
    public class ISOBasePackager
    {
        private ISOFieldPackager[] fieldPackager;

        public void setFieldPackager(ISOFieldPackager[] fieldPackager)
        {
            this.fieldPackager = fieldPackager;
        }

        internal byte[] pack(IEnumerable<ISOField> fields)
        {
            var data = fields.Where(f => f.FieldNumber > 1).ToList();
            // A field above 64 needs the secondary bitmap, announced by bit 1.
            var bitmap = new byte[data.Any(f => f.FieldNumber > 64) ? 16 : 8];
            if (bitmap.Length == 16)
            {
                bitmap[0] |= 0x80;
            }
            foreach (var f in data)
            {
                bitmap[(f.FieldNumber - 1) / 8] |= (byte)(0x80 >> ((f.FieldNumber - 1) % 8));
            }

            var stream = new MemoryStream();
            stream.Write(fieldPackager[0].pack(fields.First(f => f.FieldNumber == 0)));
            stream.Write(fieldPackager[1].pack(new ISOBinaryField(1, bitmap)));
            foreach (var f in data)
            {
                stream.Write(fieldPackager[f.FieldNumber].pack(f));
            }
            return stream.ToArray();
        }

        internal void unpack(PcPosMsg m, byte[] b)
        {
            int offset = 0;
            m.set(fieldPackager[0].unpack(0, b, ref offset));
            var bitmap = ((ISOBinaryField)fieldPackager[1].unpack(1, b, ref offset)).Bytes;
            for (int i = 2; i <= bitmap.Length * 8; i++)
            {
                if ((bitmap[(i - 1) / 8] & (0x80 >> ((i - 1) % 8))) != 0)
                {
                    m.set(fieldPackager[i].unpack(i, b, ref offset));
                }
            }
        }
    }
}
