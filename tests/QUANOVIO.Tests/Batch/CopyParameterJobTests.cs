/*
 * Runs the copy-parameter handler's collect mode against an in-memory Revit application. Setup
 * writes a temporary shared parameter file, binds one shared definition to walls and adds two link
 * types: one whose file exists on disk and has a loaded document, and one whose path was never
 * written. The handler is raised through SafeEvent and reports through OnCollected, whose results
 * are copied into locals and checked afterwards. Both temporary files are deleted in finally, so a
 * failed assertion leaves nothing behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.CopyParameter.Handlers;
using QUANOVIO.CopyParameter.Models;
using QUANOVIO.Shared;
using Xunit;
using Strings = Resources.Strings;

namespace QUANOVIO.Tests.Batch;

[Collection("Revit session")]
public class CopyParameterJobTests
{
    [Fact]
    public void Collecting_lists_the_bound_shared_parameters_the_categories_and_the_linked_files_to_copy_to()
    {
        var app = new Application();
        var doc = new Document(app);
        new UIApplication(doc);
        // A fresh Guid in the name keeps repeated runs from sharing one file, and writing it empty
        // gives OpenSharedParameterFile a file to open.
        string file = Path.Combine(Path.GetTempPath(), "spf-" + Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllText(file, "");
        // This link's file really exists, unlike Gone.rvt below, which is never written, and that
        // difference is what the collected statuses tell apart.
        string linked = Path.Combine(Path.GetTempPath(), "Tower-" + Guid.NewGuid().ToString("N") + ".rvt");
        File.WriteAllText(linked, "");
        try
        {
            app.SharedParametersFilename = file;
            var def = (ExternalDefinition)app.OpenSharedParameterFile().Groups.Create("G").Definitions
                .Create(new ExternalDefinitionCreationOptions("Zone", SpecTypeId.String.Text));
            CategorySet cats = app.Create.NewCategorySet();
            cats.Insert(Category.GetCategory(doc, BuiltInCategory.OST_Walls));
            doc.ParameterBindings.Insert(def, app.Create.NewInstanceBinding(cats));
            doc.AddElement(new RevitLinkType(ModelPathUtils.ConvertUserVisiblePathToModelPath(linked)) { LinkedDocument = new Document(app) });
            doc.AddElement(new RevitLinkType(ModelPathUtils.ConvertUserVisiblePathToModelPath(Path.Combine(Path.GetTempPath(), "Gone.rvt"))));

            List<SharedParamItem> shared = null;
            List<CategoryPick> picks = null;
            List<TargetFileItem> targets = null;
            var handler = new CopyParamHandler
            {
                Mode = CopyParamMode.Collect,
                OnCollected = (s, c, t, error) => { Assert.Null(error); shared = s; picks = c; targets = t; },
            };
            SafeEvent.Create(handler).Raise();

            SharedParamItem zone = Assert.Single(shared);
            Assert.Equal(def.GUID, zone.Guid);
            Assert.True(zone.IsInstance);
            // SourceCategoryIds holds the integer BuiltInCategory values of the source binding,
            // here walls alone.
            Assert.Equal(new[] { (int)BuiltInCategory.OST_Walls }, zone.SourceCategoryIds);
            Assert.Contains(picks, p => p.Bic == (int)BuiltInCategory.OST_Walls);
            Assert.Equal(file, handler.SharedParamFilePath);
            // Both links are offered, sorted by name; the missing one is flagged before anything is opened.
            Assert.Equal(new[] { "Gone.rvt", Path.GetFileName(linked) }, targets.Select(t => t.Name));
            Assert.Equal(Lang.T(Strings.파일_없음__실행_시_실패_가능(), Strings.파일_없음__실행_시_실패_가능_En()), targets[0].Status);
            Assert.Equal(Strings.빈_문자열(), targets[1].Status);
        }
        finally
        {
            File.Delete(file);
            File.Delete(linked);
        }
    }
}
