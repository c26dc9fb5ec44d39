/*
 * Drives a PcPosFactory against a loopback TcpListener acting as the terminal, checking that each
 * call's result is both returned and raised through the factory's events. A shared helper points
 * the factory at the listener's port and records event text in a list. Another helper builds
 * framed messages for the fake terminal to send. One test leaves the socket silent until the
 * timeout; the other sends two frames in one write.
 */
using MessageEngine;
using SSP1126.PcPos.BaseClasses;
using SSP1126.PcPos.Infrastructure;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

public class PcPosFactoryTests
{
    private static PcPosFactory Factory(TcpListener listener, int timeoutSeconds, List<string> raised)
    {
        var factory = new PcPosFactory();
        factory.SetLan("127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
        factory.Initialization(ResponseLanguage.Persian, timeoutSeconds, AsyncType.Sync);
        factory.CardSwiped += r => raised.Add("CardSwiped " + r.CardNumberMask);
        factory.PosResultReceived += r => raised.Add("PosResultReceived " + r.ResponseCode);
        return factory;
    }

    private static byte[] Frame(params string[][] fields)
    {
        var m = new PcPosMsg(Common.SSPMti);
        m.setPackager(new HypercomPackager());
        foreach (var f in fields)
        {
            m.set(new ISOField(int.Parse(f[0]), f[1]));
        }
        return PcPosFactory.Frame(m.pack());
    }

    [Fact]
    public void NoAnswerGivesTheTimeoutResultByEventAndReturn()
    {
        // Port 0 lets the system pick a free port, which the helper then reads back from the
        // listener.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The connection is accepted but never answered, so the one-second timeout must end the
        // call.
        _ = listener.AcceptTcpClientAsync();
        var raised = new List<string>();
        var factory = Factory(listener, 1, raised);

        var result = factory.ConnectionTest();

        Assert.Equal("68", result.ResponseCode);
        Assert.Equal(new[] { "PosResultReceived 68" }, raised);
        factory.Dispose();
        listener.Stop();
    }

    [Fact]
    public void CardNoticeAndResultInOneReadAreEachRaisedOnce()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var terminal = listener.AcceptTcpClientAsync().ContinueWith(accepted =>
        {
            var stream = accepted.Result.GetStream();
            // The terminal waits for the purchase request before replying.
            stream.Read(new byte[1024]);
            // Both frames go out in one write, so the factory must split a single read into two
            // messages.
            stream.Write(Frame(new[] { "3", "000003" }, new[] { "62", "603799******7890" })
                .Concat(Frame(new[] { "3", "000000" }, new[] { "39", "00" })).ToArray());
        });
        var raised = new List<string>();
        var factory = Factory(listener, 10, raised);

        var result = factory.PcStarterPurchase("1500");

        Assert.Equal("00", result.ResponseCode);
        // The card event must come before the result, and each is raised exactly once.
        Assert.Equal(new[] { "CardSwiped 603799******7890", "PosResultReceived 00" }, raised);
        factory.Dispose();
        listener.Stop();
    }
}
