/*
 * Drives TunnelService's private Handle through reflection and checks ownership, input checks and
 * status replies. Each test instance builds a fresh TunnelService and swaps its journal for a log
 * beside the test binaries. Every reply is decoded from JSON back into a dictionary. Dispose sends
 * a disconnect for the main owner before it releases the journal and the service.
 */
extern alias service;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Xunit;
using DiagnosticJournal = service::DiagnosticJournal;
using TunnelService = service::TunnelService;
using Wire = service::Wire;

// Drives TunnelService.Handle as Serve does, with requests shaped as Broker.Call writes them.
public sealed class ServiceTests : IDisposable
{
    /// <summary>
    /// The two SIDs differ only in the final RID, so a refusal can come only from the owner check.
    /// </summary>
    const string Sid = "S-1-5-21-1000-1001", OtherSid = "S-1-5-21-1000-1002";
    /// <summary>
    /// Sixty-four lowercase hex characters, the same shape Engine.Main requires of its digest.
    /// </summary>
    static readonly string Digest = new string('a', 64);
    readonly TunnelService tunnel = new TunnelService();
    readonly DiagnosticJournal journal = new DiagnosticJournal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "handle-tests.log"));

    public ServiceTests()
    {
        // Handle logs through this private field, so it must be replaced before any request is
        // sent.
        typeof(TunnelService).GetField("journal", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(tunnel, journal);
    }

    public void Dispose()
    {
        // A connection left by a test is dropped while the journal is still open for Handle to log
        // to.
        Handle(Sid, 1, "disconnect");
        journal.Dispose();
        tunnel.Dispose();
    }

    Dictionary<string, object> Handle(string sid, int session, string op, string digest = null, object excluded = null, object excludedIps = null)
    {
        // A round trip through Wire gives the request the same dictionary and array shapes a real
        // frame would decode to.
        var request = Wire.Decode(Wire.Encode(new { op, keyDigest = digest, excluded, excludedIps, desktopOwner = true }));
        var handle = typeof(TunnelService).GetMethod("Handle", BindingFlags.Instance | BindingFlags.NonPublic);
        // The InnerException is rethrown so that Assert.Throws sees InvalidDataException and not
        // the reflection wrapper. The trailing throw only meets C#'s rule that every path must
        // return or throw.
        try { return Wire.Decode((string)handle.Invoke(tunnel, new object[] { request, sid, session })); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
    }

    [Fact]
    public void ConnectIsAcceptedAndHeldForItsOwner()
    {
        // The excludedIps entry is 32 hex characters, a slash and an IPv4 address, the form
        // Engine.Main accepts. The reply reports "connecting" straight away.
        var status = Handle(Sid, 1, "connect", Digest, new string[0], new[] { new string('0', 32) + "/192.0.2.1" });
        Assert.Equal("connecting", status["phase"]);
        Assert.Equal("permissionDenied", Handle(OtherSid, 1, "status")["message"]);
        // The same SID with another session number is also refused, so the owner is the SID and
        // session pair.
        Assert.Equal("permissionDenied", Handle(Sid, 2, "connect", Digest)["message"]);
        Assert.Equal("disconnected", Handle(Sid, 1, "disconnect")["phase"]);
    }

    [Fact]
    public void MalformedRequestsAreRefusedAndInitialStateAnswersTheStatus()
    {
        Assert.Throws<InvalidDataException>(() => Handle(Sid, 1, "connect", "ABC"));
        Assert.Throws<InvalidDataException>(() => Handle(Sid, 1, "connect", Digest, new[] { "notes.txt" }));
        // An address without the 32-hex prefix counts as malformed, not as a refused exclusion.
        Assert.Throws<InvalidDataException>(() => Handle(Sid, 1, "connect", Digest, null, new[] { "192.0.2.1" }));
        Assert.Throws<InvalidDataException>(() => Handle(Sid, 1, "reboot"));
        Assert.Equal("disconnected", Handle(Sid, 1, "initial-state")["phase"]);
    }

    [Fact]
    public void RefusedExclusionIsReportedWithItsPathUntilCleared()
    {
        var path = @"C:\Apps\missing.exe";
        var status = Handle(Sid, 1, "connect", Digest, new[] { path });
        Assert.Equal("exclusionUnavailable", status["message"]);
        Assert.Equal(path, status["path"]);
        // Once the app configurations are cleared, the status no longer carries the refused path.
        Assert.False(Handle(Sid, 1, "clear-appconfigs").ContainsKey("path"));
    }
}
