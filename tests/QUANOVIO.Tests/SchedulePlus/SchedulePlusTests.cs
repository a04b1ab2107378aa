/*
 * Runs the Schedule Plus handlers against an in-memory document through SafeEvent and RevitQueue
 * and checks what they leave in the model. That covers collected field names, selection, created
 * schedules, and cells written to host and linked elements. It also tests the helpers those
 * handlers use: ParameterWriter's conversion of cell text, RowMatcher's change detection, column
 * format round trips, ScheduleFilterEvaluator and PhaseGate. Walls come from the Wall helper,
 * which gives each one a built-in Comments and a length-typed Length parameter.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.SchedulePlus;
using QUANOVIO.Shared;
using Xunit;
using Job = QUANOVIO.SchedulePlus.CreateNativeScheduleHandler.ScheduleJob;
using ParameterColumn = global::App.Failures.ParameterColumn;
using ParameterWriter = global::App.Failures.ParameterWriter;
using RowMatcher = global::App.Failures.RowMatcher;

namespace QUANOVIO.Tests.SchedulePlus;

/// <summary>
/// Schedule Plus (A34). Its window (SchedulePlusWindow, FieldFormatWindow) is WPF and can't load here. What runs is
/// the handlers the window raises (field list, select, create, write to the host, to links and on posting rows) and
/// the rules they rest on (cell writing, change detection, column formats, schedule filters).
/// </summary>
[Collection("Revit session")]
public class SchedulePlusTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets a fresh document. The
    /// constructor binds a UIApplication to it so the handlers and the ActiveUIDocument selection
    /// have a document to work on.
    /// </summary>
    private readonly Document doc = new Document();
    private readonly UIApplication ui;

    public SchedulePlusTests() { ui = new UIApplication(doc); }

    private Wall Wall(string comments, double length = 0)
    {
        // Each call creates a new level, so no two walls share one; the wall type id is invalid.
        var wall = Autodesk.Revit.DB.Wall.Create(doc, Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0)), ElementId.InvalidElementId, Level.Create(doc, 0).Id, 10, 0, false, false);
        wall.AddParameter(new Parameter(new InternalDefinition("Comments", null, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS), StorageType.String)).Set(comments);
        wall.AddParameter(new Parameter("Length", StorageType.Double, SpecTypeId.Length)).Set(length);
        return wall;
    }

    /// <summary>
    /// Each call creates a new wall schedule, so the evaluators built by Filters never share rules.
    /// </summary>
    private ScheduleDefinition WallSchedule() => ViewSchedule.CreateSchedule(doc, Category.GetCategory(doc, BuiltInCategory.OST_Walls).Id).Definition;

    /// <summary>
    /// First throws when no schedulable field of that name exists.
    /// </summary>
    private ScheduleField Field(ScheduleDefinition def, string name) => def.AddField(def.GetSchedulableFields().First(f => f.GetName(doc) == name));

    [Fact]
    public void The_fields_of_a_category_are_read_from_a_temporary_schedule_that_is_rolled_back()
    {
        // SchedulableFieldService holds static state, so it is cleared before the handler
        // collects; KindOf and GetParameter below read what this run stored.
        SchedulableFieldService.Reset();
        Wall wall = Wall("North");
        wall.AddParameter(new Parameter("Fire Rating", StorageType.String));
        List<string> names = null;
        var handler = new SchedulableFieldsHandler { Categories = { BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors }, OnCollected = n => names = n };

        // names is read right after RaiseQueued, so the handler has run by the time RaiseQueued
        // returns.
        SafeEvent.Create(handler).RaiseQueued();

        Assert.Contains("Comments", names);
        Assert.Contains("Fire Rating", names);
        // No schedule is left in the document, so the temporary schedule used to list the fields
        // was rolled back.
        Assert.Empty(doc.AllElements.OfType<ViewSchedule>());
        // Lookup by field name ignores case.
        Assert.Equal(ParamKind.BuiltIn, SchedulableFieldService.KindOf("comments"));
        Assert.Same(wall.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS), SchedulableFieldService.GetParameter(wall, "Comments"));
    }

    [Fact]
    public void Rows_picked_in_the_grid_are_selected_and_the_ones_gone_from_the_model_counted()
    {
        Wall a = Wall("A"), b = Wall("B");
        (int, int) result = default;
        // 9999 names no element, so it counts as missing, while a and b are found and selected in
        // the order given.
        var handler = new SelectInRevitHandler { HostElementIds = { a.Id.Value, 9999, b.Id.Value }, OnComplete = (found, missing) => result = (found, missing) };

        SafeEvent.Create(handler).RaiseQueued();

        Assert.Equal((2, 1), result);
        Assert.Equal(new[] { a.Id, b.Id }, ui.ActiveUIDocument.Selection.GetElementIds());
    }

    [Fact]
    public void A_job_of_the_create_dialog_brings_its_name_linked_files_and_filters_and_adds_hidden_the_field_a_filter_needs()
    {
        Wall("North wing", 5);
        // error starts out non-null, so Assert.Null proves OnComplete ran and reported no error.
        string log = null, error = "not run";
        // Comments is used only by the filter and is not listed in FieldNames, so the handler must
        // add it as a hidden field for the filter to refer to.
        var job = new Job
        {
            SourceScheduleName = "Walls by note", CategoryNames = { Category.GetCategory(doc, BuiltInCategory.OST_Walls).Name }, FieldNames = { "Length" },
            RunAcf = true, Filterable = true, Filters = { new CreateNativeScheduleHandler.FilterSpec { Field = "Comments", OpKey = Lang.SPFilterOpContains, Value = "North" } }
        };
        var handler = new CreateNativeScheduleHandler { Jobs = { job }, OnComplete = (l, e) => (log, error) = (l, e) };

        SafeEvent.Create(handler).RaiseQueued();

        Assert.Null(error);
        ViewSchedule schedule = doc.AllElements.OfType<ViewSchedule>().Single();
        ScheduleDefinition def = schedule.Definition;
        ScheduleField comments = Enumerable.Range(0, def.GetFieldCount()).Select(def.GetField).Single(f => f.GetName() == "Comments");
        // The schedule takes its name from the job's SourceScheduleName.
        Assert.Equal(("Walls by note", true, true), (schedule.Name, def.IncludeLinkedFiles, comments.IsHidden));
        ScheduleFilter filter = Assert.Single(def.GetFilters());
        // The single filter must point at the hidden Comments field, with the dialog's contains
        // operator mapped to ScheduleFilterType.Contains.
        Assert.Equal((comments.FieldId, ScheduleFilterType.Contains), (filter.FieldId, filter.FilterType));
    }

    [Fact]
    public void Linked_material_cells_are_written_to_the_material_in_the_link_and_rows_only_reordered_are_left_alone()
    {
        // The temp file gives the link document a path that exists. The rows carry this path, and
        // the file is deleted once the handler has run.
        string path = Path.GetTempFileName();
        var link = new Document(doc.Application) { PathName = path };
        Material brick = (Material)link.GetElement(Material.Create(link, "Brick")), stone = (Material)link.GetElement(Material.Create(link, "Stone"));
        Parameter finish = brick.AddParameter(new Parameter("Finish", StorageType.String));
        finish.Set("Rough");
        stone.AddParameter(new Parameter("Finish", StorageType.String)).Set("Honed");
        long wall = Autodesk.Revit.DB.Wall.Create(link, Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0)), ElementId.InvalidElementId, Level.Create(link, 0).Id, 10, 0, false, false).Id.Value;
        // The parameter column name is a resource prefix followed by Finish. matId names the
        // column from which the handler reads material ids in MTO mode.
        string column = Resources.Strings.BEY() + "Finish", matId = Resources.Strings.axP();
        DataTable Table(params (Material material, string finish)[] rows)
        {
            var table = new DataTable();
            // Each row holds, in the column order built here: the wall id, the material id, 7,
            // true, the link path and the Finish text.
            foreach (string key in new[] { Resources.Strings.awW(), matId, Resources.Strings.awX() }) table.Columns.Add(key, typeof(long));
            table.Columns.Add(Resources.Strings.aww(), typeof(bool));
            table.Columns.Add(Resources.Strings.aXC());
            table.Columns.Add(column);
            foreach (var (material, text) in rows) table.Rows.Add(wall, material.Id.Value, 7, true, path, text);
            return table;
        }
        // The current table lists brick then stone, and the original lists stone then brick. Only
        // brick's Finish changed, from Rough to Smooth.
        var handler = new ApplyToLinkedRevitHandler
        {
            IsMtoMode = true, MtoMatIdColumn = matId, CloseHost = HostCloseMode.Ignore, ParameterNames = new List<string> { column },
            ScheduleData = Table((brick, "Smooth"), (stone, "Honed")), OriginalData = Table((stone, "Honed"), (brick, "Rough"))
        };

        try { SafeEvent.Create(handler).RaiseQueued(); }
        finally { File.Delete(path); }

        Assert.Equal("Smooth", finish.AsString());
        // The stone row is unchanged and counted once as skipped even though its position moved,
        // so rows are not compared by position.
        Assert.Equal((0, 0, 1), (handler.LastFailed, handler.LastUnsaved, handler.LastSkipped));
    }

    [Fact]
    public void Rows_posted_to_Revit_have_their_committed_edits_written_before_they_are_selected()
    {
        Wall wall = Wall("Old");
        // Each table holds one row keyed by the wall id in the resource-named id column; only
        // Comments differs between them, Old against New.
        DataTable Table(string comments)
        {
            var table = new DataTable();
            table.Columns.Add(Resources.Strings.awW(), typeof(long));
            table.Columns.Add("Comments");
            table.Rows.Add(wall.Id.Value, comments);
            return table;
        }
        var writer = new ApplyToRevitHandler { ScheduleData = Table("New"), OriginalData = Table("Old"), ParameterNames = new List<string> { "Comments" } };
        int selected = 0;

        // The writer is passed in with the posted pair, so the row's edit is written during the
        // same posting; the asserts then check both the written value and the selection.
        new RevitQueue("posting").Post(app => SpRowScheduleRows.AppendFromRows(app, new List<KeyValuePair<long, long>> { new(-1, wall.Id.Value) }, n => selected = n, writer));

        Assert.Equal("New", wall.LookupParameter("Comments").AsString());
        Assert.Equal((1, wall.Id), (selected, ui.ActiveUIDocument.Selection.GetElementIds().Single()));
    }

    [Fact]
    public void Cell_text_is_converted_to_the_parameter_storage_type()
    {
        // Two types of the wall category exist, so the type parameter can be set by name.
        var brick = doc.AddElement(new WallType { Name = "Brick", Category = Category.GetCategory(doc, BuiltInCategory.OST_Walls) });
        var block = doc.AddElement(new WallType { Name = "Block", Category = brick.Category });
        Wall wall = Wall("");
        wall.TypeId = brick.Id;
        Level upper = Level.Create(doc, 12);
        upper.Name = "L2";
        Parameter P(string name, StorageType type, ForgeTypeId spec = null) => wall.AddParameter(new Parameter(name, type, spec));
        // Fixed is an integer with the yes/no spec, so boolean text lands as 1. Host and Ref are
        // element ids: Host is filled from a level name and Ref from a number.
        Parameter count = P("Count", StorageType.Integer), yes = P("Fixed", StorageType.Integer, SpecTypeId.Boolean.YesNo),
            host = P("Host", StorageType.ElementId), raw = P("Ref", StorageType.ElementId), type = wall.AddParameter(new Parameter(BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM, StorageType.ElementId));
        var writer = new ParameterWriter();

        // String text is stored exactly as typed, surrounding spaces included.
        Assert.True(writer.TrySetValue(wall.LookupParameter("Comments"), " as typed "));
        // Length text is read in millimetres, so 500 becomes 500 / 304.8, about 1.6404 ft.
        Assert.True(writer.TrySetValue(wall.LookupParameter("Length"), "500"));
        Assert.True(writer.TrySetValue(count, "12"));
        Assert.True(writer.TrySetValue(yes, " " + Resources.Strings.af().ToUpperInvariant()));
        Assert.True(writer.TrySetValue(host, "L2"));
        // The type name is matched after trimming and ignoring case, which gives Block's id.
        Assert.True(writer.TrySetValue(type, " block "));
        // 77 matches no element name and is taken as a raw element id.
        Assert.True(writer.TrySetValue(raw, "77"));

        Assert.Equal(" as typed ", wall.LookupParameter("Comments").AsString());
        Assert.Equal(500 / 304.8, wall.LookupParameter("Length").AsDouble(), 9);
        Assert.Equal((12, 1), (count.AsInteger(), yes.AsInteger()));
        Assert.Equal((upper.Id, block.Id, new ElementId(77)), (host.AsElementId(), type.AsElementId(), raw.AsElementId()));
        // All seven calls count as successes.
        Assert.Equal(7, writer.SuccessCount);
    }

    [Fact]
    public void A_cell_is_not_written_when_marked_unchanged_read_only_or_not_of_its_type()
    {
        Wall wall = Wall("keep");
        Parameter comments = wall.LookupParameter("Comments");
        Parameter locked = wall.AddParameter(new Parameter("Locked", StorageType.String) { IsReadOnly = true });
        Parameter count = wall.AddParameter(new Parameter("Count", StorageType.Integer));
        var writer = new ParameterWriter();

        // The resource text marks a cell as unchanged, so nothing is written and false is
        // returned.
        Assert.False(writer.TrySetValue(comments, Resources.Strings.SH()));
        Assert.False(writer.TrySetValue(locked, "x"));
        writer.TrySetValue(count, "many");

        // There is only one failure in total, so the unchanged and read-only refusals above count
        // as neither success nor failure.
        Assert.Equal("keep", comments.AsString());
        Assert.False(count.HasValue);
        // Text that is not a number writes nothing and counts as a failure.
        Assert.Equal((0, 1), (writer.SuccessCount, writer.FailureCount));
    }

    [Fact]
    public void A_cell_counts_as_unchanged_only_when_the_first_original_row_of_its_key_held_the_same_text()
    {
        // The id column name comes from the resources; it is the same key that holds the wall id
        // in the posting test's tables.
        string id = Resources.Strings.awW();
        var original = new DataTable();
        original.Columns.Add(id);
        original.Columns.Add("Mark");
        // Key 1 appears twice, first with A and then with Z; key 2 has no Mark.
        original.Rows.Add("1", "A");
        original.Rows.Add("1", "Z");
        original.Rows.Add("2", null);
        // The current table orders its columns differently and adds Note, which the original
        // lacks. Matching therefore goes by column name, and each ParameterColumn index points
        // into the current table.
        var current = new DataTable();
        current.Columns.Add("Mark");
        current.Columns.Add(id);
        current.Columns.Add("Note");
        DataRow same = current.Rows.Add("A", "1"), dup = current.Rows.Add("Z", "1"), blank = current.Rows.Add(null, "2"), added = current.Rows.Add("A", "3");
        var mark = new ParameterColumn { ColumnIndex = 0, ColumnName = "Mark" };
        var note = new ParameterColumn { ColumnIndex = 2, ColumnName = "Note" };

        RowMatcher matcher = RowMatcher.Build(original, false, null);

        // same matches the first original row for key 1. dup's Z matches only the second row,
        // which is ignored. blank matches null with null. added has key 3, which is absent from
        // the original.
        Assert.Equal(new[] { true, false, true, false }, new[] { same, dup, blank, added }.Select(r => matcher.MatchesParameter(r, mark)));
        Assert.False(matcher.MatchesParameter(same, note));
        // With the second argument true and a column name the original table lacks, Build returns
        // null.
        Assert.Null(RowMatcher.Build(original, true, "MatId"));
    }

    [Fact]
    public void A_column_format_written_onto_a_field_reads_back_the_same()
    {
        Wall("A", 3);
        ScheduleField field = Field(WallSchedule(), "Length");
        var format = new FieldFormat { Decimals = 2, SuppressTrailingZeros = true, Alignment = 2, HeadingOrientation = 1, Heading = "Run", CalculateTotals = true, Hidden = true };

        // The format sets two decimals, trailing-zero suppression, alignment 2, heading
        // orientation 1, a heading, totals and hidden. ReadFieldFormat gives back each of these
        // except Hidden, which is checked on the field itself.
        Assert.True(SchedUnits.ApplyToField(field, format));
        FieldFormat back = SchedUnits.ReadFieldFormat(field, "Length");

        Assert.Equal((2, true, 2, 1, "Run", true), (back.Decimals, back.SuppressTrailingZeros, back.Alignment, back.HeadingOrientation, back.Heading, back.CalculateTotals));
        Assert.True(field.IsHidden);
        // The project's length accuracy stays 1.0, so the format goes onto the field and not into
        // the document units.
        Assert.Equal(1.0, doc.GetUnits().GetFormatOptions(SpecTypeId.Length).Accuracy);
    }

    private ScheduleFilterEvaluator Filters(params (string field, ScheduleFilterType type, object value)[] rules)
    {
        ScheduleDefinition def = WallSchedule();
        foreach (var (name, type, value) in rules)
        {
            ScheduleFieldId id = Field(def, name).FieldId;
            // The ScheduleFilter constructor is chosen by the value's runtime type; null gives the
            // value-less form used by HasValue and HasNoValue.
            def.AddFilter(value switch
            {
                string s => new ScheduleFilter(id, type, s),
                double d => new ScheduleFilter(id, type, d),
                ElementId e => new ScheduleFilter(id, type, e),
                _ => new ScheduleFilter(id, type)
            });
        }
        return ScheduleFilterEvaluator.Build(doc, def);
    }

    [Fact]
    public void Text_rules_ignore_case_and_order_numbers_by_value_and_number_rules_allow_for_rounding()
    {
        // north's length sits 5e-10 above 5, inside the rounding allowance. bare has an empty
        // Comments and no Fire Rating at all.
        Wall north = Wall("North wing", 5.0000000005), south = Wall("South", 4), bare = Wall("", 6);
        north.AddParameter(new Parameter("Fire Rating", StorageType.String)).Set("10");
        south.AddParameter(new Parameter("Fire Rating", StorageType.String)).Set("9");

        ScheduleFilterEvaluator rating = Filters(("Fire Rating", ScheduleFilterType.GreaterThan, "9"));
        ScheduleFilterEvaluator name = Filters(("Comments", ScheduleFilterType.Contains, "NORTH"));
        ScheduleFilterEvaluator equal = Filters(("Length", ScheduleFilterType.Equal, 5.0));
        ScheduleFilterEvaluator greater = Filters(("Length", ScheduleFilterType.GreaterThan, 5.0));

        // "10" passes GreaterThan "9" because numbers compare by value, even though "10" sorts
        // before "9" as text. bare has no Fire Rating and still passes.
        Assert.Equal(new[] { true, false, true }, new[] { north, south, bare }.Select(rating.Pass));
        Assert.Equal(new[] { true, false, false }, new[] { north, south, bare }.Select(name.Pass));
        // Equal accepts north's 5.0000000005, and GreaterThan then rejects it, so only bare's 6
        // counts as greater.
        Assert.Equal(new[] { true, false, false }, new[] { north, south, bare }.Select(equal.Pass));
        Assert.Equal(new[] { false, false, true }, new[] { north, south, bare }.Select(greater.Pass));
    }

    [Fact]
    public void A_phase_gate_hides_elements_of_a_later_phase_and_shows_temporary_ones()
    {
        Phase first = doc.AddElement(new Phase { Name = "Existing" }), second = doc.AddElement(new Phase { Name = "New" });
        Wall later = Wall("later"), temporary = Wall("temporary");
        later.CreatedPhaseId = second.Id;
        temporary.CreatedPhaseId = temporary.DemolishedPhaseId = first.Id;

        // The gate is built for the Existing phase, with an invalid id as its second argument.
        PhaseGate gate = PhaseGate.Build(doc, first.Id, ElementId.InvalidElementId);

        // later is created in New, after the gate's phase, so it fails. temporary is created and
        // demolished in Existing, so it passes.
        Assert.Equal((false, true), (gate.Pass(later), gate.Pass(temporary)));
    }

    [Fact]
    public void Element_rules_compare_the_referenced_name_and_rules_that_cannot_be_read_are_listed()
    {
        Wall a = Wall("A"), b = Wall("");
        doc.GetElement(a.LevelId).Name = "L1";
        doc.GetElement(b.LevelId).Name = "L2";
        // The schedulable field for the base level is found by the enum member's name, which is
        // also the name listed in Unsupported.
        string level = nameof(BuiltInParameter.WALL_BASE_CONSTRAINT);

        ScheduleFilterEvaluator onL1 = Filters((level, ScheduleFilterType.Equal, a.LevelId), ("Comments", ScheduleFilterType.HasValue, null));
        // 9999 names no level, so that rule cannot be read: it is listed as unsupported and not
        // counted, leaving only HasNoValue.
        ScheduleFilterEvaluator lost = Filters((level, ScheduleFilterType.Equal, new ElementId(9999)), ("Comments", ScheduleFilterType.HasNoValue, null));

        // a is on L1 with Comments "A". b is on L2, and its empty Comments fails HasValue.
        Assert.Equal((2, true, false), (onL1.RuleCount, onL1.Pass(a), onL1.Pass(b)));
        Assert.Equal(new[] { level }, lost.Unsupported);
        // With the level rule dropped, an empty Comments counts as no value, so b passes and a
        // fails.
        Assert.Equal((1, false, true), (lost.RuleCount, lost.Pass(a), lost.Pass(b)));
    }
}
