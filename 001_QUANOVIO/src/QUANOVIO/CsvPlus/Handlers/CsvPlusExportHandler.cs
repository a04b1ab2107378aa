using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.CsvPlus.Models;
using QUANOVIO.CsvPlus.Services;

namespace QUANOVIO.CsvPlus.Handlers
{
    /// <summary>
    /// Writes the layers of every type of Category in the active document to FilePath. The window
    /// sets both before raising, and reads the result when Completed fires.
    /// </summary>
    public class CsvPlusExportHandler : IExternalEventHandler
    {
        public CsvPlusCategory Category { get; set; }
        public string FilePath { get; set; }

        /// <summary>Null after a successful run.</summary>
        public string ErrorMessage { get; private set; }
        /// <summary>The number of types written.</summary>
        public int ExportedCount { get; private set; }
        public List<string> SkippedTypes { get; private set; }

        public event Action Completed;

        public void Execute(UIApplication app)
        {
            ErrorMessage = null;
            ExportedCount = 0;
            SkippedTypes = new List<string>();
            try
            {
                Document doc = app.ActiveUIDocument.Document;
                List<LayerTypeRow> rows;
                List<string> skipped = new List<string>();
                switch (Category)
                {
                    case CsvPlusCategory.Wall:
                        rows = WallTypeCsvService.ExportFromDocument(doc);
                        WallTypeCsvService.WriteToCsv(FilePath, rows);
                        break;
                    case CsvPlusCategory.Ceiling:
                        rows = CeilingTypeCsvService.ExportFromDocument(doc, out skipped);
                        CeilingTypeCsvService.WriteToCsv(FilePath, rows);
                        break;
                    default:
                        rows = FloorTypeCsvService.ExportFromDocument(doc, out skipped, FloorCategory(Category));
                        FloorTypeCsvService.WriteToCsv(FilePath, rows);
                        break;
                }
                SkippedTypes = skipped;
                ExportedCount = rows.Select(r => r.TypeName).Distinct().Count();
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
            Completed?.Invoke();
        }

        internal static BuiltInCategory FloorCategory(CsvPlusCategory category) =>
            category == CsvPlusCategory.Foundation ? BuiltInCategory.OST_StructuralFoundation : BuiltInCategory.OST_Floors;

        public string GetName() => nameof(CsvPlusExportHandler);
    }
}
