// Stand-in for Revit's API: Autodesk.Revit.DB.TableSectionData, a section of a table (rows are Revit's own engine: none here).
namespace Autodesk.Revit.DB
{
    public class TableSectionData
    {
        internal TableSectionData(int columns, int rows)
        {
            NumberOfColumns = columns;
            NumberOfRows = rows;
        }

        public int NumberOfColumns { get; }
        public int NumberOfRows { get; }
    }
}
