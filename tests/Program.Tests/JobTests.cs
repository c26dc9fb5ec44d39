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
        terminal = JobTests.Start("PosTerminal.dll", "0", TerminalId, CardNumber, "1:1000,2:500,");
        Lan = terminal.StandardOutput.ReadLine().Split(' ').Last();
    }

    public string Lan { get; }

    public void Dispose()
    {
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
        program.StandardError.ReadToEndAsync();
        var output = program.StandardOutput.ReadToEndAsync();
        Assert.True(program.WaitForExit(60000), "the program did not exit");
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
}
