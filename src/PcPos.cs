using MessageEngine;
using System;
using System.Net.Sockets;
using SSP1126.PcPos.Infrastructure;
using SSP1126.PcPos.BaseClasses;

/// <summary>
/// Base class for Pc Pos connections. 
/// Contains objects and methods for connection to Pos.
/// </summary>
abstract class PcPos
{
  /// <summary>
  /// Builds a signed connection-test message; Pack must be set first because the MAC is computed
  /// over the packed bytes.
  /// </summary>
  internal PcPosMsg CreateConnectionTest()
  {
    if (Pack == null)
    {
      throw new InvalidOperationException("Pack property must be initialized before calling CreateConnectionTest.");
    }

    // Resets the exchange flags so a reply from an earlier message is not taken for this one.
    WaitForAckNak = false;
    DataReceived = false;

    PcPosMsg m = new PcPosMsg(Common.SSPMti);

    m.set(new ISOField(3, Common.SSPConnection));//processing code
    m.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
    m.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
    m.set(new ISOField(25, "14"));
    m.set(new ISOField(49, Common.SSPCurrency));//currency code
    // The packager must be attached before mac_pack, otherwise there is nothing to pack.
    m.setPackager(Pack);
    var packed = m.mac_pack();
    if (packed == null)
    {
      throw new InvalidOperationException("mac_pack returned null, check Packager and message initialization.");
    }

    // The MAC goes into field 64 after packing, so any field set after this line would not be
    // covered by it.
    var mac = ISOUtil.CalculateMAC(Common.SSPkey, packed);
    m.set(new ISOBinaryField(64, mac));
    // An empty header keeps extra bytes out of the frame sent to the terminal.
    m.setHeader(new byte[0]);

    return m;
  }

  /// <summary>
  /// Builds a signed purchase request; optional fields are left out when null or blank, and
  /// ReserveFlag outside 0 or 1 drops the reserve data.
  /// </summary>
  internal PcPosMsg CreatePcStarterPurchase(string mainAmount, string amounts, string additionalData, string referenceData, string ValidTerminalID = null, string PurchaseID = null, string ReserveData = null, int ReserveFlag=-1, string field63 = null)
  {
    WaitForAckNak = false;
    DataReceived = false;
    PcPosMsg m = new PcPosMsg(Common.SSPMti);

    //main message fields
    m.set(new ISOField(3, Common.SSPPurchase));//processing code (3) for purchase
    m.set(new ISOField(4, mainAmount));//transaction amount

    m.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
    m.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
    m.set(new ISOField(25, "14"));

    if (ValidTerminalID != null && ValidTerminalID.Trim() != string.Empty)
    {
      m.set(new ISOField(41, ValidTerminalID));//valid terminal id
    }

    m.set(new ISOField(46, "300"));//waiting for 5 mins

    if (!string.IsNullOrEmpty(amounts)) //additional amounts
    {
      // Additional amounts always end in a comma, e.g. "1000,2000" is sent as "1000,2000,".
      var last = amounts[amounts.Length - 1];
      if (last != ',')
      {
        amounts += ",";
      }
      m.set(new ISOField(47, amounts));
    }

    m.set(new ISOField(49, Common.SSPCurrency));//currency code

    //additional data
    var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
    m.set(new ISOField(57, version.ToString()));

    // purchase ID
    if (PurchaseID != null && PurchaseID.Trim() != string.Empty)
    {
      m.set(new ISOField(63, PurchaseID));
    }

    //reserve data - with condition 
    if ((ReserveFlag == 0 | ReserveFlag == 1) && !string.IsNullOrEmpty(ReserveData))
    {
      // The flag digit is put in front of the data, e.g. flag 1 with "AB" gives "1AB".
      string reservedata = ReserveFlag.ToString() + ReserveData;

      m.set(new ISOField(58, reservedata));
    }
	//paysource changes
    if (!string.IsNullOrWhiteSpace(field63))
    {
        m.set(new ISOField(24, "002"));
        m.set(new ISOField(25, "16"));
        m.set(new ISOField(63, field63));
    }
    m.setPackager(Pack);
    // Create MAC value as defined by Pcpos protocol
    var mac = ISOUtil.CalculateMAC(Common.SSPkey, m.mac_pack());
    m.set(new ISOBinaryField(64, mac));
    m.setHeader(new byte[0]);

    return m;
  }

    internal HypercomPackager Pack { get; set; }
    internal bool WaitForAckNak;
  internal bool DataReceived;
  internal PosResult SSPPosResult;
    private static PcPosFactory _PcPosFactory;
    /// <summary>
    /// The factory is created once and shared by all instances.
    /// </summary>
    internal PosResult testConnecttion()
    {
    if (_PcPosFactory is null)
    {
      _PcPosFactory = new PcPosFactory();
    }
    return _PcPosFactory.ConnectionTest();
    }

    /// <summary>
    /// Class to call the internal method <b>CreateConnectionTest()</b>.
    /// </summary>
    public class MyPos : PcPos
  {
    /// <summary>
    /// Creates Connection Test message.
    /// </summary>
    /// <returns>the message.</returns>
    public PcPosMsg MakeTestMessage()
    {
      return CreateConnectionTest();
    }
  }
}
