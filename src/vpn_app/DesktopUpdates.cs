/*
 * Checks a list of mirror hosts for a release manifest and, when it names a newer build,
 * downloads, verifies and launches that installer. Check tries the hosts in order and reads a
 * size-bounded manifest and checksum file from the first host that gets through without an
 * exception. It then stores that host, the SHA-256 digest, the certificate thumbprint and a temp
 * path in the shared offer field. Install only proceeds after a Check that stored an offer for the
 * same build. It streams the installer to the temp path while hashing it, checks the digest, the
 * signing certificate and the Authenticode signature, and only then starts the installer. Progress
 * is published through a volatile field, and the installing flag makes overlapping Install calls
 * return started=false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal sealed class DesktopUpdates
{
    /// <summary>
    /// An update is offered only when the manifest build is strictly greater; for example, build 10
    /// is offered and build 9 is not.
    /// </summary>
    private const int CurrentBuild = 9;
    /// <summary>
    /// 200 MiB, or 209,715,200 bytes, checked against both Content-Length and the running byte
    /// count.
    /// </summary>
    private const int MaxInstaller = 200 * 1024 * 1024;
    /// <summary>
    /// Redirects are not followed, so each request is answered by the host named in its URL.
    /// </summary>
    private static readonly HttpClient client = new HttpClient(new HttpClientHandler
        { AllowAutoRedirect = false, UseCookies = false });
    private static readonly string[] hosts = { "primary-mirror.example", "backup-mirror.example" };
    /// <summary>
    /// Holds an anonymous object that is replaced whole, so a reader never sees stage, received and
    /// total from different updates.
    /// </summary>
    private object progress;
    /// <summary>
    /// Written by Check and snapshotted by Install; null means there is nothing to install.
    /// </summary>
    private Dictionary<string, object> offer;
    /// <summary>
    /// 0 when idle and 1 while an install runs, claimed through Interlocked.Exchange.
    /// </summary>
    private int installing;

    /// <summary>
    /// Mirrors the native WINTRUST_FILE_INFO layout, so the field order must not change; size
    /// carries the marshaled struct size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class TrustFile
    {
        public int size = Marshal.SizeOf(typeof(TrustFile));
        public string path;
        public IntPtr handle, subject;
    }

    /// <summary>
    /// Mirrors the native WINTRUST_DATA layout field for field; file points at the marshaled
    /// TrustFile.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private sealed class TrustData
    {
        public int size = Marshal.SizeOf(typeof(TrustData));
        public IntPtr policyData, clientData;
        public int ui = 2, revocation = 0, choice = 1; // no UI, no revocation check (as the chain policy), a file
        public IntPtr file;
        /// <summary>
        /// Zero asks WinVerifyTrust to keep no state, so no state handle has to be released
        /// afterwards.
        /// </summary>
        public int stateAction;
        public IntPtr state, url;
        public int providerFlags, uiContext;
        public IntPtr signatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr window, [MarshalAs(UnmanagedType.LPStruct)] Guid action, TrustData data);

    // The file's own Authenticode signature (WINTRUST_ACTION_GENERIC_VERIFY_V2), not only the certificate in it.
    private static bool Trusted(string path)
    {
        // StructureToPtr copies path into unmanaged memory as a Unicode string, and
        // DestroyStructure frees that string before FreeHGlobal frees the block itself.
        var file = new TrustFile { path = path };
        var pointer = Marshal.AllocHGlobal(file.size);
        Marshal.StructureToPtr(file, pointer, false);
        try
        {
            // Only a return of 0 counts as trusted; any nonzero status, such as unsigned or
            // altered content, yields false.
            return WinVerifyTrust(IntPtr.Zero, new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"), new TrustData { file = pointer }) == 0;
        }
        finally
        {
            Marshal.DestroyStructure(pointer, typeof(TrustFile));
            Marshal.FreeHGlobal(pointer);
        }
    }

    /// <summary>
    /// Null until the first SetProgress call.
    /// </summary>
    internal object Progress { get { return Volatile.Read(ref progress); } }

    private void SetProgress(string stage, long received, long? total)
    {
        Volatile.Write(ref progress, new { stage = stage,
                                           received = received, total = total });
    }

    /// <summary>
    /// Reads the body in 64 KiB chunks and fails as soon as the total would exceed bound; with
    /// bound 4096, a 5000-byte body throws on its first chunk. Status codes 200 to 399 pass.
    /// </summary>
    private static async Task<byte[]> DownloadSmall(Uri url, int bound,
                                                    CancellationToken cancel)
    {
        using (var res = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancel))
        {
            if ((int)res.StatusCode < 200 || (int)res.StatusCode >= 400)
                throw new InvalidOperationException("HTTP " + (int)res.StatusCode);
            using (var stream = await res.Content.ReadAsStreamAsync())
            using (var buffer = new MemoryStream())
            {
                var chunk = new byte[65536]; int n;
                while ((n = await stream.ReadAsync(chunk, 0, chunk.Length, cancel)) > 0)
                {
                    if (buffer.Length + n > bound) throw new InvalidOperationException("too large");
                    buffer.Write(chunk, 0, n);
                }
                return buffer.ToArray();
            }
        }
    }

    internal async Task<object> Check()
    {
        for (int candidate = 0; candidate < hosts.Length; candidate++)
        {
            string host = hosts[candidate];
            try
            {
                // The millisecond timestamp makes each request URL unique.
                var url = new Uri("https://" + host + "/s/assets/app-update.json?check=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                byte[] bytes;
                using (var cts = new CancellationTokenSource(10000))
                    bytes = await DownloadSmall(url, 65536, cts.Token);
                // Missing keys or non-string values throw non-InvalidOperationException errors,
                // which are reported as "network" if this is the last host.
                var manifest = new JavaScriptSerializer { MaxJsonLength = 65536 }.Deserialize<Dictionary<string, object>>(System.Text.Encoding.UTF8.GetString(bytes));
                int newer = Convert.ToInt32(manifest["build"], CultureInfo.InvariantCulture);
                // Normalised to the form of X509Certificate2.Thumbprint, so "ab:cd" becomes
                // "ABCD".
                string fingerprint = ((string)manifest["certificateFingerprint"]).Replace(":", "").ToUpperInvariant();
                string version = (string)manifest["displayVersion"];
                // GetFileName drops directory parts, so "../x.exe" becomes "x.exe" and the temp
                // path stays in the temp folder.
                string fileName = Path.GetFileName((string)manifest["fileName"]);
                string assetBase = (string)manifest["assetBase"];
                string installer = "/s/assets/" + fileName;
                var update = new Dictionary<string, object> { { "available", newer > CurrentBuild }, { "build", newer }, { "version", version }, { "installer", installer } };
                // A build that is not newer also clears any earlier offer.
                if (newer <= CurrentBuild) { offer = null; return update; }
                var installerUrl = new Uri("https://" + host + installer);
                // Rejects the URL if parsing the concatenated string yields a different host than
                // the mirror.
                if (installerUrl.Host != host) throw new InvalidOperationException("host");
                string path = Path.Combine(Path.GetTempPath(), fileName);
                // assetBase is inserted unchanged, which is why the parsed host is checked on the
                // next line.
                var checksumUrl = new Uri("https://" + host + assetBase + "/checksums-" + version + ".sha256");
                if (checksumUrl.Host != host) throw new InvalidOperationException("checksum host");
                byte[] checksumBytes;
                using (var cts = new CancellationTokenSource(180000)) checksumBytes = await DownloadSmall(checksumUrl, 4096, cts.Token);
                // The trimmed file must be exactly 64 hex characters; a "hash  filename" line
                // fails the length check.
                string expected = checksumBytes == null ? "" : System.Text.Encoding.ASCII.GetString(checksumBytes).Trim();
                if (expected.Length != 64) throw new InvalidOperationException("digest");
                var digest = new byte[32];
                // Two hex characters per byte; for example, "0a" parses to 10.
                for (int i = 0; i < digest.Length; i++)
                    if (!byte.TryParse(expected.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out digest[i]))
                        throw new InvalidOperationException("digest");
                offer = new Dictionary<string, object> { { "host", host }, { "build", newer }, { "version", version }, { "installer", installer }, { "sha256", digest }, { "fingerprint", fingerprint }, { "path", path } };
                return update;
            }
            catch (Exception error)
            {
                // Failures on earlier hosts are swallowed so the next host is tried; only
                // InvalidOperationException messages reach the caller.
                if (candidate + 1 == hosts.Length)
                    return new Dictionary<string, string> { { "error", error is InvalidOperationException ? error.Message : "network" } };
            }
        }
        // Reached only when hosts is empty.
        return null;
    }

    internal async Task<object> Install(int build)
    {
        string error;
        // Taken before anything else, so a concurrent Check replacing offer cannot change the host
        // or digest in the middle of an install.
        var current = offer;
        if (Interlocked.Exchange(ref installing, 1) == 1)
            return new Dictionary<string, bool> { { "started", false } };
        FileStream output = null;
        Stream source = null;
        HttpResponseMessage response = null;
        CancellationTokenSource cts = null;
        bool handedOff = false;
        try
        {
            // A build number different from the stored offer is treated as no offer.
            if (current == null || Convert.ToInt64(current["build"], CultureInfo.InvariantCulture) != build)
                throw new InvalidOperationException("Download the release in this window.");
            string host = (string)current["host"], installer = (string)current["installer"];
            var digest = Convert.ToBase64String((byte[])current["sha256"]);
            var url = new Uri("https://" + host + installer);
            var path = (string)current["path"];
            var chainPolicy = new X509ChainPolicy { RevocationMode = X509RevocationMode.NoCheck };
            var subject = "";
            var valid = false;
            cts = new CancellationTokenSource();
            response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            if ((int)response.StatusCode < 200 || (int)response.StatusCode >= 400) throw new InvalidOperationException("HTTP " + (int)response.StatusCode);
            var total = response.Content.Headers.ContentLength;
            // Rejects early when Content-Length is too large; the running check below covers a
            // missing or understated length.
            if (total.HasValue && total.Value > MaxInstaller) throw new InvalidOperationException("too large");
            source = await response.Content.ReadAsStreamAsync();
            output = File.Create(path);
            using (var sha = SHA256.Create())
            {
                var bytes = new byte[65536]; long received = 0; int n;
                while ((n = await source.ReadAsync(bytes, 0, bytes.Length, cts.Token)) > 0)
                {
                    if (received + n > MaxInstaller) throw new InvalidOperationException("too large");
                    sha.TransformBlock(bytes, 0, n, null, 0);
                    await output.WriteAsync(bytes, 0, n, cts.Token);
                    SetProgress("downloading", received += n, total);
                }
                // Completes the hash over everything fed in by TransformBlock; sha.Hash is only
                // valid after this call.
                sha.TransformFinalBlock(new byte[0], 0, 0);
                if (Convert.ToBase64String(sha.Hash) != digest) throw new InvalidOperationException("digest");
            }
            // Closing the stream flushes every byte before the size, certificate and signature are
            // read from disk.
            output.Dispose();
            output = null;
            var file = new FileInfo(path);
            SetProgress("verifying", file.Length, file.Length);
            // An unsigned file makes this throw a cryptographic exception, which is reported as
            // "verification".
            var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            subject = certificate.GetNameInfo(X509NameType.SimpleName, false) ?? "";
            // The && operators short-circuit, so the Authenticode check runs only after the
            // thumbprint, subject and chain checks all pass.
            valid = certificate.Thumbprint == (string)current["fingerprint"]
                 && subject == "Example Vendor Ltd"
                 && new X509Chain { ChainPolicy = chainPolicy }.Build(certificate)
                 && Trusted(path);
            if (!valid) throw new InvalidOperationException("certificate");
            source.Dispose();
            source = null;
            response.Dispose();
            response = null;
            cts.Dispose();
            cts = null;
            // Disposing the Process object does not stop the installer; handedOff keeps finally
            // from deleting the launched file.
            using (System.Diagnostics.Process.Start(path, "/VERYSILENT /NORESTART"))
            {
                handedOff = true;
            }
            return new Dictionary<string, bool> { { "started", true } };
        }
        catch (Exception failure)
        {
            // Any exception other than InvalidOperationException is reported as "verification".
            error = failure is InvalidOperationException ? failure.Message : "verification";
        }
        finally
        {
            if (source != null) source.Dispose();
            if (response != null) response.Dispose();
            if (output != null) output.Dispose();
            if (cts != null) cts.Dispose();
            // On every failure path the temp file is deleted, ignoring delete errors, and
            // installing returns to 0; after a launch it stays 1.
            if (!handedOff) { try { if (current != null) File.Delete((string)current["path"]); } catch (Exception) {} Volatile.Write(ref installing, 0); }
        }
        // Any failure discards the offer, so a retry needs a fresh Check.
        offer = null;
        return new Dictionary<string, string> { { "error", error } };
    }
}
