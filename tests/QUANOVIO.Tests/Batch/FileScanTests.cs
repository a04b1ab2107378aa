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
        string pending = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            Strings.cg(), Strings.bhI() + app.VersionNumber + Strings.RQ());
        Directory.CreateDirectory(Path.GetDirectoryName(pending));
        File.WriteAllLines(pending, new[] { Path.Combine(Path.GetTempPath(), "Tower.rvt") });

        RvtOpener.Install(new UIControlledApplication(app));
        Assert.True(File.Exists(pending));
        ui.RaiseIdling();
        Assert.False(File.Exists(pending));

        // Only the first idle moment reads the list; one left later waits for the next start.
        File.WriteAllLines(pending, new[] { "later.rvt" });
        ui.RaiseIdling();
        Assert.True(File.Exists(pending));
        File.Delete(pending);
    }
}
