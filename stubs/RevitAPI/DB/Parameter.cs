// Stand-in for Revit's API: Autodesk.Revit.DB.Parameter, a value on an element with its definition and storage type.
// A test gives an element a parameter with element.AddParameter(new Parameter("Mark", StorageType.String)) (or a BuiltInParameter / Definition).
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public class Parameter : APIObject
    {
        private object _value;
        private Guid? _guid;

        public Parameter(Definition definition, StorageType storageType)
        {
            Definition = definition;
            StorageType = storageType;
        }

        /// <summary>A shared parameter: the definition's name and type, known by its Guid.</summary>
        public Parameter(Definition definition, StorageType storageType, Guid guid) : this(definition, storageType) { _guid = guid; }

        public Parameter(string name, StorageType storageType, ForgeTypeId dataType = null)
            : this(new InternalDefinition(name, dataType), storageType) { }

        public Parameter(BuiltInParameter builtInParameter, StorageType storageType, ForgeTypeId dataType = null)
            : this(new InternalDefinition(builtInParameter.ToString(), dataType, builtInParameter), storageType) { }

        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public Element Element { get; internal set; }

        /// <summary>Settable here so that a test can make a read-only parameter.</summary>
        public new bool IsReadOnly { get; set; }
        internal override bool ReadOnlyState => IsReadOnly;
        public bool UserModifiable { get; set; } = true;
        public bool HasValue => _value != null;

        public bool IsShared => _guid.HasValue;
        public Guid GUID => _guid ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is not a shared parameter.");

        public ElementId Id => (Definition as InternalDefinition)?.Id ?? ElementId.InvalidElementId;

        /// <summary>Stand-in only: how a value of the spec is kept (lengths, areas... as doubles, yes/no as integers).</summary>
        internal static StorageType StorageFor(ForgeTypeId spec) =>
            UnitUtils.IsMeasurableSpec(spec) ? StorageType.Double : spec == SpecTypeId.Boolean.YesNo ? StorageType.Integer : StorageType.String;

        public ForgeTypeId GetUnitTypeId()
        {
            var spec = Definition.GetDataType();
            var units = Element?.Document?.GetUnits();
            if (StorageType != StorageType.Double || units == null || !UnitUtils.IsMeasurableSpec(spec))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter does not have a unit.");
            return units.GetFormatOptions(spec).GetUnitTypeId();
        }

        public string AsString() => StorageType == StorageType.String ? (string)_value : null;
        public double AsDouble() => StorageType == StorageType.Double && _value != null ? (double)_value : 0.0;
        public int AsInteger() => StorageType == StorageType.Integer && _value != null ? (int)_value : 0;
        public ElementId AsElementId() => StorageType == StorageType.ElementId && _value != null ? (ElementId)_value : ElementId.InvalidElementId;

        /// <summary>The value as Revit shows it: doubles in the document's display unit, yes/no, element names.</summary>
        public string AsValueString()
        {
            if (_value == null) return null;
            switch (StorageType)
            {
                case StorageType.String:
                    return (string)_value;
                case StorageType.Integer:
                    if (Definition.GetDataType() == SpecTypeId.Boolean.YesNo) return (int)_value != 0 ? "Yes" : "No";
                    return ((int)_value).ToString(CultureInfo.InvariantCulture);
                case StorageType.ElementId:
                    var id = (ElementId)_value;
                    return Element?.Document?.GetElement(id)?.Name ?? string.Empty;
                case StorageType.Double:
                    var units = Element?.Document?.GetUnits() ?? new Units(UnitSystem.Metric);
                    return UnitFormatUtils.Format(units, Definition.GetDataType(), (double)_value, false);
            }
            return null;
        }

        /// <summary>The value as Revit shows it with the given format options; options left at their defaults use the document's.</summary>
        public string AsValueString(FormatOptions formatOptions)
        {
            if (StorageType != StorageType.Double || _value == null || formatOptions == null || formatOptions.UseDefault) return AsValueString();
            var units = new Units(UnitSystem.Metric);
            units.SetFormatOptions(Definition.GetDataType(), formatOptions);
            return UnitFormatUtils.Format(units, Definition.GetDataType(), (double)_value, false);
        }

        public bool Set(string value) => Store(StorageType.String, value);
        public bool Set(double value) => Store(StorageType.Double, value);
        public bool Set(int value) => Store(StorageType.Integer, value);
        public bool Set(ElementId value) => Store(StorageType.ElementId, value);

        /// <summary>Parses text the way AsValueString shows it (doubles in the document's display unit).</summary>
        public bool SetValueString(string text)
        {
            switch (StorageType)
            {
                case StorageType.String:
                    return Set(text);
                case StorageType.Integer:
                    if (Definition.GetDataType() == SpecTypeId.Boolean.YesNo && (text == "Yes" || text == "No")) return Set(text == "Yes" ? 1 : 0);
                    return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) && Set(i);
                case StorageType.Double:
                    var units = Element?.Document?.GetUnits() ?? new Units(UnitSystem.Metric);
                    return UnitFormatUtils.TryParse(units, Definition.GetDataType(), text, out double d) && Set(d);
            }
            return false;
        }

        private bool Store(StorageType type, object value)
        {
            if (IsReadOnly) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is read-only.");
            if (StorageType != type) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The storage type of the parameter is not " + type + ".");
            _value = value;
            return true;
        }

        /// <summary>Stand-in only: a copy with the same definition and value, for copied elements.</summary>
        internal Parameter Copy() => new Parameter(Definition, StorageType) { _value = _value, _guid = _guid, IsReadOnly = IsReadOnly, UserModifiable = UserModifiable };

        internal object RawValue { get => _value; set => _value = value; }
    }
}
