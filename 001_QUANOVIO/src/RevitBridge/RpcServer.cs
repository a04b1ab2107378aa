/*
 * Runs a loopback HTTP listener that accepts JSON-RPC requests. It answers handshakes and tool
 * listings itself and sends tool calls to the Revit API thread through a RevitQueue, each with a
 * time budget. Start opens the TcpListener and a background accept thread, and each accepted
 * connection is handled on the thread pool. There TryReadRequest parses the raw request,
 * HandleClient checks a header, the tokenized path and the HTTP method, and Dispatch builds result
 * or error objects via MakeResult and MakeError. Counters, last-call details and per-client
 * activity are public state written from worker threads, and stateChanged subscribers are invoked
 * when they change or the server starts or stops.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RevitBridge
{
    /// <summary>
    /// Minimal JSON-RPC (MCP) server over HTTP on the loopback interface.
    /// Tool calls are handed to the Revit API thread through a request queue.
    /// </summary>
    internal sealed class RpcServer
    {
        /// <summary>
        /// Backing field for the shared instance that GetInstance creates on its first call.
        /// </summary>
        private static RpcServer instance;
        /// <summary>
        /// Runs tool calls on the Revit API thread; Dispatch waits on it with a per-call budget in
        /// milliseconds.
        /// </summary>
        private readonly QUANOVIO.Shared.RevitQueue queue;

        public static RpcServer Instance { get => instance; private set => instance = value; }

        // Invoked whenever the server state or client activity changes.
        private Action stateChanged;

        /// <summary>
        /// Lock-free add: combine the handler with the delegate last seen and publish it only if
        /// the field still holds that delegate. Otherwise retry with the newer value, so concurrent
        /// subscriptions are never lost.
        /// </summary>
        public void SubscribeStateChanged(Action handler)
        {
            Action current = stateChanged;
            Action previous;
            do
            {
                previous = current;
                Action combined = (Action)Delegate.Combine(previous, handler);
                current = Interlocked.CompareExchange(ref stateChanged, combined, previous);
            } while (!ReferenceEquals(current, previous));
        }

        /// <summary>
        /// Same compare-and-swap loop as SubscribeStateChanged, using Delegate.Remove. Removing a
        /// handler that is not subscribed leaves the list unchanged, and removing the last one
        /// leaves the field null.
        /// </summary>
        public void UnsubscribeStateChanged(Action handler)
        {
            Action current = stateChanged;
            Action previous;
            do
            {
                previous = current;
                Action remaining = (Action)Delegate.Remove(previous, handler);
                current = Interlocked.CompareExchange(ref stateChanged, remaining, previous);
            } while (!ReferenceEquals(current, previous));
        }

        private TcpListener listener;
        private Thread acceptThread;
        /// <summary>
        /// Written by Start and Stop and read by the accept thread; volatile so the loop sees
        /// Stop's write without caching the value.
        /// </summary>
        private volatile bool running;
        private int port;

        // Protocol revisions this server supports.
        private static readonly string[] supportedProtocolVersions = new string[] { Resources.Strings.MG(), Resources.Strings.Mg(), Resources.Strings.MH() };

        public int Port { get => port; private set => port = value; }
        /// <summary>
        /// A public field rather than a property so Dispatch can pass it by ref to
        /// Interlocked.Increment from concurrent workers.
        /// </summary>
        public int RequestCount; // tool calls received

        // Time and name of the latest tool call.
        public DateTime lastRequestTime = DateTime.MinValue;

        /// <summary>
        /// Starts as the same resource string Dispatch stores when a tool call carries no name.
        /// </summary>
        public string lastMethod = Resources.Strings.p();
        // Per-client activity: client tag -> time of its latest request.
        // Concurrent because several clients can hit the server at once.
        public readonly ConcurrentDictionary<string, DateTime> clientActivity = new ConcurrentDictionary<string, DateTime>();

        /// <summary>
        /// Private, so the only way to obtain a server is GetInstance.
        /// </summary>
        private RpcServer(QUANOVIO.Shared.RevitQueue revitQueue) {
            queue = revitQueue;
        }

        public bool Running => running;

        /// <summary>
        /// Creates the server and its RevitQueue on first use; later calls return that same object.
        /// </summary>
        public static RpcServer GetInstance() {
            if (Instance == null) {
                Instance = new RpcServer(new QUANOVIO.Shared.RevitQueue(Resources.Strings.Iz()));
            }

            return Instance;
        }

        /// <summary>
        /// Start the listener. Idempotent: a second call while running is a
        /// no-op.
        /// </summary>
        public void Start()
        {
            if (running) return;

            // Port is re-read from settings on each start, so a changed setting applies after
            // Stop and Start.
            Port = AppSettings.Port;
            // Bound to IPAddress.Loopback, so only local processes can connect. If listener.Start
            // throws (for example, the port is taken), running stays false and no thread is
            // created.
            listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            // Must be set before the thread starts, otherwise AcceptLoop's while (running) check
            // could fail at once and the thread would exit.
            running = true;
            // A background thread does not keep the process alive on shutdown.
            acceptThread = new Thread(AcceptLoop)
            {
                IsBackground = true,
                Name = Resources.Strings.lF(),
            };
            acceptThread.Start();
            stateChanged?.Invoke();
        }

        /// <summary>
        /// Stop the listener and notify subscribers.
        /// </summary>
        public void Stop()
        {
            // Cleared before stopping the listener. The blocked AcceptTcpClient then throws, and
            // AcceptLoop sees running false and exits rather than retrying.
            running = false;

            try
            {
                // Any failure while stopping is ignored so the field is still cleared and
                // subscribers are still notified.
                listener?.Stop();
            }
            catch
            {
            }

            listener = null;
            stateChanged?.Invoke();
        }

        private void AcceptLoop()
        {
            while (running)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch
                {
                    // Listener stopped/closed.
                    if (!running) break;
                    // While still running, a failed accept is treated as transient and the loop
                    // waits for the next client.
                    continue;
                }

                // Handle concurrently: a slow Revit request must not stall other
                // connections.
                ThreadPool.QueueUserWorkItem(delegate(object _) { HandleClient(client); });
            }
        }

        // ----- HTTP + JSON-RPC handling -----

        private void HandleClient(TcpClient client) {
            // Disposes the client and its stream on every exit path, including the early returns
            // after an error status.
            using (client) {
                try {
                    // Bounds a connection that opens but never completes its request.
                    client.ReceiveTimeout = 30000;
                    NetworkStream stream = client.GetStream();
                    // For a truncated, oversized or malformed request, the connection is closed
                    // with no response at all.
                    if (!TryReadRequest(stream, out string method, out string path, out Dictionary<string, string> headers, out byte[] body)) {
                        return;
                    }

                    string tag;
                    // If the header named by this resource string is present, its value must equal
                    // one resource string or start with one of two others, ignoring case;
                    // otherwise the reply is 403. A request without the header passes this check.
                    if (headers.TryGetValue(Resources.Strings.lf(), out tag)
                        && tag != Resources.Strings.lG()
                        && !tag.StartsWith(Resources.Strings.lg(), StringComparison.OrdinalIgnoreCase)
                        && !tag.StartsWith(Resources.Strings.lH(), StringComparison.OrdinalIgnoreCase)) {
                        WriteResponse(stream, 403, null);
                        return;
                    }

                    // Compared ordinally against the whole request target after trailing '/' are
                    // trimmed, so "…token/" matches but any appended query string gives 404.
                    string expectedPath = Resources.Strings.Kv() + AppSettings.Token;
                    if (!string.Equals(path.TrimEnd('/'), expectedPath, StringComparison.Ordinal)) {
                        WriteResponse(stream, 404, null);
                        return;
                    }

                    // One method gets 405 plus an extra header line, another gets an empty 200,
                    // and every method other than the third gets a plain 405.
                    if (method == Resources.Strings.lh()) {
                        WriteResponse(stream, 405, null, Resources.Strings.lI());
                        return;
                    }

                    if (method == Resources.Strings.li()) {
                        WriteResponse(stream, 200, null);
                        return;
                    }

                    if (method != Resources.Strings.Lo()) {
                        WriteResponse(stream, 405, null);
                        return;
                    }

                    JToken response;
                    try {
                        // An empty body decodes to "", which JToken.Parse rejects with a
                        // JsonException, so it is answered with the -32700 error below.
                        JToken parsed = JToken.Parse(Encoding.UTF8.GetString(body));

                        // Batch support: a JSON array of requests is answered with
                        // an array of the non-notification responses.
                        if (parsed is JArray batch) {
                            JArray results = new JArray();
                            foreach (JToken item in batch) {
                                // Items that are not JSON objects reach Dispatch as null and each
                                // yields an invalid-request error. Items run one after another, so
                                // tool calls within a batch never overlap.
                                JObject itemResult = Dispatch(item as JObject);
                                if (itemResult != null) results.Add(itemResult);
                            }

                            // An empty array, or a batch made only of notifications, leaves
                            // results empty and ends as a 202 with no body.
                            response = results.Count > 0 ? results : null;
                        }
                        else {
                            // A top-level value that is neither array nor object (for example a
                            // number) becomes Dispatch(null), an invalid-request error.
                            response = Dispatch(parsed as JObject);
                        }
                    }
                    catch (JsonException) {
                        // The id is null because the request could not be read far enough to find
                        // one.
                        response = MakeError(null, -32700, Resources.Strings.lJ());
                    }

                    if (response == null) {
                        // Notification-only request: no response body.
                        WriteResponse(stream, 202, null);
                        return;
                    }

                    // Serialized without indentation, so the whole reply is a single line.
                    WriteResponse(stream, 200, response.ToString(Formatting.None));
                }
                catch {
                    // Never let a connection exception escape the worker.
                }
            }
        }

        /// <summary>
        /// Reads headers one byte at a time, so no body bytes are consumed past the blank line,
        /// then reads exactly Content-length bytes. It returns false if the stream ends first,
        /// headers exceed 65536 bytes, the request line has fewer than two parts, the length
        /// exceeds 16 MiB, or the body arrives short.
        /// </summary>
        private static bool TryReadRequest(Stream stream, out string method, out string path, out Dictionary<string, string> headers, out byte[] body) {
            method = path = null;
            body = new byte[0];
            headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            MemoryStream headerBytes = new MemoryStream();
            // Counts how many bytes of CR LF CR LF have matched in a row. CR advances from 0 or 2,
            // LF advances from 1 or 3, and any other byte resets to 0. Trace for "\r\n\r\n": 1, 2,
            // 3, 4, which ends the loop.
            int terminator = 0; // sequence match state for \r\n\r\n
            int current;
            while ((current = stream.ReadByte()) >= 0) {
                headerBytes.WriteByte((byte)current);
                terminator = current == 13 && (terminator == 0 || terminator == 2)
                    ? terminator + 1
                    : current == 10 && (terminator == 1 || terminator == 3)
                        ? terminator + 1
                        : 0;
                if (terminator == 4) {
                    break;
                }

                // Checked after every byte, so a header block larger than 65536 bytes is rejected
                // before the terminator is seen.
                if (headerBytes.Length > 65536) {
                    return false;
                }
            }

            if (terminator != 4) {
                return false;
            }

            string[] lines = Encoding.ASCII.GetString(headerBytes.ToArray()).Split(new string[] { Resources.Strings.gh() }, StringSplitOptions.None);
            string[] requestLine = lines[0].Split(' ');
            if (requestLine.Length < 2) {
                return false;
            }

            // Upper-cased, so the method comparisons in HandleClient ignore the client's casing;
            // the path is kept exactly as sent.
            method = requestLine[0].ToUpperInvariant();
            path = requestLine[1];
            for (int i = 1; i < lines.Length; i++) {
                // Lines without a colon after at least one character, including trailing empty
                // entries, are skipped.
                int colon = lines[i].IndexOf(':');
                if (colon > 0) {
                    // Names are trimmed and looked up case-insensitively through the dictionary's
                    // comparer, and a repeated header keeps its last value.
                    headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
                }
            }

            string raw;
            // A missing, non-numeric, zero or negative length means an empty body (body stays
            // zero-length), and the request is still accepted.
            if (!headers.TryGetValue(Resources.Strings.lj(), out raw) || !int.TryParse(raw, out int length) || length <= 0) {
                return true;
            }

            // 16 * 1024 * 1024 = 16,777,216 bytes is the largest body accepted.
            if (length > 16 * 1024 * 1024) {
                return false;
            }

            body = new byte[length];
            int total = 0;
            // Stream.Read may return fewer bytes than requested, so it loops. A return of 0 means
            // the peer closed early and the request is rejected.
            while (total < length) {
                int read = stream.Read(body, total, length - total);
                if (read <= 0) {
                    return false;
                }

                total += read;
            }

            return true;
        }

        /// <summary>
        /// Emits a status line, whose reason comes from the code (unlisted codes get a default),
        /// then headers and the optional body. Content length counts UTF-8 bytes rather than
        /// characters: content "é" gives 2. extraHeaders is inserted verbatim after the length
        /// line.
        /// </summary>
        private static void WriteResponse(Stream stream, int status, string content, string extraHeaders = "") {
            string reason;
            switch (status) {
                case 200:
                    reason = Resources.Strings.lM();
                    break;
                case 202:
                    reason = Resources.Strings.ll();
                    break;
                case 403:
                    reason = Resources.Strings.lL();
                    break;
                case 404:
                    reason = Resources.Strings.lk();
                    break;
                case 405:
                    reason = Resources.Strings.lK();
                    break;
                default:
                    reason = Resources.Strings.av();
                    break;
            }

            byte[] body = content == null ? new byte[0] : Encoding.UTF8.GetBytes(content);
            StringBuilder sb = new StringBuilder();
            sb.Append(Resources.Strings.lm()).Append(status).Append(' ').Append(reason).Append(Resources.Strings.gh());
            // This extra header line is only written when there is content; empty replies (content
            // null) omit it.
            if (content != null) {
                sb.Append(Resources.Strings.lN());
            }

            sb.Append(Resources.Strings.ln()).Append(body.Length).Append(Resources.Strings.gh());
            sb.Append(extraHeaders);
            sb.Append(Resources.Strings.lO());
            // Header text goes out as ASCII; the body is written separately as UTF-8 bytes.
            byte[] data = Encoding.ASCII.GetBytes(sb.ToString());
            stream.Write(data, 0, data.Length);
            if (body.Length != 0) {
                stream.Write(body, 0, body.Length);
            }

            stream.Flush();
        }

        /// <summary>
        /// Returns null whenever no reply should be sent. That covers notifications, meaning an id
        /// that is absent or JSON null, and any method with the resource prefix checked below, even
        /// when an id is given.
        /// </summary>
        private JObject Dispatch(JObject request) {
            if (request == null) {
                return MakeError(null, -32600, Resources.Strings.lo());
            }

            JToken id = request[Resources.Strings.LH()];
            string method = (string)request[Resources.Strings.lP()];
            // Parameters that are missing or not an object become an empty object, so later
            // lookups yield null instead of throwing.
            JObject par = request[Resources.Strings.y()] as JObject ?? new JObject();

            bool isNotification = id == null || id.Type == JTokenType.Null;
            if (method == null) {
                return isNotification ? null : MakeError(id, -32600, Resources.Strings.lo());
            }

            if (method.StartsWith(Resources.Strings.lp())) {
                return null;
            }

            try {
                if (method == Resources.Strings.lQ()) {
                    // Protocol negotiation: echo the client's requested version
                    // if it is supported, otherwise offer our default.
                    string clientTag = NormalizeClientTag((string)par[Resources.Strings.lS()]?[Resources.Strings.Lc()]);
                    // Only a non-empty tag is recorded. Exceptions from subscribers are swallowed
                    // so a faulty listener cannot fail the handshake.
                    if (clientTag.Length > 0) {
                        clientActivity[clientTag] = DateTime.Now;
                        try { stateChanged?.Invoke(); } catch { }
                    }

                    string requested = (string)par[Resources.Strings.ls()];
                    // An unsupported or absent version falls back to the second entry: a null
                    // requested value gives IndexOf -1, so supportedProtocolVersions[1] is chosen.
                    string negotiated = Array.IndexOf(supportedProtocolVersions, requested) >= 0
                        ? requested
                        : supportedProtocolVersions[1];

                    return MakeResult(id, new JObject {
                        [Resources.Strings.ls()] = negotiated,
                        [Resources.Strings.lT()] = new JObject {
                            [Resources.Strings.Ll()] = new JObject {
                                [Resources.Strings.lt()] = false,
                            },
                        },
                        [Resources.Strings.lU()] = new JObject {
                            [Resources.Strings.Lc()] = Resources.Strings.kB(),
                            [Resources.Strings.lu()] = global::App.Geometry.AppVersion.Version,
                        },
                        [Resources.Strings.lV()] = Resources.Strings.lv(),
                    });
                }

                if (method == Resources.Strings.lq()) {
                    return MakeResult(id, new JObject());
                }

                if (method == Resources.Strings.lR()) {
                    // The tool list comes straight from ToolCatalog and is placed under a resource
                    // key of the result.
                    return MakeResult(id, new JObject { [Resources.Strings.Ll()] = ToolCatalog.BuildToolList() });
                }

                if (method == Resources.Strings.lr()) {
                    string name = (string)par[Resources.Strings.Lc()];
                    JObject args = par[Resources.Strings.lW()] as JObject ?? new JObject();
                    // Interlocked because several worker threads can handle tool calls at once.
                    Interlocked.Increment(ref RequestCount);

                    lastRequestTime = DateTime.Now;
                    lastMethod = name ?? Resources.Strings.p();
                    try { stateChanged?.Invoke(); } catch { }

                    JToken serviceResult;
                    bool isError = false;
                    try {
                        // Edit commands get 170000 ms and all others 90000 ms. The deadline is 5 s
                        // earlier: 90000 - 5000 gives now + 85 s. The full budget is what is
                        // handed to queue.Invoke.
                        int budgetMs = CommandHandlers.IsEditCommand(name) ? 170000 : 90000;
                        // The handler also checks this absolute deadline, since it
                        // may start later than this call if the queue is busy.
                        DateTime deadline = DateTime.Now.AddMilliseconds(budgetMs - 5000);
                        serviceResult = queue.Invoke<JToken>(ui => ToolCatalog.ExecuteTool(ui, name, args, deadline), budgetMs);
                    }
                    catch (Exception ex) {
                        // A handler fault is reported as a tool error, not a protocol error.
                        serviceResult = new JObject { [Resources.Strings.Lf()] = ex.Message };
                        isError = true;
                    }

                    // The tool output, or the error object, is serialized as indented text inside
                    // a one-element array, next to a flag that is true only when the call threw.
                    return MakeResult(id, new JObject {
                        [Resources.Strings.kx()] = new JArray(new JObject {
                            [Resources.Strings.La()] = Resources.Strings.LB(),
                            [Resources.Strings.LB()] = serviceResult.ToString(Formatting.Indented),
                        }),
                        [Resources.Strings.lw()] = isError,
                    });
                }

                // An unrecognized method gets -32601 with the method name appended to the message,
                // unless it was a notification.
                return isNotification ? null : MakeError(id, -32601, Resources.Strings.lX() + method);
            }
            catch (Exception ex) {
                // Any other failure inside dispatch becomes -32603 carrying the exception message;
                // notifications still get no reply.
                return isNotification ? null : MakeError(id, -32603, ex.Message);
            }
        }

        // Client label from clientInfo.name. Order matters: the more specific
        // names are checked before the generic ones.
        private static string NormalizeClientTag(string clientName) {
            if (string.IsNullOrWhiteSpace(clientName)) {
                return Resources.Strings.p();
            }

            // Matching is case-insensitive through the lower-cased copy, but the fallback returns
            // the original name, only trimmed.
            string clientNameLower = clientName.ToLowerInvariant();
            if (clientNameLower.Contains(Resources.Strings.lx())) {
                return Resources.Strings.lY();
            }
            if (clientNameLower.Contains(Resources.Strings.ly())) {
                return Resources.Strings.lZ();
            }

            if (clientNameLower.Contains(Resources.Strings.lz())) {
                return Resources.Strings.MA();
            }

            if (clientNameLower.Contains(Resources.Strings.Ma())) {
                return Resources.Strings.MB();
            }

            if (clientNameLower.Contains(Resources.Strings.Mb())) {
                return Resources.Strings.MC();
            }

            // Either of two substrings maps to the same tag.
            if (clientNameLower.Contains(Resources.Strings.Mc()) || clientNameLower.Contains(Resources.Strings.MD())) {
                return Resources.Strings.Md();
            }

            return clientName.Trim();
        }

        /// <summary>
        /// Success envelope; the request id is echoed unchanged, including null.
        /// </summary>
        private static JObject MakeResult(JToken id, JObject result) {
            return new JObject {
                [Resources.Strings.ME()] = Resources.Strings.Me(),
                [Resources.Strings.LH()] = id,
                [Resources.Strings.MF()] = result,
            };
        }

        /// <summary>
        /// Error envelope with a nested object holding the numeric code and message; id may be null
        /// when the request could not be read.
        /// </summary>
        private static JObject MakeError(JToken id, int code, string message) {
            return new JObject {
                [Resources.Strings.ME()] = Resources.Strings.Me(),
                [Resources.Strings.LH()] = id,
                [Resources.Strings.Lf()] = new JObject {
                    [Resources.Strings.Mf()] = code,
                    [Resources.Strings.Ls()] = message,
                },
            };
        }
    }
}
