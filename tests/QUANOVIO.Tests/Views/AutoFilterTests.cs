/*
 * Checks that FilterPresetManager's preset file survives a failed save. One preset is saved, the
 * file is then held exclusively so a second save throws an IOException, and a load afterwards
 * still returns only the first preset. The user's existing file is set aside first and written
 * back in the finally block.
 */
using System;
using System.IO;
using Xunit;

namespace QUANOVIO.Tests.Views;

/// <summary>Auto Filter's preset store (FilterPresetManager), a text file in the user's app data.</summary>
[Collection("Revit session")]
public class AutoFilterTests
{
    [Fact]
    public void A_preset_saved_while_the_store_cannot_be_read_leaves_the_saved_presets_in_place()
    {
        string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PELNOLIA", "PELNOLIA_2027", "FilterConfig.txt");
        string before = File.Exists(file) ? File.ReadAllText(file) : null;
        if (before != null) File.Delete(file);
        try
        {
            FilterPresetManager.SavePreset("Walls", new FilterPreset { CategoryActive = true });
            // FileShare.None keeps the file locked for as long as the second save runs, so its
            // read or write has to fail.
            using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                Assert.ThrowsAny<IOException>(() => FilterPresetManager.SavePreset("Doors", new FilterPreset()));

            Assert.Equal(new[] { "Walls" }, FilterPresetManager.LoadPresets().Keys);
        }
        finally { if (before == null) File.Delete(file); else File.WriteAllText(file, before); }
    }
}
