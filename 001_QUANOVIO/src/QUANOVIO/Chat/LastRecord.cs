namespace QUANOVIO.Chat
{
    /// <summary>A room id with the newest message id seen in it (ChatWindow's poll of all rooms).</summary>
    internal sealed class LastRecord<TId, TLast>
    {
        public readonly TId Id;

        public readonly TLast Last;

        public LastRecord(TId id, TLast last)
        {
            Id = id;
            Last = last;
        }
    }
}
