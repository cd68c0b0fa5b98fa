// Stand-in for the web services outside this repository that RoyaleServer (001) talks to:
//  - the master server's listing: POST <master_url>?heartbeat=1 with the status JSON (GameServer.LocksAndMapExtras.cs, Heartbeat);
//  - the demo upload after a match: POST demo_upload.php beside master_url, X-RR-Port / X-RR-Name (GameServer.Net.cs, DemoUpload);
//  - the leaderboard ledger: POST <leaderboard_url>?report=1, HMAC-signed (GameServer.Machines.cs, SendStatsReport; StatsReport.Sign);
//  - the shared ban list: GET <ban_list_url> (GameServer.BansAndBradley.cs, TickSharedBans);
//  - the web host clients fetch file maps from: map_url / map_col_url / map_pop_url with {hash} (GameServer.Lobby.cs, SendMapUrls;
//    ClientSession.TryHttpMap).
// Usage: MasterServer <port> <folder> [leaderboard_key]
// It listens on http://127.0.0.1:<port>/ only. What is posted is kept in <folder> (heartbeat.json, reports.jsonl,
// demos/<port>_<name>) and every GET is served from <folder>: by its path, or, when the last path segment is a
// 40-hex SHA-1 (the {hash} of a map URL, with or without an extension), by the file in <folder> with that content hash.
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace DorviTec.Stubs;

public static class Program
{
    static string _root = "";
    static string _key = "";
    // Nonces already taken, so a captured report can't be replayed.
    static readonly HashSet<string> _nonces = new();
    // path -> (length, write time, SHA-1), so a map is hashed once, not on every request.
    static readonly Dictionary<string, (long Len, DateTime At, string Hash)> _hashes = new();

    /// <summary>Listens until Ctrl+C or the process is ended.</summary>
    public static int Main(string[] args)
    {
        if (args.Length < 2 || !int.TryParse(args[0], out int port))
        {
            Console.Error.WriteLine("usage: MasterServer <port> <folder> [leaderboard_key]");
            return 2;
        }
        _root = Path.GetFullPath(args[1]);
        _key = args.Length > 2 ? args[2] : "";  // the server's leaderboard_key defaults to "" too
        Directory.CreateDirectory(_root);
        var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; http.Stop(); };
        Console.WriteLine($"listening on http://127.0.0.1:{port}/ (folder {_root})");
        while (http.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = http.GetContext(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { break; }
            int code;
            try { code = Handle(ctx.Request, ctx.Response); }
            catch (Exception e) { code = Reply(ctx.Response, 500, e.Message); }
            finally { try { ctx.Response.Close(); } catch { } }
            Console.WriteLine($"{ctx.Request.HttpMethod} {ctx.Request.Url?.PathAndQuery} -> {code}");
        }
        return 0;
    }

    static int Handle(HttpListenerRequest req, HttpListenerResponse res)
    {
        string query = req.Url?.Query ?? "";
        string path = req.Url?.AbsolutePath ?? "/";
        if (req.HttpMethod == "GET") return Serve(path, res);
        if (req.HttpMethod != "POST") return Reply(res, 405, "GET or POST");
        byte[] body;
        using (var ms = new MemoryStream()) { req.InputStream.CopyTo(ms); body = ms.ToArray(); }

        if (HasFlag(query, "heartbeat"))
        {
            // The listing keeps only the latest status of the server.
            WriteWhole(Path.Combine(_root, "heartbeat.json"), body);
            return Reply(res, 200, "ok");
        }
        if (HasFlag(query, "report"))
        {
            string json = Encoding.UTF8.GetString(body);
            string? why = CheckReport(req, json);
            if (why != null) return Reply(res, 401, why);
            File.AppendAllText(Path.Combine(_root, "reports.jsonl"), json.ReplaceLineEndings(" ") + "\n");
            return Reply(res, 200, "ok");
        }
        if (path.EndsWith("/demo_upload.php", StringComparison.Ordinal))
        {
            string? port = req.Headers["X-RR-Port"], name = req.Headers["X-RR-Name"];
            if (!int.TryParse(port, out _) || string.IsNullOrWhiteSpace(name) || body.Length == 0)
                return Reply(res, 400, "X-RR-Port, X-RR-Name and a demo body are needed");
            string dir = Path.Combine(_root, "demos");
            Directory.CreateDirectory(dir);
            // The name comes from the wire: only its file-name part is used.
            WriteWhole(Path.Combine(dir, port + "_" + Path.GetFileName(name)), body);
            return Reply(res, 200, "ok");
        }
        return Reply(res, 404, "unknown request");
    }

