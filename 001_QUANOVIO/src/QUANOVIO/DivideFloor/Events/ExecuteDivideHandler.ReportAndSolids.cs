/*
 * Builds the end-of-run summary for the floor-dividing handler, writes per-floor records to a CSV
 * file, and gathers mass solids from a model. ReportCompletion assembles a message from the run
 * counters, appends PendingFloorResults to csvData and calls AutoExportCsv. It then clears the
 * shared queues, caches and flags before passing the message to OnCompleted. WriteRecordsFile
 * writes a header row plus one row per record, quoting text fields through QuoteField.
 * CollectSolidsFromDocument walks mass instances and uses CollectSolids to flatten nested geometry
 * into solids, moving each into the caller's coordinate space.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using QUANOVIO.Shared;

namespace QUANOVIO.DivideFloor.Events
{
    /// <summary>
    /// External event handler for DivideFloor command
    /// Executes the actual floor splitting operation within Revit's API context
    /// </summary>
    public partial class ExecuteDivideHandler : IExternalEventHandler
    {
        /// <summary>
        /// Completes the operation and resets all state
        /// </summary>
        private void ReportCompletion()
        {
            // Each counter adds a line only when it is above zero, so a run with all counters at
            // zero yields just the heading text.
            List<string> lines = new List<string>();
            
            if (missingHostCount > 0)
            {
                var hostText = $"{Resources.Strings.bES()}{missingHostCount}{Resources.Strings.Tb()}";
                lines.Add(Lang.T(hostText, $"{Resources.Strings.bEs()}{missingHostCount}"));
            }
            if (invalidCurveCount > 0)
            {
                var curveText = $"{Resources.Strings.bET()}{invalidCurveCount}{Resources.Strings.Tb()}";
                lines.Add(Lang.T(curveText, $"{Resources.Strings.bEt()}{invalidCurveCount}"));
            }
            if (loopsDone > 0)
            {
                var loopText = $"{Resources.Strings.bEU()}{loopsDone}{Resources.Strings.Tb()}";
                lines.Add(Lang.T(loopText, $"{Resources.Strings.qg()}{loopsDone}"));
            }
            if (ProcessedCount > 0)
            {
                var processedText = $"{Resources.Strings.bEu()}{ProcessedCount}{Resources.Strings.Tb()}";
                lines.Add(Lang.T(processedText, $"{Resources.Strings.bEV()}{ProcessedCount}"));
            }
            
            // The heading is joined with the collected lines. When the list is empty, string.Join
            // returns an empty string and the message is the heading alone.
            string message = Lang.T(Resources.Strings.bEv(), Resources.Strings.bEW()) + string.Join(Resources.Strings.eP(), lines);
            
            if (hasWarnings)
            {
                message += Lang.T(Resources.Strings.bEw(), Resources.Strings.bEX());
            }
            
            // Pending and skipped floors are reported as one combined total. For example, 3
            // pending plus 2 skipped gives 5.
            if (PendingCount + SkippedCount > 0)
            {
                var remainingText = $"{Resources.Strings.bEx()}{PendingCount + SkippedCount}{Resources.Strings.bEY()}";
                message += Lang.T(remainingText, $"{Resources.Strings.cT()}{PendingCount + SkippedCount}{Resources.Strings.bEy()}");
            }
            
            // Append optional diagnostic summary
            if (!string.IsNullOrEmpty(ResultMessage))
            {
                message += Resources.Strings.gz() + ResultMessage;
            }
            
            // ResultMessage is cleared after being copied into the message, so it does not carry
            // over into the next run.
            ResultMessage = null;
            
            // CSV export
            if (PendingFloorResults != null && PendingFloorResults.Count > 0)
            {
                // Results are appended to csvData before the export call. This happens only when
                // pending results exist, so AutoExportCsv is not called for a run with no results.
                csvData.AddRange(PendingFloorResults);
                AutoExportCsv();
            }
            
            // Reset everything
            QueuedFloorIds = null;
            QueuedLinkIds = null;
            QueuedOpeningIds = null;
            QueuedRemovalIds = null;
            SolidCache = null;
            ProvidedSolids = null;
            SourceGridCurves = null;
            PendingFloorResults = null;
            loopsByElement = null;
            ComputedFloorLoops = null;
            FloorIdsByLink = null;
            FloorTypeMap = null;
            flagsByElement = null;
            LinkedFloorIds = null;
            isRunning = false;
            isCancelled = false;
            ProcessedCount = 0;
            hasWarnings = false;
            OpeningRequests.Clear();
            PendingCount = 0;
            SkippedCount = 0;
            SourceCadLoops = null;
            document = null;
            LocalModelPath = null;
            LoadedLinkIds = null;
            
            // The callback is optional. With no subscriber, the message is built but delivered
            // nowhere.
            OnCompleted?.Invoke(message);
        }
        
        /// <summary>
        /// Wraps a string value in a CSV-safe double-quoted field.
        /// </summary>
        private static string QuoteField(string value)
        {
            // A null value is replaced by a resource string before escaping. Every occurrence of
            // the quote string is then replaced, and the result is wrapped in the quote string on
            // both sides.
            return Resources.Strings.aF() 
                + (value ?? Resources.Strings.p()).Replace(Resources.Strings.aF(), Resources.Strings.rO()) 
                + Resources.Strings.aF();
        }
        
        /// <summary>
        /// Exports the CSV output file to disk.
        /// </summary>
        private string WriteRecordsFile(List<CsvRecord> records, string folder = "", string fileName = null)
        {
            // A null, blank or non-existent folder falls back to a subfolder under the roaming
            // application data folder.
            string targetFolder = folder?.Trim();
            if (string.IsNullOrEmpty(targetFolder) || !Directory.Exists(targetFolder))
            {
                targetFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    Resources.Strings.cg());
            }
            
            // CreateDirectory does nothing when the folder already exists and otherwise creates
            // any missing parents.
            Directory.CreateDirectory(targetFolder);
            // Without a file name, the name is built from a prefix, the current local time in a
            // resource-defined format, and a suffix. An existing file with that name is
            // overwritten, because the writer opens with append set to false.
            string name = fileName ?? $"{Resources.Strings.bDD()}{DateTime.Now.ToString(Resources.Strings.adB())}{Resources.Strings.Xl()}";
            string finalName = name;
            string filePath = Path.Combine(targetFolder, finalName);
            
            // The encoding emits no preamble itself, so the byte order mark is written by hand as
            // the first character.
            using (StreamWriter writer = new StreamWriter(filePath, false, new UTF8Encoding(false)))
            {
                writer.Write('\uFEFF');
                writer.WriteLine(Resources.Strings.bEZ());
                
                foreach (var record in records)
                {
                    // Numeric indexes are written as they are, while paths and names go through
                    // QuoteField.
                    writer.WriteLine(
                        $"{record.ElementIndex}" +
                        $"{Resources.Strings.T()}{QuoteField(record.primaryPath)}" +
                        $"{Resources.Strings.T()}{QuoteField(record.secondaryName)}" +
                        $"{Resources.Strings.T()}{record.secondaryIndex}" +
                        $"{Resources.Strings.T()}{QuoteField(record.primaryName)}" +
                        $"{Resources.Strings.T()}{QuoteField(record.tertiaryName)}" +
                        $"{Resources.Strings.T()}{record.tertiaryIndex}");
                }
            }
            
            // The path is logged and returned so callers can locate the written file.
            WriteLog(Resources.Strings.bEz() + filePath);
            return filePath;
        }

        /// <summary>
        /// Revit requires this name from every external event handler; here it comes from
        /// resources.
        /// </summary>
        public string GetName() => Resources.Strings.beA();
        
        /// <summary>
        /// Extracts solid geometry of the mass elements in the model.
        /// </summary>
        private List<Solid> CollectSolidsFromDocument(Document doc, Transform transform)
        {
            var solids = new List<Solid>();
            
            // Fine detail is requested, and references are skipped because nothing here uses them.
            var options = new Options
            {
                ComputeReferences = false,
                DetailLevel = ViewDetailLevel.Fine
            };
            
            // Only placed mass instances are read; element types are excluded.
            var elements = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Mass)
                .WhereElementIsNotElementType()
                .ToElements();
            
            foreach (var element in elements)
            {
                var elementSolids = CollectSolids(element.get_Geometry(options));
                
                foreach (var solid in elementSolids)
                {
                    // Each solid is transformed into the caller's coordinate space; an identity
                    // transform leaves positions unchanged. Results that are null or at or below
                    // 1e-9 volume are dropped.
                    var transformed = SolidUtils.CreateTransformed(solid, transform);
                    
                    if (transformed != null && transformed.Volume > 1e-9)
                    {
                        solids.Add(transformed);
                    }
                }
            }
            
            return solids;
        }

        /// <summary>
        /// Recursively extracts solids from geometry element.
        /// </summary>
        private List<Solid> CollectSolids(GeometryElement geometry)
        {
            var solids = new List<Solid>();
            
            // A null geometry yields an empty list, so callers can iterate without checking.
            if (geometry == null)
            {
                return solids;
            }
            
            foreach (GeometryObject geometryObject in geometry)
            {
                // Solids with volume at or below 1e-9, such as empty solids, are skipped.
                if (geometryObject is Solid solid && solid.Volume > 1e-9)
                {
                    solids.Add(solid);
                }
                else if (geometryObject is GeometryInstance instance)
                {
                    // Nested instances are expanded through GetInstanceGeometry and recursed into,
                    // so solids at any nesting depth are collected.
                    solids.AddRange(CollectSolids(instance.GetInstanceGeometry()));
                }
            }
            
            return solids;
        }
    }
}
