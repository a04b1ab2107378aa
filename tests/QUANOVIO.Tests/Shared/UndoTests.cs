/*
 * Tests ParameterHelper as an undo record. It notes the first value of a parameter, the first text
 * of a file, the files a run created and the messages for what it skipped. GetLocalizedLabel then
 * puts back the first values and text, deletes the created files, and returns a note, or null when
 * nothing was recorded. Each instance starts from a sheet whose Mark is A1 and a temporary folder.
 */
using System;
using System.IO;
using Autodesk.Revit.DB;
using CheckBoxSelection;
using Xunit;

namespace QUANOVIO.Tests.Shared;

public class UndoTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("quanovio-undo-").FullName;
    private readonly Document doc = new Document();
    private readonly Parameter mark;

    public UndoTests()
    {
        // Mark starts as A1, and that is the value the first test expects to see restored.
        mark = ViewSheet.Create(doc, ElementId.InvalidElementId).AddParameter(new Parameter("Mark", StorageType.String));
        mark.Set("A1");
    }

    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void Cancelling_puts_back_the_first_values_and_files_and_deletes_what_the_run_made()
    {
        var undo = new ParameterHelper();
        Assert.Null(undo.GetLocalizedLabel(doc));
        string link = Path.Combine(dir, "link.rvt"), output = Path.Combine(dir, "out.ifc");
        File.WriteAllText(link, "before");

        // A second record for the same parameter keeps the first value, so cancelling restores A1
        // rather than B2.
        undo.ApplyParameter(mark); mark.Set("B2");
        undo.ApplyParameter(mark); mark.Set("C3");
        // The first argument is null here; the file's text is recorded from the path, and the
        // second call again keeps "before".
        undo.ApplyDocumentText(null, link, "link"); File.WriteAllText(link, "after");
        undo.ApplyDocumentText(null, link, "link"); File.WriteAllText(link, "again");
        File.WriteAllText(output, ""); undo.RecordCreated(output);
        undo.RecordSkip("old.ifc overwritten");

        string note = undo.GetLocalizedLabel(doc);
        Assert.Equal("A1", mark.AsString());
        Assert.Equal("before", File.ReadAllText(link));
        Assert.False(File.Exists(output));
        Assert.Contains("old.ifc overwritten", note);
        // A second call returns null, so the first call also cleared what had been recorded.
        Assert.Null(undo.GetLocalizedLabel(doc));
    }

    [Fact]
    public void Values_of_a_host_that_is_no_longer_open_stay_and_are_reported()
    {
        var undo = new ParameterHelper();
        undo.ApplyParameter(mark); mark.Set("B2");
        // With no open host given, A returns a non-empty report and leaves the recorded value as
        // it stands.
        Assert.False(string.IsNullOrEmpty(undo.A((Document)null)));
        Assert.Equal("B2", mark.AsString());
    }
}
