using System;
using System.IO;
using QUANOVIO.AutoDetach.Models;
using Xunit;
using Strings = Resources.Strings;

namespace QUANOVIO.Tests.Batch;

public class AutoDetachTests
{
    [Fact]
    public void An_output_name_loses_its_central_tokens_and_gets_the_suffix_once()
    {
        // Tokens stacked in any order, each after a separator, are all stripped; letters that only end like a token stay.
        string src = Path.Combine("srv", "Tower - " + Strings.atm() + "_" + Strings.apU() + ".rvt");
        Assert.Equal(Path.Combine("out", "Tower" + OutputNaming.DetachSuffix + Strings.agL()),
            OutputNaming.BuildOutputPath("out", src, OutputNaming.DetachSuffix, true));
        Assert.Equal("Tower" + Strings.apU(), OutputNaming.StripCentralToken("Tower" + Strings.apU()));
        Assert.Equal(Strings.apU(), OutputNaming.StripCentralToken(Strings.apU()));

        // A name that already ends with the suffix (in any case) is not suffixed again.
        Assert.Equal(Path.Combine("out", "Tower_PURGED" + Strings.agL()),
            OutputNaming.BuildOutputPath("out", "Tower_PURGED.rvt", OutputNaming.PurgeSuffix));
    }

    [Fact]
    public void The_journal_reports_an_export_that_started_and_never_ended()
    {
        string file = Path.Combine(Path.GetTempPath(), "model-" + Guid.NewGuid().ToString("N") + ".rvt");
        Assert.Equal(0, IfcExportJournal.CrashedAtSplit(file));

        IfcExportJournal.Start(file, 2);
        // The next split to try is the one after the split left open.
        Assert.Equal(3, IfcExportJournal.CrashedAtSplit(file.ToUpperInvariant()));
        IfcExportJournal.End(file);
        Assert.Equal(0, IfcExportJournal.CrashedAtSplit(file));

        // Split groups: the deepest key still open wins, and Clear closes them all.
        IfcExportJournal.Start(file, "Level 1", 1);
        IfcExportJournal.Start(file, "Level 2", 0);
        Assert.Equal(1, IfcExportJournal.CrashedDepth(file, "Level 1"));
        Assert.Equal(-1, IfcExportJournal.CrashedDepth(file, "Level 3"));
        IfcExportJournal.Clear(file, "Level 1");
        Assert.Equal(-1, IfcExportJournal.CrashedDepth(file, "Level 1"));
        Assert.Equal(0, IfcExportJournal.CrashedDepth(file, "Level 2"));
    }

    [Fact]
    public void A_Revit_setup_sets_GUID_storing_and_parts_export_only_through_their_own_keys()
    {
        // Storing GUIDs keeps the export's changes in the model, so the internal property set switch must not turn it on.
        var settings = new IfcExportSettings();
        settings.ApplyRevitSetup("{\"IFCSettingExportInternalRevitPropertySets\": true, \"IFCSettingExportInstancePropertiesonlyVisibleElementsofCurrentView\": true}", out _);
        Assert.Equal((false, false), (settings.StoreIfcGuid, settings.ExportPartsAsBuildingElements));

        settings.ApplyRevitSetup("{\"IFCSettingStoreIFCGUID\": true, \"IFCSettingExportPartsAsBuildingElements\": true}", out _);
        Assert.Equal((true, true), (settings.StoreIfcGuid, settings.ExportPartsAsBuildingElements));
    }
}
