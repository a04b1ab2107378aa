using System.ComponentModel;

namespace QUANOVIO.Chat
{
    /// <summary>
    /// A room in the chat window's list: its id ("c:..." for a project, "n:CODE" for a room joined by
    /// code, else a 1:1 room), title, newest seen message id, revision and unread count.
    /// </summary>
    public class ChatRoomItem : INotifyPropertyChanged
    {
        private string _title;
        private int _unread;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Id { get; set; }
        public bool IsProject { get; set; }
        public long Last { get; set; }
        public long Rev { get; set; }

        /// <summary>The id of the oldest message loaded in the room's window (0: from the start).</summary>
        public long LoadedFrom { get; set; }

        /// <summary>The join code of a room joined by code, else null.</summary>
        public string Code => Id != null && Id.StartsWith("n:") ? Id.Substring(2) : null;

        public string Title
        {
            get { return _title; }
            set { _title = value; Changed(nameof(Title)); }
        }

        public int Unread
        {
            get { return _unread; }
            set { _unread = value; Changed(nameof(Unread)); }
        }

        private void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
