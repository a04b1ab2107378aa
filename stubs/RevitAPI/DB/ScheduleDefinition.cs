// Stand-in for Revit's API: Autodesk.Revit.DB.ScheduleDefinition, a schedule's fields, filters and sort/group fields.
namespace Autodesk.Revit.DB
{
    public class ScheduleDefinition
    {
        private readonly ViewSchedule _schedule;
        private readonly bool _materialTakeoff;
        private List<ScheduleField> _fields = new List<ScheduleField>();
        private List<ScheduleFilter> _filters = new List<ScheduleFilter>();
        private List<ScheduleSortGroupField> _sortGroupFields = new List<ScheduleSortGroupField>();
        private int _nextFieldId;

        internal ScheduleDefinition(ViewSchedule schedule, ElementId categoryId, bool materialTakeoff)
        {
            _schedule = schedule;
            CategoryId = categoryId;
            _materialTakeoff = materialTakeoff;
        }

        internal ScheduleDefinition CopyFor(ViewSchedule schedule)
        {
            var copy = new ScheduleDefinition(schedule, CategoryId, _materialTakeoff)
            {
                IsItemized = IsItemized,
                IsKeySchedule = IsKeySchedule,
                IncludeLinkedFiles = IncludeLinkedFiles,
                _nextFieldId = _nextFieldId,
                _filters = new List<ScheduleFilter>(_filters),
                _sortGroupFields = new List<ScheduleSortGroupField>(_sortGroupFields)
            };
            copy._fields = _fields.Select(f => f.CopyFor(schedule)).ToList();
            return copy;
        }

        public ElementId CategoryId { get; }
        public bool IsItemized { get; set; } = true;
        public bool IsMaterialTakeoff => _materialTakeoff;
        /// <summary>Key schedules are made in Revit's UI; a test can mark one.</summary>
        public bool IsKeySchedule { get; set; }
        public bool IncludeLinkedFiles { get; set; }

        /// <summary>The instance and type parameters found on the document's elements of the schedule's category
        /// (every category for a multi-category schedule), one field per parameter.</summary>
        public IList<SchedulableField> GetSchedulableFields()
        {
            var result = new List<SchedulableField>();
            var seen = new HashSet<(ScheduleFieldType, string)>();
            var doc = _schedule.Document;
            // Fields come only from elements now in the document, one per parameter name, so an
            // empty document gives none, unlike Revit, which lists what the category can schedule.
            foreach (var e in doc.AllElements)
            {
                if (e is ElementType || e.Category == null) continue;
                if (CategoryId != ElementId.InvalidElementId && e.Category.Id != CategoryId) continue;
                Add(e, ScheduleFieldType.Instance);
                if (doc.GetElement(e.GetTypeId()) is Element t) Add(t, ScheduleFieldType.ElementType);
            }
            return result;

            void Add(Element e, ScheduleFieldType type)
            {
                foreach (Parameter p in e.Parameters)
                    if (seen.Add((type, p.Definition.Name)))
                        result.Add(new SchedulableField(type, p.Id) { Name = p.Definition.Name });
            }
        }

        public ScheduleField AddField(SchedulableField schedulableField)
        {
            var field = new ScheduleField(_schedule, new ScheduleFieldId(_nextFieldId++), schedulableField);
            _fields.Add(field);
            return field;
        }

        public int GetFieldCount() => _fields.Count;
        public ScheduleField GetField(int index) => _fields[index];
        public ScheduleField GetField(ScheduleFieldId fieldId) =>
            _fields.FirstOrDefault(f => f.FieldId.Equals(fieldId)) ?? throw new ArgumentException("No field with this id.");

        public IList<ScheduleFilter> GetFilters() => new List<ScheduleFilter>(_filters);

        public void AddFilter(ScheduleFilter filter)
        {
            GetField(filter.FieldId);
            _filters.Add(filter);
        }

        public void AddSortGroupField(ScheduleSortGroupField schedulableField)
        {
            GetField(schedulableField.FieldId);
            _sortGroupFields.Add(schedulableField);
        }

        public bool CanFilter() => _fields.Count > 0;
        public bool CanFilterByValue(ScheduleFieldId fieldId) => !GetField(fieldId).IsCalculatedField;
        /// <summary>
        /// These two always return true here, while Revit answers for each field according to its
        /// kind.
        /// </summary>
        public bool CanFilterBySubstring(ScheduleFieldId fieldId) => true;
        public bool CanFilterByParameterExistence(ScheduleFieldId fieldId) => true;
        public bool CanIncludeLinkedFiles() => !_materialTakeoff;
    }
}
