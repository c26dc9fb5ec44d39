using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using System.Collections.Generic;
using System.Linq;

namespace SSP1126.PcPos.Infrastructure
{
    public static class Common
    {
        private static readonly Dictionary<string, string> PersianMessages = new Dictionary<string, string>
        {
            { "00", "تراکنش با موفقیت انجام شد" },
            { "04", "درخواست نامعتبر است" },
            { "07", "دسترسی به این عملیات وجود ندارد" },
            { "08", "تراکنشی انجام نشد" },
            { "15", "پیام توسط پایانه دریافت شد" },
            { "16", "پیام توسط پایانه پذیرفته نشد" },
            { "20", "پاسخ نامعتبر از پایانه" },
            { "68", "مهلت دریافت پاسخ از پایانه به پایان رسید" },
            { "72", "پایانه پیام را رد کرد" },
            { "98", "تراکنش توسط کاربر لغو شد" },
        };

        /// <summary>
        /// The description of a response code; Persian is the only language.
        /// </summary>
        public static string GetResponseMessage(ResponseLanguage language, string code)
        {
            return PersianMessages.TryGetValue(code, out var message) ? message : "خطای نامشخص (کد " + code + ")";
        }

        /// <summary>
        /// Field 57's "type:amount" pairs, separated by commas (a trailing comma allowed).
        /// </summary>
        public static Dictionary<string, string> ConvertPurchaseTypes(string purchaseTypes)
        {
            return purchaseTypes.Split(',', System.StringSplitOptions.RemoveEmptyEntries)
                .Select(pair => pair.Split(':'))
                .ToDictionary(pair => pair[0], pair => pair[1]);
        }

        /// <summary>
        /// DES-ECB decryption with no padding removed, as field 61 carries the card number.
        /// </summary>
        public static byte[] Decryption(byte[] data, byte[] key)
        {
            var des = new DesEngine();
            des.Init(false, new KeyParameter(key));
            var plain = new byte[data.Length];
            for (int i = 0; i < data.Length; i += 8)
            {
                des.ProcessBlock(data, i, plain, i);
            }
            return plain;
        }
    }
}
