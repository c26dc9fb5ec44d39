using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;

namespace MessageEngine
{
    public static class ISOUtil
    {
        /// <summary>
        /// DES CBC-MAC with a zero IV over the data zero-padded to a multiple of 8; 8 bytes.
        /// BouncyCastle's DES takes the all-zero key that .NET refuses as weak.
        /// </summary>
        public static byte[] CalculateMAC(byte[] key, byte[] data)
        {
            var mac = new CbcBlockCipherMac(new DesEngine(), 64);
            mac.Init(new KeyParameter(key));
            mac.BlockUpdate(data, 0, data.Length);
            var result = new byte[8];
            mac.DoFinal(result, 0);
            return result;
        }
    }
}
