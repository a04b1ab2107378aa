using Autodesk.Revit.DB;
using QUANOVIO.AutoLink;
using Xunit;

namespace QUANOVIO.Tests.Batch;

/// <summary>
/// Auto Link (A6), the scan its clean-up lists: link types of one file merge, and a loaded link shows its own links.
/// Linking in a batch runs from its dialog (a window), and the clean-up itself opens a Win32 dialog watcher (OpenQuiet).
/// </summary>
public class AutoLinkTests
{
    [Fact]
    public void Link_types_of_one_file_are_listed_once_with_the_links_inside_it()
    {
        var doc = new Document { Title = "Tower" };
        var site = new Document { Title = "site" };
        site.AddElement(new RevitLinkType(Path("/jobs/grid.rvt")));
        var a = doc.AddElement(new RevitLinkType(Path("/jobs/site.rvt")) { LinkedDocument = site, AttachmentType = AttachmentType.Attachment });
        var b = doc.AddElement(new RevitLinkType(Path("/JOBS/SITE.rvt")) { AttachmentType = AttachmentType.Overlay });
        RevitLinkInstance.Create(doc, a.Id);

        TopLinkInfo link = Assert.Single(LinkCleanupService.Scan(doc));

        Assert.Equal(new[] { a.Id, b.Id }, link.HostTypeIds);
        Assert.Contains(" / ", link.RefType);
        Assert.True(link.Loaded);
        Assert.Single(link.Nested);
    }

    private static ModelPath Path(string file) => ModelPathUtils.ConvertUserVisiblePathToModelPath(file);
}
