using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using DotnetSDKDemo;
using Xunit;

public class DemoTests
{
    /// <summary>
    /// The log keeps growing across runs and tests, so tests compare its line count before and
    /// after a run.
    /// </summary>
    static readonly string Log = Path.GetFullPath("fiskaly-error.log");

    // Starts the signing-service stand-in on a free port of 127.0.0.1 and points the program at it.
    static DemoTests()
    {
        // Port 0 lets the OS choose a free port, and the probe is stopped again so that the
        // service can bind to it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/api/v1";
        probe.Stop();
        // The key, secret, tss1 and client1 arguments match the fields that Receipt and the tests
        // write.
        var service = Process.Start(new ProcessStartInfo("dotnet", $"KassenSichV.dll {url}/ key secret tss1 client1")
            { RedirectStandardOutput = true, WorkingDirectory = AppContext.BaseDirectory });
        // Reading the service's first output line waits until its listener has started.
        service.StandardOutput.ReadLine();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => service.Kill();
        Environment.SetEnvironmentVariable("KASSENSICHV_URL", url);
    }

    /// <summary>
    /// The fresh Guid makes each receipt line differ between calls.
    /// </summary>
    static string Receipt(string vatRate) => $"key;secret;tss1;client1;{Guid.NewGuid()};{vatRate};CASH;12.50";

    // Runs the program on a fresh folder holding the receipt line; returns the folder.
    static string Run(string receipt, out string error)
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(folder, "Beleg_DE.txt"), receipt);
        var errors = new StringWriter();
        Console.SetError(errors);
        Console.SetIn(new StringReader(Environment.NewLine));
        Demo.Main(new[] { folder });
        error = errors.ToString();
        return folder;
    }

    static int LogLines() => File.Exists(Log) ? File.ReadAllLines(Log).Length : 0;

    /// <summary>
    /// Takes the first number after a quoted counter, e.g. "counter";7 gives 7, and throws a
    /// FormatException when there is none.
    /// </summary>
    static int Counter(string output) => int.Parse(Regex.Match(output, "\"counter\";(\\d+)").Groups[1].Value);

    [Fact]
    public void SignsEachReceiptWithARisingCounter()
    {
        string first = File.ReadAllText(Path.Combine(Run(Receipt("NORMAL"), out _), "KassensichV.txt"));
        // The trailing CRLF checks that a line break after the receipt still gets signed.
        string second = File.ReadAllText(Path.Combine(Run(Receipt("NORMAL") + "\r\n", out _), "KassensichV.txt"));
        foreach (string token in new[] { "\"state\";\"FINISHED\"", "\"NORMAL\"", "\"CASH\"", "\"12.50\"", "\"signature\"" })
            Assert.Contains(token, first);
        Assert.True(Counter(second) > Counter(first));
    }

    [Fact]
    public void RefusedStartWritesNothingAndLogsTheError()
    {
        int lines = LogLines();
        string folder = Run("key;wrong;tss1;client1;" + Guid.NewGuid() + ";NORMAL;CASH;12.50", out _);
        Assert.False(File.Exists(Path.Combine(folder, "KassensichV.txt")));
        // Exactly one log line is expected for each refused run.
        Assert.Equal(lines + 1, LogLines());
    }

    [Fact]
    public void RefusedReceiptReportsTheErrorAndWritesNothing()
    {
        int lines = LogLines();
        string folder = Run(Receipt("UNKNOWN"), out string error);
        Assert.StartsWith("Error occured while trying to finisch: ", error);
        Assert.False(File.Exists(Path.Combine(folder, "KassensichV.txt")));
        Assert.Equal(lines + 1, LogLines());
    }
}
