/*
 * Exercises the Schedule Plus storage rules directly, without raising a handler. Parameter keys
 * carry a name, a kind and a group tag and must resolve back to the right parameter. A saved
 * ReservationPlan must survive its text form, and reading it drops stages whose input is absent.
 * The profile file parser must count duplicates and invalid lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using QUANOVIO.SchedulePlus;
using Xunit;
using Clash = QUANOVIO.SchedulePlus.CreateNativeScheduleHandler.NameClash;
using ScheduleConfigSerializer = global::App.Failures.ScheduleConfigSerializer;
using Source = QUANOVIO.SchedulePlus.ReservationPlan.LoadSourceKind;

namespace QUANOVIO.Tests.SchedulePlus;

/// <summary>Schedule Plus (A34): the parameter keys it stores, its saved plans and its profile files.</summary>
public class SchedulePlusStoreTests
{
    [Fact]
    public void A_key_gives_back_its_name_kind_and_group()
    {
        // Each tuple holds a kind, a group tag, the expected key and the tag read back. A built-in
        // key drops the tag, a user key without a tag ends in "(User)", and an unknown kind gives
        // the bare name.
        var cases = new[]
        {
            (ParamKind.BuiltIn, "g1", "Speed (mm) (Built-in)", (string)null),
            (ParamKind.User, null, "Speed (mm) (User)", null),
            (ParamKind.User, "g1", "Speed (mm) (User:g1)", "g1"),
            (ParamKind.Unknown, "g1", "Speed (mm)", null),
        };
        foreach (var (kind, tag, key, keptTag) in cases)
        {
            Assert.Equal(key, ParamKey.Make("Speed (mm)", kind, tag));
            // Bare must strip only the trailing kind suffix, leaving the "(mm)" that belongs to
            // the name.
            Assert.Equal(("Speed (mm)", kind, keptTag), (ParamKey.Bare(key), ParamKey.KindOfKey(key), ParamKey.TagOfKey(key)));
        }
        // An id of 0 counts as user and a negative id as built-in.
        Assert.Equal((ParamKind.User, ParamKind.BuiltIn), (ParamKey.KindOfParamId(0), ParamKey.KindOfParamId(-1)));
    }

    [Fact]
    public void A_key_finds_the_parameter_of_its_kind_and_group_among_ones_of_the_same_name()
    {
        var level = Level.Create(new Document(), 0);
        Parameter builtIn = level.AddParameter(new Parameter(new InternalDefinition("Comments", null, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS), StorageType.String));
        Parameter shared = level.AddParameter(new Parameter(new InternalDefinition("Comments"), StorageType.String, Guid.NewGuid()));
        Parameter project = level.AddParameter(new Parameter("Comments", StorageType.String));

        // Three parameters share the name Comments. A bare name resolves to the built-in one, and
        // suffix matching ignores case, as "comments (Built-in)" shows.
        Assert.Same(builtIn, ParamKey.Find(level, "Comments"));
        Assert.Same(builtIn, ParamKey.Find(level, "comments (Built-in)"));
        Assert.Same(shared, ParamKey.Find(level, "Comments (User)"));
        Assert.Same(shared, ParamKey.Find(level, ParamKey.Make("Comments", ParamKind.User, ParamKey.TagOf(shared))));
        // The "g" tag picks the project parameter over the shared one. An unknown tag finds
        // nothing instead of falling back to another Comments.
        Assert.Same(project, ParamKey.Find(level, "Comments (User:g)"));
        Assert.Null(ParamKey.Find(level, "Comments (User:g9)"));
    }

    [Fact]
    public void A_saved_plan_reads_back_as_it_was_written()
    {
        var plan = new ReservationPlan
        {
            LoadSource = Source.Profile, LoadProfileName = "Std", LoadProfileNames = { "Std", "Std 2" }, LoadIsMto = true,
            SaveProfileAfterLoad = true, SaveProfileName = "Out", DoNativeSchedule = true, ScheduleNameClash = Clash.Skip,
            ScheduleIncludeLinks = true, DoExcelExport = true, ExcelExportPath = "out.xlsx", ExcelRawNumbers = true,
            SaveNameClash = Clash.Rename, ExcelOneFileSheets = true,
            ScheduleJobs =
            {
                new CreateNativeScheduleHandler.ScheduleJob { Name = "Walls=all", PerCategory = true, CategoryNames = { "Walls", "Floors" }, FieldNames = { "Mark (Built-in)", "Fire Rating" } },
                new CreateNativeScheduleHandler.ScheduleJob { Name = "Empty" },
            }
        };
        string text = plan.Serialize();

        // Line endings are switched to CRLF before reading, so the reader must accept both, and
        // reserializing must give back the original text.
        ReservationPlan back = ReservationPlan.Deserialize(text.Replace("\n", "\r\n"));

        Assert.Equal(text, back.Serialize());
        Assert.Equal(new[] { "Walls=all", "Empty" }, back.ScheduleJobs.Select(j => j.Name));
        Assert.Equal(new[] { "Walls", "Floors" }, back.ScheduleJobs[0].CategoryNames);
        Assert.Equal(3 * 2, back.StepCount);
    }

    [Fact]
    public void A_plan_read_back_drops_stages_and_sources_whose_input_is_missing()
    {
        // The schedule name line has no job before it, the export stage has no path, the clash
        // value 7 is out of range and "junk" has no key.
        ReservationPlan plan = ReservationPlan.Deserialize(string.Join("\n",
            "LoadReady=1", "LoadProfileName=Std", "LoadProfileFilePath=/x.xml", "DoNativeSchedule=1", "SCH/Name=orphan",
            "DoExcelExport=1", "DoExcelImport=1", "ExcelImportPath=in.xlsx", "ScheduleNameClash=7", "junk"));

        Assert.Equal(Source.Profile, plan.LoadSource);
        Assert.Null(plan.LoadProfileFilePath);
        Assert.Empty(plan.ScheduleJobs);
        Assert.Equal((false, false, true), (plan.DoNativeSchedule, plan.DoExcelExport, plan.DoExcelImport));
        Assert.Equal(Clash.Rename, plan.ScheduleNameClash);
        // Both plans name a load source by number and read back with None; in the first the file
        // path does not exist.
        Assert.Equal(Source.None, ReservationPlan.Deserialize("LoadSource=4\nLoadProfileFilePath=/no/such.xml").LoadSource);
        Assert.Equal(Source.None, ReservationPlan.Deserialize("LoadSource=3\nDoNativeSchedule=1\nSCH/Job").LoadSource);
    }

    [Fact]
    public void A_plan_that_names_its_profiles_only_in_the_list_keeps_its_load_stage()
    {
        ReservationPlan plan = ReservationPlan.Deserialize(new ReservationPlan { LoadSource = Source.Profile, LoadProfileNames = { "Std", "Std 2" } }.Serialize());

        Assert.Equal(Source.Profile, plan.LoadSource);
        // Validate returns null here, so the list of names alone is enough input for the load
        // stage.
        Assert.Null(plan.Validate());
    }

    [Fact]
    public void A_profile_file_keeps_the_first_of_a_repeated_profile_and_counts_lines_that_are_not_profiles()
    {
        var config = new ScheduleConfig { Name = "Doors" };
        // Three entries, the middle one null, followed by a line that is not a profile.
        string text = ScheduleConfigSerializer.Serialize(new List<ScheduleConfig> { config, null, config }) + "\nnot a profile";

        List<ScheduleConfig> read = ScheduleConfigSerializer.ParseCounted(text, out int invalid, out int duplicates);

        Assert.Single(read);
        // The second Doors is dropped as a duplicate, and one invalid entry is counted.
        Assert.Equal((1, 1), (invalid, duplicates));
    }
}
