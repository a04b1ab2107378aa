using RevitBridge;
using Xunit;

namespace QUANOVIO.Tests.Bridge;

/// <summary>Keyboard shortcuts (C9) and their editor (B12) key every chord through ShortcutRegistry.NormalizeKey.</summary>
public class ShortcutTests
{
    [Fact]
    public void A_shortcut_is_trimmed_and_upper_cased_and_a_chord_keeps_only_its_last_key()
    {
        Assert.Equal("VV", ShortcutRegistry.NormalizeKey("  vv "));
        Assert.Equal("Y", ShortcutRegistry.NormalizeKey("x++y"));
        Assert.Equal(Resources.Strings.p(), ShortcutRegistry.NormalizeKey("   "));
    }

    [Fact]
    public void With_no_stored_shortcuts_the_key_index_is_empty()
    {
        Assert.Empty(ShortcutRegistry.BuildKeyIndex());
    }
}
