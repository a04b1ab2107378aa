namespace RevitBridge
{
    /// <summary>
    /// A text label with its cleaned label text and the depth read from it (TypeMakerHandler).
    /// </summary>
    internal sealed class Node<TValue, TLabel, TDepth>
    {
        public readonly TValue Value;

        public readonly TLabel Label;

        public readonly TDepth Depth;

        public Node(TValue value, TLabel label, TDepth depth)
        {
            Value = value;
            Label = label;
            Depth = depth;
        }
    }
}
