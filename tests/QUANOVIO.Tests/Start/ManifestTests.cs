/*
 * Loads the QUANOVIO.addin file beside the test assembly and checks each AddIn entry. Each entry
 * must have exactly one FullClassName and one AddInId, and ids must be unique across entries. The
 * named class must resolve in the add-in assembly and implement IExternalApplication for
 * Application entries or IExternalCommand otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.Revit.UI;
using Xunit;

namespace QUANOVIO.Tests.Start;

/// <summary>The manifest through which Revit starts the add-in: the application and the external commands it registers.</summary>
public class ManifestTests
{
    [Fact]
    public void Each_manifest_entry_names_one_class_of_the_add_in_that_Revit_can_start()
    {
        var root = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "QUANOVIO.addin")).Root;
        var ids = new HashSet<string>();
        foreach (var addIn in root.Elements("AddIn"))
        {
            var name = Assert.Single(addIn.Elements("FullClassName")).Value;
            Assert.True(ids.Add(Assert.Single(addIn.Elements("AddInId")).Value), name);
            // With throwOnError set to true, an unknown class name fails the test instead of
            // returning null.
            var type = typeof(QUANOVIO.App).Assembly.GetType(name, true);
            var kind = addIn.Attribute("Type").Value == "Application" ? typeof(IExternalApplication) : typeof(IExternalCommand);
            Assert.True(kind.IsAssignableFrom(type), name);
        }
    }
}
