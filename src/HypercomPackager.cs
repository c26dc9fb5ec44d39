/*
 * Defines the field layout used to pack and unpack ISO 8583 style messages exchanged with the
 * terminal, and turns an unpacked PcPosMsg into a PosResult. The constructor hands the positional
 * fld table to the base packager, so each field number is handled by the packager at the same
 * array index. ConvertValidatedPosResult is the entry point. It screens the message's MTI and
 * fields 3 and 39, answers some cases with a fixed response code, and otherwise delegates to
 * ConvertMsgToResult. That method copies each present field into a PosResult property, and for
 * field 61 it decrypts the card number and keeps it only when it matches a prefix held in the
 * application settings.
 */
using MessageEngine;
using MessageEngine.ISOFields;
using System.Configuration;
using SSP1126.PcPos.Infrastructure;
using System;
using System.Linq;
using System.Text;

namespace MessageEngine;

/// <summary>
/// Holds the field table for one message layout; the packing and unpacking work is done by
/// ISOBasePackager once setFieldPackager has been given the table.
/// </summary>
internal class HypercomPackager : ISOBasePackager
{
    /// <summary>
    /// Static initialisation runs before the fld initialiser reads this value, so every field built
    /// with pad gets false. Assigning pad later does not change packagers that already exist,
    /// because the bool is passed by value.
    /// </summary>
    private static bool pad = false;
    /// <summary>
    /// The table is positional: the entry at index n handles field n, from the MTI at 0 and the
    /// bitmap at 1 through MAC 2 at 128. Inserting or deleting an entry shifts every later field to
    /// the wrong number. Entries 56, 59, 61 to 63 and 102 onwards carry no number comment, so only
    /// their order places them.
    /// </summary>
    protected ISOFieldPackager[] fld = {
	        // 0    MESSAGE TYPE INDICATOR
            new IFB_NUMERIC ( 4, "MESSAGE TYPE INDICATOR", true),

            // 1   BIT MAP
            new IFB_BITMAP  (16, "BIT MAP"),

            // 2   PAN - PRIMARY ACCOUNT NUMBER
            new IFB_LLNUM( 20, "PAN - PRIMARY ACCOUNT NUMBER", true),

            // 3   PROCESSING CODE
            new IFB_NUMERIC ( 6, "PROCESSING CODE", true),

            // 4   AMOUNT, TRANSACTION
            new IFB_NUMERIC ( 12, "AMOUNT, TRANSACTION", true),

            // 5   AMOUNT, SETTLEMENT
            new IFB_NUMERIC ( 12, "AMOUNT, SETTLEMENT", true),

            // 6   AMOUNT, CARDHOLDER BILLING
            new IFB_NUMERIC ( 12, "AMOUNT, CARDHOLDER BILLING", true),

            // 7   TRANSMISSION DATE AND TIME
            new IFB_NUMERIC ( 10, "TRANSMISSION DATE AND TIME", true),

            // 8   AMOUNT, CARDHOLDER BILLING FEE
            new IFB_NUMERIC (  8, "AMOUNT, CARDHOLDER BILLING FEE", true),

            // 9   CONVERSION RATE, SETTLEMENT
            new IF_CHAR    (  8, "CONVERSION RATE, SETTLEMENT"),

            // 10  CONVERSION RATE, CARDHOLDER BILLING
            new IF_CHAR    (  8, "CONVERSION RATE, CARDHOLDER BILLING"),

            // 11  SYSTEM TRACE AUDIT NUMBER
            new IFB_NUMERIC (  6, "SYSTEM TRACE AUDIT NUMBER", true),

            // 12  TIME, LOCAL TRANSACTION
            new IFB_NUMERIC (  6, "TIME, LOCAL TRANSACTION", true),

            // 13  DATE, LOCAL TRANSACTION
            new IFB_NUMERIC (  4, "DATE, LOCAL TRANSACTION", true),

            // 14  EXPIRATION DATE
            new IFB_NUMERIC (  4, "DATE, EXPIRATION", true),

            // 15  DATE, SETTLEMENT
            new IFB_NUMERIC (  4, "DATE, SETTLEMENT", true),

            // 16  DATE, CONVERSION
            new IFB_NUMERIC (  4, "DATE, CONVERSION", true),

            // 17  DATE, CAPTURE
            new IFB_NUMERIC (  4, "DATE, CAPTURE", true),

            // 18  MERCHANTS TYPE
            new IFB_NUMERIC (  4, "MERCHANTS TYPE", true),

            // 19  ACQUIRING INSTITUTION COUNTRY CODE
            new IFB_NUMERIC (  3, "ACQUIRING INSTITUTION COUNTRY CODE", true),

            // 20  PAN EXTENDED COUNTRY CODE
            new IFB_NUMERIC (  3, "PAN EXTENDED COUNTRY CODE", true),

            // 21  FORWARDING INSTITUTION COUNTRY CODE
            new IFB_NUMERIC (  3, "FORWARDING INSTITUTION COUNTRY CODE", true),

            // 22  POINT OF SERVICE ENTRY MODE
            new IFB_NUMERIC (  3, "POINT OF SERVICE ENTRY MODE", true),

            // 23  CARD SEQUENCE NUMBER
            new IFB_NUMERIC (  3, "CARD SEQUENCE NUMBER", true),

            // 24  NETWORK INTERNATIONAL IDENTIFIEER
            new IFB_NUMERIC (  3, "NETWORK INTERNATIONAL IDENTIFIEER", true),


            // 25  POINT OF SERVICE CONDITION CODE
            new IFB_NUMERIC (  2, "POINT OF SERVICE CONDITION CODE", true),


            // 26  POINT OF SERVICE PIN CAPTURE CODE
            new IFB_NUMERIC (  2, "POINT OF SERVICE PIN CAPTURE CODE", true),



            // 27  AUTHORIZATION IDENTIFICATION RESP LEN
            new IFB_NUMERIC (  1, "AUTHORIZATION IDENTIFICATION RESP LEN", true),

            // 28  AMOUNT, TRANSACTION FEE
            new IFB_AMOUNT  (  9, "AMOUNT, TRANSACTION FEE", true),

            // 29 AMOUNT, SETTLEMENT FEE
            new IFB_AMOUNT  (  9, "AMOUNT, SETTLEMENT FEE", true),

            // 30  AMOUNT, TRANSACTION PROCESSING FEE
            new IFB_AMOUNT  (  9, "AMOUNT, TRANSACTION PROCESSING FEE", true),

            // 31  AMOUNT, SETTLEMENT PROCESSING FEE
            new IFB_AMOUNT  (  9, "AMOUNT, SETTLEMENT PROCESSING FEE", true),

            // 32 ACQUIRING INSTITUTION IDENT CODE
            new IFB_LLNUM  ( 11, "ACQUIRING INSTITUTION IDENT CODE", pad),

            // 33 FORWARDING INSTITUTION IDENT CODE
            new IFB_LLNUM  ( 11, "FORWARDING INSTITUTION IDENT CODE", pad),

            // 34 PAN EXTENDED
            new IFB_LLCHAR ( 28, "PAN EXTENDED"),

            // 35 TRACK 2 DATA
            new IFB_LLNUM  ( 37, "TRACK 2 DATA", pad, true),

            // 36 TRACK 3 DATA
            new IFB_LLLCHAR(104, "TRACK 3 DATA"),

            // 37 RETRIEVAL REFERENCE NUMBER
            new IF_CHAR    ( 12, "RETRIEVAL REFERENCE NUMBER", false),

            // 38 AUTHORIZATION IDENTIFICATION RESPONSE
            new IF_CHAR    (  6, "AUTHORIZATION IDENTIFICATION RESPONSE"),

            // 39 RESPONSE CODE
            new IF_CHAR    (  2, "RESPONSE CODE", true),


            // 40 SERVICE RESTRICTION CODE
            new IF_CHAR    (  3, "SERVICE RESTRICTION CODE"),

            // 41 CARD ACCEPTOR TERMINAL IDENTIFICATION
            new IF_CHAR    (  8, "CARD ACCEPTOR TERMINAL IDENTIFICACION", true),

            // 42 CARD ACCEPTOR IDENTIFICATION CODE
            new IF_CHAR    ( 15, "CARD ACCEPTOR IDENTIFICATION CODE"),

            // 43 CARD ACCEPTOR NAME/LOCATION
            new IF_CHAR    ( 40, "CARD ACCEPTOR NAME/LOCATION"),

            // 44 ADDITIONAL RESPONSE DATA
            new IFB_LLCHAR (99, "ADITIONAL RESPONSE DATA"),

            // 45 TRACK 1 DATA
            new IFB_LLCHAR ( 76, "TRACK 1 DATA"),

            // 46 ADITIONAL DATA - ISO
            new IFB_LLLCHAR (999, "ADITIONAL DATA - ISO"),

            // 47 ADITIONAL DATA - NATIONAL
            new IFB_LLLCHAR (999, "ADITIONAL DATA - NATIONAL"),

            // 48 ADITIONAL DATA - PRIVATE
            new IFB_LLLCHAR (999, "ADITIONAL DATA - PRIVATE"),


            // 49 CURRENCY CODE, TRANSACTION
            new IF_CHAR    (  3, "CURRENCY CODE, TRANSACTION"),


            // 50 CURRENCY CODE, SETTLEMENT
            new IF_CHAR    (  3, "CURRENCY CODE, SETTLEMENT"),


            // 51 CURRENCY CODE, CARDHOLDER BILLING
            new IF_CHAR    (  3, "CURRENCY CODE, CARDHOLDER BILLING"),

            // 52 PIN DATA
            new IFB_BINARY (  8, "PIN DATA"),

            // 53 SECURITY RELATED CONTROL INFORMATION
            new IFB_NUMERIC ( 16, "SECURITY RELATED CONTROL INFORMATION", true),

            // 54 ADDITIONAL AMOUNTS
            new IFB_LLLCHAR(120, "ADDITIONAL AMOUNTS"),



            // 55 RESERVED ISO
            new IFB_LLLCHAR(999, "RESERVED ISO"),
	        new IFB_LLLCHAR(999, "RESERVED ISO"),	


            // 57 RESERVED NATIONAL
            new IFB_LLLCHAR(999, "RESERVED NATIONAL"),


            // 58 RESERVED NATIONAL
            new IFB_LLLCHAR(999, "RESERVED NATIONAL"),
            new IFB_LLLCHAR(999, "RESERVED NATIONAL"),

            // 60 RESERVED PRIVATE
            new IFB_LLLCHAR(999, "RESERVED PRIVATE"),
            new IFB_LLLCHAR(999, "RESERVED PRIVATE"),
            new IFB_LLLCHAR(999, "RESERVED PRIVATE"),
            new IFB_LLLCHAR(999, "RESERVED PRIVATE"),


            // 64 MESSAGE AUTHENTICATION CODE FIELD
            new IFB_BINARY (  8, "MESSAGE AUTHENTICATION CODE FIELD"),


            // 65 BITMAP, EXTENDED
            new IFB_BINARY (  1, "BITMAP, EXTENDED"),


            // 66 SETTLEMENT CODE
            new IFB_NUMERIC (  1, "SETTLEMENT CODE", true),


            // 67 EXTENDED PAYMENT CODE
            new IFB_NUMERIC (  2, "EXTENDED PAYMENT CODE", true),


            // 68 RECEIVING INSTITUTION COUNTRY CODE
            new IFB_NUMERIC (  3, "RECEIVING INSTITUTION COUNTRY CODE", true),


            // 69 SETTLEMENT INSTITUTION COUNTRY CODE
            new IFB_NUMERIC (  3, "SETTLEMENT INSTITUTION COUNTRY CODE", true),


            // 70 NETWORK MANAGEMENT INFORMATION CODE
            new IFB_NUMERIC (  3, "NETWORK MANAGEMENT INFORMATION CODE", true),


            // 71 MESSAGE NUMBER
            new IFB_NUMERIC (  4, "MESSAGE NUMBER", true),


            // 72 MESSAGE NUMBER LAST
            new IFB_NUMERIC (  4, "MESSAGE NUMBER LAST", true),


            // 73 DATE ACTION
            new IFB_NUMERIC (  6, "DATE ACTION", true),


            // 74 CREDITS NUMBER
            new IFB_NUMERIC ( 10, "CREDITS NUMBER", true),


            // 75 CREDITS REVERSAL NUMBER
            new IFB_NUMERIC ( 10, "CREDITS REVERSAL NUMBER", true),


            // 76 DEBITS NUMBER
            new IFB_NUMERIC ( 10, "DEBITS NUMBER", true),


            // 77 DEBITS REVERSAL NUMBER
            new IFB_NUMERIC ( 10, "DEBITS REVERSAL NUMBER", true),


            // 78 TRANSFER NUMBER
            new IFB_NUMERIC ( 10, "TRANSFER NUMBER", true),


            // 79 TRANSFER REVERSAL NUMBER
            new IFB_NUMERIC ( 10, "TRANSFER REVERSAL NUMBER", true),


            // 80 INQUIRIES NUMBER
            new IFB_NUMERIC ( 10, "INQUIRIES NUMBER", true),


            // 81 AUTHORIZATION NUMBER
            new IFB_NUMERIC ( 10, "AUTHORIZATION NUMBER", true),


            // 82 CREDITS, PROCESSING FEE AMOUNT
            new IFB_NUMERIC ( 12, "CREDITS, PROCESSING FEE AMOUNT", true),


            // 83 CREDITS, TRANSACTION FEE AMOUNT
            new IFB_NUMERIC ( 12, "CREDITS, TRANSACTION FEE AMOUNT", true),


            // 84 DEBITS, PROCESSING FEE AMOUNT
            new IFB_NUMERIC ( 12, "DEBITS, PROCESSING FEE AMOUNT", true),


            // 85 DEBITS, TRANSACTION FEE AMOUNT
            new IFB_NUMERIC ( 12, "DEBITS, TRANSACTION FEE AMOUNT", true),


            // 86 CREDITS, AMOUNT
            new IFB_NUMERIC ( 16, "CREDITS, AMOUNT", true),


            // 87 CREDITS, REVERSAL AMOUNT
            new IFB_NUMERIC ( 16, "CREDITS, REVERSAL AMOUNT", true),


            // 88 DEBITS, AMOUNT
            new IFB_NUMERIC ( 16, "DEBITS, AMOUNT", true),


            // 89 DEBITS, REVERSAL AMOUNT
            new IFB_NUMERIC ( 16, "DEBITS, REVERSAL AMOUNT", true),


            // 90 ORIGINAL DATA ELEMENTS
            new IFB_NUMERIC ( 42, "ORIGINAL DATA ELEMENTS", true),


            // 91 FILE UPDATE CODE
            new IF_CHAR    (  1, "FILE UPDATE CODE"),


            // 92 FILE SECURITY CODE
            new IF_CHAR    (  2, "FILE SECURITY CODE"),


            // 93 RESPONSE INDICATOR
            new IF_CHAR    (  6, "RESPONSE INDICATOR"),
            // 94 SERVICE INDICATOR
            new IF_CHAR    (  7, "SERVICE INDICATOR"),
            // 95 REPLACEMENT AMOUNTS
            new IF_CHAR    (  42, "REPLACEMENT AMOUNTS"),


            // 96 MESSAGE SECURITY CODE
            new IFB_BINARY (  16, "MESSAGE SECURITY CODE"),


            // 97 AMOUNT, NET SETTLEMENT
            new IFB_AMOUNT ( 17, "AMOUNT, NET SETTLEMENT", pad),
            

            // 98 PAYEE
            new IF_CHAR    (  25, "PAYEE"),


            // 99 SETTLEMENT INSTITUTION IDENT CODE
            new IFB_LLNUM (  11, "SETTLEMENT INSTITUTION IDENT CODE", pad),
            

            // 100 RECEIVING INSTITUTION IDENT CODE
            new IFB_LLNUM (  11, "RECEIVING INSTITUTION IDENT CODE", pad),
	        // 101 FILE NAME
            new IFB_LLCHAR (  17, "FILE NAME"),

            new IFB_LLCHAR (  28, "ACCOUNT IDENTIFICATION 1"),
            

            new IFB_LLNUM (  99, "ACCOUNT IDENTIFICATION 2",true),
            

            new IFB_LLLCHAR ( 100, "TRANSACTION DESCRIPTION"),
            


            new IFB_LLLCHAR ( 999, "RESERVED ISO USE"),
            

            new IFB_LLLCHAR ( 999, "RESERVED ISO USE"),
            

            new IFB_LLLCHAR ( 999, "RESERVED ISO USE"),
            

            new IFB_LLLCHAR ( 999, "RESERVED ISO USE"),
            

            new IFB_LLLCHAR ( 999, "RESERVED ISO USE"),
            

            new IFB_LLLCHAR ( 999, "RESERVED ISO USE"),
            

            new IFB_LLLCHAR ( 999, "RESERVED ISO USE"),
            


            new IFB_LLLCHAR ( 999, "RESERVED NATIONAL USE"),
            

            new IFB_LLLCHAR ( 999, "RESERVED NATIONAL USE"),


            new IFB_LLLCHAR ( 999, "RESERVED NATIONAL USE"),
            

            new IFB_LLLCHAR ( 999, "RESERVED NATIONAL USE"),


            new IFB_LLLCHAR ( 999, "RESERVED NATIONAL USE"),


            new IFB_LLLCHAR ( 999, "RESERVED NATIONAL USE"),


            new IFB_LLLCHAR ( 999, "RESERVED NATIONAL USE"),


            new IFB_LLLCHAR ( 999, "RESERVED NATIONAL USE"),




            new IFB_LLLCHAR ( 999, "RESERVED PRIVATE USE"),


            new IFB_LLLCHAR ( 999, "RESERVED PRIVATE USE"),


            new IFB_LLLCHAR ( 999, "RESERVED PRIVATE USE"),


            new IFB_LLLCHAR ( 999, "RESERVED PRIVATE USE"),


            new IFB_LLLCHAR ( 999, "RESERVED PRIVATE USE"),


            new IFB_LLLCHAR ( 999, "RESERVED PRIVATE USE"),


            new IFB_LLLCHAR ( 999, "RESERVED PRIVATE USE"),


            new IFB_LLLCHAR ( 999, "RESERVED PRIVATE USE"),



            new IFB_BINARY (  8, "MAC 2"),
    };
    /// <summary>
    /// Instance field initialisers run before this body, so fld is already populated when it is
    /// passed to the base class.
    /// </summary>
    internal HypercomPackager()
            : base()
    {
        setFieldPackager(fld);
    }


