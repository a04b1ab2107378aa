using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CheckBoxSelection;
using Newtonsoft.Json;
using QUANOVIO.Shared;

namespace QUANOVIO.DivideWall
{
    /// <summary>
    /// Divides the source walls by the solids of a linked model (LinkInstance) or by grid lines
    /// (SourceGridCurves), through the CheckBoxSelection wall helpers: each wall is snapshotted,
    /// split into new walls, its inserts and openings are replayed on the pieces, and the original
    /// is deleted. A wall that nothing cuts is kept as it is.
    /// </summary>
    public class ExecuteDivideHandler : IExternalEventHandler
    {
        /// <summary>
        /// One row per new wall: source id, result id, end points and bottom/top in mm. Only
        /// ResetCsvData clears it.
        /// </summary>
        private readonly List<OffsetPoints> csvRows = new List<OffsetPoints>();

        /// <summary>
        /// Held as an object so that a run without a window never loads the window's type.
        /// </summary>
        private object window;

        public DivideWallWindow Window { get => (DivideWallWindow)window; set => window = value; }

        public Action<int, int, List<ElementId>, List<string>> CompletedCallback { get; set; }

        public Action<string> MessageCallback { get; set; }

        public List<ElementId> SourceWallIds { get; set; } = new List<ElementId>();

        public RevitLinkInstance LinkInstance { get; set; }

        public List<Curve> SourceGridCurves { get; set; }

        public bool HasCsvData => csvRows.Count > 0;

        public void ResetCsvData() => csvRows.Clear();

        /// <summary>
        /// Writes the stored rows as a CSV and a JSON file into the folder (the desktop when it is
        /// blank or missing) and returns that folder, or null when nothing is stored.
        /// </summary>
        public string ExportCsvTo(string folder)
        {
            if (csvRows.Count == 0) return null;
            string dir = string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)
                ? Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                : folder;
            Directory.CreateDirectory(dir);
            string name = $"divide_wall_{DateTime.Now:yyyyMMdd_HHmmss}";
            var sb = new StringBuilder();
            sb.AppendLine("SourceId,ResultId,StartX,StartY,StartZ,EndX,EndY,EndZ,BottomZ,TopZ");
            foreach (OffsetPoints r in csvRows)
                sb.AppendLine(string.Join(",", new object[] { r.SourceId, r.ResultId, r.StartX, r.StartY, r.StartZ, r.EndX, r.EndY, r.EndZ, r.BottomZ, r.TopZ }
                    .Select(v => Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture))));
            File.WriteAllText(Path.Combine(dir, name + ".csv"), sb.ToString(), new UTF8Encoding(true));
            File.WriteAllText(Path.Combine(dir, name + ".json"), JsonConvert.SerializeObject(csvRows, Formatting.Indented));
            return dir;
        }

        public void Execute(UIApplication app)
        {
            try
            {
                Document doc = app.ActiveUIDocument?.Document;
                if (doc == null || SourceWallIds == null || SourceWallIds.Count == 0)
                {
                    Report(Lang.T("No wall to divide", "No wall to divide"));
                    return;
                }

                List<List<Solid>> linkSolids = LinkInstance != null ? LinkedGeometry.GetLinkSolids(LinkInstance) : null;
                List<Level> levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                    .OrderBy(l => l.Elevation).ToList();
                int divided = 0, kept = 0;
                var resultIds = new List<ElementId>();
                var warnings = new List<string>();
                var profileHoles = new List<WallCutPlan>();

                using (Transaction t = new Transaction(doc, "Divide Walls"))
                {
                    t.Start();
                    FailureHandlingOptions fho = t.GetFailureHandlingOptions();
                    fho.SetFailuresPreprocessor(new WarningSuppressor());
                    t.SetFailureHandlingOptions(fho);
                    foreach (ElementId id in SourceWallIds)
                    {
                        if (!(doc.GetElement(id) is Wall wall)) continue;
                        var snapshot = new WallJoinSnapshot(wall, doc);
                        var openings = new WallOpeningBuilder(doc, wall);
                        List<WallSpan> spans = linkSolids != null
                            ? WallSplitter.SplitWallBySolids(doc, wall, snapshot, linkSolids, levels)
                            : WallSplitter.SplitWallByCurves(doc, wall, snapshot, SourceGridCurves, levels);
                        if (spans == null || spans.Count == 0)
                        {
                            kept++;
                            resultIds.Add(id);
                            continue;
                        }
                        // A wall with sketch cuts gets them back as split bands, profile holes and
                        // openings; any other wall has its inserts and openings replayed.
                        if (openings.HasProfileEdit)
                        {
                            openings.SplitWallSegments(spans, snapshot, levels);
                            openings.BuildProfileHoles(spans);
                            profileHoles.AddRange(openings.PendingProfileHoles);
                            openings.ApplyCutsAndOpenings(spans);
                        }
                        else
                            openings.Replay(spans);
                        warnings.AddRange(openings.Warnings);
                        doc.Delete(id);
                        divided++;
                        foreach (WallSpan span in spans)
                        {
                            resultIds.Add(span.WallId);
                            csvRows.Add(new OffsetPoints(id, span, snapshot.LocationCurve));
                        }
                    }
                    t.Commit(fho);
                }
                // The profile edits run in transactions of their own.
                WallOpeningCutter.CreateOpenings(doc, profileHoles, warnings);

                if (window != null) NotifyWindow(divided, kept, resultIds, warnings);
                CompletedCallback?.Invoke(divided, kept, resultIds, warnings);
            }
            catch (Exception ex)
            {
                Report(Lang.T("Wall divide failed: ", "Wall divide failed: ") + ex.Message);
            }
        }

        private void Report(string msg)
        {
            if (window != null) NotifyWindow(msg);
            MessageCallback?.Invoke(msg);
        }

        private void NotifyWindow(int divided, int kept, List<ElementId> resultIds, List<string> warnings) => Window.OnDivideComplete(divided, kept, resultIds, warnings);

        private void NotifyWindow(string msg) => Window.ShowMessage(msg);

        public string GetName() => "Divide Walls";

        /// <summary>
        /// The ends of one new wall, in mm: the span's start and end along the source curve, at
        /// the span's bottom, plus its bottom and top elevations.
        /// </summary>
        private class OffsetPoints
        {
            public long SourceId, ResultId;
            public double StartX, StartY, StartZ, EndX, EndY, EndZ, BottomZ, TopZ;

            public OffsetPoints(ElementId sourceId, WallSpan span, Curve curve)
            {
                SourceId = sourceId.Value;
                ResultId = span.WallId.Value;
                XYZ a = curve.Evaluate(span.XStart, false), b = curve.Evaluate(span.XEnd, false);
                StartX = Mm(a.X); StartY = Mm(a.Y); StartZ = Mm(span.ZBottom);
                EndX = Mm(b.X); EndY = Mm(b.Y); EndZ = Mm(span.ZBottom);
                BottomZ = Mm(span.ZBottom); TopZ = Mm(span.ZTop);
            }

            private static double Mm(double feet) => Math.Round(feet * 304.8, 3);
        }
    }
}
