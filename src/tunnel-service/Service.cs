/*
 * Runs as a Windows service that serves connect, disconnect and status requests over a local named
 * pipe and runs an engine child process for one owning user at a time. Serve handles one client at
 * a time. It takes the caller's SID from impersonation and its session from the pipe's client PID,
 * then passes the request to Handle under the gate lock. Handle validates the settings, installs
 * firewall rules through ConnectionGuard and calls StartWorker. StartWorker sends the settings to
 * the engine over stdin and turns its stdout lines into journal entries and the status string
 * clients receive. StopWorker resets all owner state and bumps generation, so stale timers and
 * callbacks do nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;

/// <summary>
/// Privileged split-tunnel orchestrator. It admits only the requesting Windows
/// user's desktop companion. The native engine receives its request only
/// through stdin.
/// </summary>
sealed class TunnelService : ServiceBase
{
    /// <summary>
    /// Only the first connection after a fresh connect is timed: unless a guarded "connected" phase
    /// arrives within 90 seconds, the deadline timer stops the worker and reports a failure.
    /// </summary>
    const int InitialConnectMilliseconds = 90_000;

    readonly ConnectionGuard guard = new ConnectionGuard();
    /// <summary>
    /// Lock for every mutable field below; pipe requests, stdout callbacks, timers, exit watchers
    /// and session events all take it before reading or changing state.
    /// </summary>
    readonly object gate = new object();
    /// <summary>
    /// The current engine process; callbacks compare against it with ReferenceEquals so events from
    /// a replaced process are ignored.
    /// </summary>
    Process? worker;
    /// <summary>
    /// Client process whose exit stops the worker; set only by a connect that carries desktopOwner:
    /// true.
    /// </summary>
    Process? desktopOwner;
    WorkerJob? job;
    /// <summary>
    /// JSON string returned to clients, replaced on each phase change and on every failure.
    /// </summary>
    string status = Wire.Encode(new { phase = "disconnected" });
    /// <summary>
    /// Kept parallel: excluded holds normalized full paths sorted ignoring case, and selectedPaths
    /// holds the caller's own spellings in that same order, so a policy failure index maps back to
    /// the path the user chose.
    /// </summary>
    string[] excluded = new string[0];
    string[] excludedIps = new string[0];
    string[] selectedPaths = new string[0];
    /// <summary>
    /// A rejected exclusion path plus the SID and session that asked for it, so VisibleStatus shows
    /// the path only to that caller.
    /// </summary>
    string? rejectedPath, rejectedSid;
    int rejectedSession;
    string? owner, digest, bootstrapFailure;
    /// <summary>
    /// generation goes up on every StopWorker; timers capture it and do nothing if it has changed.
    /// attempt counts retries and stays between 0 and 5.
    /// </summary>
    int ownerSession, attempt, generation, workerNumber;
    /// <summary>
    /// Volatile because the Serve thread and the exit path read it without the lock while
    /// EndService sets it.
    /// </summary>
    volatile bool stopping;
    NamedPipeServerStream? listener;
    Timer? retry, initialDeadline;
    DiagnosticJournal? journal;
    /// <summary>
    /// Paces the periodic phase log; lastPhase, lastPaths and lastDns hold what was last logged so
    /// unchanged states are not repeated.
    /// </summary>
    readonly Stopwatch sample = Stopwatch.StartNew();
    string? lastPhase, lastIpcError;
    int lastPaths = -1;
    bool lastDns;

    public TunnelService()
    {
        ServiceName = "notVPN";
        // Enables OnSessionChange, which ends the connection when the owner's session logs off.
        CanHandleSessionChangeEvent = true;
        CanShutdown = true;
        AutoLog = true;
    }

    protected override void OnStart(string[] args)
    {
        // Cleared on each start so the Serve loop and StartWorker run again after a restart within
        // the same process.
        stopping = false;
        journal = new DiagnosticJournal(DiagnosticJournal.ServicePath);
        using (var identity = WindowsIdentity.GetCurrent())
            journal.Add("service starting version=" + DiagnosticJournal.Version + " local_system=" + identity.IsSystem);
        // If the pipe cannot be created, the failure is logged and rethrown so the service start
        // itself fails.
        try { StartListener(); }
        catch (Exception error)
        {
            journal.Add("IPC listener startup failed " + DiagnosticJournal.ErrorCode(error));
            journal.Dispose();
            throw;
        }
    }

    void StartListener()
    {
        var security = new PipeSecurity();
        // Inherited rules are dropped, so only the rules added below apply.
        security.SetAccessRuleProtection(true, false);
        // Network logons are denied outright, which blocks remote callers even when they also
        // belong to an allowed group.
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
            PipeAccessRights.FullControl, AccessControlType.Deny));
        foreach (var type in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(type, null),
                PipeAccessRights.FullControl, AccessControlType.Allow));
        // The service validates the caller identity, PID, and interactive session before
        // accepting or maintaining an owner.
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        // One server instance means one client at a time; Serve reuses this instance and
        // disconnects it after each request.
        listener = new NamedPipeServerStream(Wire.Pipe, PipeDirection.InOut,
            1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 32768, 32768, security);
        journal!.Add("local IPC ready");
        new Thread(Serve) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Logs a pipe error only when its code differs from the previous one, so a repeating failure
    /// gives one line; a successful request resets lastIpcError.
    /// </summary>
    void TracePipeError(Exception ex)
    {
        var code = DiagnosticJournal.ErrorCode(ex);
        if (!stopping && code != lastIpcError) { lastIpcError = code; journal!.Add("IPC request failed " + code); }
    }

    /// <summary>
    /// Each connection carries one request: read, identify the caller, handle under the lock, write
    /// the reply, then disconnect.
    /// </summary>
    void Serve()
    {
        while (!stopping)
        {
            try
            {
                listener!.WaitForConnection();
                var request = Wire.Decode(Wire.Read(listener));
                string? sid = null;
                // Impersonating the client makes GetCurrent(true) return the client's token, so
                // the SID comes from Windows rather than from the request.
                listener.RunAsClient(new PipeStreamImpersonationWorker(() =>
                {
                    using (var identity = WindowsIdentity.GetCurrent(true)) sid = identity.User!.Value;
                }));
                if (sid == null) throw new UnauthorizedAccessException();
                // The session is taken from the process behind the pipe handle, so a client cannot
                // name its own session.
                if (!Native.GetNamedPipeClientProcessId(listener.SafePipeHandle, out uint pid))
                    throw new IOException();
                string response;
                var caller = Process.GetProcessById((int)pid);
                try
                {
                 lock (gate)
                 {
                    // Breaking here leaves the loop; the finally blocks still dispose the caller
                    // and disconnect the pipe.
                    if (stopping) break;
                    int session = caller.SessionId;
                    response = Handle(request, sid, session);
                    // Only a connect from the now-current owner that sets desktopOwner: true turns
                    // the caller into the watched process.
                    if (owner == sid && session == ownerSession && (string)request["op"] == "connect" &&
                        request.TryGetValue("desktopOwner", out var marker) && Equals(marker, true))
                    {
                        if (desktopOwner == null || desktopOwner.Id != caller.Id)
                        {
                            desktopOwner?.Dispose();
                            var watched = desktopOwner = caller;
                            // Cleared so the finally block does not dispose the Process object now
                            // held in desktopOwner.
                            caller = null;
                            // Fires on a thread-pool thread; it stops the worker only if this
                            // process is still desktopOwner, so a replaced or cleared owner makes
                            // it a no-op.
                            watched.Exited += delegate
                            {
                                lock (gate)
                                    if (ReferenceEquals(desktopOwner, watched))
                                        StopWorker(true);
                            };
                            // If exit events cannot be enabled, the session is stopped and the
                            // exception reaches the outer catch, so no reply is written.
                            try { watched.EnableRaisingEvents = true; }
                            catch { StopWorker(true); throw; }
                            response = status;
                        }
                    }
                 }
                }
                finally
                {
                    if (caller != null) caller.Dispose();
                }
                Wire.Write(listener, response);
                // A second read waits on the client before the finally block disconnects the pipe.
                Wire.Read(listener);
                lastIpcError = null;
            }
            catch (IOException error) { TracePipeError(error); }
            catch (UnauthorizedAccessException error) { TracePipeError(error); }
            catch (ObjectDisposedException) { if (stopping) break; }
            catch (Exception error) { TracePipeError(error); }
            finally
            {
                // Disconnecting returns the single pipe instance to a state where
                // WaitForConnection can accept the next client.
                try { if (listener != null && listener.IsConnected) listener.Disconnect(); }
                catch (Exception) { }
            }
        }
    }

    /// <summary>
    /// Once an owner exists, every request from another SID or another session, including status,
    /// gets permissionDenied; with no owner, any caller the pipe ACL admits may connect.
    /// </summary>
    string Handle(Dictionary<string, object> request, string sid, int session)
    {
        var op = (string)request["op"];
        if (owner != null && (owner != sid || session != ownerSession))
            return Wire.Encode(new { phase = "failed", message = "permissionDenied" });
        if (op == "disconnect")
        {
            journal!.Add("disconnect requested");
            StopWorker();
            return status;
        }
        if (op == "connect")
        {
            // A missing key or anything other than 64 lowercase hex characters throws, which Serve
            // logs without writing a reply.
            var candidateDigest = (string)request["keyDigest"];
            if (candidateDigest.Length != 64 ||
                !Regex.IsMatch(candidateDigest, "\\A[0-9a-f]{64}\\z"))
                throw new InvalidDataException();
            var items = new List<KeyValuePair<string, string>>();
            // Each entry must be a string of at most 1024 characters, begin with a drive letter
            // and backslash, end in .exe and contain no invalid path characters. A 65th entry
            // fails the count check, and one bad entry rejects the whole request.
            if (request.TryGetValue("excluded", out var rawExcluded) && rawExcluded != null)
                foreach (var raw in (System.Collections.IEnumerable)rawExcluded)
                {
                    var path = raw as string;
                    if (path == null || items.Count >= 64 || path.Length > 1024 ||
                        !Regex.IsMatch(path, "\\A[A-Za-z]:\\\\") ||
                        !path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                        path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                        throw new InvalidDataException();
                    items.Add(new KeyValuePair<string, string>(Path.GetFullPath(path), path));
                }
            // The ordinal SortedSet drops duplicates silently and keeps the order stable for the
            // comparison below; at most 64 distinct entries are accepted.
            var exIps = new SortedSet<string>(StringComparer.Ordinal);
            if (request.TryGetValue("excludedIps", out var rawExIps) && rawExIps != null)
                foreach (var raw in (System.Collections.IEnumerable)rawExIps)
                {
                    var entry = raw as string;
                    if (entry == null || exIps.Count >= 64 ||
                        !Regex.IsMatch(entry, "\\A[0-9a-f]{32}/[0-9]{1,3}(?:\\.[0-9]{1,3}){3}\\z"))
                        throw new InvalidDataException();
                    exIps.Add(entry);
                }
            // Sorting by normalized path makes the comparison with the stored excluded array
            // independent of the order the client sent.
            items.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Key, b.Key));
            var normalized = items.Select(item => item.Key).ToArray();
            var selected = items.Select(item => item.Value).ToArray();
            // A repeat connect with identical digest and lists returns the current status while a
            // worker runs or a retry is pending, rather than restarting.
            if (owner != null && digest == candidateDigest &&
                normalized.SequenceEqual(excluded) &&
                exIps.SequenceEqual(excludedIps))
            {
                if (worker != null || retry != null) return status;
            }
            journal!.Add("connect requested");
            // True only when an owner exists and a guarded "connected" phase has already cleared
            // the initial deadline, so changed settings on a live session get no new 90-second
            // limit.
            var wasEstablished = owner != null && initialDeadline == null;
            // Firewall rules for the new exclusions are applied with zero interface ids before
            // anything else changes, so a failure leaves the previous session untouched.
            try { guard.Replace(0, 0, normalized); }
            catch (Exception error)
            {
                journal!.Add("initial firewall failed " + DiagnosticJournal.ErrorCode(error));
                // With an existing owner, the failure is only logged and that owner's current
                // status is returned.
                if (owner == null)
                {
                    if (RejectExclusion(error, selected, sid, session)) return VisibleStatus(sid, session);
                    rejectedPath = null;
                    status = Wire.Encode(new { phase = "failed", message = "localFirewall" });
                }
                return status;
            }
            // Keeps the rules just installed; StopWorker also clears the owner, so the owner
            // fields are set again right after.
            StopWorker(false);
            owner = sid; ownerSession = session; digest = candidateDigest;
            excluded = normalized; excludedIps = exIps.ToArray(); selectedPaths = selected; attempt = 0;
            if (!wasEstablished)
            {
                bootstrapFailure = null;
                // Captured after StopWorker's increment, so only a later StopWorker or connect
                // cancels this deadline.
                int expected = generation;
                initialDeadline = new Timer(delegate
                {
                    lock (gate)
                    {
                        if (initialDeadline == null || expected != generation) return;
                        // A reason reported by the engine takes priority over the generic timeout
                        // message.
                        var failure = bootstrapFailure ?? "connectionTimeout";
                        StopWorker();
                        journal!.Add("initial connection deadline failure=" + failure);
                        status = Wire.Encode(new { phase = "failed", message = failure });
                    }
                }, null, InitialConnectMilliseconds, Timeout.Infinite);
            }
            StartWorker();
        }
        else if (op == "clear-appconfigs") rejectedPath = null;
        else if (op != "status" && op != "initial-state") throw new InvalidDataException();
        return VisibleStatus(sid, session);
    }

    /// <summary>
    /// Example: if caller A's path was rejected, A sees exclusionUnavailable with that path, while
    /// any other SID or session sees the stored status, which carries no path.
    /// </summary>
    string VisibleStatus(string sid, int session)
    {
        return rejectedPath != null && rejectedSid == sid && rejectedSession == session
            ? Wire.Encode(new { phase = "failed", message = "exclusionUnavailable", path = rejectedPath })
            : status;
    }

    /// <summary>
    /// Handles only a PolicyFailure at the excludedAppId stage whose index lies inside paths; any
    /// other error returns false, leaving the caller to choose retry or another failure.
    /// </summary>
    bool RejectExclusion(Exception error, string[] paths, string sid, int session)
    {
        if (!(error is ConnectionGuard.PolicyFailure policy) ||
            policy.Stage != "excludedAppId" || policy.ExcludedIndex >= (uint)paths.Length)
            return false;
        var path = paths[(int)policy.ExcludedIndex];
        // StopWorker clears rejectedPath, so the rejected fields must be set after it, not before.
        StopWorker();
        rejectedPath = path; rejectedSid = sid; rejectedSession = session;
        status = Wire.Encode(new { phase = "failed", message = "exclusionUnavailable" });
        return true;
    }

    void StartWorker()
    {
        // Timer callbacks can arrive after a disconnect or during shutdown, so no engine is
        // launched without an owner.
        if (stopping || owner == null) return;
        int number = ++workerNumber;
        var age = Stopwatch.StartNew();
        var tag = "worker=" + number + " ";
        var stage = "launch";
        journal!.Add(tag + "start retry=" + attempt);
        lastPhase = null; lastPaths = -1;
        // Shows "connecting" while the initial deadline runs and "reconnecting" afterwards.
        status = Wire.Encode(new { phase = initialDeadline != null ? "connecting" : "reconnecting" });
        // All three streams are redirected; the engine gets its settings only through stdin, never
        // through arguments.
        var info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "notvpn-engine.exe"))
        {
            WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        var p = new Process { StartInfo = info };
        try
        {
            stage = "retryGuard";
            // A retry reapplies the base rules with zero interface ids; the first launch relies on
            // the rules Handle already applied.
            if (attempt != 0) guard.Replace(0, 0, excluded);
            stage = "createJob";
            job = new WorkerJob();
            stage = "processStart";
            p.Start();
            stage = "assignJob";
            job.Assign(p);
            // Set only after the process is in the job; a failure before this point is cleaned up
            // by the catch block below.
            worker = p;
            bool guardedInterfaces = false, exited = false;
            // Completed by the null line that ends stdout; the exit watcher waits briefly on it so
            // final lines are handled before the exit.
            var stdoutDone = new System.Threading.Tasks.TaskCompletionSource<bool>();
            p.OutputDataReceived += delegate(object s, DataReceivedEventArgs e)
            {
                if (e.Data == null) { stdoutDone.TrySetResult(true); return; }
                // Empty lines and lines longer than 1024 characters are dropped without parsing.
                if (string.IsNullOrEmpty(e.Data) || e.Data.Length > 1024) return;
                lock (gate)
                {
                    try
                    {
                        // Any parse or conversion error in this block is swallowed by the trailing
                        // catch, so a malformed line is simply ignored.
                        var state = Wire.Decode(e.Data);
                        // 0.9.8 terminal breakdown: four buckets, no detail.
                        if (state.ContainsKey("carrierFailures")) {
                            journal!.Add(tag + "failures carrier=" + Convert.ToUInt32(state["carrierFailures"]) +
                                " security=" + Convert.ToUInt32(state["securityFailures"]) +
                                " session=" + Convert.ToUInt32(state["sessionFailures"]) +
                                " link=" + Convert.ToUInt32(state["linkFailures"]));
                            return;
                        }
                        object found;
                        // Only the listed stage names update stage and the journal; any other
                        // value is ignored. These diagnostic lines are handled even from a process
                        // that is no longer the current worker.
                        if (state.TryGetValue("diagnosticStage", out found)) {
                            switch (found as string) {
                                case "readRequest": case "installDirectory": case "runtime":
                                case "panic": case "platformTrust": case "manifestRoots":
                                case "manifestSources": case "manifestDatabase": case "manifestRecovery": case "manifestAuthority":
                                case "composition": case "pathDatabase": case "splitRouting":
                                case "manifest": case "physicalRoute": case "bundle":
                                case "bundleReady": case "bundleUnavailable": case "tun": case "dnsConfig":
                                case "routes": case "firewall": case "carriers": case "discoverPaths":
                                case "credential": case "credentialGranted":
                                    stage = (string)found;
                                    journal.Add(tag + "stage=" + stage);
                                    break;
                            }
                            return;
                        }
                        if (state.TryGetValue("diagnosticFailure", out found)) {
                            var kind = found as string;
                            // Kinds outside the list are logged as "other"; osCode and sqlite are
                            // appended only when they decode as ints.
                            switch (kind) {
                                case "manifestDatabase": case "manifestStore": case "manifestVerification":
                                case "manifestSources": case "manifestCandidate": case "io": case "tls": break;
                                default: kind = "other"; break;
                            }
                            var line = tag + "failed stage=" + stage + " kind=" + kind;
                            if (state.TryGetValue("osCode", out found) && found is int) line += " os_code=" + (int)found;
                            if (state.TryGetValue("sqlite", out found) && found is int) line += " sqlite=" + (int)found;
                            journal.Add(line);
                            return;
                        }
                        // Everything below applies only to the current worker.
                        if (!ReferenceEquals(worker, p)) return;
                        if (state.ContainsKey("bootstrapFailure"))
                        {
                            string reason = state["bootstrapFailure"] as string;
                            // Only the two listed reasons or an empty string are accepted; an
                            // empty string clears an earlier reason.
                            if (reason == "configurationUnavailable" || reason == "credentialUnavailable" || reason == string.Empty)
                            {
                                bootstrapFailure = string.IsNullOrEmpty(reason) ? null : reason;
                                if (bootstrapFailure != null) journal.Add("bootstrap failure=" + bootstrapFailure);
                            }
                            return;
                        }
                        if (exited) return;
                        // The engine reports its tunnel and split interface ids; the rules are
                        // rebound to them, and success sets guardedInterfaces, which gates the
                        // "connected" phase.
                        if (state.ContainsKey("guardTun"))
                        {
                            try
                            {
                                var tun = Convert.ToUInt64(state["guardTun"]);
                                if (tun == 0) throw new InvalidDataException();
                                guard.Replace(tun, Convert.ToUInt64(state["guardSplit"]), excluded);
                                guardedInterfaces = true;
                            }
                            catch (Exception error)
                            {
                                journal.Add("interface guard failed " + DiagnosticJournal.ErrorCode(error));
                                // When RejectExclusion succeeds, it has already stopped the
                                // session, so the exit watcher finds a different worker and does
                                // not retry; any other failure kills the engine, and its exit then
                                // leads to a retry.
                                if (!RejectExclusion(error, selectedPaths, owner!, ownerSession))
                                    try { p.Kill(); } catch { }
                            }
                            return;
                        }
                        var phase = (string)state["phase"];
                        // A "connected" report that arrives before the interfaces are guarded is
                        // ignored, so status stays at connecting.
                        if (phase == "connected" && !guardedInterfaces) return;
                        if (phase == "connected")
                        {
                            if (initialDeadline != null) { initialDeadline.Dispose(); initialDeadline = null; }
                            // Resetting attempt makes the next backoff after a later failure start
                            // again at 2 seconds.
                            attempt = 0;
                        }
                        // Once the session has been established, a "connecting" report is shown as
                        // "reconnecting" and re-encoded; other recognized phases are stored
                        // verbatim.
                        if (phase == "connecting" && initialDeadline == null)
                        {
                            state["phase"] = "reconnecting";
                            status = Wire.Encode(state);
                        }
                        else if (phase == "connected" || phase == "connecting" || phase == "reconnecting")
                            status = e.Data;
                        if (phase == "connected" || phase == "connecting" || phase == "reconnecting")
                        {
                            var paths = Convert.ToInt32(state["paths"]);
                            var dns = state.TryGetValue("dnsVerified", out found) && Equals(found, true);
                            // Logs when the phase changes, the DNS flag flips, paths cross zero,
                            // or 60 seconds have passed. Example: paths going from 3 to 2 logs
                            // nothing, while 1 to 0 logs a line.
                            if (phase != lastPhase || dns != lastDns ||
                                (paths > 0) != (lastPaths > 0) ||
                                sample.Elapsed.TotalSeconds >= 60)
                            {
                                journal!.Add("phase=" + phase + " paths=" + paths + "/" + Convert.ToInt32(state["pathsTotal"]) +
                                    " edges=" + Convert.ToInt32(state["servers"]) + "/" + Convert.ToInt32(state["serversTotal"]) +
                                    " anchor_dns=" + (dns ? "verified" : "unconfirmed"));
                                sample.Restart();
                                lastDns = dns;
                                lastPhase = phase;
                                lastPaths = paths;
                            }
                        }
                    }
                    catch (Exception) { }
                }
            };
            // Stderr is read and discarded so the redirected stream keeps draining.
            p.ErrorDataReceived += delegate { };
            stage = "readOutput";
            p.BeginOutputReadLine(); p.BeginErrorReadLine();
            stage = "localResolvers";
            // Collects up to eight distinct IPv4 resolvers from active, non-loopback adapters,
            // skipping the two adapter names and the one address listed.
            var local = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.Name != "notVPN" && n.Name != "notVPN-apps")
                .SelectMany(n => n.GetIPProperties().DnsAddresses)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork && a.ToString() != "10.49.30.1")
                .Select(a => a.ToString()).Distinct().Take(8).ToArray();
            stage = "writeRequest";
            Wire.WriteWorkerRequest(p.StandardInput.BaseStream,
                Wire.Encode(new {
                    digest = digest,
                    excluded = excluded,
                    excludedIps = excludedIps,
                    localDns = local
                }));
            stage = "awaitEngine";
            // The exit watcher polls every 500 ms, then marks the worker exited and drops its job
            // under the lock. It waits up to 750 ms for stdout to end before deciding what
            // follows.
            ThreadPool.QueueUserWorkItem(delegate
            {
                while (!p.WaitForExit(500)) { }
                lock (gate)
                {
                    exited = true;
                    if (ReferenceEquals(worker, p) && job != null)
                    {
                        job.Dispose();
                        job = null;
                    }
                }
                var complete = stdoutDone.Task.Wait(750);
                lock (gate)
                {
                    // Acts only if the process is still the worker; after a StopWorker, the
                    // watcher just disposes the process.
                    if (ReferenceEquals(worker, p))
                    {
                        int exitCode = p.ExitCode;
                        journal!.Add(tag + "exited code=" + exitCode + " hex=0x" + exitCode.ToString("X8") +
                            " stage=" + (exitCode == 20 ? "request" : exitCode == 21 ? "exclusions" : stage) +
                            " elapsed_ms=" + age.ElapsedMilliseconds + " stdout=" + (complete ? "complete" : "deadline"));
                        worker = null;
                        // Exit codes 20 and 21 are logged as the request and exclusions stages and
                        // end the session with localSettings; any other code schedules a retry.
                        if (exitCode == 20 || exitCode == 21) RejectWorkerSettings();
                        else ScheduleRetry();
                    }
                }
                p.Dispose();
            });
        }
        catch (Exception error)
        {
            journal!.Add(tag + "launch failed stage=" + stage + " " + DiagnosticJournal.ErrorCode(error));
            worker = null;
            try {
                if (p.HasExited) journal.Add(tag + "already exited code=" + p.ExitCode + " hex=0x" + p.ExitCode.ToString("X8"));
                else p.Kill();
            } catch (Exception) { }
            if (job != null) { job.Dispose(); job = null; }
            p.Dispose();
            if (!RejectExclusion(error, selectedPaths, owner!, ownerSession))
            {
                if (error is InvalidDataException || error is System.Text.EncoderFallbackException) RejectWorkerSettings();
                else ScheduleRetry();
            }
        }
    }

    /// <summary>
    /// StopWorker sets status to disconnected, so the failure status must be written after it.
    /// </summary>
    void RejectWorkerSettings()
    {
        StopWorker();
        status = Wire.Encode(new { phase = "failed", message = "localSettings" });
    }

    /// <summary>
    /// Backoff is min(30000, 1000 &lt;&lt; attempt) with attempt capped at 5: successive delays are
    /// 2, 4, 8, 16, then 30 seconds for every later retry.
    /// </summary>
    void ScheduleRetry()
    {
        if (stopping || owner == null) return;
        attempt = Math.Min(attempt + 1, 5);
        journal!.Add("retry delay_ms=" + Math.Min(30000, 1000 << attempt));
        status = Wire.Encode(new { phase = initialDeadline != null ? "connecting" : "reconnecting" });
        int expected = generation;
        retry = new Timer(delegate
        {
            lock (gate)
            {
                // A StopWorker or new connect between scheduling and firing changes generation or
                // clears retry, making this callback a no-op.
                if (retry == null || expected != generation) return;
                retry.Dispose(); retry = null;
                StartWorker();
            }
        }, null, Math.Min(30000, 1000 << attempt), Timeout.Infinite);
    }

    /// <summary>
    /// Clears ownership and settings, cancels both timers, and closes the engine's stdin with a
    /// one-second wait. It then disposes the job and waits up to 1.2 seconds more. The guard is
    /// kept only when releaseGuard is false, as Handle does before relaunching.
    /// </summary>
    void StopWorker(bool releaseGuard = true)
    {
        generation++;
        // Cleared before disposal so the old process's Exited handler finds a different reference
        // and does nothing.
        if (desktopOwner != null) { var old = desktopOwner; desktopOwner = null; old.Dispose(); }
        owner = digest = null;
        excluded = new string[0];
        excludedIps = new string[0];
        selectedPaths = new string[0];
        rejectedPath = rejectedSid = null;
        if (initialDeadline != null) { initialDeadline.Dispose(); initialDeadline = null; }
        if (retry != null) { retry.Dispose(); retry = null; }
        var p = worker;
        worker = null;
        try
        {
            if (p != null)
            {
                p.StandardInput.Close();
                p.WaitForExit(1000);
            }
        }
        catch (IOException) { }
        catch (InvalidOperationException) { }
        catch (System.ComponentModel.Win32Exception) { }
        finally
        {
            try
            {
                if (job != null) { job.Dispose(); job = null; }
                if (p != null) p.WaitForExit(1200);
            }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) { }
            finally
            {
                // Status is reset to disconnected even when closing or waiting threw.
                if (releaseGuard)
                    guard.Dispose();
                status = Wire.Encode(new { phase = "disconnected" });
            }
        }
    }

    protected override void OnSessionChange(SessionChangeDescription change)
    {
        // Only a logoff of the owner's session ends the connection; other session events are
        // ignored.
        lock (gate)
            if (owner != null && ownerSession == change.SessionId &&
                change.Reason == SessionChangeReason.SessionLogoff)
                StopWorker();
    }

    protected override void OnStop() => EndService("stop");

    void EndService(string reason)
    {
        // Set before taking the lock so Serve's check under the lock and StartWorker both stop;
        // disposing the listener then ends the Serve loop.
        stopping = true;
        journal!.Add("service ending reason=" + reason);
        lock (gate) StopWorker();
        if (listener != null) listener.Dispose();
        journal.Add("service stopped");
        journal.Dispose();
    }

    protected override void OnShutdown() => EndService("shutdown");

    public static int Main(string[] args)
    {
        // With no arguments the process runs as the service; the tool modes need exactly one
        // argument, return 2 for a wrong count or unknown argument, and return 1 on any exception.
        if (args.Length == 0) { Run(new TunnelService()); return 0; }
        try
        {
            if (args.Length != 1) return 2;
            // Removes root-folder scheduled tasks whose name matches the pattern and that have
            // exactly one action of type 0. That action must run the desktop executable beside
            // this one with "--reminder-" plus the name's last digit.
            if (args[0] == "--remove-reminders")
            {
                var expected = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "notVPN.exe");
                dynamic scheduler = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service", true));
                scheduler.Connect();
                dynamic folder = scheduler.GetFolder("\\");
                var removed = new List<string>();
                foreach (dynamic task in folder.GetTasks(1))
                {
                    string name = task.Name;
                    if (!Regex.IsMatch(name, "\\ApelneRia-S-1-[0-9-]+-expiry-[13]\\z")) continue;
                    dynamic actions = task.Definition.Actions;
                    // Task Scheduler collections are indexed from 1, so actions[1] is the single
                    // action.
                    if ((int)actions.Count != 1 || (int)actions[1].Type != 0) continue;
                    dynamic action = actions[1];
                    if (string.Equals((string)action.Path, expected, StringComparison.OrdinalIgnoreCase) &&
                        (string)action.Arguments == "--reminder-" + name[name.Length - 1])
                        removed.Add(name);
                }
                // Names are collected first and deleted only after enumeration ends.
                foreach (var name in removed)
                    folder.DeleteTask(name, 0);
                return 0;
            }
            if (args[0] == "--prepare-install")
            {
                // Only desktop processes running from the exact Program Files path are killed; if
                // one has not exited within 5 seconds, the command returns 1.
                var expected = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "notVPN", "notVPN.exe");
                foreach (var desktop in Process.GetProcessesByName("notVPN"))
                    using (desktop)
                    {
                        var path = desktop.MainModule.FileName;
                        if (!string.Equals(path, expected, StringComparison.OrdinalIgnoreCase)) continue;
                        desktop.Kill();
                        if (!desktop.WaitForExit(5000)) return 1;
                    }
                using (var service = new ServiceController("notVPN"))
                    try
                    {
                        if (service.Status != ServiceControllerStatus.Stopped)
                        {
                            if (service.Status != ServiceControllerStatus.StopPending) service.Stop();
                            // A timeout here throws and the outer catch returns 1.
                            service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
                        }
                    }
                    catch (InvalidOperationException error)
                    {
                        var inner = error.InnerException as System.ComponentModel.Win32Exception;
                        // An error whose inner Win32 code is 1060 is tolerated and the command
                        // still returns 0; anything else is rethrown.
                        if (inner == null || inner.NativeErrorCode != 1060) throw;
                    }
                return 0;
            }
            if (args[0] == "--wait-ready")
                using (var service = new ServiceController("notVPN"))
                {
                    // Waits up to 15 seconds for Running, then pauses and refreshes to confirm the
                    // service stayed running.
                    service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
                    Thread.Sleep(350);
                    service.Refresh();
                    return service.Status == ServiceControllerStatus.Running ? 0 : 1;
                }
        }
        catch (Exception) { return 1; }
        return 2;
    }
}
