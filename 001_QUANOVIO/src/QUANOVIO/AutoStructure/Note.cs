namespace QUANOVIO.AutoStructure
{
    /// <summary>
    /// A label key split into its name and the reason after the U+0001 mark (TypeMakerHandler).
    /// </summary>
    internal sealed class Note<TName, TReason>
    {
        public readonly TName Name;

        public readonly TReason Reason;

        public Note(TName name, TReason reason)
        {
            Name = name;
            Reason = reason;
        }
    }
}
