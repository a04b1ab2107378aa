using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.CsvPlus.Services;

namespace QUANOVIO.CsvPlus.Handlers
{
    /// <summary>
    /// Reads FilePath and creates, or with OverwriteExisting replaces, the types of Category in the
    /// active document. The window reads the lists when Completed fires.
    /// </summary>
    public class CsvPlusImportHandler : IExternalEventHandler
    {
        public CsvPlusCategory Category { get; set; }
        public string FilePath { get; set; }
        public bool OverwriteExisting { get; set; }

        /// <summary>Null after a successful run.</summary>
        public string ErrorMessage { get; private set; }
        public List<string> AddedTypes { get; private set; }
        public List<string> OverwrittenTypes { get; private set; }
        public List<string> Warnings { get; private set; }

        public event Action Completed;

        public void Execute(UIApplication app)
        {
            ErrorMessage = null;
            AddedTypes = new List<string>();
            OverwrittenTypes = new List<string>();
            Warnings = new List<string>();
            try
            {
                Document doc = app.ActiveUIDocument.Document;
                Tuple<int, List<string>, List<string>, List<string>> result;
                switch (Category)
                {
                    case CsvPlusCategory.Wall:
                        result = WallTypeCsvService.ImportToDocument(doc, WallTypeCsvService.ReadFromCsv(FilePath), OverwriteExisting);
                        break;
                    case CsvPlusCategory.Ceiling:
                        result = CeilingTypeCsvService.ImportToDocument(doc, CeilingTypeCsvService.ReadFromCsv(FilePath), OverwriteExisting);
                        break;
                    default:
                        result = FloorTypeCsvService.ImportToDocument(doc, FloorTypeCsvService.ReadFromCsv(FilePath), OverwriteExisting,
                            CsvPlusExportHandler.FloorCategory(Category));
                        break;
                }
                AddedTypes = result.Item2;
                OverwrittenTypes = result.Item3;
                Warnings = result.Item4;
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
            Completed?.Invoke();
        }

        public string GetName() => nameof(CsvPlusImportHandler);
    }
}