    /// <summary>
    /// Checks run from top to bottom and the first match wins. The SSP-MTI tests on fields 39 and 3
    /// come before the generic missing-field-3 test, so an SSP reply carrying one of the listed
    /// field 39 codes is converted in full even without field 3. Example: an SSP-MTI message whose
    /// field 3 equals SSPTimeout, and whose field 39 is not SSPCancleRes, returns only ResponseCode
    /// "68" and its localised text, with no other field copied.
    /// </summary>
    internal PosResult ConvertValidatedPosResult(PcPosMsg pcPosMsg, ResponseLanguage language)
    {
        // A null message yields null rather than an error result, so callers must test for null.
        if (pcPosMsg == null)
        {
            return null;
        }
        else if (pcPosMsg.getMTI() == Common.SSPMti && pcPosMsg.getString(39) == Common.SSPCancleRes)
        {
            // This test comes before the field 3 tests, so a cancel reply is converted in full
            // even if field 3 also holds the timeout or nack value.
            return ConvertMsgToResult(pcPosMsg, language);
        }
        else if (pcPosMsg.getMTI() == Common.SSPMti && pcPosMsg.getString(3) == Common.SSPTimeout)
        {
            // Timeout and nack replies become results holding only a fixed code and its
            // description in the requested language; the reply's own fields are dropped.
            PosResult errorResult = new PosResult();
            errorResult.ResponseCode = "68";
            errorResult.ResponseDescription = SSP1126.PcPos.Infrastructure.Common.GetResponseMessage(language, errorResult.ResponseCode);
            return errorResult;
        }
        else if (pcPosMsg.getMTI() == Common.SSPMti && pcPosMsg.getString(3) == Common.SSPNack)
        {
            PosResult errorResult = new PosResult();
            errorResult.ResponseCode = "72";
            errorResult.ResponseDescription = SSP1126.PcPos.Infrastructure.Common.GetResponseMessage(language, errorResult.ResponseCode);
            return errorResult;
        }
        else if (pcPosMsg.getMTI() == Common.SSPMti && pcPosMsg.getString(39) == Common.SSPNoTransactionRes)
        {
            PosResult errorResult = new PosResult();
            // Here the field 39 value itself becomes the code, and again no other field is copied.
            errorResult.ResponseCode = Common.SSPNoTransactionRes;
            errorResult.ResponseDescription = SSP1126.PcPos.Infrastructure.Common.GetResponseMessage(language, errorResult.ResponseCode);
            return errorResult;
        }
        else if (pcPosMsg.getMTI() == Common.SSPMti && pcPosMsg.getString(3) != null && pcPosMsg.getString(3).EndsWith("0003"))
        {
            // A processing code ending in "0003" gets full conversion; ConvertMsgToResult uses the
            // same suffix to decide how field 60 is read.
            return ConvertMsgToResult(pcPosMsg, language);
        }
        else if (pcPosMsg.getMTI() == Common.SSPMti && pcPosMsg.getString(39) == Common.SSPAckRes)
        {
            return ConvertMsgToResult(pcPosMsg, language);
        }
        else if (pcPosMsg.getMTI() == Common.SSPMti && pcPosMsg.getString(39) == Common.SSPNackRes)
        {
            return ConvertMsgToResult(pcPosMsg, language);
        }
        else if (pcPosMsg.getMTI() == Common.SSPMti && pcPosMsg.getString(39) == Common.SSPInvalidRes)
        {
            return ConvertMsgToResult(pcPosMsg, language);
        }
        else if (pcPosMsg.getMTI() == Common.SSPMti && pcPosMsg.getString(39) == Common.SSPAccessRes)
        {
            return ConvertMsgToResult(pcPosMsg, language);
        }
        else if (pcPosMsg.getMTI() == Common.SSPMti && pcPosMsg.getString(39) == Common.SSPNoTransactionRes)
        {
            return ConvertMsgToResult(pcPosMsg, language);
        }
        else if (!pcPosMsg.hasField(3))
        {
            // This branch is reached for messages without field 3 that matched none of the SSP
            // cases, which includes every message whose MTI differs from SSPMti.
            PosResult errorResult = new PosResult();
            errorResult.ResponseCode = "20";
            errorResult.ResponseDescription = SSP1126.PcPos.Infrastructure.Common.GetResponseMessage(language, errorResult.ResponseCode);
            return errorResult;
        }
        else
        {
            // Any other message that has field 3 is converted field by field.
            return ConvertMsgToResult(pcPosMsg, language);
        }
    }

