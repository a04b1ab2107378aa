// Stand-in for Revit's API: Autodesk.Revit.DB.FormatOptions, the unit, symbol and rounding a value is shown with.
namespace Autodesk.Revit.DB
{
    public class FormatOptions
    {
        private ForgeTypeId _unit;
        private ForgeTypeId _symbol = new ForgeTypeId();

        public FormatOptions() { UseDefault = true; }

        public FormatOptions(ForgeTypeId unitTypeId) { _unit = unitTypeId; }

        public FormatOptions(FormatOptions other)
        {
            _unit = other._unit;
            _symbol = other._symbol;
            UseDefault = other.UseDefault;
            Accuracy = other.Accuracy;
            SuppressTrailingZeros = other.SuppressTrailingZeros;
            UseDigitGrouping = other.UseDigitGrouping;
        }

        public bool UseDefault { get; set; }
        public double Accuracy { get; set; } = 0.01;
        public bool SuppressTrailingZeros { get; set; }
        public bool UseDigitGrouping { get; set; }

        public ForgeTypeId GetUnitTypeId() => _unit ?? new ForgeTypeId();
        public ForgeTypeId GetSymbolTypeId() => _symbol;
        /// <summary>
        /// A null symbol becomes an empty id here, unlike Revit, which throws
        /// ArgumentNullException.
        /// </summary>
        public void SetSymbolTypeId(ForgeTypeId symbolTypeId) => _symbol = symbolTypeId ?? new ForgeTypeId();
    }
}
