/*
 * Holds a pair of indices with a group kind and tolerance; IsExact is true only for the Secondary
 * kind.
 */
namespace App.Geometry
{
    internal sealed class CheckPair
    {
        public int FirstIndex;
        public int SecondIndex;
        public GroupKind Kind;
        public double Tolerance;

        public bool IsExact
        {
            get
            {
                return Kind == GroupKind.Secondary;
            }
        }
    }
}
