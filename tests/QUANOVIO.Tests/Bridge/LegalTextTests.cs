using System.IO;
using RevitBridge;
using Xunit;
using S = Resources.Strings;

namespace QUANOVIO.Tests.Bridge;

/// <summary>The legal viewer shows LegalText's reading of the text file beside the add-in.</summary>
public class LegalTextTests
{
    [Fact]
    public void The_licence_text_is_read_from_beside_the_add_in_and_tidied_for_display()
    {
        string dir = Path.Combine(Path.GetDirectoryName(typeof(LegalText).Assembly.Location), S.gr());
        string file = Path.Combine(dir, S.gR());
        Directory.CreateDirectory(dir);
        File.WriteAllText(file, "\n" + S.X() + S.X() + " Terms\n  You may use it.   \n\n");
        try
        {
            // A heading loses its repeated prefix; other lines keep their indent and lose trailing blanks.
            Assert.Equal("Terms\n  You may use it.", LegalText.NormalizeText(LegalText.LoadEulaText()).Replace("\r", ""));
        }
        finally
        {
            File.Delete(file);
        }

        Assert.Null(LegalText.LoadEulaText());
        Assert.Equal(S.p(), LegalText.NormalizeText(null));
    }
}
