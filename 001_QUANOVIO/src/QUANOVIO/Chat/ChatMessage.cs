using System;
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;

namespace QUANOVIO.Chat
{
    /// <summary>
    /// One message of a room as the relay sends it. Kind marks an attachment (an image, shared views
    /// or issue groups) whose data is in Payload; Ts is the send time in Unix seconds.
    /// </summary>
    public class ChatMessage : INotifyPropertyChanged
    {
        private string _dayHeader;
        private object _picture;
        private List<ViewRef> _views;

        public event PropertyChangedEventHandler PropertyChanged;

        public long Id { get; set; }
        public string Who { get; set; }
        [JsonProperty("text")]
        public string Body { get; set; }
        public string Kind { get; set; }
        [JsonProperty("px")]
        public string Payload { get; set; }
        public long Ts { get; set; }
        public long Edited { get; set; }
        [JsonProperty("mine")]
        public bool IsMine { get; set; }

        public bool IsImage => Kind == global::Resources.Strings.ve();
        public bool IsIssue => Kind == global::Resources.Strings.vE();

        /// <summary>The shared views of a views message, else none.</summary>
        public List<ViewRef> Views => _views ??= Kind == global::Resources.Strings.vF() ? ViewShare.Parse(Payload) : new List<ViewRef>();

        public DateTime LocalTime => DateTimeOffset.FromUnixTimeSeconds(Ts).LocalDateTime;
        public DateTime LocalDay => LocalTime.Date;

        /// <summary>The date line shown above the first message of a day, else null.</summary>
        [JsonIgnore]
        public string DayHeader
        {
            get { return _dayHeader; }
            set { _dayHeader = value; Changed(nameof(DayHeader)); }
        }

        /// <summary>An image message's picture (the window's ImageSource), set once it has been loaded.
        /// Typed as object so the message stays plain data; the window's binding shows it the same.</summary>
        [JsonIgnore]
        public object Picture
        {
            get { return _picture; }
            set { _picture = value; Changed(nameof(Picture)); }
        }

        private void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
