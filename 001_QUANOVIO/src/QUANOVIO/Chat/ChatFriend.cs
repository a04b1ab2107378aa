namespace QUANOVIO.Chat
{
    /// <summary>A friend: their user key, name, 1:1 room and that room's newest message id.</summary>
    public class ChatFriend
    {
        public string Ukey { get; set; }
        public string Name { get; set; }
        public string Room { get; set; }
        public long Last { get; set; }
    }
}
