using System.Collections.Generic;

namespace QUANOVIO.AutoStructure
{
    public partial class TypeMakerHandler
    {
        /// <summary>The trimmed, non-empty tokens of a CAD text, read lazily by TextTokenizer.</summary>
        private static IEnumerable<string> EnumerateTokens(string text)
        {
            return new TextTokenizer(-2) { Text = text };
        }
    }
}
