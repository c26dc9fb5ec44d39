/*
 * Holds the answer record that callers print, together with the enums that choose the language,
 * the waiting mode and the kind of transaction. PcPosFactory keeps the last result and the current
 * transaction type in these forms.
 */
using System.Collections.Generic;

namespace SSP1126.PcPos.Infrastructure
{
    /// <summary>
    /// What a Pc Pos answer says, in the form the callers print.
    /// </summary>
    public class PosResult
    {
        public int Id { get; set; }
        /// <summary>
        /// Holds a two-digit code such as "00", which the job tests expect together with Success
        /// true. Common.GetResponseMessage turns this code into the text for ResponseDescription.
        /// </summary>
        public string ResponseCode { get; set; }
        public string ResponseDescription { get; set; }
        public string TerminalId { get; set; }
        public string SerialId { get; set; }
        public string RRN { get; set; }
        public string TraceNumber { get; set; }
        public string TxnDate { get; set; }
        public string ReqAmount { get; set; }
        public string AffectiveAmount { get; set; }
        public string OrginalAmount { get; set; }
        public string SubsidiseAmount { get; set; }
        public string POS_Version { get; set; }
        public string PurchaseTypes { get; set; }
        /// <summary>
        /// Has the shape that Common.ConvertPurchaseTypes returns. For example, "1:1000,2:500,"
        /// gives the key "1" with "1000" and the key "2" with "500".
        /// </summary>
        public Dictionary<string, string> PurchaseTypesDictionary { get; set; }
        public string ChargePin { get; set; }
        public string ChargeSerial { get; set; }
        public string ChargeEmergencyNumber { get; set; }
        public string CardNumberPlain { get; set; }
        public string CardNumberMask { get; set; }
        public string CardNumberHash_Sha1 { get; set; }
        public string CardNumberHash_Sha2 { get; set; }
        public string ENC_NationalCode { get; set; }
    }

    public enum ResponseLanguage
    {
        Persian
    }

    /// <summary>
    /// Any value other than ASync makes PcPosFactory.Send block until the answer comes or the
    /// timeout passes.
    /// </summary>
    public enum AsyncType
    {
        Sync,
        ASync
    }

    public enum TransactionType
    {
        GetEchoTest,
        Purchase,
        Refund,
        SmartPrinter,
        StarterCharge,
        StarterChargeBalance,
        GetCardCredit,
        GetCardCredit_RokhdadShahr,
        ChargeSlotFilling,
        ElectricBillCheck
    }
}