    /// <summary>
    /// Each present field is copied into one property. Absent fields leave their property as a new
    /// PosResult has it, so callers cannot tell a missing field from an empty one by the result
    /// alone. The only derived values are the localised description from field 39, the purchase
    /// types dictionary from field 57, the choice made for field 60 and the card number decrypted
    /// from field 61.
    /// </summary>
    internal PosResult ConvertMsgToResult(PcPosMsg pcPosMsg, ResponseLanguage language)
    {
        PosResult posResult = new PosResult();

        if (pcPosMsg.hasField(6))
        {
            posResult.AffectiveAmount = pcPosMsg.getString(6);
        }
        if (pcPosMsg.hasField(11))
        {
            posResult.SerialId = pcPosMsg.getString(11);
        }
        if (pcPosMsg.hasField(37))
        {
            posResult.RRN = pcPosMsg.getString(37);
        }
        if (pcPosMsg.hasField(38))
        {
            posResult.TraceNumber = pcPosMsg.getString(38);
        }
        if (pcPosMsg.hasField(39))
        {
            posResult.ResponseCode = pcPosMsg.getString(39);
            // The description is looked up only when field 39 is present; otherwise both the code
            // and the description stay unset.
            posResult.ResponseDescription = SSP1126.PcPos.Infrastructure.Common.GetResponseMessage(language, posResult.ResponseCode);
        }
        if (pcPosMsg.hasField(41))
        {
            posResult.TerminalId = pcPosMsg.getString(41);
        }
        if (pcPosMsg.hasField(46))
        {
            posResult.TxnDate = pcPosMsg.getString(46);
        }
        if (pcPosMsg.hasField(47))
        {
            posResult.POS_Version = pcPosMsg.getString(47);
        }
        if (pcPosMsg.hasField(54))
        {
            posResult.ReqAmount = pcPosMsg.getString(54);
        }
        if (pcPosMsg.hasField(57))
        {
            posResult.PurchaseTypes = pcPosMsg.getString(57);
            posResult.PurchaseTypesDictionary = SSP1126.PcPos.Infrastructure.Common.ConvertPurchaseTypes(pcPosMsg.getString(57));
        }
        if (pcPosMsg.hasField(58))
        {
            posResult.ChargePin = pcPosMsg.getString(58);
        }
        if (pcPosMsg.hasField(59))
        {
            posResult.ChargeSerial = pcPosMsg.getString(59);
        }
        if (pcPosMsg.hasField(60))
        {
            // Field 60 means different things depending on field 3. With a processing code ending
            // in "0003" it goes to CardNumberHash_Sha2; otherwise it goes to
            // ChargeEmergencyNumber. hasField(3) is tested first, so getString(3) is only called
            // when the field exists.
            if (pcPosMsg.hasField(3) && pcPosMsg.getString(3).EndsWith("0003"))
            {
                posResult.CardNumberHash_Sha2 = pcPosMsg.getString(60);
            }
            else
            {
                posResult.ChargeEmergencyNumber = pcPosMsg.getString(60);
            }
        }
        if (pcPosMsg.hasField(61))
        {
            // The same key array decrypts field 61 and every pan setting in the loop below.
            byte[] key = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            int index = 0;
            string field61 = pcPosMsg.getString(61);
            // Field 61 is a dash-separated list of decimal byte values; for example, "65-66"
            // becomes the bytes 65 and 66. byte.Parse throws on any part that is empty,
            // non-numeric or above 255, and that exception is not caught in this method.
            string[] parts = field61.Split('-');
            // The array has one slot per part, so index never runs past its end.
            byte[] value = new byte[parts.Length];
            foreach (string part in parts)
            {
                value[index++] = byte.Parse(part);
            }
            // The decrypted bytes are read as ASCII to give the plain card number. It is stored
            // only if a pan setting below matches it.
            string plain = Encoding.ASCII.GetString(SSP1126.PcPos.Infrastructure.Common.Decryption(value, key));

            // Enumerating AppSettings yields the setting keys, so appSetting.ToString() is the key
            // name. Keys are matched on the "pan" prefix regardless of case.
            foreach (object appSetting in ConfigurationManager.AppSettings)
            {
                if (appSetting.ToString().ToLower().StartsWith("pan"))
                {
                    try
                    {
                        string settingValue = ConfigurationManager.AppSettings[appSetting.ToString()];
                        // Each pan setting value uses the same dash-separated byte format as field
                        // 61. It decrypts to dash-separated text whose part 1 is an offset into
                        // the card number and whose part 2 is a prefix that may be padded with NUL
                        // characters.
                        string[] settingParts = settingValue.Split('-');
                        byte[] settingBytes = settingParts.Select(s => Convert.ToByte(s)).ToArray();
                        string[] panSetting = Encoding.ASCII.GetString(SSP1126.PcPos.Infrastructure.Common.Decryption(settingBytes, key)).Split('-');
                        int offset = 0;
                        // If part 1 is not an integer, TryParse leaves offset at 0 and the
                        // comparison starts at the first character.
                        int.TryParse(panSetting[1], out offset);
                        string paddedPan = panSetting[2];
                        // Only the text before the first NUL is compared, so the padding never has
                        // to match the card number.
                        string[] panParts = paddedPan.Split('\0');
                        // This compares panParts[0].Length characters of plain, starting at
                        // offset, with the whole prefix. Example: offset 2 and prefix "34" match
                        // the plain number "1234567890", because characters 2 and 3 are "34". An
                        // offset past the end of the number, fewer than three parts or a malformed
                        // byte list throws, and then only that setting is skipped.
                        if (string.Compare(plain, offset, panParts[0], 0, panParts[0].Length) == 0)
                        {
                            posResult.CardNumberPlain = plain;
                            // The first matching setting wins and later settings are not examined;
                            // if none matches, CardNumberPlain stays unset.
                            break;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

        }
        if (pcPosMsg.hasField(62))
        {
            posResult.CardNumberMask = pcPosMsg.getString(62);
        }
        if (pcPosMsg.hasField(63))
        {
            posResult.CardNumberHash_Sha1 = pcPosMsg.getString(63);
        }


        return posResult;
    }

    #region setter / getters

    public byte[] DecodeBuffer2 { get; set; }
    #endregion
}
