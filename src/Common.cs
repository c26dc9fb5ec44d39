/// <summary>
/// Holds shared settings as internal static fields: string codes, an eight-byte key and a port,
/// visible across the assembly. None are readonly, so any reassignment is seen by every user.
/// </summary>
public class Common
{
    public Common()
    {
    }

    internal static string SSPMti = "0300";
    internal static string SSPConnection = "410000";
    internal static string SSPPurchase = "000000";
    internal static string SSPCurrency = "364";
    /// <summary>
    /// The array's elements can be changed in place by any code in the assembly.
    /// </summary>
    internal static byte[] SSPkey = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
    internal static string SSPCancleRes = "98";
    internal static string SSPTimeout = "000002";
    internal static string SSPNack = "000005";
    internal static string SSPNoTransactionRes = "08";
    internal static string SSPAckRes = "15";
    internal static string SSPNackRes = "16";
    internal static string SSPInvalidRes = "04";
    internal static string SSPAccessRes = "07";
    /// <summary>
    /// The only numeric setting.
    /// </summary>
    internal static int SSPPort = 8888;

}