    /// <summary>Null when the report's signature, timestamp and nonce hold; otherwise why not.</summary>
    static string? CheckReport(HttpListenerRequest req, string json)
    {
        string? ts = req.Headers["X-RR-Timestamp"], nonce = req.Headers["X-RR-Nonce"], sig = req.Headers["X-RR-Signature"];
        if (!long.TryParse(ts, out long seconds) || string.IsNullOrEmpty(nonce) || string.IsNullOrEmpty(sig))
            return "X-RR-Timestamp, X-RR-Nonce and X-RR-Signature are needed";
        // The same bytes the server signs (StatsReport.Sign): seconds, newline, nonce, newline, body.
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_key));
        byte[] want = Encoding.ASCII.GetBytes(Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes($"{seconds}\n{nonce}\n{json}"))).ToLowerInvariant());
        if (!CryptographicOperations.FixedTimeEquals(want, Encoding.ASCII.GetBytes(sig))) return "bad signature";
        if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - seconds) > 300) return "stale timestamp";
        if (!_nonces.Add(nonce)) return "nonce already used";
        return null;
    }

    /// <summary>A file of the folder by its path, else by the SHA-1 its last path segment names.</summary>
    static int Serve(string urlPath, HttpListenerResponse res)
    {
        string file = Path.GetFullPath(Path.Combine(_root, Uri.UnescapeDataString(urlPath).TrimStart('/')));
        // Nothing outside the folder is served.
        if (!file.StartsWith(_root, StringComparison.Ordinal) || !File.Exists(file))
        {
            string seg = Path.GetFileNameWithoutExtension(urlPath).ToLowerInvariant();
            file = seg.Length == 40 && seg.All(Uri.IsHexDigit) ? ByHash(seg) ?? "" : "";
        }
        if (file == "") return Reply(res, 404, "not found");
        using var f = File.OpenRead(file);
        res.StatusCode = 200;
        res.ContentType = "application/octet-stream";
        res.ContentLength64 = f.Length;
        f.CopyTo(res.OutputStream);
        return 200;
    }

    static string? ByHash(string hash)
    {
        foreach (string f in Directory.EnumerateFiles(_root, "*", SearchOption.AllDirectories))
        {
            var info = new FileInfo(f);
            if (!_hashes.TryGetValue(f, out var h) || h.Len != info.Length || h.At != info.LastWriteTimeUtc)
            {
                using (var s = info.OpenRead()) h = (info.Length, info.LastWriteTimeUtc, Convert.ToHexString(SHA1.HashData(s)).ToLowerInvariant());
                _hashes[f] = h;
            }
            if (h.Hash == hash) return f;
        }
        return null;
    }

    static bool HasFlag(string query, string name) =>
        query.TrimStart('?').Split('&').Contains(name + "=1");

    /// <summary>Writes beside and renames, so a test reading the file never sees half of it.</summary>
    static void WriteWhole(string path, byte[] data)
    {
        File.WriteAllBytes(path + ".part", data);
        File.Move(path + ".part", path, true);
    }

    static int Reply(HttpListenerResponse res, int code, string text)
    {
        byte[] b = Encoding.UTF8.GetBytes(text);
        res.StatusCode = code;
        res.ContentType = "text/plain; charset=utf-8";
        res.ContentLength64 = b.Length;
        res.OutputStream.Write(b);
        return code;
    }
}
