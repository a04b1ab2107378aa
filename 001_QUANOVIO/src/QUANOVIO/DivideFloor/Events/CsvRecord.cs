namespace QUANOVIO.DivideFloor.Events
{
    /// <summary>
    /// One CSV row per new floor: the source floor's index, its category and type name, and the
    /// new floor's id, category and type name, with the number of floors the source became.
    /// </summary>
    public class CsvRecord
    {
        public int ElementIndex;
        public string primaryPath;
        public string secondaryName;
        public int secondaryIndex;
        public string primaryName;
        public string tertiaryName;
        public int tertiaryIndex;
    }
}
