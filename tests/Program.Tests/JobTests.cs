/*
 * Runs the built program in a child process through dotnet, against the PosTerminal program that
 * TerminalFixture starts once for the class. TerminalFixture reads the terminal's first output
 * line for its address before any test runs. Each test passes command-line arguments and checks
 * the printed lines: usage messages, the connection test in both modes, a refused connection, and
 * a purchase that prints the card notice and then the result.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

/// <summary>
/// Starts the stand-in terminal once for the job tests and gives its address.
/// </summary>
public class TerminalFixture : IDisposable
{
    public const string TerminalId = "T1234567";
    public const string CardNumber = "6037991234567890";
    private readonly Process terminal;

    public TerminalFixture()
    {
        // Port "0" lets PosTerminal take any free port. The trailing comma in the purchase types
        // gives an empty entry, which ConvertPurchaseTypes drops.
        terminal = JobTests.Start("PosTerminal.dll", "0", TerminalId, CardNumber, "1:1000,2:500,");
        Lan = terminal.StandardOutput.ReadLine().Split(' ').Last();
    }

    public string Lan { get; }

    public void Dispose()
    {
        // Kill is needed because the terminal accepts connections in an endless loop and never
        // exits on its own.
        terminal.Kill();
        terminal.Dispose();
    }
}

/// <summary>
/// Runs the built program as a user would, against the stand-in terminal.
/// </summary>
public class JobTests : IClassFixture<TerminalFixture>
{
    private readonly TerminalFixture terminal;

    public JobTests(TerminalFixture terminal)
    {
        this.terminal = terminal;
    }

    internal static Process Start(string dll, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        args.ToList().ForEach(info.ArgumentList.Add);
        return Process.Start(info);
    }

    // Standard input stays open, so that an async run waits for its result as it would at a prompt.
    private static string[] Run(params string[] args)
    {
        using var program = Start("Program.dll", args);
        // Reading standard error at the same time keeps the child from stalling on a full pipe;
        // its text is not checked.
        program.StandardError.ReadToEndAsync();
        var output = program.StandardOutput.ReadToEndAsync();
        // The 60-second bound turns a hang into a failed assertion.
        Assert.True(program.WaitForExit(60000), "the program did not exit");
        // TrimEntries drops the '\r' of Windows line ends, so each JSON line parses on its own.
        return output.Result.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    [Theory]
    [InlineData(new string[0], "Invalid command. Use 'test' or 'purchase'.")]
    [InlineData(new[] { "telbebex", "127.0.0.1:1", "refund" }, "Invalid command. Use 'test' or 'purchase'.")]
    [InlineData(new[] { "telbebex", "127.0.0.1:1", "purchase", "sync" }, "Amount is required for purchase.")]
    public void UsageMessages(string[] args, string message)
    {
        Assert.Equal(message, Assert.Single(Run(args)));
    }

    [Theory]
    [InlineData("sync")]
    [InlineData("async")]
    public void ConnectionTestPrintsTheTerminalsAnswer(string mode)
    {
        var answer = JsonDocument.Parse(Assert.Single(Run("telbebex", terminal.Lan, "test", mode))).RootElement;
        Assert.True(answer.GetProperty("Success").GetBoolean());
        Assert.Equal("00", answer.GetProperty("ResponseCode").GetString());
        Assert.Matches(@"\p{IsArabic}", answer.GetProperty("ResponseDescription").GetString());
        Assert.Equal(TerminalFixture.TerminalId, answer.GetProperty("TerminalId").GetString());
    }

    [Fact]
    public void ConnectionTestWithNothingListeningSaysSoAtOnce()
    {
        // Nothing listens on port 1, so the connection is refused at once instead of the run
        // waiting out the timeout.
        Assert.StartsWith("An error occurred: ", Assert.Single(Run("telbebex", "127.0.0.1:1", "test")));
    }

    [Theory]
    [InlineData("sync", "000000001500")]
    [InlineData("async", "000000002750")]
    public void PurchasePrintsTheCardThenTheResult(string mode, string amount)
    {
        // The amount is given without leading zeros and is expected back as twelve digits. For
        // example, 1500 is sent and "000000001500" is expected.
        var lines = Run("telbebex", terminal.Lan, "purchase", mode, amount.TrimStart('0'));
        // The card notice has field 3 ending in 0003, so OnReceived raises CardSwiped for it. The
        // purchase answer that follows goes through Complete, which gives exactly two lines.
        Assert.Equal(2, lines.Length);
        var card = JsonDocument.Parse(lines[0]).RootElement;
        var result = JsonDocument.Parse(lines[1]).RootElement;
        var plain = Encoding.ASCII.GetBytes(TerminalFixture.CardNumber);
        // The mask keeps the first six and last four digits, so a 16-digit number gets 16 - 10 = 6
        // stars.
        Assert.Equal("603799******7890", card.GetProperty("CardNumberMask").GetString());
        Assert.Equal(Convert.ToHexString(SHA1.HashData(plain)), card.GetProperty("CardNumberHash_Sha1").GetString());
        Assert.Equal(Convert.ToHexString(SHA256.HashData(plain)), card.GetProperty("CardNumberHash_Sha2").GetString());
        Assert.Equal(JsonValueKind.Null, card.GetProperty("CardNumberPlain").ValueKind);
        Assert.Equal("500", card.GetProperty("PurchaseTypesDictionary").GetProperty("2").GetString());
        Assert.Equal(TerminalFixture.TerminalId, card.GetProperty("TerminalId").GetString());

        Assert.True(result.GetProperty("Success").GetBoolean());
        Assert.Equal("00", result.GetProperty("ResponseCode").GetString());
        Assert.Equal(amount, result.GetProperty("ReqAmount").GetString());
        Assert.Equal(amount, result.GetProperty("AffectiveAmount").GetString());
        // PosTerminal builds the RRN from six date digits followed by a six-digit serial, which
        // makes twelve digits.
        Assert.Matches("^[0-9]{12}$", result.GetProperty("RRN").GetString());
        Assert.Matches("^[0-9]{6}$", result.GetProperty("TraceNumber").GetString());
        Assert.Equal(TerminalFixture.TerminalId, result.GetProperty("TerminalId").GetString());
    }
}
