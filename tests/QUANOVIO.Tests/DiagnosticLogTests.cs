/*
 * Pins the exact output of DiagnosticLog's two masking helpers, including short and empty inputs.
 */
using Diagnostics;
using Xunit;

namespace QUANOVIO.Tests;

public class DiagnosticLogTests
{
    [Fact]
    public void MaskKey_keeps_four_characters_and_the_length()
    {
        Assert.Equal("ABCD***(8)", DiagnosticLog.MaskKey("ABCDEFGH"));
        // A key shorter than four characters is shown whole, still followed by its length.
        Assert.Equal("AB***(2)", DiagnosticLog.MaskKey("AB"));
    }

    [Fact]
    public void MaskEmail_hides_the_local_part_but_its_start()
    {
        Assert.Equal("ab***@x.org", DiagnosticLog.MaskEmail("abc@x.org"));
        Assert.Equal("a***@x.org", DiagnosticLog.MaskEmail("ab@x.org"));
        // With an empty local part, the domain is dropped as well.
        Assert.Equal("***", DiagnosticLog.MaskEmail("@x.org"));
    }
}
