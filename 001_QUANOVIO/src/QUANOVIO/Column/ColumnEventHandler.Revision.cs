/*
 * Compares columns or footings already placed in the Revit model with a fresh read of their linked
 * CAD drawing, then applies the differences the user checks. MatchRevisions records the side, hint
 * and CAD link and resets the rows. CompareRevision re-reads the drawing with the colors stored on
 * the matched elements and pairs elements with CAD labels one base level at a time, in three
 * passes: unique handle, nearby label, then the same label further away. Each changed pair,
 * drawing-only label and in-drawing element left unmatched becomes a row in RevisionRows. Pairs
 * that only need their stored record refreshed go to pendingMetaUpdates. ApplyRevision moves,
 * retypes, creates and deletes in one transaction, writes the pending records as well, and then
 * clears both lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using QUANOVIO.Shared;        // ReasonGroup (一致不能の理由行の集計)
using App.Geometry;
using Strings = global::Resources.Strings;

namespace QUANOVIO.Column
{
    public partial class ColumnEventHandler
    {
        /// <summary>
        /// Distance limits in millimetres, the units of ColumnMetrics centers after ReadCadFile
        /// scaling. NearMatchMm bounds the second pairing pass. LabelMatchMm bounds the third pass,
        /// where labels must be equal.
        /// </summary>
        private const double NearMatchMm = 300d;
        private const double LabelMatchMm = 3000d;

        /// <summary>
        /// Set by MatchRevisions and passed to RevisionUtilities.FilterBySource to choose which
        /// recorded elements belong to this drawing. CompareRevision reads whatever was set last,
        /// so MatchRevisions must run before a compare for these to be current.
        /// </summary>
        private RevisionSide revisionSide;
        private string revisionHint;

        /// <summary>
        /// Switches the whole handler between columns and footings: category, structural type,
        /// noun, tool name, and the search reach that BuildMetrics passes to the geometry
        /// collector.
        /// </summary>
        public PointTarget Target { get; set; }

        /// <summary>
        /// Replaced with a new list on each compare and emptied after an apply, so a bound view
        /// must re-read it when RevisionCompared or RevisionApplied fires.
        /// </summary>
        public List<ColumnRevisionRow> RevisionRows { get; private set; } = new List<ColumnRevisionRow>();
        public string RevisionSummary { get; private set; } = "";

        /// <summary>
        /// RevisionCompared fires only after a compare finishes without an exception.
        /// RevisionApplied carries the same summary that is stored in LastApplyMessage.
        /// </summary>
        public event Action RevisionCompared;
        public event Action<string> RevisionApplied;

        // 反映できなかった行数・最後の反映の結果メッセージ
        public int LastFailed { get; private set; }
        /// <summary>
        /// Set only at the end of an ApplyRevision run that did not throw. An exception there
        /// leaves this and LastFailed at their earlier values.
        /// </summary>
        public string LastApplyMessage { get; private set; } = "";

        // 比較時に、位置も柱種も変わらない要素の記録だけを更新する予定の行
        private List<KeyValuePair<ElementId, ColumnSnapshot>> pendingMetaUpdates = new List<KeyValuePair<ElementId, ColumnSnapshot>>();

        // 画面操作による反映を必要としない是正予定があれば真
        public bool HasSilentRefresh { get => pendingMetaUpdates.Count > 0; }

        // 比較時に図面と結び付いた既存要素の数
        public int MatchedCount { get; private set; }

        /// <summary>
        /// The CAD link chosen by PickCAD or handed in through MatchRevisions. Compare and apply
        /// both read it.
        /// </summary>
        internal LinkedFileInfo SelectedCad => cadInfo;
        /// <summary>
        /// Uses the same normalization as matching: trims, strips all whitespace and uppercases, so
        /// " c 1 " becomes "C1".
        /// </summary>
        internal static string NormalizeForKey(string s) => NormText(s);

        /// <summary>
        /// Columns map to OST_StructuralColumns and StructuralType.Column, and footings to the
        /// foundation category and StructuralType.Footing. New instances in ApplyRevision use the
        /// matching pair.
        /// </summary>
        private BuiltInCategory TargetCategory
            => Target == PointTarget.Footing ? BuiltInCategory.OST_StructuralFoundation : BuiltInCategory.OST_StructuralColumns;
        private StructuralType TargetStructural
            => Target == PointTarget.Footing ? StructuralType.Footing : StructuralType.Column;
        private string Noun => Target == PointTarget.Footing ? Lang.T("footing", "布石") : Lang.T("column", Strings.CVc());
        private string ToolName => Target == PointTarget.Footing ? "PPFOOTING" : "PPHOST";

        /// <summary>
        /// Every text of the text color becomes a ColumnMetrics, including texts with no usable
        /// size. Callers filter on HasSize themselves.
        /// </summary>
        internal List<ColumnMetrics> ReadCadCandidates(string path, short textColor, short columnColor)
        {
            return BuildMetrics(ReadCadFile(path, textColor, columnColor));
        }

        /// <summary>
        /// The interface entry point simply forwards to the internal overload, so both paths share
        /// one set of state.
        /// </summary>
        void IRevisionMatcher.MatchRevisions(Document doc, LinkedFileInfo cad, RevisionSide side, string hint)
        {
            MatchRevisions(doc, cad, side, hint);
        }

        /// <summary>
        /// RevisionRows is reset before comparing, so an early return (no link, missing file,
        /// nothing matched) leaves an empty list rather than stale rows.
        /// </summary>
        internal void MatchRevisions(Document doc, LinkedFileInfo cad, RevisionSide side, string hint)
        {
            revisionSide = side;
            revisionHint = hint;
            cadInfo = cad;
            RevisionRows = new List<ColumnRevisionRow>();
            CompareRevision(doc);
        }

        /// <summary>
        /// Applies whatever RevisionRows and pendingMetaUpdates currently hold. A compare must have
        /// run first, or nothing happens.
        /// </summary>
        public void RunApply(Document doc) { ApplyRevision(doc); }

        // ------------------------------------------------------------
        // 配置済みの要素と図面を比較し、差分を行として残す
        // ------------------------------------------------------------
        private void CompareRevision(Document doc)
        {
            // Any exception in the compare is reported through ErrorOccurred, and RevisionCompared
            // is not raised.
            try {
                if (cadInfo == null) { ErrorOccurred?.Invoke(Lang.T(Strings.CHp(), Strings.CHQ())); return; }
                if (!System.IO.File.Exists(cadInfo.FilePath)) { ErrorOccurred?.Invoke(Lang.T("CAD file not found.", "CADファイルが見つかりません。")); return; }

                // Only instances whose stored snapshot loads are considered. Elements without one
                // are ignored entirely and can never become delete candidates.
                var hosts = new FilteredElementCollector(doc).OfCategory(TargetCategory).WhereElementIsNotElementType().OfType<FamilyInstance>()
                    .Select(fi => new HostInstance { Instance = fi, Snapshot = ColumnSnapshot.Load(fi) })
                    .Where(h => h.Snapshot != null).ToList();
                // Reset before filtering, so a null result from FilterBySource leaves the count at
                // zero.
                MatchedCount = 0;
                // A null result ends the compare with no message. An empty result is reported only
                // on the primary side.
                List<HostInstance> matched = RevisionUtilities.FilterBySource(hosts, h => h.Snapshot.Name, cadInfo.FilePath, revisionSide, revisionHint, ToolName);
                if (matched == null) return;
                MatchedCount = matched.Count;
                if (matched.Count == 0) {
                    if (revisionSide != RevisionSide.Primary) return;
                    ErrorOccurred?.Invoke(Lang.T(ToolName + Strings.cmw() + Noun + Strings.cmX(), Strings.cmx() + ToolName + Strings.cmY()));
                    return;
                }

                // The drawing is re-read with the colors most often recorded in the matched
                // snapshots: RowIndex as the text color and ColumnIndex as the outline color.
                // ApplyRevision reads the same two fields when it stores records for new elements.
                short textColor = RevisionUtilities.MostFrequentShort(matched.Select(h => h.Snapshot.RowIndex));
                short columnColor = RevisionUtilities.MostFrequentShort(matched.Select(h => h.Snapshot.ColumnIndex));
                // Must be set before reading, because ReadCadFile scales every coordinate by
                // CadMmPerUnit.
                CadMmPerUnit = CadUnits.MmPerUnit(doc, cadInfo.TypeId);
                // Candidates need a measured size and a label that is not empty after
                // normalization. A label with no surrounding geometry is never proposed as an
                // addition.
                var candidates = ReadCadCandidates(cadInfo.FilePath, textColor, columnColor)
                    .Where(c => c.HasSize && NormText(c.Anchor.Text).Length > 0).ToList();

                var rows = new List<ColumnRevisionRow>();
                // Built lazily on the first level and reused for every later level.
                Func<double, double, bool> inDrawing = null;
                pendingMetaUpdates = new List<KeyValuePair<ElementId, ColumnSnapshot>>();
                // Counts pairs that produce no row. It feeds only the summary text.
                int unchanged = 0;

                // Matching runs per base level. Each level gets a fresh copy of every candidate,
                // so one CAD label can pair with an element on each level at the same time.
                foreach (var group in matched.GroupBy(h => BaseLevelOf(h.Instance))) {
                    string levelName = doc.GetElement(group.Key)?.Name ?? "";
                    var hostsLeft = group.ToList();
                    var cadLeft = new List<ColumnMetrics>(candidates);
                    var pairs = new List<Tuple<HostInstance, ColumnMetrics, bool>>();
                    // Occurrence counts of each handle. A drawing handle repeats when several
                    // texts sit inside one block, because CollectEntity gives nested entities the
                    // outer insert's handle.
                    var cadByHandle = cadLeft.Where(c => c.Anchor.Handle != null).GroupBy(c => c.Anchor.Handle).ToDictionary(g => g.Key, g => g.Count());
                    var hostByHandle = hostsLeft.Where(h => h.Snapshot.ElementHandle != null).GroupBy(h => h.Snapshot.ElementHandle).ToDictionary(g => g.Key, g => g.Count());

                    // 1) 図形ハンドルが双方で一意に一致するもの
                    foreach (var host in hostsLeft.ToList()) {
                        string handle = host.Snapshot.ElementHandle;
                        // A handle pairs only when it occurs exactly once among this level's
                        // elements and exactly once among the candidates. Repeated handles fall
                        // through to the distance passes.
                        if (handle != null && hostByHandle[handle] == 1 && cadByHandle.TryGetValue(handle, out int n) && n == 1) {
                            ColumnMetrics cad = cadLeft.First(c => c.Anchor.Handle == handle);
                            pairs.Add(Tuple.Create(host, cad, false));
                            hostsLeft.Remove(host);
                            cadLeft.Remove(cad);
                        }
                    }

                    // 2) 近くにある同じ文字 (ごく近ければ文字違いも)
                    foreach (var host in hostsLeft.ToList()) {
                        // A candidate within 300 must carry the same label. Within 50, any label
                        // is accepted, and BuildRevisionRow later reports the label change.
                        // Elements are visited in list order, and each takes its closest remaining
                        // candidate.
                        ColumnMetrics nearest = cadLeft.Select(c => new { cad = c, d = SnapshotDistance(host.Snapshot, c) })
                            .Where(x => x.d <= NearMatchMm && (NormText(x.cad.Anchor.Text) == host.Snapshot.LabelText || x.d <= 50.0))
                            .OrderBy(x => x.d).Select(x => x.cad).FirstOrDefault();
                        if (nearest != null) {
                            pairs.Add(Tuple.Create(host, nearest, false));
                            hostsLeft.Remove(host);
                            cadLeft.Remove(nearest);
                        }
                    }

                    // 3) 離れているが同じ文字のもの (近い順)
                    var labelPairs = (from host in hostsLeft
                                      from cad in cadLeft
                                      where NormText(cad.Anchor.Text) == host.Snapshot.LabelText
                                      select new { host, cad, d = SnapshotDistance(host.Snapshot, cad) })
                        .Where(x => x.d <= LabelMatchMm).OrderBy(x => x.d).ToList();
                    foreach (var pair in labelPairs) {
                        if (hostsLeft.Contains(pair.host) && cadLeft.Contains(pair.cad)) {
                            pairs.Add(Tuple.Create(pair.host, pair.cad, true));
                            hostsLeft.Remove(pair.host);
                            cadLeft.Remove(pair.cad);
                        }
                    }

                    // A null row means nothing to show; the pair counts as unchanged, though it
                    // may have queued a record-only update.
                    foreach (var pair in pairs) {
                        PointRevisionRow row = BuildRevisionRow(pair.Item1, pair.Item2, pair.Item3, levelName);
                        if (row != null) rows.Add(row);
                        else unchanged++;
                    }

                    // 図面にだけあるもの = 追加
                    FamilyInstance firstInstance = group.First().Instance;
                    // New elements may use only types from the families already used on this
                    // level.
                    List<FamilySymbol> symbols = RevisionUtilities.GetFamilySymbols(doc, group.Select(h => h.Instance));
                    foreach (var cad in cadLeft) {
                        // No fallback is allowed here. For circles, HasSection is passed as
                        // wantPlates, so a circle with a section found inside needs a type that
                        // has plate parameters.
                        PlacementResult result = MatchType(NormText(cad.Anchor.Text), cad.Width, cad.Depth, symbols, cad.IsCircle, false,
                            cad.IsCircle ? cad.HasSection : (bool?)null);
                        // Added rows use MatchLevel.LowAlt. SymbolId holds the base level id,
                        // which ApplyRevision reads back as the Level to place on. When no type
                        // matches, the row is still listed but cannot be checked or applied, and
                        // Detail holds the reason.
                        var row = new PointRevisionRow {
                            typeInfo = MatchLevel.LowAlt,
                            Source = cad,
                            Level = levelName,
                            Member = Noun,
                            Label = NormText(cad.Anchor.Text),
                            Kind = Lang.T(Strings.ZW(), Strings.Zw()),
                            Location = ToProject(cad),
                            Symbol = result.Symbol,
                            IsMirrored = result.Rotated,
                            SymbolId = group.Key,
                            IsChecked = result.Symbol != null,
                            Applicable = result.Symbol != null,
                            Detail = result.Symbol != null
                                ? FormatSize(cad.Width, cad.Depth, cad.IsCircle) + Strings.bj() + result.Symbol.Name
                                    + (result.Rotated ? Lang.T(Strings.HG() + ProjUnits.AngDeg(90.0, true) + Strings.cmy(), Strings.cmZ() + ProjUnits.AngDeg(90.0, true) + Strings.bA()) : "")
                                : Strings.aXU() + result.Reason
                        };
                        // Fills the top level, offsets and height from the existing element.
                        // Without this, a new column would get no top constraint.
                        CaptureLevels(firstInstance, row);
                        rows.Add(row);
                    }

                    // 既存にだけあるもの = 削除候補 (図面の範囲内のみ)
                    if (inDrawing == null) inDrawing = CadUnits.InDrawing(cadInfo.FilePath, CadMmPerUnit, 500.0);
                    foreach (var host in hostsLeft) {
                        // An element whose stored position falls outside the drawing's extent is
                        // not offered for deletion. Delete rows are never pre-checked.
                        if (!inDrawing(host.Snapshot.Offset, host.Snapshot.Width)) continue;
                        rows.Add(new PointRevisionRow {
                            typeInfo = MatchLevel.High,
                            TypeId = host.Instance.Id,
                            Snapshot = host.Snapshot,
                            Level = levelName,
                            Member = Noun,
                            Label = host.Snapshot.LabelText,
                            Kind = Lang.T(Strings.Zx(), Strings.Cjl()),
                            Detail = Lang.T(Strings.cim(), Strings.ciN()) + (WasEdited(host.Instance, host.Snapshot) ? Lang.T(Strings.cin(), Strings.ciO()) : ""),
                            IsChecked = false
                        });
                    }
                }

                // Sorted by level name (ordinal), then by the integer value of typeInfo, then by
                // label in natural order, so "C2" comes before "C10".
                RevisionRows = rows.OrderBy(r => r.Level, StringComparer.Ordinal).ThenBy(r => (int)r.typeInfo)
                    .ThenBy(r => r.Label, NaturalStringComparer.Instance).ToList();
                // Changed, added and removed counts come from typeInfo values Low, LowAlt and High
                // respectively.
                int changedCount = rows.Count(r => r.typeInfo == MatchLevel.Low);
                int addedCount = rows.Count(r => r.typeInfo == MatchLevel.LowAlt);
                int removedCount = rows.Count(r => r.typeInfo == MatchLevel.High);
                RevisionSummary = Lang.T(
                    $"{Noun}{Strings.cmz()}{changedCount}{Strings.CjQ()}{addedCount}{Strings.CKO()}{removedCount}{Strings.Cjq()}{unchanged}",
                    $"{Noun}{Strings.cNA()}{changedCount}{Strings.CjT()}{addedCount}{Strings.CQF()}{removedCount}{Strings.Cju()}{unchanged}");
                RevisionCompared?.Invoke();
            } catch (Exception ex) {
                ErrorOccurred?.Invoke(Lang.T(Strings.ciT() + ex.Message, Strings.cit() + ex.Message));
            }
        }

        // 既存要素と図面の1組から比較行を作る。変化がなければ null
        private PointRevisionRow BuildRevisionRow(HostInstance host, ColumnMetrics cad, bool byLabel, string levelName)
        {
            FamilyInstance instance = host.Instance;
            ColumnSnapshot snapshot = host.Snapshot;
            // Example: a stored position 0.8 from the drawing center is not a move; 1.2 is.
            double moveMm = SnapshotDistance(snapshot, cad);
            bool moved = moveMm > 1.0;
            string label = NormText(cad.Anchor.Text);
            bool labelChanged = label != snapshot.LabelText;
            // cad.Depth, the measured depth, is compared with snapshot.Rotation.
            bool sizeChanged = Math.Abs(cad.Width - snapshot.Depth) > 1.0 || Math.Abs(cad.Depth - snapshot.Rotation) > 1.0;
            // The type lookup runs only when the label or size changed. Otherwise typeChanged
            // stays false and no reason is produced.
            PlacementResult match = null;
            bool typeChanged = false;
            string reason = null;
            if (labelChanged | sizeChanged) {
                match = MatchType(label, cad.Width, cad.Depth, RevisionUtilities.GetFamilySymbols(instance.Document, new[] { instance }),
                    cad.IsCircle, false, cad.IsCircle ? cad.HasSection : (bool?)null);
                // A type change also counts when the matched orientation differs from the recorded
                // IsPlaced state, even if the symbol stays the same.
                if (match.Symbol == null) reason = match.Reason;
                else typeChanged = match.Symbol.Id != instance.Symbol.Id || match.Rotated != snapshot.IsPlaced;
            }

            // Neither moved nor retyped, and no failed lookup: no row is made. A copy refreshed
            // from the CAD is compared field by field with the stored record (sizes to 0.01). If
            // anything differs, the copy is queued so ApplyRevision rewrites it without the user
            // checking anything.
            if (!moved && !typeChanged && reason == null) {
                ColumnSnapshot updated = snapshot.Clone();
                updated.ApplySource(cad);
                updated.Name = cadInfo.FilePath;
                if (!RevisionUtilities.AreSamePath(updated.Name, snapshot.Name) || updated.ElementHandle != snapshot.ElementHandle || updated.LabelText != snapshot.LabelText
                    || !updated.RelatedIds.SequenceEqual(snapshot.RelatedIds ?? new List<string>())
                    || Math.Abs(updated.Depth - snapshot.Depth) > 0.01 || Math.Abs(updated.Rotation - snapshot.Rotation) > 0.01) {
                    pendingMetaUpdates.Add(new KeyValuePair<ElementId, ColumnSnapshot>(instance.Id, updated));
                }
                return null;
            }

            // True when the element was moved or retyped by hand since its record was written. It
            // adds a note and keeps the row unchecked.
            bool edited = WasEdited(instance, snapshot);
            var details = new List<string>();
            if (moved) details.Add(Lang.T(ProjUnits.LenMm(moveMm, true) + Strings.CJO(), Strings.CJo() + ProjUnits.LenMm(moveMm, true)));
            if (typeChanged) {
                string turn = match.Rotated != snapshot.IsPlaced
                    ? Lang.T(Strings.HG() + ProjUnits.AngDeg(90.0, true) + Strings.cmy(), Strings.cNa() + ProjUnits.AngDeg(90.0, true) + Strings.bA())
                    : "";
                details.Add(instance.Symbol.Name + Strings.bj() + match.Symbol.Name + turn);
            }
            if (reason != null) details.Add(Strings.aXU() + reason + (moved ? Lang.T(Strings.ciV(), Strings.civ()) : ""));
            if (edited) details.Add(Lang.T(Strings.CJr(), Strings.CJS()));

            // byLabel takes precedence over every other kind, so a far same-label pair is always
            // shown as that kind even when it also moved.
            string kind;
            if (byLabel) kind = Lang.T(Strings.ciW(), Strings.ciw());
            else if (moved & typeChanged) kind = Lang.T(Strings.ciX(), Strings.cix());
            else if (moved) kind = Lang.T(Strings.Pd(), Strings.PG());
            else if (typeChanged) kind = Lang.T(Strings.ciZ(), Strings.acR());
            else kind = Lang.T(Strings.ciz(), Strings.cJA());

            // A row with only a failed type lookup is shown but cannot be applied. A row is
            // pre-checked only when it came from the handle or nearby passes and was not
            // hand-edited.
            bool applicable = moved | typeChanged;
            // IsAnchored means move, IsLocked means retype and IsMirrored is the target turned
            // state. ApplyRevision reads them in exactly these meanings.
            return new PointRevisionRow {
                typeInfo = MatchLevel.Low,
                TypeId = instance.Id,
                Snapshot = snapshot,
                Source = cad,
                Level = levelName,
                Member = Noun,
                Label = labelChanged ? snapshot.LabelText + Strings.bj() + label : label,
                Kind = kind,
                Detail = string.Join(Strings.om(), details),
                Location = ToProject(cad),
                IsAnchored = moved,
                IsLocked = typeChanged,
                Symbol = match != null ? match.Symbol : null,
                IsMirrored = match != null ? match.Rotated : snapshot.IsPlaced,
                Applicable = applicable,
                IsChecked = applicable && !byLabel && !edited
            };
        }

        // ------------------------------------------------------------
        // チェックされた行を反映する (移動・タイプ変更・追加・削除)
        // ------------------------------------------------------------
        private void ApplyRevision(Document doc)
        {
            try {
                // Only rows that are checked and applicable are acted on. Unchecked rows are
                // dropped when the lists are cleared at the end.
                var targets = RevisionRows.OfType<PointRevisionRow>().Where(r => r.IsChecked && r.Applicable).ToList();
                int moved = 0;
                int retyped = 0;
                int added = 0;
                int deleted = 0;
                int failed = 0;
                var errors = new List<string>();
                // Records for newly added elements take their colors from the first row that has a
                // snapshot. When there is none, the handler's current TextColor and ColumnColor
                // are used.
                ColumnSnapshot first = RevisionRows.OfType<PointRevisionRow>().Select(r => r.Snapshot).FirstOrDefault(s => s != null);
                short textColor = first?.RowIndex ?? TextColor;
                short columnColor = first == null ? ColumnColor : first.ColumnIndex;
                string message;

                // All changes, including record-only updates, go into one transaction. A failing
                // row is caught, counted and logged, and the loop moves on to the next row.
                using (var tx = new Transaction(doc, Strings.ciD())) {
                    tx.Start();

                    // Changed rows. An element that has been deleted or has no point location
                    // counts as a failure.
                    foreach (var row in targets.Where(r => r.typeInfo == MatchLevel.Low)) {
                        try {
                            var inst = doc.GetElement(row.TypeId) as FamilyInstance;
                            var loc = inst?.Location as LocationPoint;
                            if (loc == null) { failed++; continue; }
                            if (row.IsAnchored) {
                                XYZ current = loc.Point;
                                // Only X and Y are moved. The element's elevation is kept.
                                ElementTransformUtils.MoveElement(doc, inst.Id, new XYZ(row.Location.X - current.X, row.Location.Y - current.Y, 0));
                                moved++;
                            }
                            // Starts from the recorded turned state, so the new record stays
                            // correct when only a move is applied.
                            bool rotated = row.Snapshot.IsPlaced;
                            if (row.IsLocked && row.Symbol != null) {
                                // An inactive symbol must be activated and the document
                                // regenerated before it can be assigned.
                                if (!row.Symbol.IsActive) {
                                    row.Symbol.Activate();
                                    doc.Regenerate();
                                }
                                if (inst.Symbol.Id != row.Symbol.Id) inst.Symbol = row.Symbol;
                                // Turns +90° when moving to the turned orientation and −90° when
                                // going back. The turn is about a vertical axis through the
                                // location read after any move above.
                                if (row.IsMirrored != row.Snapshot.IsPlaced) {
                                    XYZ at = (inst.Location as LocationPoint).Point;
                                    Line axis = Line.CreateBound(at, at + XYZ.BasisZ);
                                    ElementTransformUtils.RotateElement(doc, inst.Id, axis, (row.IsMirrored ? 1 : -1) * Math.PI / 2.0);
                                }
                                rotated = row.IsMirrored;
                                retyped++;
                            }
                            // The record is rebuilt from the actual position and symbol after the
                            // changes. Later WasEdited checks compare against the applied state,
                            // not the old one.
                            ColumnSnapshot updated = row.Snapshot.Clone();
                            updated.ApplySource(row.Source);
                            updated.Name = cadInfo.FilePath;
                            XYZ placedAt = (inst.Location as LocationPoint).Point;
                            updated.PositionX = placedAt.X;
                            updated.PositionY = placedAt.Y;
                            updated.SymbolUniqueId = inst.Symbol.UniqueId;
                            updated.IsPlaced = rotated;
                            ColumnSnapshot.StoreIn(inst, updated);
                        } catch (Exception ex) {
                            failed++;
                            errors.Add(row.Label + Strings.oZ() + ex.Message);
                        }
                    }

                    // Added rows. SymbolId is the level id stored at compare time. A missing level
                    // or type counts as a failure.
                    foreach (var row in targets.Where(r => r.typeInfo == MatchLevel.LowAlt)) {
                        try {
                            var level = doc.GetElement(row.SymbolId) as Level;
                            if (level == null || row.Symbol == null) { failed++; continue; }
                            if (!row.Symbol.IsActive) {
                                row.Symbol.Activate();
                                doc.Regenerate();
                            }
                            FamilyInstance inst = doc.Create.NewFamilyInstance(row.Location, row.Symbol, level, TargetStructural);
                            // Columns get the copied top level, top offset and base offset.
                            // Footings are instead moved to the copied elevation after a
                            // regenerate. Example: copied Z 10.0 ft and new Z 9.5 ft gives a +0.5
                            // ft move.
                            if (Target == PointTarget.Column) {
                                if (row.SymbolId2 != null && row.SymbolId2 != ElementId.InvalidElementId) {
                                    SetParam(inst, BuiltInParameter.FAMILY_TOP_LEVEL_PARAM, row.SymbolId2);
                                    SetParam(inst, BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM, row.TopOffset);
                                }
                                SetParam(inst, BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM, row.BaseOffset);
                            } else if (row.Height.HasValue) {
                                doc.Regenerate();
                                double? z = (inst.Location as LocationPoint)?.Point.Z;
                                if (z.HasValue && Math.Abs(z.Value - row.Height.Value) > 1e-6) {
                                    ElementTransformUtils.MoveElement(doc, inst.Id, new XYZ(0, 0, row.Height.Value - z.Value));
                                }
                            }
                            // A turned type is rotated +90° about its insertion point.
                            if (row.IsMirrored) {
                                Line axis = Line.CreateBound(row.Location, row.Location + XYZ.BasisZ);
                                ElementTransformUtils.RotateElement(doc, inst.Id, axis, Math.PI / 2.0);
                            }
                            ColumnSnapshot.StoreIn(inst, ColumnSnapshot.Create(row.Source, cadInfo.FilePath, textColor, columnColor, row.Location, row.Symbol, row.IsMirrored));
                            added++;
                        } catch (Exception ex) {
                            failed++;
                            errors.Add(row.Label + Strings.oZ() + ex.Message);
                        }
                    }

                    // Delete rows. A deletion that throws counts as a failure, and the others
                    // still run.
                    foreach (var row in targets.Where(r => r.typeInfo == MatchLevel.High)) {
                        try {
                            doc.Delete(row.TypeId);
                            deleted++;
                        } catch (Exception ex) {
                            failed++;
                            errors.Add(row.Label + Strings.oZ() + ex.Message);
                        }
                    }

                    // Queued record-only updates are written whether or not any row was checked.
                    // Elements that no longer exist are skipped.
                    foreach (var update in pendingMetaUpdates) {
                        Element element = doc.GetElement(update.Key);
                        if (element != null) ColumnSnapshot.StoreIn(element, update.Value);
                    }
                    TxCheck.CommitOrThrow(tx);
                }

                // Runs after the commit, for the link type stored with cadInfo.
                RevisionUtilities.ReloadCadLink(doc, cadInfo?.TypeId);

                // The failure count is appended only when it is above zero. Individual error lines
                // follow through ReasonGroup.Text.
                string english = $"{Noun}{Strings.cNB()}{moved}{Strings.cJb()}{retyped}{Strings.CjQ()}{added}{Strings.CKO()}{deleted}"
                    + (failed <= 0 ? "" : $"{Strings.BWH()}{failed}");
                string japanese = $"{Noun}{Strings.cNb()}{moved}{Strings.cJD()}{retyped}{Strings.CjT()}{added}{Strings.CQF()}{deleted}"
                    + (failed <= 0 ? "" : $"{Strings.CKA()}{failed}");
                message = Lang.T(english, japanese);
                if (errors.Count > 0) message = message + Strings.gz() + ReasonGroup.Text(errors, Strings.Cx(), 5);

                // Both lists are emptied so a second apply cannot repeat the same changes.
                RevisionRows = new List<ColumnRevisionRow>();
                pendingMetaUpdates = new List<KeyValuePair<ElementId, ColumnSnapshot>>();
                LastFailed = failed;
                LastApplyMessage = message;
                RevisionApplied?.Invoke(message);
            } catch (Exception ex) {
                ErrorOccurred?.Invoke(Lang.T(Strings.cJE() + ex.Message, Strings.cJe() + ex.Message));
            }
        }

        /// <summary>
        /// CAD centers are in mm. Dividing by 304.8 gives feet, Revit's internal length unit,
        /// before the link transform is applied. Example: 3048 mm becomes 10 ft.
        /// </summary>
        private XYZ ToProject(ColumnMetrics metric)
        {
            return cadInfo.Transform.OfPoint(new XYZ(metric.CenterX / 304.8, metric.CenterY / 304.8, 0));
        }

        /// <summary>
        /// Planar distance in mm between the metric's CenterX/CenterY and the snapshot's
        /// Offset/Width values, which serve as the recorded drawing position.
        /// </summary>
        private static double SnapshotDistance(ColumnSnapshot snapshot, ColumnMetrics metric)
        {
            double dx = metric.CenterX - snapshot.Offset;
            double dy = metric.CenterY - snapshot.Width;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        // 配置後に手で動かされたかタイプが変えられたか
        private static bool WasEdited(FamilyInstance instance, ColumnSnapshot snapshot)
        {
            try {
                // Model feet are converted to mm. A drift over 1 mm from the recorded
                // PositionX/PositionY, or a symbol unique id different from the recorded one,
                // counts as edited. Any exception gives false.
                if (instance.Location is LocationPoint loc) {
                    double dx = (loc.Point.X - snapshot.PositionX) * 304.8;
                    double dy = (loc.Point.Y - snapshot.PositionY) * 304.8;
                    if (Math.Sqrt(dx * dx + dy * dy) > 1.0) return true;
                }
                return snapshot.SymbolUniqueId != null && instance.Symbol.UniqueId != snapshot.SymbolUniqueId;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Uses the base level parameter when it holds a valid id, and LevelId otherwise, such as
        /// for instances without that parameter.
        /// </summary>
        private static ElementId BaseLevelOf(FamilyInstance instance)
        {
            try {
                ElementId id = instance.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM)?.AsElementId();
                if (id != null && id != ElementId.InvalidElementId) return id;
            } catch { }
            return instance.LevelId;
        }

        // 追加する柱の上端レベル・オフセット・高さを同じ階の既存要素から写す
        private static void CaptureLevels(FamilyInstance instance, PointRevisionRow row)
        {
            // Each value is read independently with null-safe access. An exception stops filling
            // the row and leaves the remaining fields at their defaults.
            try {
                row.SymbolId2 = instance.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)?.AsElementId();
                row.TopOffset = instance.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM)?.AsDouble() ?? 0;
                row.BaseOffset = instance.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM)?.AsDouble() ?? 0;
                row.Height = (instance.Location as LocationPoint)?.Point.Z;
            } catch { }
        }

        /// <summary>
        /// Pairs a model instance with its loaded record, so the matching passes can remove items
        /// by reference.
        /// </summary>
        private class HostInstance
        {
            public FamilyInstance Instance;
            public ColumnSnapshot Snapshot;
        }
    }
}
