/*
 * Tests ShortcutRegistry's key normalising, its empty index when no shortcuts are stored, and its
 * migration of Revit's KeyboardShortcuts.xml for the 2026 profile. The migration test writes one
 * command under this add-in's ribbon tab, one under another tab and one built-in command,
 * registers a matching CommandCatalog entry, then expects only the first to have been removed. The
 * catalog entry and the file are removed in finally, because CommandCatalog is static and the file
 * sits in the real roaming folder.
 */
using System;
using System.IO;
using System.Linq;
using QUANOVIO.Favorites;
using RevitBridge;
using Xunit;

namespace QUANOVIO.Tests.Bridge;

/// <summary>Keyboard shortcuts and their editor key every chord through ShortcutRegistry.NormalizeKey.</summary>
[Collection("Revit session")]
public class ShortcutTests
{
    [Fact]
    public void A_shortcut_is_trimmed_and_upper_cased_and_a_chord_keeps_only_its_last_key()
    {
        Assert.Equal("VV", ShortcutRegistry.NormalizeKey("  vv "));
        // x++y splits on the plus signs and only the last key y is kept, upper-cased.
        Assert.Equal("Y", ShortcutRegistry.NormalizeKey("x++y"));
        Assert.Equal(Resources.Strings.p(), ShortcutRegistry.NormalizeKey("   "));
    }

    [Fact]
    public void With_no_stored_shortcuts_the_key_index_is_empty()
    {
        Assert.Empty(ShortcutRegistry.BuildKeyIndex());
    }

    [Fact]
    public void The_migration_takes_this_add_ins_buttons_out_of_Revits_shortcut_file_and_keeps_other_add_ins_and_Revits_own()
    {
        string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Autodesk", "Revit", "Autodesk Revit 2026", "KeyboardShortcuts.xml");
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        // The command id carries the tab, panel and button text between percent signs, the same
        // three values the catalog entry below holds.
        string own = "CustomCtrl_%CustomCtrl_%" + QUANOVIO.App.RibbonTabName + "%Views%Find View";
        string other = "CustomCtrl_%CustomCtrl_%Other Tools%Views%Find View";
        File.WriteAllText(file, "<Shortcuts>"
            + $"<ShortcutItem CommandId=\"{own}\" CommandName=\"Find View\" Shortcuts=\"FV\" />"
            + $"<ShortcutItem CommandId=\"{other}\" CommandName=\"Find View\" Shortcuts=\"OT\" />"
            + "<ShortcutItem CommandId=\"ID_OBJECTS_WALL\" CommandName=\"Wall\" Shortcuts=\"WA\" />"
            + "</Shortcuts>");
        CommandCatalog.Add(new CommandEntry { Key = "FindView", Tab = QUANOVIO.App.RibbonTabName, Panel = "Views", RawText = "Find View", Label = "Find View" });
        try
        {
            ShortcutRegistry.MigrateShortcuts();

            // Each loaded entry's Kind holds a command id, so what remains is the other add-in's
            // button followed by Revit's wall command, in file order.
            Assert.Equal(new[] { other, "ID_OBJECTS_WALL" }, ProfileStore.LoadEntries().Select(e => e.Kind));
        }
        finally
        {
            CommandCatalog.Clear();
            File.Delete(file);
        }
    }
}
