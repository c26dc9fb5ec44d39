// A stand-in for the PC-POS card terminal, a device that is not rebuilt here. It listens on
// 127.0.0.1, reads each framed request with the project's own MessageEngine and HypercomPackager,
// and answers a connection test and a purchase from the request and its start arguments:
//   PosTerminal <port> <terminalId> <cardNumber> [purchaseTypes]   (port 0: any free one)
using MessageEngine;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using SSP1126.PcPos.BaseClasses;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

class PosTerminal
{
    static readonly HypercomPackager packager = new HypercomPackager();
    static string terminalId;
    static string cardNumber;
    static string purchaseTypes;
    static int serial;

    static void Main(string[] args)
    {
        terminalId = args[1];
        cardNumber = args[2];
        purchaseTypes = args.Length > 3 ? args[3] : null;
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Console.WriteLine($"listening on 127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            Task.Run(() => Serve(client));
        }
    }

    static void Serve(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            var length = new byte[2];
            try
            {
                while (true)
                {
                    stream.ReadExactly(length);
                    var frame = new byte[length[0] << 8 | length[1]];
                    stream.ReadExactly(frame);
                    var request = new PcPosMsg(Common.SSPMti);
                    request.setPackager(packager);
                    request.unpack(frame);
                    Answer(stream, request);
                }
            }
            catch (IOException)
            {
                // The program closed the connection.
            }
        }
    }

    static void Answer(NetworkStream stream, PcPosMsg request)
    {
        if (request.getString(3) == Common.SSPConnection)
        {
            var answer = Message(Common.SSPConnection);
            answer.set(new ISOField(39, "00"));
            Send(stream, answer);
        }
        else if (request.getString(3) == Common.SSPPurchase)
        {
            var card = Message("000003");
            var plain = Encoding.ASCII.GetBytes(cardNumber);
            card.set(new ISOField(60, Convert.ToHexString(SHA256.HashData(plain))));
            card.set(new ISOField(61, string.Join("-", Encrypt(plain))));
            card.set(new ISOField(62, cardNumber.Substring(0, 6) + new string('*', cardNumber.Length - 10) + cardNumber.Substring(cardNumber.Length - 4)));
            card.set(new ISOField(63, Convert.ToHexString(SHA1.HashData(plain))));
            if (purchaseTypes != null)
            {
                card.set(new ISOField(57, purchaseTypes));
            }
            Send(stream, card);

            var number = Interlocked.Increment(ref serial);
            var result = Message(Common.SSPPurchase);
            result.set(new ISOField(6, request.getString(4)));
            result.set(new ISOField(11, number.ToString()));
            result.set(new ISOField(37, DateTime.Now.ToString("yyMMdd") + number.ToString("D6")));
            result.set(new ISOField(38, DateTime.Now.ToString("HHmmss")));
            result.set(new ISOField(39, "00"));
            result.set(new ISOField(46, DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss")));
            result.set(new ISOField(54, request.getString(4)));
            Send(stream, result);
        }
    }

    static PcPosMsg Message(string processingCode)
    {
        var m = new PcPosMsg(Common.SSPMti);
        m.set(new ISOField(3, processingCode));
        m.set(new ISOField(41, terminalId));
        m.setPackager(packager);
        return m;
    }

    // The card number zero-padded to whole blocks, DES-ECB with the protocol's all-zero key.
    static byte[] Encrypt(byte[] plain)
    {
        var data = new byte[(plain.Length + 7) / 8 * 8];
        plain.CopyTo(data, 0);
        var des = new DesEngine();
        des.Init(true, new KeyParameter(Common.SSPkey));
        for (int i = 0; i < data.Length; i += 8)
        {
            des.ProcessBlock(data, i, data, i);
        }
        return data;
    }

    static void Send(NetworkStream stream, PcPosMsg m)
    {
        stream.Write(PcPosFactory.Frame(m.pack()));
    }
}
