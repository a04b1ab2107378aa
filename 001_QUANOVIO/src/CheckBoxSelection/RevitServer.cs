/*
 * Runs a loopback TCP server that exchanges one JSON message per line with companion tools, each
 * of which registers for a file by name. Server binds the first free port in a fixed range and
 * starts the accept thread. Teardown stops it, closes every client and unregisters the updater.
 * Each accepted client gets its own reader thread, where Receive handles registration, replies to
 * pending row requests and incoming row batches. Work that needs the Revit API is handed to the
 * export queue through Post. Outgoing messages go through Deliver, which drops a connection whose
 * write fails; the shared clients list is guarded by gate.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CheckBoxSelection
{
    internal static class RevitServer
    {
        // Loopback channel for the companion tools, one JSON message per line.
        internal const int portRangeStart = 48890;

        /// <summary>
        /// Ten ports, 48890 to 48899 inclusive, tried in order by Server.
        /// </summary>
        internal const int portRangeEnd = 48899;

        /// <summary>
        /// Created in Server and disposed in Teardown; Post drops work while it is null.
        /// </summary>
        private static QUANOVIO.Shared.RevitQueue exportQueue;

        private static TcpListener server;
        /// <summary>
        /// Read by the accept loop and every reader loop; clearing it lets both exit.
        /// </summary>
        private static volatile bool serverUp;

        /// <summary>
        /// Rows received from and sent to tools, changed with Interlocked because reader threads
        /// and Revit-side callers update them concurrently.
        /// </summary>
        internal static int appliedRowCount;

        internal static int sentRowCount;

        /// <summary>
        /// Only NotifyChanged increments this counter.
        /// </summary>
        internal static int changeCount;

        private static readonly List<ClientConnection> clients = new List<ClientConnection>();

        private static readonly object gate = new object();

        /// <summary>
        /// Row requests waiting for a reply, keyed by the id RequestRows sends; Receive completes
        /// the matching entry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, TaskCompletionSource<List<RowSnapshot>>> pendingRequests =
            new ConcurrentDictionary<string, TaskCompletionSource<List<RowSnapshot>>>();

        [DllImport("user32.dll", EntryPoint = "PostMessage")]
        private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        internal static int Port { get; private set; }

        // Raised (off the UI thread) whenever the connection set or the
        // exchanged row counts change.
        internal static event Action OnConnectionChanged;

        /// <summary>
        /// Handler exceptions are swallowed so a faulty subscriber cannot break the caller.
        /// </summary>
        internal static void NotifyChanged()
        {
            Interlocked.Increment(ref changeCount);
            try
            {
                OnConnectionChanged?.Invoke();
            }
            catch
            {
            }
        }

        internal static void Server(UIControlledApplication application)
        {
            // The add-in id is stored here so the updater can register later, when a tool first
            // registers.
            global::App.Geometry.RevitUpdater.SetAddInId(application.ActiveAddInId);

            exportQueue = new QUANOVIO.Shared.RevitQueue(Resources.Strings.Ckb());

            // First free port in the fixed range, bound on loopback.
            for (int port = portRangeStart; port <= portRangeEnd; port++)
            {
                try
                {
                    var listener = new TcpListener(IPAddress.Loopback, port);
                    // Start throws when the port is taken and the catch moves on; for example,
                    // with 48890 busy the listener binds 48891 and Port becomes 48891.
                    listener.Start();
                    server = listener;
                    Port = port;
                    break;
                }
                catch
                {
                }
            }

            // With all ten ports busy there is no server and no thread, and Port keeps its default
            // of 0.
            if (server is null)
            {
                return;
            }

            serverUp = true;
            // A background thread does not keep the process alive at exit.
            new Thread(Run) { IsBackground = true, Name = Resources.Strings.CkC() }
                .Start();
        }

        internal static void Teardown()
        {
            // Cleared before Stop, so the accept call that Stop interrupts exits the loop instead
            // of retrying.
            serverUp = false;

            try
            {
                server?.Stop();
            }
            catch
            {
            }

            // Closing each socket ends its reader's ReadLine, whose finally calls Disconnect; by
            // then the list is cleared, so Remove finds nothing and no change event fires.
            lock (gate)
            {
                foreach (ClientConnection client in clients)
                {
                    try
                    {
                        client.Client.Close();
                    }
                    catch
                    {
                    }
                }
                clients.Clear();
            }

            try
            {
                exportQueue?.Dispose();
            }
            catch
            {
            }

            global::App.Geometry.RevitUpdater.Unregister();
        }

        // File names of every registered connection, deduplicated.
        internal static List<string> Endpoints()
        {
            lock (gate)
            {
                // Only file names are returned, deduplicated without case; tools registered for
                // C:\a\Plan.dwg and D:\b\plan.dwg yield the single entry Plan.dwg.
                return clients
                    .Where(x => x.endpoint != null)
                    .Select(x => Path.GetFileName(x.endpoint))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
        }

        internal static bool Connected(string endpoint)
        {
            lock (gate)
            {
                // Matching goes through NamesMatch rather than plain string equality.
                return clients.Any(x => x.endpoint != null && CadLinkMatcher.NamesMatch(x.endpoint, endpoint));
            }
        }

        // Fan-out to the connections registered for the given file.
        internal static void Selection(string endpoint, JObject message)
        {
            List<ClientConnection> targets;

            List<string> endpoints;

            lock (gate)
            {
                // Targets are copied under the lock and written to outside it, so a slow socket
                // does not hold gate against other threads.
                targets = clients
                    .Where(x => x.endpoint != null && CadLinkMatcher.NamesMatch(x.endpoint, endpoint))
                    .ToList();
                // This list feeds only the log line written when no target matched; unregistered
                // connections appear as a placeholder string.
                endpoints = clients
                    .Select(x => x.endpoint ?? Resources.Strings.cLk())
                    .ToList();
            }

            FileLog.Write(Resources.Strings.Ckc() + (string)message[Resources.Strings.Bcn()] + Resources.Strings.bj() + endpoint
                + Resources.Strings.om() + ((message[Resources.Strings.MX()] as JArray)?.Count ?? 0)
                + Resources.Strings.CkD() + targets.Count
                + (targets.Count == 0
                    ? Resources.Strings.Ckd() + string.Join(Resources.Strings.aUM(), endpoints) + Resources.Strings.bA()
                    : Resources.Strings.p())
                + ((string)message[Resources.Strings.Bcn()] == Resources.Strings.CKS()
                    ? Resources.Strings.om() + message[Resources.Strings.MX()].ToString(Formatting.None)
                    : Resources.Strings.p()));

            foreach (ClientConnection target in targets)
            {
                Deliver(target, message);
            }

            // The sent count grows once per message of that type that reached any tool, not once
            // per target: five rows delivered to two tools add five.
            if ((string)message[Resources.Strings.Bcn()] == Resources.Strings.CKS()
                    && targets.Count > 0
                )
            {
                Interlocked.Add(
                    ref sentRowCount,
                    (message[Resources.Strings.MX()] as JArray)?.Count ?? 0
                );

                try
                {
                    OnConnectionChanged?.Invoke();
                }
                catch
                {
                }
            }
        }

        private static void Deliver(ClientConnection tool, JObject message)
        {
            try
            {
                // The per-connection lock keeps concurrent senders from interleaving partial lines
                // on one socket.
                lock (tool.gate)
                {
                    tool.Writer.WriteLine(message.ToString(Formatting.None));
                    tool.Writer.Flush();
                }
            }
            catch (Exception error)
            {
                FileLog.Write(Resources.Strings.CkE() + (string)message[Resources.Strings.Bcn()] + Resources.Strings.aGn() + error.Message);
                // A failed write drops the connection; Disconnect raises the change event only if
                // the connection was still listed.
                Disconnect(tool);
            }
        }

        // Sends the current project state to every connection registered for the file.
        internal static void Assistant(UIApplication application, string endpoint)
        {
            List<ClientConnection> targets;
            lock (gate)
            {
                targets = clients
                    .Where(x => x.endpoint != null && CadLinkMatcher.NamesMatch(x.endpoint, endpoint))
                    .ToList();
            }

            // Discover is skipped entirely when nobody would receive its result.
            if (targets.Count == 0)
            {
                return;
            }

            JObject message = Discover(application, endpoint);
            foreach (ClientConnection target in targets)
            {
                Deliver(target, message);
            }
        }

        private static void Run()
        {
            while (serverUp)
            {
                TcpClient client;
                try
                {
                    // Blocks until a client connects, and throws when Teardown stops the listener.
                    client = server.AcceptTcpClient();
                }
                catch
                {
                    // After teardown the loop ends; any other accept error is retried.
                    if (!serverUp)
                    {
                        break;
                    }
                    continue;
                }

                var connection = new ClientConnection { Client = client };
                try
                {
                    // If the stream cannot be opened the client is closed and never listed.
                    connection.Writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { NewLine = Resources.Strings.aC() };
                }
                catch
                {
                    try
                    {
                        client.Close();
                    }
                    catch
                    {
                    }
                    continue;
                }

                lock (gate)
                {
                    // Listed before its reader starts, with a null endpoint until it sends a
                    // registration message.
                    clients.Add(connection);
                }

                new Thread(() => Listen(connection)) { IsBackground = true, Name = Resources.Strings.Cke() }.Start();
            }
        }

        private static void Listen(ClientConnection connection)
        {
            try
            {
                using (var reader = new StreamReader(connection.Client.GetStream(), new UTF8Encoding(false)))
                {
                    string line;
                    // Reading stops at end of stream, when the server goes down, or on a read
                    // error; blank lines and lines that are not valid JSON are skipped one by one.
                    while (serverUp && (line = reader.ReadLine()) != null)
                    {
                        if (line.Length == 0)
                        {
                            continue;
                        }

                        JObject message;
                        try
                        {
                            message = JObject.Parse(line);
                        }
                        catch
                        {
                            continue;
                        }

                        Receive(connection, message);
                    }
                }
            }
            catch
            {
            }
            finally
            {
                // Runs however the loop ends, so every reader removes and closes its own
                // connection.
                Disconnect(connection);
            }
        }

        private static void Disconnect(ClientConnection connection)
        {
            bool removed;
            lock (gate)
            {
                // Remove is false when Deliver or Teardown already dropped the connection, so the
                // change event fires only once per connection.
                removed = clients.Remove(connection);
            }

            try
            {
                connection.Client.Close();
            }
            catch
            {
            }

            if (removed)
            {
                try
                {
                    OnConnectionChanged?.Invoke();
                }
                catch
                {
                }
            }
        }

        private static void Receive(ClientConnection connection, JObject message)
        {
            // Missing keys give null here, which matches none of the message types below.
            string type = (string)message[Resources.Strings.Bcn()];
            string endpoint = (string)message[Resources.Strings.CKs()];
            FileLog.Write(Resources.Strings.CkF() + type + Resources.Strings.Ckf() + endpoint
                + Resources.Strings.om() + ((message[Resources.Strings.MX()] as JArray)?.Count ?? 0) + Resources.Strings.Tb());

            // Registration binds the connection to a file, then queues updater registration and an
            // initial discovery reply to run on the Revit side; repeated registrations are
            // harmless because Register is a no-op once registered.
            if (type == Resources.Strings.CkG())
            {
                connection.endpoint = endpoint;
                try
                {
                    OnConnectionChanged?.Invoke();
                }
                catch
                {
                }
                Post(application =>
                {
                    global::App.Geometry.RevitUpdater.Register();
                    Deliver(connection, Discover(application, endpoint));
                });
                return;
            }

            // A reply to RequestRows completes the waiting request with the same id; an unknown or
            // expired id is ignored.
            if (type == Resources.Strings.Ckg())
            {
                string id = (string)message[Resources.Strings.LH()];
                if (id != null && pendingRequests.TryGetValue(id, out TaskCompletionSource<List<RowSnapshot>> pending))
                {
                    pending.TrySetResult(ParseRows(message[Resources.Strings.MX()] as JArray));
                    return;
                }
            }
            else if (type == Resources.Strings.CkH())
            {
                List<RowSnapshot> rows = ParseRows(message[Resources.Strings.MX()] as JArray);
                // Empty or fully rejected batches are neither counted nor queued.
                if (rows.Count == 0)
                {
                    return;
                }

                Interlocked.Add(ref appliedRowCount, rows.Count);
                try
                {
                    OnConnectionChanged?.Invoke();
                }
                catch
                {
                }
                // The rows are applied later on the Revit side by StampQueue.
                Post(application => StampQueue(application, connection, endpoint, rows));
            }
        }

        /// <summary>
        /// Each item is converted on its own: a missing or mistyped required field makes its cast
        /// throw and only that item is skipped. A null array yields an empty list.
        /// </summary>
        private static List<RowSnapshot> ParseRows(JArray items)
        {
            var rows = new List<RowSnapshot>();
            foreach (JToken item in items ?? new JArray())
            {
                try
                {
                    var row = new RowSnapshot
                    {
                        Label = (string)item[Resources.Strings.CKr()],
                        Code = (string)item[Resources.Strings.Bat()],
                        OriginX = (double)item[Resources.Strings.PU()],
                        OriginY = (double)item[Resources.Strings.Pu()],
                        Width = CadLinkMatcher.NormalizeAngle((double)item[Resources.Strings.BcT()]),
                        IsFixed = ((bool?)item[Resources.Strings.UD()]).GetValueOrDefault()
                    };

                    // Height and Depth are read only when both keys are present, and then the row
                    // is marked hidden.
                    if (item[Resources.Strings.Ckh()] != null && item[Resources.Strings.CkI()] != null)
                    {
                        row.Height = (double)item[Resources.Strings.Ckh()];
                        row.Depth = (double)item[Resources.Strings.CkI()];
                        row.IsHiddenRow = true;
                    }

                    // This group is read when two of its keys are present; the other two values
                    // must also exist, or the whole item is skipped.
                    if (item[Resources.Strings.Cki()] != null && item[Resources.Strings.CkJ()] != null)
                    {
                        row.Angle = (double)item[Resources.Strings.Cki()];
                        row.Scale = (double)item[Resources.Strings.Ckj()];
                        row.Offset = (double)item[Resources.Strings.CkK()];
                        row.Weight = (double)item[Resources.Strings.CkJ()];
                        row.IsEnabled = true;
                    }

                    // Rows without both a label and a code are dropped.
                    if (!string.IsNullOrEmpty(row.Label) && !string.IsNullOrEmpty(row.Code))
                    {
                        rows.Add(row);
                    }
                }
                catch
                {
                }
            }

            return rows;
        }

        // Asks the tool registered for the file for its rows and waits for the
        // answer; null when no tool is connected, on timeout or on failure.
        internal static List<RowSnapshot> RequestRows(string endpoint, int timeoutMs)
        {
            ClientConnection connection;
            lock (gate)
            {
                connection = clients.FirstOrDefault(x => x.endpoint != null && CadLinkMatcher.NamesMatch(x.endpoint, endpoint));
            }

            if (connection == null)
            {
                FileLog.Write(Resources.Strings.Ckk() + endpoint + Resources.Strings.CkL());
                return null;
            }

            // A fresh GUID gives each request its own id.
            string id = Guid.NewGuid().ToString(Resources.Strings.Rp());
            var pending = new TaskCompletionSource<List<RowSnapshot>>();
            // Registered before sending, so a reply arriving at once still finds its entry.
            pendingRequests[id] = pending;
            try
            {
                Deliver(connection, new JObject
                {
                    [Resources.Strings.Bcn()] = Resources.Strings.Ckg(),
                    [Resources.Strings.CKs()] = endpoint,
                    [Resources.Strings.LH()] = id
                });

                // Blocks the caller for up to timeoutMs; a timeout yields null. The log line lists
                // at most the first 40 rows.
                List<RowSnapshot> rows = pending.Task.Wait(timeoutMs) ? pending.Task.Result : null;
                string line;
                if (rows != null)
                {
                    line = Resources.Strings.Ckl() + rows.Count + Resources.Strings.cS()
                        + string.Join(Resources.Strings.Bz(), rows.Take(40).Select(r =>
                            r.Label + Resources.Strings.aGN() + r.Code + Resources.Strings.Bmv()
                            + FileLog.Format(r.OriginX) + Resources.Strings.T() + FileLog.Format(r.OriginY)));
                }
                else
                {
                    line = Resources.Strings.CkM() + timeoutMs + Resources.Strings.Ckm();
                }

                FileLog.Write(line);
                return rows;
            }
            catch (Exception error)
            {
                FileLog.Write(Resources.Strings.CkN() + error.Message);
                return null;
            }
            finally
            {
                // Always removed, so a reply arriving after the timeout is ignored by Receive.
                pendingRequests.TryRemove(id, out _);
            }
        }

        private static void StampQueue(UIApplication application, ClientConnection connection, string endpoint, List<RowSnapshot> rows)
        {
            // Rows are applied only when there is no app instance or its paid features are
            // unlocked.
            if (QUANOVIO.App.Instance != null && !QUANOVIO.App.Instance.PaidUnlocked)
            {
                return;
            }

            var stamped = new List<string>();
            foreach (Autodesk.Revit.DB.Document document in application.Application.Documents)
            {
                try
                {
                    // Linked, family and read-only documents cannot take the changes.
                    if (document.IsLinked || document.IsFamilyDocument || document.IsReadOnly)
                    {
                        continue;
                    }

                    // A document is stamped only when it holds a placement group for this file and
                    // a matching live link is found.
                    PlacementGroup group = BlockLinkStorage.GetGroup(BlockLinkStorage.LoadMap(document), endpoint);
                    if (group is null)
                    {
                        continue;
                    }

                    global::App.Geometry.LinkedFileInfo live = CadLinkMatcher.FindLinkCandidate(document, endpoint);
                    if (live is null)
                    {
                        continue;
                    }

                    CadLinkMatcher.ApplyBlockChanges(document, live, group, rows, out List<string> tagged);
                    stamped.AddRange(tagged);
                }
                catch
                {
                }
            }

            // Updated state goes back to the sending tool only when something was actually tagged.
            if (stamped.Count > 0)
            {
                Deliver(connection, Discover(application, endpoint));
            }
        }

        /// <summary>
        /// Gathers, across open project documents, the block names found in instances mapped by
        /// name and the names of placements that carry a link id. Read-only documents count here,
        /// unlike in StampQueue. The message also carries the Revit version number.
        /// </summary>
        private static JObject Discover(UIApplication application, string endpoint)
        {
            var blockNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var linkedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (Autodesk.Revit.DB.Document document in application.Application.Documents)
            {
                try
                {
                    if (document.IsLinked || document.IsFamilyDocument)
                    {
                        continue;
                    }

                    PlacementGroup group = BlockLinkStorage.GetGroup(BlockLinkStorage.LoadMap(document), endpoint);
                    if (group is null)
                    {
                        continue;
                    }

                    foreach (PlacedBlock placement in group.Placements.Where(p => !string.IsNullOrEmpty(p.LinkId)))
                    {
                        linkedNames.Add(placement.Name);
                    }

                    foreach (string name in CadLinkMatcher.MapInstancesByName(document, endpoint).Keys)
                    {
                        blockNames.Add(name);
                    }
                }
                catch
                {
                }
            }

            var message = new JObject
            {
                [Resources.Strings.Bcn()] = Resources.Strings.Ckn(),
                [Resources.Strings.CKs()] = endpoint
            };
            message[Resources.Strings.CkO()] = new JArray(blockNames.ToArray());
            message[Resources.Strings.Cko()] = new JArray(linkedNames.ToArray());
            message[Resources.Strings.CkP()] = application.Application.VersionNumber;
            return message;
        }

        private static void Post(Action<UIApplication> action)
        {
            // Work is dropped when Server never created the queue.
            QUANOVIO.Shared.RevitQueue queue = exportQueue;
            if (queue == null)
            {
                return;
            }

            queue.Post(application =>
            {
                try
                {
                    // Exceptions from one action are swallowed so they do not reach the queue.
                    action(application);
                }
                catch
                {
                }
            });
            WakeRevit();
        }

        /// <summary>
        /// Posting message 0 (WM_NULL, which does nothing by itself) to Revit's main window wakes
        /// its message loop after work is queued.
        /// </summary>
        private static void WakeRevit()
        {
            try
            {
                IntPtr handle = Process.GetCurrentProcess().MainWindowHandle;
                if (handle != IntPtr.Zero)
                {
                    PostMessage(handle, 0u, IntPtr.Zero, IntPtr.Zero);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// One tool connection: endpoint stays null until registration, and gate serializes writes
        /// through Writer.
        /// </summary>
        private class ClientConnection
        {
            public TcpClient Client;

            public StreamWriter Writer;

            public string endpoint;

            public readonly object gate = new object();
        }
    }
}
