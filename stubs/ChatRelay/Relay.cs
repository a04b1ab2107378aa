// Replacement for Team Chat's relay server (which can't be had here): a loopback HTTP listener written from
// QUANOVIO.Chat.ChatService's calls. Every request is a POST; its X-PP-Sig header ("name:userkey:unixtime:hmac",
// the name in unpadded base64url, the HMAC-SHA256 of the first three fields under the signing key in lowercase
// hex) is checked before anything else. JSON bodies in, JSON replies out in the shape ChatService reads
// (ChatResult: ok, error, detail, code, name, key, msgs, last, rev, more, deleted, users, friends); /upload
// takes the raw bytes with X-Room and X-Ext headers, /att answers with the stored bytes. Rooms live in memory.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace ChatRelay;

public sealed class Relay : IDisposable
{
    // A signature older or newer than this (seconds) is refused.
    private const long MaxSkew = 300;

    private readonly HttpListener _listener = new HttpListener();
    private readonly byte[] _signingKey;
    private readonly Rooms _rooms = new Rooms();
    private Thread? _loop;

    public Relay(int port, string signingKey)
    {
        Port = port;
        _signingKey = Encoding.UTF8.GetBytes(signingKey);
        _listener.Prefixes.Add(Address + "/");
    }

    public int Port { get; }

    /// <summary>The address to give the add-in (its ChatRelay setting).</summary>
    public string Address => "http://localhost:" + Port;

    public void Start()
    {
        _listener.Start();
        _loop = new Thread(Serve) { IsBackground = true, Name = "ChatRelay" };
        _loop.Start();
    }

    public void Dispose()
    {
        try { _listener.Stop(); } catch (ObjectDisposedException) { }
        _listener.Close();
        _loop?.Join(2000);
    }

    private void Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = _listener.GetContext(); }
            catch (HttpListenerException) { return; }
            catch (ObjectDisposedException) { return; }
            catch (InvalidOperationException) { return; }
            try { Handle(context); }
            catch (Exception ex) { Reply(context.Response, 500, Rooms.Fail("server_error", ex.Message)); }
        }
    }

    private void Handle(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        HttpListenerResponse response = context.Response;
        if (request.HttpMethod != "POST")
        {
            Reply(response, 405, Rooms.Fail("post_only"));
            return;
        }
        string? user, name;
        string? refused = CheckSignature(request.Headers["X-PP-Sig"], out user, out name);
        if (refused != null)
        {
            Reply(response, 401, Rooms.Fail(refused));
            return;
        }
        string path = request.Url!.AbsolutePath;
        byte[] body;
        using (var buffer = new MemoryStream())
        {
            request.InputStream.CopyTo(buffer);
            body = buffer.ToArray();
        }

        lock (_rooms)
        {
            _rooms.Seen(user!, name!);
            if (path == "/upload")
            {
                Reply(response, 200, _rooms.Upload(user!, request.Headers["X-Room"], request.Headers["X-Ext"], body));
                return;
            }
            JsonElement args;
            try
            {
                using JsonDocument doc = JsonDocument.Parse(body);
                args = doc.RootElement.Clone();
            }
            catch (JsonException)
            {
                Reply(response, 400, Rooms.Fail("bad_request"));
                return;
            }
            if (args.ValueKind != JsonValueKind.Object)
            {
                Reply(response, 400, Rooms.Fail("bad_request"));
                return;
            }
            if (path == "/att")
            {
                byte[]? data = _rooms.Attachment(Rooms.Str(args, "key"));
                if (data == null)
                {
                    Reply(response, 404, Rooms.Fail("not_found"));
                    return;
                }
                response.ContentType = "application/octet-stream";
                response.ContentLength64 = data.Length;
                response.OutputStream.Write(data, 0, data.Length);
                response.Close();
                return;
            }
            object? result = path switch
            {
                "/open" => _rooms.Open(user!, Rooms.Str(args, "room"), Rooms.Str(args, "n")),
                "/create" => _rooms.Create(user!, Rooms.Str(args, "n")),
                "/send" => _rooms.Send(user!, Rooms.Str(args, "room"), Rooms.Str(args, "text"), Rooms.Str(args, "kind"), Rooms.Str(args, "px")),
                "/poll" => _rooms.Poll(user!, Rooms.Str(args, "room"), Rooms.Long(args, "since")),
                "/history" => _rooms.History(user!, Rooms.Str(args, "room"), (int)Rooms.Long(args, "count"),
                    args.TryGetProperty("after", out _) ? Rooms.Long(args, "after") : null,
                    args.TryGetProperty("before", out _) ? Rooms.Long(args, "before") : null),
                "/search" => _rooms.Search(user!, Rooms.Str(args, "room"), Rooms.Str(args, "q"), (int)Rooms.Long(args, "count")),
                "/leave" => _rooms.Leave(user!, Rooms.Str(args, "room")),
                "/delete" => _rooms.Delete(user!, Rooms.Str(args, "room"), Rooms.Longs(args, "ids")),
                "/edit" => _rooms.Edit(user!, Rooms.Str(args, "room"), Rooms.Long(args, "id"), Rooms.Str(args, "text")),
                "/me" => _rooms.Me(user!),
                "/friend/add" => _rooms.AddFriend(user!, Rooms.Str(args, "code")),
                "/friend/list" or "/dmrooms" => _rooms.Friends(user!),
                "/friend/remove" => _rooms.RemoveFriend(user!, Rooms.Str(args, "friend")),
                "/unread" => _rooms.Unread(user!, args.TryGetProperty("rooms", out JsonElement list) ? list : default),
                _ => null,
            };
            if (result == null) Reply(response, 404, Rooms.Fail("unknown_path"));
            else Reply(response, 200, result);
        }
    }

    /// <summary>Null when the header is ChatService's signature under this relay's key; else the refusal.</summary>
    private string? CheckSignature(string? header, out string? user, out string? name)
    {
        user = name = null;
        string[] parts = (header ?? "").Split(':');
        if (parts.Length != 4 || parts[1].Length == 0) return "bad_sig";
        string signed = parts[0] + ":" + parts[1] + ":" + parts[2];
        byte[] mac;
        using (var hmac = new HMACSHA256(_signingKey)) mac = hmac.ComputeHash(Encoding.UTF8.GetBytes(signed));
        byte[] given;
        try { given = Convert.FromHexString(parts[3]); }
        catch (FormatException) { return "bad_sig"; }
        if (!CryptographicOperations.FixedTimeEquals(mac, given)) return "bad_sig";
        if (!long.TryParse(parts[2], out long sent) || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - sent) > MaxSkew)
            return "stale_sig";
        try
        {
            string b64 = parts[0].Replace('-', '+').Replace('_', '/');
            name = Encoding.UTF8.GetString(Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=')));
        }
        catch (FormatException) { return "bad_sig"; }
        user = parts[1];
        return null;
    }

    private static void Reply(HttpListenerResponse response, int status, object body)
    {
        byte[] data = JsonSerializer.SerializeToUtf8Bytes(body);
        response.StatusCode = status;
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = data.Length;
        response.OutputStream.Write(data, 0, data.Length);
        response.Close();
    }
}
