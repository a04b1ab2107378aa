/*
 * Tests the copy-parameter service's apply step and the duplicate shared-parameter scanner on
 * in-memory documents. Models builds a source and a target that both bind one shared definition to
 * walls, then deletes the shared parameter file, so SharedFileScope has to build a new one from
 * the source. The plan asks for floors, which neither model binds, so the result shows whether
 * each ExistingParamMode kept and widened, replaced or left the target's walls binding. BoundTo
 * reads back only the first binding, which suffices because each test model binds one parameter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Failures;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using QUANOVIO.CopyParameter.Models;
using QUANOVIO.CopyParameter.Services;
using Xunit;

namespace QUANOVIO.Tests.Batch;

public class CopyParameterTests
{
    // A source model with the shared parameter "Zone" on walls, and a target that already binds it to walls.
    private static (Application app, Document src, Document target, ParamPlan plan) Models()
    {
        var app = new Application();
        string file = Path.Combine(Path.GetTempPath(), "spf-" + Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllText(file, "");
        app.SharedParametersFilename = file;
        ExternalDefinition def = app.OpenSharedParameterFile().Groups.Create("G").Definitions
            .Create(new ExternalDefinitionCreationOptions("Zone", SpecTypeId.String.Text)) as ExternalDefinition;
        var src = new Document(app);
        var target = new Document(app);
        // The same definition is bound in each document inside its own transaction, so the target
        // already holds the parameter when the plan is applied.
        foreach (Document d in new[] { src, target })
        {
            CategorySet cats = app.Create.NewCategorySet();
            cats.Insert(Category.GetCategory(d, BuiltInCategory.OST_Walls));
            using var t = new Transaction(d, "bind");
            t.Start();
            d.ParameterBindings.Insert(def, app.Create.NewInstanceBinding(cats));
            t.Commit();
        }
        // Clearing the path and deleting the file leaves nothing from setup to reuse, so the only
        // file ApplyTo sees is the one SharedFileScope writes.
        app.SharedParametersFilename = string.Empty;
        File.Delete(file);
        // Floors alone are chosen, so a widened binding ends as walls plus floors and a replaced
        // one as floors alone.
        var plan = new ParamPlan { Guid = def.GUID, Name = "Zone", IsInstance = true, Categories = { (int)BuiltInCategory.OST_Floors } };
        return (app, src, target, plan);
    }

    private static HashSet<BuiltInCategory> BoundTo(Document d)
    {
        // Only the first entry is read; the MoveNext result is not checked, so this relies on the
        // document binding at least one parameter.
        DefinitionBindingMapIterator it = d.ParameterBindings.ForwardIterator();
        it.MoveNext();
        return new HashSet<BuiltInCategory>(((ElementBinding)it.Current).Categories.Cast<Category>().Select(c => c.BuiltInCategory));
    }

    [Theory]
    [InlineData(ExistingParamMode.Keep, new[] { BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors }, 1, 0)]
    [InlineData(ExistingParamMode.Overwrite, new[] { BuiltInCategory.OST_Floors }, 1, 0)]
    [InlineData(ExistingParamMode.Skip, new[] { BuiltInCategory.OST_Walls }, 0, 1)]
    public void A_parameter_the_target_already_binds_is_kept_and_widened_overwritten_or_skipped(
        ExistingParamMode mode, BuiltInCategory[] expected, int updated, int skipped)
    {
        var (app, src, target, plan) = Models();
        var plans = new List<ParamPlan> { plan };

        // The handler's path: a temporary shared parameter file made from the source, then one apply per target.
        using var scope = new CopyParamService.SharedFileScope(app, src, plans);
        // A null Error means the temporary file was built; the using declaration disposes the
        // scope at the end of the test, after ApplyTo has used scope.File.
        Assert.Null(scope.Error);
        ApplyResult r = CopyParamService.ApplyTo(target, scope.File, plans, mode);

        Assert.Equal(updated, r.Updated);
        Assert.Equal(skipped, r.Skipped);
        Assert.Equal(new HashSet<BuiltInCategory>(expected), BoundTo(target));
        // Afterwards the target counts as done for that mode, so the start button is disabled.
        Assert.True(CopyParamService.AlreadyApplied(target, plans, mode));
    }

    [Fact]
    public void A_target_binding_that_lacks_a_chosen_category_is_not_already_applied()
    {
        var (_, _, target, plan) = Models();
        var plans = new List<ParamPlan> { plan };
        // Under Keep the target is not yet done because its walls binding lacks the chosen floors,
        // while under Skip the existing binding alone counts as done.
        Assert.False(CopyParamService.AlreadyApplied(target, plans, ExistingParamMode.Keep));
        Assert.True(CopyParamService.AlreadyApplied(target, plans, ExistingParamMode.Skip));
    }

    [Fact]
    public void Definitions_sharing_a_name_are_listed_together_and_removing_one_deletes_only_it()
    {
        var app = new Application();
        var doc = new Document(app);
        app.SharedParametersFilename = Path.Combine(Path.GetTempPath(), "spf-" + Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllText(app.SharedParametersFilename, "");
        DefinitionGroups groups = app.OpenSharedParameterFile().Groups;
        // Each call creates its own group, so the three definitions differ by group and name, and
        // each becomes a SharedParameterElement in doc.
        SharedParameterElement Shared(string group, string name) => SharedParameterElement.Create(doc,
            (ExternalDefinition)groups.Create(group).Definitions.Create(new ExternalDefinitionCreationOptions(name, SpecTypeId.String.Text)));
        SharedParameterElement a = Shared("G1", "Zone");
        // ZONE differs from Zone only by case, and the scanner returns both while Mark, having no
        // namesake, gets no row.
        SharedParameterElement b = Shared("G2", "ZONE");
        Shared("G3", "Mark");
        File.Delete(app.SharedParametersFilename);

        List<DupParamRow> rows = DuplicateScanner.BuildDuplicateRows(doc);
        Assert.Equal(new[] { a.Id.Value, b.Id.Value }, rows.Select(r => r.Id).OrderBy(i => i));
        Assert.All(rows, r => Assert.Equal(0, r.Band));

        // With these arguments ApplyCopy deletes the pair's source b, keeps the target a and
        // reports one deletion through the first out value.
        var pair = new DuplicateScanner.RowPair { Source = rows.First(r => r.Id == b.Id.Value), Target = rows.First(r => r.Id == a.Id.Value) };
        DuplicateScanner.ApplyCopy(doc, new List<DuplicateScanner.RowPair> { pair }, true, false, out int deleted, out _, out _);

        Assert.Equal(1, deleted);
        Assert.Null(doc.GetElement(b.Id));
        Assert.NotNull(doc.GetElement(a.Id));
        // Once a single Zone is left its name has no duplicate, so a fresh scan returns no rows.
        Assert.Empty(DuplicateScanner.BuildDuplicateRows(doc));
    }
}
