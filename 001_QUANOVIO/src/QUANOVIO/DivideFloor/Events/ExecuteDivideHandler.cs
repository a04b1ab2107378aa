/*
 * Runs a floor-dividing job as a Revit external event handler. Callers set the target floors, link
 * data, solids, grid curves and CAD loops through public properties, then raise the event. Execute
 * passes the work to Execute2 inside a catch-all guard. Results are kept as CSV records in memory
 * or in a saved file, and can be written to a folder and converted to xlsx. Completion, error and
 * progress are reported through the caller's callbacks, and a diagnostic log is written only when
 * DiagLog is enabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using QUANOVIO.DivideFloor.Models;

namespace QUANOVIO.DivideFloor.Events
{
    public partial class ExecuteDivideHandler : IExternalEventHandler
    {
        private List<FloorData> targetFloors;
        private QUANOVIO.Shared.LinkInstanceData targetLink;
        private List<Solid> providedSolids;
        private List<Curve> sourceGridCurves;
        private CadLoopSet sourceCadLoops;
        private string cadBuildReport;
        private Action<string> completedCallback;
        private Action<string> errorCallback;
        private Action<string> progressCallback;
        private ExternalEvent selfEvent;
        private bool exportCsv;
        private Queue<ElementId> QueuedFloorIds;
        private Queue<ElementId> QueuedLinkIds;
        private Queue<ElementId> QueuedOpeningIds;
        private Queue<ElementId> QueuedRemovalIds;
        private List<Solid> SolidCache;
        private List<CsvRecord> PendingFloorResults;
        private int missingHostCount;
        private int invalidCurveCount;
        private int loopsDone;
        private int loopsTotal;
        private int floorsDone;
        private int floorsTotal;
        private int failedCount;
        private int retryCount;
        private int skippedCount;
        private int createdCount;
        private Dictionary<ElementId, List<CurveLoop>> loopsByElement;
        private Dictionary<ElementId, List<CurveLoop>> ComputedFloorLoops;
        private Dictionary<ElementId, List<ElementId>> FloorIdsByLink;
        private Dictionary<ElementId, ElementId> FloorTypeMap;
        private Dictionary<ElementId, List<(ElementId, bool)>> flagsByElement;
        private Dictionary<ElementId, List<ElementId>> LinkedFloorIds;
        private bool isRunning;
        private bool isCancelled;
        private Document document;
        private QUANOVIO.Shared.CentralLocal CentralSession;
        private string LocalModelPath;
        private List<ElementId> LoadedLinkIds;
        private string ResultMessage;
        private int ProcessedCount;
        private bool hasWarnings;
        private int PendingCount;
        private int SkippedCount;

        /// <summary>
        /// Stamps each message with hour, minute, second and millisecond, then appends it as one
        /// line to the file at appDataPath.
        /// </summary>
        private static void WriteLog(string msg)
        {
            // 사용자가 "진단 로그" 체크박스를 켰을 때만 기록 (성능 최적화)
            if (!QUANOVIO.Shared.DiagLog.Enabled) return;
            // Any file error is swallowed, so a failed log write cannot interrupt the divide work.
            try
            {
                string line = $"[{DateTime.Now:HH:mm:ss.fff}] {msg}";
                File.AppendAllText(appDataPath, line + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// With an exception, the line becomes "msg | TypeName: Message"; without one, only msg is
        /// logged. Either way it gets the [ERR] prefix and is still skipped when DiagLog is off.
        /// </summary>
        private static void LogException(string msg, Exception ex = null)
        {
            string detail = ex != null ? $"{msg} | {ex.GetType().Name}: {ex.Message}" : msg;
            WriteLog("[ERR] " + detail);
        }

        // --- [데이터 공유 변수] 명령어(EntryCommand)로부터 데이터를 전달받을 통로들 ---
        public List<FloorData> TargetFloors { get => targetFloors; set => targetFloors = value; }
        public QUANOVIO.Shared.LinkInstanceData TargetLink { get => targetLink; set => targetLink = value; }
        public List<Solid> ProvidedSolids { get => providedSolids; set => providedSolids = value; }
        public List<Curve> SourceGridCurves { get => sourceGridCurves; set => sourceGridCurves = value; }
        public CadLoopSet SourceCadLoops { get => sourceCadLoops; set => sourceCadLoops = value; }

        /// <summary>Execute에서 수집된 DWG 빌드 진단 보고 (내보내기용)</summary>
        public string CadBuildReport { get => cadBuildReport; private set => cadBuildReport = value; }

        /// <summary>
        /// OnError is invoked with a bilingual message when Execute catches an exception.
        /// </summary>
        public Action<string> OnCompleted { get => completedCallback; set => completedCallback = value; }
        public Action<string> OnError { get => errorCallback; set => errorCallback = value; }
        public Action<string> OnProgress { get => progressCallback; set => progressCallback = value; }
        public ExternalEvent SelfEvent { get => selfEvent; set => selfEvent = value; }

        // CSV Export flag
        public bool ExportCsv { get => exportCsv; set => exportCsv = value; }

        public string CsvExportPath { get => configKey; set => configKey = value; }

        /// <summary>
        /// True when the in-memory buffer holds at least one record or the saved CSV file exists,
        /// so an export can still run after the buffer is emptied.
        /// </summary>
        public bool HasCsvData => (csvData != null && csvData.Count > 0) || File.Exists(csvFilePath);

        /// <summary>누적된 CSV 버퍼 초기화</summary>
        public void ResetCsvData()
        {
            // The buffer is replaced before the file is deleted. A failed delete is ignored, so
            // HasCsvData can stay true through the leftover file.
            csvData = new List<CsvRecord>();
            try { if (File.Exists(csvFilePath)) File.Delete(csvFilePath); } catch { }
        }

        /// <summary>사용자 지정 폴더에 CSV Export</summary>
        public string ExportCsvTo(string folder)
        {
            // In-memory records take priority. Otherwise the saved file is copied, and if there is
            // none CopyCsvToFolder returns null, which is passed to ToXlsx unchanged.
            if (csvData != null && csvData.Count > 0)
                return QUANOVIO.Shared.DivideCsvExport.ToXlsx(WriteRecordsFile(csvData, folder, null));
            return QUANOVIO.Shared.DivideCsvExport.ToXlsx(CopyCsvToFolder(folder));
        }

        /// <summary>저장된 CSV 파일을 지정 폴더(없으면 바탕화면)로 복사</summary>
        private string CopyCsvToFolder(string folder)
        {
            if (!File.Exists(csvFilePath)) return null;
            // A blank, null or nonexistent folder falls back to the Desktop. CreateDirectory does
            // nothing when the folder already exists.
            string dir = folder?.Trim();
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                dir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            Directory.CreateDirectory(dir);
            // The name is stamped to the second, so two exports in the same second share a name
            // and the copy below overwrites the first one.
            string fileName = $"divide_quanovio_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
            string dst = Path.Combine(dir, fileName);
            File.Copy(csvFilePath, dst, true);
            return dst;
        }

        /// <summary>
        /// Writes the buffer with the "auto" tag and no folder. It does nothing when the buffer is
        /// null or empty and swallows any write error.
        /// </summary>
        private void AutoExportCsv()
        {
            try
            {
                if (csvData == null || csvData.Count == 0) return;
                WriteRecordsFile(csvData, null, "auto");
            }
            catch { }
        }

        // --- [Revit API 실행부] ---
        public void Execute(UIApplication app)
        {
            // Every exception from the real work is caught here, so none reaches Revit from the
            // event handler.
            try
            {
                Execute2(app);
            }
            catch (Exception ex)
            {
                // The recovery steps have their own guard so that a failure during cleanup or in
                // the caller's OnError handler does not escape either.
                try
                {
                    // The steps run in this order: log the error, reload links from the active
                    // document, reset state, then notify the caller. The reload has its own try so
                    // that its failure does not skip the reset or the notification.
                    LogException("[FATAL] 분할 처리 중 예외", ex);
                    try { ReloadLinks(app?.ActiveUIDocument?.Document); } catch { }
                    ResetState();
                    // Lang.T takes the Korean text first and the English text second, and both
                    // include the exception message.
                    OnError?.Invoke(QUANOVIO.Shared.Lang.T(
                        "분할 중 예기치 않은 오류: " + ex.Message,
                        "Unexpected error during divide: " + ex.Message));
                }
                catch { }
            }
        }
    }
}
