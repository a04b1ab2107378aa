/*
 * Checks two parts of the file scan feature: RvtOpener, which at startup takes a list of pending
 * files kept in the roaming application data folder for the running Revit version, and
 * RvtInfo.Parse, which reads the version and the worksharing kind from header text in both its
 * key-value form and its older free-text form.
 */
using System;
using System.IO;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.FileScan;
using Xunit;
using Strings = Resources.Strings;

namespace QUANOVIO.Tests.Batch;

[Collection("Revit session")]
public class FileScanTests
{
    [Fact]
    public void At_start_the_files_left_for_this_Revit_version_are_taken_once_on_the_first_idle_moment()
    {
        var app = new Application();
        var ui = new UIApplication(new Document(app));
        // The list path joins the roaming folder with strings from Strings and the application's
        // VersionNumber, so each Revit version has a list of its own.
        string pending = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            Strings.cg(), Strings.bhI() + app.VersionNumber + Strings.RQ());
        Directory.CreateDirectory(Path.GetDirectoryName(pending));
        File.WriteAllLines(pending, new[] { Path.Combine(Path.GetTempPath(), "Tower.rvt") });

        RvtOpener.Install(new UIControlledApplication(app));
        // Install alone leaves the file in place; it is consumed only once Idling is raised.
        Assert.True(File.Exists(pending));
        ui.RaiseIdling();
        Assert.False(File.Exists(pending));

        // Only the first idle moment reads the list; one left later waits for the next start.
        File.WriteAllLines(pending, new[] { "later.rvt" });
        ui.RaiseIdling();
        Assert.True(File.Exists(pending));
        File.Delete(pending);
    }

    [Fact]
    public void The_header_gives_the_version_and_worksharing_state_in_the_newer_and_older_forms()
    {
        string path = Path.Combine(Path.GetTempPath(), "Tower.rvt");
        // Here Format gives 2026 even though Build starts 2025; in the next header there is no
        // Format, and the year comes from Build, so 20240301 gives 2024.
        var central = RvtInfo.Parse("Worksharing: Central\nUsername: kim\nCentral Model Path: \\\\srv\\Tower.rvt\nFormat: 2026\nBuild: 20250115_1515(x64)", path);
        Assert.Equal(("2026", RvtInfo.Kind.Central), (central.Version, central.Kind));
        var single = RvtInfo.Parse("Worksharing: Not enabled\nBuild: 20240301_1100(x64)", path);
        Assert.Equal(("2024", RvtInfo.Kind.Standalone), (single.Version, single.Kind));
        // The older form has no Worksharing line, and this text yields Local, while the synced
        // text below yields Central from its sync line and central path.
        var old = RvtInfo.Parse("Autodesk Revit 2018 (Build20170927_1515)\nDocument has been created", path);
        Assert.Equal(("2018", RvtInfo.Kind.Local), (old.Version, old.Kind));
        var synced = RvtInfo.Parse("Central Model Path: " + path + "\nDocument has been synchronized with central", path);
        Assert.Equal(RvtInfo.Kind.Central, synced.Kind);
    }
}
