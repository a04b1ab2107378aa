using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using App.Failures;
using QUANOVIO.Chat;
using QUANOVIO.Chat.Views;

namespace QUANOVIO
{
    /// <summary>
    /// Watches the user's chat rooms while no chat window is open: every minute it asks the relay
    /// for messages newer than the read mark of each remembered room, and shows a toast for a room
    /// with new messages from others. A click on the toast asks App to open that room.
    /// </summary>
    internal static class ChatWatcher
    {
        private static readonly TimeSpan Interval = TimeSpan.FromSeconds(60);
        private static readonly Dictionary<string, long> Notified = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private static DispatcherTimer _timer;
        private static bool _busy;

        /// <summary>True while a chat window shows the rooms itself; the watcher is then quiet.</summary>
        public static Func<bool> IsChatWindowOpen;

        /// <summary>Room id and title of a toast the user clicked.</summary>
        public static event Action<string, string> OpenRequested;

        public static void Start()
        {
            if (_timer != null) return;
            _timer = new DispatcherTimer { Interval = Interval };
            _timer.Tick += (s, e) => Check();
            _timer.Start();
        }

        private static void Check()
        {
            if (_busy || !AppSettings.ChatInstalled || !AppSettings.NotifyEnabled) return;
            if (IsChatWindowOpen != null && IsChatWindowOpen()) return;
            Dictionary<string, long> marks = AppSettings.LoadReadMarks();
            // Project rooms by id; rooms joined by code are kept by code.
            List<string[]> rooms = AppSettings.LoadSeenRooms()
                .Concat(AppSettings.LoadRooms().Select(r => new[] { ChatService.RoomIdForCode(r[0]), r[1] }).Where(r => r[0] != null))
                .ToList();
            if (rooms.Count == 0) return;
            _busy = true;
            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
            Task.Run(() =>
            {
                var news = new List<Tuple<string[], List<ChatMessage>>>();
                foreach (string[] room in rooms)
                {
                    long since;
                    marks.TryGetValue(room[0], out since);
                    long notified;
                    if (Notified.TryGetValue(room[0], out notified) && notified > since) since = notified;
                    ChatResult result = ChatService.Poll(room[0], since);
                    List<ChatMessage> fresh = result != null && result.Ok && result.Msgs != null ? result.Msgs.Where(m => !m.IsMine).ToList() : null;
                    if (fresh != null && fresh.Count > 0) news.Add(Tuple.Create(room, fresh));
                }
                dispatcher.BeginInvoke(new Action(() => { _busy = false; ShowToasts(news); }));
            });
        }

        private static void ShowToasts(List<Tuple<string[], List<ChatMessage>>> news)
        {
            if (IsChatWindowOpen != null && IsChatWindowOpen()) return;
            foreach (Tuple<string[], List<ChatMessage>> item in news)
            {
                ChatMessage last = item.Item2[item.Item2.Count - 1];
                Notified[item.Item1[0]] = item.Item2.Max(m => m.Id);
                var toast = new ChatToast(item.Item1[0], item.Item1[1], last.Who, last.Body, item.Item2.Count);
                toast.Opened += (room, title) => OpenRequested?.Invoke(room, title);
                toast.Show();
            }
        }
    }
}
