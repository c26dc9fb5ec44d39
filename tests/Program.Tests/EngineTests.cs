/*
 * Checks the message engine without a network. It covers the exact bytes HypercomPackager gives
 * for a connection test and that they read back unchanged, a three-digit length prefix, the codes
 * ConvertValidatedPosResult makes from bare answers, and DES with the protocol key.
 */
using MessageEngine;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using SSP1126.PcPos.Infrastructure;
using System;
using System.Text;
using Xunit;

public class EngineTests
{
    [Fact]
    public void ConnectionTestPacksToTheBinaryFormsAndBack()
    {
        var m = new PcPos.MyPos { Pack = new HypercomPackager() }.MakeTestMessage();
        // Each field sets bit 0x80 >> ((n-1) % 8) in byte (n-1) / 8. For example, field 12 gives
        // 0x10 and field 13 gives 0x08 in byte 1, which makes 0x18.
        var b = m.pack();

        // MTI, then the bitmap of fields 3, 12, 13, 25, 49 and 64.
        Assert.Equal(new byte[] { 0x03, 0x00, 0x20, 0x18, 0x00, 0x80, 0x00, 0x00, 0x80, 0x01 }, b[..10]);
        // Field 3 is six BCD digits in three bytes. Then come fields 12 and 13 as BCD, and field
        // 25 as the one BCD byte "14".
        Assert.Equal(new byte[] { 0x41, 0x00, 0x00 }, b[10..13]);
        Assert.Equal(m.getString(12) + m.getString(13) + "14", Convert.ToHexString(b[13..19]));
        Assert.Equal("364", Encoding.ASCII.GetString(b[19..22]));
        Assert.Equal(ISOUtil.CalculateMAC(Common.SSPkey, m.mac_pack()), b[22..]);

        // The null MTI does not matter because unpack replaces field 0 with the MTI read from the
        // bytes.
        var back = new PcPosMsg(null);
        back.setPackager(new HypercomPackager());
        back.unpack(b);
        foreach (var field in new[] { 0, 3, 12, 13, 25, 49 })
        {
            Assert.Equal(m.getString(field), back.getString(field));
        }
        Assert.Equal(b, back.pack());
    }

    [Fact]
    public void LllcharCarriesItsLengthInTwoBcdBytes()
    {
        var m = new PcPosMsg(Common.SSPMti);
        m.set(new ISOField(46, new string('x', 123)));
        m.setPackager(new HypercomPackager());
        var b = m.pack();
        // The length is at offset 10 because the 2-byte MTI and an 8-byte bitmap come first; field
        // 46 is below 65, so there is no secondary bitmap. The count 123 becomes "0123" and then
        // the bytes 0x01 0x23.
        Assert.Equal(new byte[] { 0x01, 0x23 }, b[10..12]);

        var back = new PcPosMsg(null);
        back.setPackager(new HypercomPackager());
        back.unpack(b);
        Assert.Equal(m.getString(46), back.getString(46));
    }

    [Theory]
    [InlineData(3, "000002", "68")]
    [InlineData(3, "000005", "72")]
    [InlineData(39, "08", "08")]
    [InlineData(39, "00", "20")]
    public void AnswersThatMakeTheirOwnResult(int field, string value, string code)
    {
        // Only field 3 or field 39 is set, which is enough for ConvertValidatedPosResult to pick
        // each listed code and a Persian description.
        var m = new PcPosMsg(Common.SSPMti);
        m.set(new ISOField(field, value));
        var result = new HypercomPackager().ConvertValidatedPosResult(m, ResponseLanguage.Persian);
        Assert.Equal(code, result.ResponseCode);
        Assert.Matches(@"\p{IsArabic}", result.ResponseDescription);
    }

    [Fact]
    public void CardNoticeTakesField60AsTheCardHash()
    {
        var m = new PcPosMsg(Common.SSPMti);
        m.set(new ISOField(3, "000003"));
        m.set(new ISOField(60, "AB12"));
        var result = new HypercomPackager().ConvertValidatedPosResult(m, ResponseLanguage.Persian);
        Assert.Equal("AB12", result.CardNumberHash_Sha2);
        Assert.Null(result.ChargeEmergencyNumber);
    }

    [Fact]
    public void DesKnownAnswerAndCardNumberDecryption()
    {
        // With a zero IV, the CBC-MAC of one zero block is a single DES encryption of that block,
        // so this checks the engine against a fixed answer.
        Assert.Equal(new byte[] { 0x8C, 0xA6, 0x4D, 0xE9, 0xC1, 0xB1, 0x23, 0xA7 }, ISOUtil.CalculateMAC(Common.SSPkey, new byte[8]));

        var card = Encoding.ASCII.GetBytes("6037991234567890");
        var encrypted = new byte[card.Length];
        var des = new DesEngine();
        des.Init(true, new KeyParameter(Common.SSPkey));
        // The 16-digit card number fills exactly two 8-byte blocks, so Decryption gets it back
        // with no padding to remove.
        des.ProcessBlock(card, 0, encrypted, 0);
        des.ProcessBlock(card, 8, encrypted, 8);
        Assert.Equal(card, SSP1126.PcPos.Infrastructure.Common.Decryption(encrypted, Common.SSPkey));
    }
}
