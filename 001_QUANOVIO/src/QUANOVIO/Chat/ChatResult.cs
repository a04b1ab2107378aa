using System.Collections.Generic;

namespace QUANOVIO.Chat
{
    /// <summary>
    /// A chat relay reply (JSON). Ok with Error/Detail on failure; otherwise the fields the call
    /// returns: messages with the newest id, revision and "more" flag, room members, friends, a
    /// created room's code and name, an upload's key, or a deletion count.
    /// </summary>
    public class ChatResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public string Detail { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Key { get; set; }
        public List<ChatMessage> Msgs { get; set; }
        public long Last { get; set; }
        public long Rev { get; set; }
        public int More { get; set; }
        public int Deleted { get; set; }
        public List<string> Users { get; set; }
        public List<ChatFriend> Friends { get; set; }
    }
}
