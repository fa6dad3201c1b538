/*
 * Checks the desktop assembly's message framing, key digest and body filter, diagnostic journal
 * and command-line exit codes. The extern alias keeps these Wire and DiagnosticJournal types apart
 * from the same-named ones in the service assembly. The journal fact writes to and reads back the
 * shared ServicePath file rather than a private one.
 */
extern alias desktop;
using System;
using System.IO;
using System.Reflection;
using System.Text;
using Xunit;
using Broker = desktop::Broker;
using ConnectionGuard = desktop::ConnectionGuard;
using Desktop = desktop::Desktop;
using DiagnosticJournal = desktop::DiagnosticJournal;
using Wire = desktop::Wire;

public sealed class DesktopTests
{
    [Fact]
    public void WireFramesMessagesAndRefusesBrokenFrames()
    {
        var stream = new MemoryStream();
        // Write is expected to put a four-byte length before the body, and Read to take back
        // exactly one frame.
        Wire.Write(stream, Wire.Encode(new { op = "status" }));
        stream.Position = 0;
        Assert.Equal("status", Wire.Decode(Wire.Read(stream))["op"]);
        // The stream holds only a header that claims 40000 bytes. InvalidDataException, not
        // EndOfStreamException, shows that the length is refused before any body is read.
        Assert.Throws<InvalidDataException>(() => Wire.Read(new MemoryStream(BitConverter.GetBytes(40000))));
        var early = new MemoryStream();
        // The header claims 10 bytes but only 3 follow, so a short body must end in
        // EndOfStreamException.
        early.Write(BitConverter.GetBytes(10), 0, 4);
        early.Write(new byte[3], 0, 3);
        early.Position = 0;
        Assert.Throws<EndOfStreamException>(() => Wire.Read(early));
        var worker = new MemoryStream();
        // A worker request is one newline-terminated line with no length prefix, which matches the
        // single ReadLine in Engine.Main.
        Wire.WriteWorkerRequest(worker, "{}");
        Assert.Equal("{}\n", Encoding.UTF8.GetString(worker.ToArray()));
    }

    [Fact]
    public void BrokerDigestsKeysAndTakesOnlyJsonObjectBodies()
    {
        Assert.Equal("9c56cc51b374c3ba189210d5b6d4bf57790d351c96c47c02190ecf1e430635ab", Broker.Digest("abcdefgh"));
        // "short" has five characters against the eight accepted above, so it is refused as too
        // short.
        Assert.Throws<InvalidDataException>(() => Broker.Digest("short"));
        Assert.True(Broker.SupportPayloadOnly("{\"outbounds\":[]}"));
        // Only a JSON object passes: an HTML sign-in page, a JSON array and an empty body are all
        // refused.
        Assert.False(Broker.SupportPayloadOnly("<html><body>sign in</body></html>"));
        Assert.False(Broker.SupportPayloadOnly("[1,2]"));
        Assert.False(Broker.SupportPayloadOnly(string.Empty));
    }

    [Fact]
    public void JournalLinesReachTheFileAndTheReport()
    {
        var journal = new DiagnosticJournal(DiagnosticJournal.ServicePath);
        var marker = "test entry " + Guid.NewGuid().ToString("N");
        journal.Add(marker);
        journal.Dispose();
        Assert.Contains(marker, File.ReadAllText(DiagnosticJournal.ServicePath));
        // Report() gathers the logs with AppendRecent; Report itself also reads the Windows event log
        // (EventLogQuery), a type that Mono's System.Core lacks, so here the log part is called alone.
        var report = new StringBuilder();
        typeof(DiagnosticJournal).GetMethod("AppendRecent", BindingFlags.Static | BindingFlags.NonPublic)
            .Invoke(null, new object[] { report, DiagnosticJournal.ServicePath });
        Assert.Contains(marker, report.ToString());
        Assert.EndsWith(" wfp=excludedAppId", DiagnosticJournal.ErrorCode(new ConnectionGuard.PolicyFailure(2, 7, 0)));
    }

    [Fact]
    public void CommandLineRefusesAForeignSubscriptionAndFindsNoWebView()
    {
        Console.SetIn(new StringReader("https://elsewhere.example/sub/abcdefgh\n"));
        // Console.SetIn swaps the process-wide stdin, so the URL on a foreign host is what
        // --connect-stdin reads, and it gives exit code 2.
        Assert.Equal(2, Desktop.Main(new[] { "--connect-stdin" }));
        Assert.Equal(1, Desktop.Main(new[] { "--check-webview" }));
    }
}
