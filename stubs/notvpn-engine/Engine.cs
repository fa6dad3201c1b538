// Stand-in for notvpn-engine.exe, notVPN's native engine (it makes the tunnel adapters
// and carries the traffic). This is not that engine: it reads and checks the request
// that TunnelService writes on stdin, reports a stage, the guarded interfaces and the
// phases as the service reads them, carries no traffic, and exits when stdin closes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

static class Engine
{
    static int Main()
    {
        var json = new JavaScriptSerializer();
        Dictionary<string, object> request;
        try { request = json.Deserialize<Dictionary<string, object>>(Console.In.ReadLine() ?? string.Empty); }
        catch (Exception) { return 20; }
        if (request == null || !request.TryGetValue("digest", out var digest) ||
            !(digest is string text) || !Regex.IsMatch(text, "\\A[0-9a-f]{64}\\z"))
            return 20;
        if (request.TryGetValue("excludedIps", out var ips) && ips != null)
        {
            if (!(ips is IList chains)) return 20;
            foreach (var chain in chains)
                if (!(chain is string value) || !Regex.IsMatch(value, "\\A[0-9a-f]{32}/[0-9]{1,3}(?:\\.[0-9]{1,3}){3}\\z"))
                    return 21;
        }
        Console.WriteLine(json.Serialize(new { diagnosticStage = "readRequest" }));
        Console.WriteLine(json.Serialize(new { guardTun = 1, guardSplit = 2 }));
        Console.WriteLine(json.Serialize(new { phase = "connecting", paths = 0, pathsTotal = 1, servers = 0, serversTotal = 1, dnsVerified = false }));
        Console.WriteLine(json.Serialize(new { phase = "connected", paths = 1, pathsTotal = 1, servers = 1, serversTotal = 1, dnsVerified = false }));
        while (Console.In.ReadLine() != null) { }
        return 0;
    }
}
