/*
 * Turns beam labels and outline lines read from a linked DWG or DXF drawing into Revit structural
 * framing, and later reconciles those beams with a changed drawing. An external event dispatches
 * on Action to load families, levels and types, pick the linked CAD, analyze label sizes, place
 * beams, or compare and apply a revision. Drawing text and lines are filtered by colour index,
 * scaled to millimetres, and paired either as two parallel edge lines per label (Yi mode) or as
 * one nearest line per label (the other mode), and each label's size text picks a family type by
 * name and measured width. Every placed beam stores a JSON BeamTag with its drawing segment and
 * placed end points. CompareRevision matches those tags against the re-read drawing by handle,
 * proximity and text to build change, add and delete rows, and ApplyRevision carries out the
 * checked rows in one transaction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ACadSharp.IO;
using DwgReader = ACadSharp.IO.DwgReader;
using App.Geometry;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using CheckBoxSelection;
using QUANOVIO.Column;
using QUANOVIO.Shared;
using Resources;

namespace QUANOVIO.Beam
{
    /// <summary>
    /// One instance holds both the placement inputs set by the UI and the revision state passed
    /// from CompareRevision to ApplyRevision. _selectedCad, RevisionRows and _pendingApply
    /// therefore persist between external-event runs, and ApplyRevision acts only on rows left by
    /// the most recent comparison.
    /// </summary>
    public class BeamEventHandler : IRevisionMatcher, IExternalEventHandler
    {
        /// <summary>
        /// Least shared length, in millimetres, that two parallel lines need along each other to
        /// form a pair in OverlapsEnough and to yield a centreline in FindLongParallelLine.
        /// </summary>
        private const double MinOverlapMm = 300d;
        /// <summary>
        /// Largest midpoint distance, in millimetres, at which the third matching pass in
        /// CompareRevision still pairs a beam with a label of the same text.
        /// </summary>
        private const double MaxMatchShiftMm = 3000d;
        /// <summary>
        /// Lines no longer than these lengths (millimetres) are dropped while reading the drawing;
        /// the pair limit applies in Yi mode and the single limit in the other mode.
        /// </summary>
        private const double PairLineMinLength = 300d;
        private const double SingleLineMinLength = 400d;
        /// <summary>
        /// End point tolerance for treating a new beam as a copy of an existing one;
        /// CheckLineOverlap converts it to feet before comparing.
        /// </summary>
        private const double DuplicateToleranceMm = 100d;
        /// <summary>
        /// Exactly 1 / 304.8, turning millimetres into Revit internal feet.
        /// </summary>
        private const double MmToFeet = 0.0032808398950131233;
        /// <summary>
        /// Used only by AreParallel when pairing edge lines; IsParallel in revision matching uses
        /// its own 10 degree limit.
        /// </summary>
        private const double ParallelToleranceDeg = 5d;
        /// <summary>
        /// Largest gap, in millimetres, between the two edge lines of a Yi pair.
        /// </summary>
        private const double MaxPairDistance = 2000d;
        /// <summary>
        /// Largest distance, in millimetres, from a label's anchor to a line that may serve as the
        /// first line of its pair.
        /// </summary>
        private const double MaxTextDistance = 1500d;
        /// <summary>
        /// Relative width tolerance: a type's length parameter matches when within 5% of the
        /// measured width.
        /// </summary>
        private const double LengthTolerance = 0.05;

        private int _lastFailed;
        private string _lastApplyMessage = Strings.p();
        private RevisionSide _compareMode;
        private string _excludeHandle;
        private ImportSettings _selectedCad;
        private ElementId _typesFamilyId;
        /// <summary>
        /// Placement failures tallied by reason text. BeginPlacement replaces the map before each
        /// run, and PairLines and PairTextLines add their own reasons into it during placement, so
        /// SkippedRows lists both kinds.
        /// </summary>
        private Dictionary<string, int> _hardFailed = new Dictionary<string, int>();
        /// <summary>
        /// Notes about labels that fitted several types; AddMatchSkipNote keeps each distinct note
        /// once.
        /// </summary>
        private List<string> _matchSkipNotes = new List<string>();

        /// <summary>
        /// Rows from the last comparison. ApplyRevision executes the checked ones and then replaces
        /// the list with an empty one.
        /// </summary>
        private List<ColumnRevisionRow> _revisionRows = new List<ColumnRevisionRow>();
        public List<ColumnRevisionRow> RevisionRows
        {
            get { return _revisionRows; }
            private set { _revisionRows = value; }
        }

        private string _revisionSummary = Strings.p();
        public string RevisionSummary
        {
            get { return _revisionSummary; }
            private set { _revisionSummary = value; }
        }

        public event Action RevisionCompared;

        /// <summary>
        /// Tag refreshes for beams that matched their label with no visible change. CompareRow
        /// queues them and ApplyRevision writes them inside its transaction; they are not written
        /// anywhere else.
        /// </summary>
        private List<KeyValuePair<ElementId, BeamTag>> _pendingApply = new List<KeyValuePair<ElementId, BeamTag>>();
        /// <summary>
        /// True when such refreshes are waiting, even if no row needs action.
        /// </summary>
        public bool HasSilentRefresh { get { return _pendingApply.Count > 0; } }

        public int LastFailed
        {
            get { return _lastFailed; }
            private set { _lastFailed = value; }
        }

        public string LastApplyMessage
        {
            get { return _lastApplyMessage; }
            private set { _lastApplyMessage = value; }
        }

        public event Action<string> RevisionApplied;

        private int _matchedCount;
        public int MatchedCount
        {
            get { return _matchedCount; }
            private set { _matchedCount = value; }
        }

        /// <summary>
        /// Builds a new LinkedFileInfo from the current selection on every read, without the
        /// millimetre scale, or returns null when nothing is picked.
        /// </summary>
        internal LinkedFileInfo SelectedCad
        {
            get
            {
                if (_selectedCad == null) return null;
                return new LinkedFileInfo { FilePath = _selectedCad.FilePath, Transform = _selectedCad.Transform, TypeId = _selectedCad.TypeId };
            }
        }

        private static string Noun
        {
            get { return Lang.T(Strings.na(), Strings.CiL()); }
        }

        /// <summary>
        /// Entry point for a revision run driven from elsewhere: records the side and the handle to
        /// leave out, rebuilds the CAD settings with a scale looked up from the document and link
        /// type, clears old rows and compares. A null cad leaves _selectedCad null, so
        /// CompareRevision reports an error.
        /// </summary>
        void IRevisionMatcher.MatchRevisions(Document doc, LinkedFileInfo cad, RevisionSide side, string exclude)
        {
            _compareMode = side;
            _excludeHandle = exclude;
            _selectedCad = cad == null
                ? null
                : new ImportSettings
                {
                    FilePath = cad.FilePath,
                    Transform = cad.Transform,
                    TypeId = cad.TypeId,
                    MmPerUnit = CadUnits.MmPerUnit(doc, cad.TypeId),
                };
            RevisionRows = new List<ColumnRevisionRow>();
            CompareRevision(doc);
        }

        /// <summary>
        /// Applies rows from the last comparison as they stand; it does not compare again.
        /// </summary>
        public void RunApply(Document doc) { ApplyRevision(doc); }

        /// <summary>
        /// Reads the drawing with the given colours and turns each usable label into a Segment in
        /// drawing millimetres. In Yi mode the segment is the centreline between the label's two
        /// edge lines and its width is their gap; in the other mode it is the nearest line with
        /// width -1.
        /// </summary>
        private List<Segment> CollectSegments(string filePath, BeamMode mode, short textColor, short lineColor)
        {
            // The same length limit as placement, so a comparison sees the same lines placement
            // saw.
            double minLength = mode == BeamMode.Yi ? PairLineMinLength : SingleLineMinLength;
            var d = CollectData(filePath, textColor, lineColor, minLength);
            var result = new List<Segment>();
            if (mode == BeamMode.Yi)
            {
                foreach (var a in PairLines(d.TextData, d.LineData))
                {
                    // Edges that overlap by less than MinOverlapMm give no centreline, and that
                    // label is dropped.
                    var pln = FindLongParallelLine(a.Pair.Line1, a.Pair.Line2);
                    if (pln != null)
                        result.Add(Segment.Create(a.Text, pln, BetweenDistance(a.Pair.Line1, a.Pair.Line2)));
                }
            }
            else
            {
                foreach (var a in PairTextLines(d.TextData, d.LineData))
                {
                    // PairTextLines always puts one line in each group, so FirstOrDefault only
                    // guards an empty list.
                    var line = a.Lines.FirstOrDefault();
                    if (line != null)
                        result.Add(Segment.Create(a.Text, line, -1));
                }
            }
            // Labels whose normalized text is empty cannot match a type or a tag text, so they are
            // removed.
            return result.Where(r => !string.IsNullOrEmpty(r.Text)).ToList();
        }

        /// <summary>
        /// Builds RevisionRows for beams placed from the selected drawing: for each tag mode it
        /// re-reads the drawing, then for each reference level matches existing beams to labels in
        /// three passes and turns matches into change rows, leftover labels into add rows and
        /// leftover beams into delete rows. A summary of the counts is stored and RevisionCompared
        /// fires only on success; any exception reports through ErrorOccurred.
        /// </summary>
        private void CompareRevision(Document doc)
        {
            try
            {
                // Both guards report through ErrorOccurred and return before any state is touched.
                if (_selectedCad == null) { ErrorOccurred?.Invoke(Lang.T(Strings.CHp(), Strings.CHQ())); return; }
                if (!File.Exists(_selectedCad.FilePath)) { ErrorOccurred?.Invoke(Lang.T(Strings.amI(), Strings.ami())); return; }

                // Only framing instances with a readable BeamTag and a curve location take part,
                // so beams placed by other means never appear in the rows.
                var beams = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_StructuralFraming).WhereElementIsNotElementType()
                    .OfType<FamilyInstance>()
                    .Select(fi => new ExistingBeam { Instance = fi, Tag = BeamTag.Load(fi) })
                    .Where(f => f.Tag != null && f.Instance.Location is LocationCurve)
                    .ToList();
                // Reset before filtering so every early return below leaves a count of 0 or the
                // filtered count.
                MatchedCount = 0;

                // Narrows to beams whose tag path belongs to this drawing according to
                // _compareMode and _excludeHandle; a null result means the helper stopped the
                // comparison, so nothing is published.
                var sourceBeams = RevisionUtilities.FilterBySource(beams, f => f.Tag.FilePath, _selectedCad.FilePath, _compareMode, _excludeHandle, Strings.HX());
                if (sourceBeams == null) return;
                MatchedCount = sourceBeams.Count;
                // Only the primary side reports that no beams came from this file; any other side
                // returns silently.
                if (sourceBeams.Count == 0)
                {
                    if (_compareMode != RevisionSide.Primary) return;
                    ErrorOccurred?.Invoke(Lang.T(Strings.cKw(), Strings.cKX()));
                    return;
                }

                var rows = new List<ColumnRevisionRow>();
                // Created on the first level group and reused, so the drawing extent is built at
                // most once per comparison.
                Func<double, double, bool> inDrawing = null;
                _pendingApply = new List<KeyValuePair<ElementId, BeamTag>>();
                int unchanged = 0;

                // Tags store Mode 1 for H and anything else for Yi, matching BeamTag.Create. The
                // colours are the most frequent among this group's tags, and the drawing is read
                // again for each mode group.
                foreach (var modeGroup in sourceBeams.GroupBy(e => e.Tag.Mode))
                {
                    var mode = modeGroup.Key == 1 ? BeamMode.H : BeamMode.Yi;
                    short textColor = RevisionUtilities.MostFrequentShort(modeGroup.Select(e => e.Tag.TextColor));
                    short lineColor = RevisionUtilities.MostFrequentShort(modeGroup.Select(e => e.Tag.LineColor));
                    var labels = CollectSegments(_selectedCad.FilePath, mode, textColor, lineColor);

                    // Every level group starts from the full label list, so matching is done per
                    // reference level and the same label can be used on more than one level.
                    foreach (var levelGroup in modeGroup.GroupBy(e => ReferenceLevelOf(e.Instance)))
                    {
                        var levelName = doc.GetElement(levelGroup.Key)?.Name ?? Strings.p();
                        var elems = levelGroup.ToList();
                        var unused = new List<Segment>(labels);
                        var assigned = new List<Tuple<ExistingBeam, Segment, bool>>();

                        // Handle counts on both sides decide whether the first pass may rely on a
                        // handle.
                        var candCount = unused.Where(l => l.Handle != null).GroupBy(l => l.Handle)
                            .ToDictionary(g => g.Key, g => g.Count());
                        var elemCount = elems.Where(e => e.Tag.Handle != null).GroupBy(e => e.Tag.Handle)
                            .ToDictionary(g => g.Key, g => g.Count());

                        // Handle pass: a beam is paired by handle only when its handle occurs once
                        // among this level's beams and once among the labels; any duplicated
                        // handle leaves both sides to the geometric passes. ToList takes a
                        // snapshot so elems can shrink inside the loop.
                        foreach (var e in elems.ToList())
                        {
                            if (e.Tag.Handle == null || elemCount[e.Tag.Handle] != 1 || !candCount.TryGetValue(e.Tag.Handle, out var labelCount) || labelCount != 1) continue;
                            var label = unused.First(l => l.Handle == e.Tag.Handle);
                            assigned.Add(Tuple.Create(e, label, false));
                            elems.Remove(e); unused.Remove(label);
                        }
                        // Proximity pass: the nearest remaining label whose worse end lies within
                        // 300 mm of the tag's stored segment, in the better orientation, and which
                        // has the same text or lies within 50 mm. Example: ends 40 mm away with
                        // new text still match; 120 mm away needs equal text. Beams are visited in
                        // list order, so an earlier beam can take a label a later one was nearer
                        // to.
                        foreach (var e in elems.ToList())
                        {
                            var label = unused.Select(l => new { Segment = l, Distance = EndsDistance(e.Tag.ToSegment(), l) })
                                .Where(c => c.Distance <= 300 && (c.Segment.Text == e.Tag.Text || c.Distance <= 50))
                                .OrderBy(c => c.Distance)
                                .Select(c => c.Segment)
                                .FirstOrDefault();
                            if (label == null) continue;
                            assigned.Add(Tuple.Create(e, label, false));
                            elems.Remove(e); unused.Remove(label);
                        }

                        // Third pass: remaining beams and labels with equal text and directions
                        // within 10 degrees are paired greedily by ascending midpoint distance up
                        // to MaxMatchShiftMm. The Contains checks skip pairs whose beam or label
                        // is already taken, and the true flag makes CompareRow leave these rows
                        // unchecked.
                        var nearby = (from b in elems from s in unused select new { b, s })
                            .Where(p => p.s.Text == p.b.Tag.Text && IsParallel(p.b.Tag.ToSegment(), p.s))
                            .Select(p => new { p, d = MidDistance(p.b.Tag.ToSegment(), p.s) })
                            .Where(x => x.d <= MaxMatchShiftMm)
                            .OrderBy(x => x.d)
                            .Select(x => x.p)
                            .ToList();
                        foreach (var a in nearby)
                        {
                            if (elems.Contains(a.b) && unused.Contains(a.s))
                            {
                                assigned.Add(Tuple.Create(a.b, a.s, true));
                                elems.Remove(a.b); unused.Remove(a.s);
                            }
                        }

                        // Types of the families already used on this level are the only candidates
                        // for new labels.
                        var types = RevisionUtilities.GetFamilySymbols(doc, levelGroup.Select(e => e.Instance));
                        foreach (var a in assigned)
                        {
                            // A null row means nothing the user needs to see; CompareRow may still
                            // have queued a tag refresh.
                            var r = CompareRow(a.Item1, a.Item2, a.Item3, levelName, mode);
                            if (r != null) rows.Add(r);
                            else unchanged++;
                        }

                        // New beams on this level take the start height of the first existing
                        // beam; if that read throws, levelZ stays null and ApplyRevision falls
                        // back to the level elevation.
                        double? levelZ = null;
                        try { levelZ = (levelGroup.First().Instance.Location as LocationCurve).Curve.GetEndPoint(0).Z; } catch { }

                        // Leftover labels become add rows. They are checked and applicable only
                        // when a type resolves; SymbolId carries the level id and the tag carries
                        // only colours and mode, which ApplyRevision hands to BeamTag.Create.
                        // Outside Yi mode the width is -1, so the type is chosen by name alone.
                        foreach (var label in unused)
                        {
                            var size = ResolveSize(label.Text, mode == BeamMode.Yi ? label.Width : -1, types, false, null);
                            rows.Add(new BeamRevisionRow
                            {
                                typeInfo = MatchLevel.LowAlt,
                                newSegment = label,
                                Level = levelName,
                                Member = Noun,
                                Label = label.Text,
                                Kind = Lang.T(Strings.ZW(), Strings.Zw()),
                                newStart = ToRevit(label.StartX, label.StartY),
                                newEnd = ToRevit(label.EndX, label.EndY),
                                Symbol = size.Match,
                                SymbolId = levelGroup.Key,
                                elevation = levelZ,
                                IsChecked = size.Match != null,
                                Applicable = size.Match != null,
                                Detail = size.Match != null
                                    ? Lang.T(Strings.cil() + ProjUnits.LenMm(label.Length, true) + Strings.bj() + size.Match.Name, Strings.ciM() + ProjUnits.LenMm(label.Length, true) + Strings.bj() + size.Match.Name)
                                    : Strings.aXU() + size.NoMatch,
                                tag = new BeamTag { TextColor = textColor, LineColor = lineColor, Mode = modeGroup.Key },
                            });
                        }

                        if (inDrawing == null) inDrawing = CadUnits.InDrawing(_selectedCad.FilePath, _selectedCad.MmPerUnit, 500d);
                        // Beams left without a label become delete rows only when both stored
                        // drawing end points pass the InDrawing test, so beams beyond the
                        // drawing's extent are not proposed for deletion. These rows start
                        // unchecked, and the detail adds a note when the beam was moved or retyped
                        // in the model.
                        foreach (var beam in elems)
                        {
                            if (!inDrawing(beam.Tag.StartX, beam.Tag.StartY) || !inDrawing(beam.Tag.EndX, beam.Tag.EndY)) continue;
                            rows.Add(new BeamRevisionRow
                            {
                                typeInfo = MatchLevel.High,
                                TypeId = beam.Instance.Id,
                                tag = beam.Tag,
                                Level = levelName,
                                Member = Noun,
                                Label = beam.Tag.Text,
                                Kind = Lang.T(Strings.Zx(), Strings.Cjl()),
                                Detail = Lang.T(Strings.cim(), Strings.ciN()) + (WasEditedInModel(beam.Instance, beam.Tag) ? Lang.T(Strings.cin(), Strings.ciO()) : Strings.p()),
                                IsChecked = false,
                            });
                        }
                    }
                }

                // Ordered by level name ordinally, then by MatchLevel, then naturally by label.
                RevisionRows = rows.OrderBy(r => r.Level, StringComparer.Ordinal).ThenBy(r => r.typeInfo)
                    .ThenBy(r => r.Label, QUANOVIO.Column.NaturalStringComparer.Instance).ToList();
                // Low rows are changes, LowAlt rows additions and High rows deletions; unchanged
                // counts matched pairs for which CompareRow returned null.
                int changed = rows.Count(r => r.typeInfo == MatchLevel.Low);
                int added = rows.Count(r => r.typeInfo == MatchLevel.LowAlt);
                int deleted = rows.Count(r => r.typeInfo == MatchLevel.High);
                RevisionSummary = Lang.T(Strings.cKx() + changed + Strings.CjQ() + added + Strings.CKO() + deleted + Strings.Cjq() + unchanged,
                    Strings.cKY() + changed + Strings.CjT() + added + Strings.CQF() + deleted + Strings.Cju() + unchanged);
                RevisionCompared?.Invoke();
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(Lang.T(Strings.ciT() + ex.Message, Strings.cit() + ex.Message));
            }
        }

        /// <summary>
        /// Compares one matched beam with its label and returns a change row, or null when nothing
        /// needs applying. Geometry counts as changed above 1 mm of end shift; a type change needs
        /// a new text or width that resolves to a type other than the current one. Rows with an
        /// unresolvable type are shown but not applicable.
        /// </summary>
        private BeamRevisionRow CompareRow(ExistingBeam existing, Segment label, bool idConflict, string levelName, BeamMode mode)
        {
            var fi = existing.Instance;
            var oldTag = existing.Tag;
            var oldSegment = oldTag.ToSegment();
            // The label is turned to the tag's direction first, so start and end compare like with
            // like and the applied curve keeps the beam's direction.
            if (IsReversed(oldSegment, label)) label = label.Reversed();
            // shift is the larger end distance in the better orientation; more than 1 mm counts as
            // a move.
            double shift = EndsDistance(oldSegment, label);
            bool geomChanged = shift > 1;
            bool textChanged = label.Text != oldTag.Text;
            // Width only matters in Yi mode, where it was measured from the edge pair; the other
            // mode stores -1 on both sides.
            bool widthChanged = mode == BeamMode.Yi && Math.Abs(label.Width - oldTag.Width) > 1;
            SymbolMatch size = null;
            bool typeChanged = false;
            string noTypeMatch = null;
            // The type is looked up again only when text or width differ, among the types of this
            // instance's family; a new text that still resolves to the current type is not a type
            // change.
            if (textChanged | widthChanged)
            {
                size = ResolveSize(label.Text, mode == BeamMode.Yi ? label.Width : -1, RevisionUtilities.GetFamilySymbols(fi.Document, new[] { fi }), false, null);
                if (size.Match == null) noTypeMatch = size.NoMatch;
                else typeChanged = size.Match.Id != fi.Symbol.Id;
            }

            // Nothing to apply: the tag still takes the label's handle, text, width and end points
            // and the current file path, and is queued only when path, handle, text or width
            // differ. End point changes within 1 mm are copied but never cause a save on their
            // own.
            if (!geomChanged && !typeChanged && noTypeMatch == null)
            {
                var refreshed = oldTag.Clone();
                refreshed.CopyFrom(label);
                refreshed.FilePath = _selectedCad.FilePath;
                if (!RevisionUtilities.AreSamePath(refreshed.FilePath, oldTag.FilePath) || refreshed.Handle != oldTag.Handle || refreshed.Text != oldTag.Text || Math.Abs(refreshed.Width - oldTag.Width) > 0.01)
                    _pendingApply.Add(new KeyValuePair<ElementId, BeamTag>(fi.Id, refreshed));
                return null;
            }

            // edited compares the model curve and type with what was recorded at placement; an
            // edited beam's row starts unchecked so model edits are not overwritten unasked.
            bool edited = WasEditedInModel(fi, oldTag);
            var details = new List<string>();
            // A move is described as midpoint shift and length change. When both stay within 1 mm
            // yet an end moved more than 1 mm, for example a beam turned about its middle, the end
            // shift is reported instead.
            if (geomChanged)
            {
                double midShift = MidDistance(oldSegment, label);
                double lengthChange = label.Length - oldSegment.Length;
                if (midShift > 1) details.Add(Lang.T(ProjUnits.LenMm(midShift, true) + Strings.CJO(), Strings.CJo() + ProjUnits.LenMm(midShift, true)));
                if (Math.Abs(lengthChange) > 1) details.Add(Lang.T(Strings.cil() + ProjUnits.LenMmSigned(lengthChange), Strings.ciM() + ProjUnits.LenMmSigned(lengthChange)));
                if (midShift <= 1 && Math.Abs(lengthChange) <= 1) details.Add(Lang.T(Strings.ciU() + ProjUnits.LenMm(shift, true) + Strings.CJO(), Strings.ciu() + ProjUnits.LenMm(shift, true)));
            }
            if (typeChanged) details.Add(fi.Symbol.Name + Strings.bj() + size.Match.Name);
            if (noTypeMatch != null) details.Add(Strings.aXU() + noTypeMatch + (geomChanged ? Lang.T(Strings.ciV(), Strings.civ()) : Strings.p()));
            if (edited) details.Add(Lang.T(Strings.CJr(), Strings.CJS()));

            // A third-pass match is labelled as such whatever else changed; otherwise the kind
            // follows geometry, type, or neither.
            string kind;
            if (idConflict) kind = Lang.T(Strings.ciW(), Strings.ciw());
            else if (geomChanged & typeChanged) kind = Lang.T(Strings.ciX(), Strings.cix());
            else if (geomChanged) kind = Lang.T(Strings.ciY(), Strings.ciy());
            else if (typeChanged) kind = Lang.T(Strings.ciZ(), Strings.acR());
            else kind = Lang.T(Strings.ciz(), Strings.cJA());

            // A row whose only change is an unresolvable type is shown but not applicable;
            // IsLocked tells ApplyRevision to switch the type.
            bool applicable = geomChanged | typeChanged;
            return new BeamRevisionRow
            {
                typeInfo = MatchLevel.Low,
                TypeId = fi.Id,
                tag = oldTag,
                newSegment = label,
                Level = levelName,
                Member = Noun,
                Label = textChanged ? oldTag.Text + Strings.bj() + label.Text : label.Text,
                Kind = kind,
                Detail = string.Join(Strings.om(), details),
                geometryChanged = geomChanged,
                IsLocked = typeChanged,
                Symbol = size != null ? size.Match : null,
                newStart = ToRevit(label.StartX, label.StartY),
                newEnd = ToRevit(label.EndX, label.EndY),
                Applicable = applicable,
                IsChecked = applicable && !idConflict && !edited,
            };
        }

        /// <summary>
        /// Executes the checked and applicable rows in one transaction: change rows first, then
        /// additions, then deletions, then the queued tag refreshes. Each row has its own try, so a
        /// failure is counted with its reason and the rest go on. After commit the CAD link is
        /// reloaded, the result message is published and all comparison state is cleared.
        /// </summary>
        private void ApplyRevision(Document doc)
        {
            try
            {
                var rows = RevisionRows.OfType<BeamRevisionRow>().Where(r => r.IsChecked && r.Applicable).ToList();
                int movedN = 0, typeN = 0, addN = 0, delN = 0, failN = 0;
                var reasons = new List<string>();

                // TxCheck.CommitOrThrow decides whether the batch is kept; per-row failures do not
                // roll back the other rows.
                using (var tx = new Transaction(doc, Strings.cKy()))
                {
                    tx.Start();

                    foreach (var r in rows.Where(r => r.typeInfo == MatchLevel.Low))
                    {
                        try
                        {
                            var fi = doc.GetElement(r.TypeId) as FamilyInstance;
                            var lc = fi?.Location as LocationCurve;
                            // A missing element or curve counts as a failure without a reason
                            // line.
                            if (lc == null) { failN++; continue; }

                            // Only X and Y come from the drawing; each end keeps its current Z, so
                            // a sloped beam stays sloped.
                            if (r.geometryChanged)
                            {
                                var oldCurve = lc.Curve;
                                double z0 = oldCurve.GetEndPoint(0).Z;
                                double z1 = oldCurve.GetEndPoint(1).Z;
                                lc.Curve = Line.CreateBound(
                                    new XYZ(r.newStart.X, r.newStart.Y, z0),
                                    new XYZ(r.newEnd.X, r.newEnd.Y, z1));
                                movedN++;
                            }

                            // An inactive type must be activated and the document regenerated
                            // before it can be assigned.
                            if (r.IsLocked && r.Symbol != null)
                            {
                                if (!r.Symbol.IsActive) { r.Symbol.Activate(); doc.Regenerate(); }
                                if (fi.Symbol.Id != r.Symbol.Id) fi.Symbol = r.Symbol;
                                typeN++;
                            }

                            // The tag is rebuilt from the new label, and the placed points are
                            // read back from the element's curve so later WasEditedInModel checks
                            // compare against what was truly placed; SymbolUniqueId records the
                            // type now in use.
                            var tag = r.tag.Clone();
                            tag.CopyFrom(r.newSegment);
                            tag.FilePath = _selectedCad.FilePath;
                            var placedCurve = ((LocationCurve)fi.Location).Curve;
                            tag.SetPlaced(placedCurve.GetEndPoint(0), placedCurve.GetEndPoint(1));
                            tag.SymbolUniqueId = fi.Symbol.UniqueId;
                            BeamTag.Save(fi, tag);
                        }
                        catch (Exception ex) { failN++; reasons.Add(r.Label + Strings.oZ() + ex.Message); }
                    }

                    // Additions resolve the level from SymbolId, place the beam at the recorded
                    // height or the level elevation, and save a full tag built from the row's
                    // colours and mode.
                    foreach (var r in rows.Where(r => r.typeInfo == MatchLevel.LowAlt))
                    {
                        try
                        {
                            var level = doc.GetElement(r.SymbolId) as Level;
                            if (level == null || r.Symbol == null) { failN++; continue; }
                            if (!r.Symbol.IsActive) { r.Symbol.Activate(); doc.Regenerate(); }

                            double z = r.elevation ?? level.Elevation;
                            var p0 = new XYZ(r.newStart.X, r.newStart.Y, z);
                            var p1 = new XYZ(r.newEnd.X, r.newEnd.Y, z);
                            var fi = doc.Create.NewFamilyInstance(Line.CreateBound(p0, p1), r.Symbol, level, StructuralType.Beam);
                            var mode = r.tag.Mode == 1 ? BeamMode.H : BeamMode.Yi;
                            BeamTag.Save(fi, BeamTag.Create(r.newSegment, _selectedCad.FilePath, mode, r.tag.TextColor, r.tag.LineColor, p0, p1, r.Symbol));
                            addN++;
                        }
                        catch (Exception ex) { failN++; reasons.Add(r.Label + Strings.oZ() + ex.Message); }
                    }

                    foreach (var r in rows.Where(r => r.typeInfo == MatchLevel.High))
                    {
                        try
                        {
                            doc.Delete(r.TypeId);
                            delN++;
                        }
                        catch (Exception ex) { failN++; reasons.Add(r.Label + Strings.oZ() + ex.Message); }
                    }

                    // Refreshes run last; a beam deleted above resolves to null and is skipped.
                    foreach (var p in _pendingApply)
                    {
                        var e = doc.GetElement(p.Key);
                        if (e != null) BeamTag.Save(e, p.Value);
                    }

                    TxCheck.CommitOrThrow(tx);
                }

                // Clearing rows and queued refreshes below means a second apply does nothing until
                // the next comparison.
                RevisionUtilities.ReloadCadLink(doc, _selectedCad?.TypeId);
                string core = Strings.cKZ() + movedN + Strings.cJb() + typeN + Strings.CjQ() + addN + Strings.CKO() + delN;
                string fail = failN > 0 ? Strings.BWH() + failN : Strings.p();
                string coreE = Strings.cKz() + movedN + Strings.cJD() + typeN + Strings.CjT() + addN + Strings.CQF() + delN;
                string failE = failN > 0 ? Strings.CKA() + failN : Strings.p();
                string msg = Lang.T(core + fail, coreE + failE);
                // Failure reasons are grouped by ReasonGroup.Text with a limit argument of 5 and
                // appended to the message.
                if (reasons.Count > 0) msg = msg + Strings.gz() + ReasonGroup.Text(reasons, Strings.Cx(), 5);
                RevisionRows = new List<ColumnRevisionRow>();
                _pendingApply = new List<KeyValuePair<ElementId, BeamTag>>();
                LastFailed = failN;
                LastApplyMessage = msg;
                RevisionApplied?.Invoke(msg);
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(Lang.T(Strings.cJE() + ex.Message, Strings.cJe() + ex.Message));
            }
        }

        /// <summary>
        /// Drawing millimetres at z 0 into Revit coordinates; callers use only X and Y of the
        /// result.
        /// </summary>
        private XYZ ToRevit(double x, double y)
        {
            return ToRevit(new XYZ(x, y, 0));
        }

        private static double Dist(double x1, double y1, double x2, double y2)
        {
            return Math.Sqrt((x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 - y2));
        }

        /// <summary>
        /// Worst end distance under the better of the two orientations, so a reversed drawing line
        /// still matches. Example: a (0,0)-(1000,0), b (1000,10)-(0,0): same is about 1000.05,
        /// swapped is max(0, 10) = 10, so the result is 10.
        /// </summary>
        private static double EndsDistance(Segment a, Segment b)
        {
            double same = Math.Max(Dist(a.StartX, a.StartY, b.StartX, b.StartY), Dist(a.EndX, a.EndY, b.EndX, b.EndY));
            double swapped = Math.Max(Dist(a.StartX, a.StartY, b.EndX, b.EndY), Dist(a.EndX, a.EndY, b.StartX, b.StartY));
            return Math.Min(same, swapped);
        }

        /// <summary>
        /// True when pairing a's start with b's end gives a smaller total end distance than the
        /// direct pairing.
        /// </summary>
        private static bool IsReversed(Segment a, Segment b)
        {
            double same = Dist(a.StartX, a.StartY, b.StartX, b.StartY) + Dist(a.EndX, a.EndY, b.EndX, b.EndY);
            return Dist(a.StartX, a.StartY, b.EndX, b.EndY) + Dist(a.EndX, a.EndY, b.StartX, b.StartY) < same;
        }

        private static double MidDistance(Segment a, Segment b)
        {
            return Dist(a.MidX, a.MidY, b.MidX, b.MidY);
        }

        /// <summary>
        /// Compares the absolute cosine of the angle with cos 10 degrees, so opposite directions
        /// count as parallel; a segment shorter than 1e-06 is never parallel.
        /// </summary>
        private static bool IsParallel(Segment a, Segment b)
        {
            double ax = a.EndX - a.StartX;
            double ay = a.EndY - a.StartY;
            double bx = b.EndX - b.StartX;
            double by = b.EndY - b.StartY;
            double la = Math.Sqrt(ax * ax + ay * ay);
            double lb = Math.Sqrt(bx * bx + by * by);
            if (la < 1e-06 || lb < 1e-06) return false;
            return Math.Abs((ax * bx + ay * by) / (la * lb)) >= Math.Cos(10 * Math.PI / 180);
        }

        /// <summary>
        /// Placed points are Revit feet, so the smaller orientation distance is turned into
        /// millimetres with 304.8; more than 1 mm counts as edited. Otherwise a stored
        /// SymbolUniqueId that differs from the current type also counts; tags without one check
        /// position only, and any exception reports not edited.
        /// </summary>
        private static bool WasEditedInModel(FamilyInstance fi, BeamTag tg)
        {
            try
            {
                var c = (fi.Location as LocationCurve)?.Curve;
                if (c != null)
                {
                    var s = c.GetEndPoint(0); var e = c.GetEndPoint(1);
                    double d1 = Math.Max(Dist(s.X, s.Y, tg.PlacedStartX, tg.PlacedStartY), Dist(e.X, e.Y, tg.PlacedEndX, tg.PlacedEndY));
                    double d2 = Math.Max(Dist(s.X, s.Y, tg.PlacedEndX, tg.PlacedEndY), Dist(e.X, e.Y, tg.PlacedStartX, tg.PlacedStartY));
                    if (Math.Min(d1, d2) * 304.8 > 1) return true;
                }
                return tg.SymbolUniqueId != null && fi.Symbol.UniqueId != tg.SymbolUniqueId;
            }
            catch { return false; }
        }

        /// <summary>
        /// Groups beams by the reference level parameter, falling back to the element's LevelId
        /// when the parameter is missing, invalid or unreadable.
        /// </summary>
        private static ElementId ReferenceLevelOf(FamilyInstance fi)
        {
            try
            {
                var id = fi.get_Parameter(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM)?.AsElementId();
                if (id != null && id != ElementId.InvalidElementId) return id;
            }
            catch { }
            return fi.LevelId;
        }

        /// <summary>
        /// Inputs the UI sets before raising the external event; Action selects what Run does.
        /// </summary>
        public UIApplication UIApplication { get; set; }
        public BeamAction Action { get; set; }
        public BeamMode Mode { get; set; }
        public Family SelectedFamily { get; set; }
        public Level SelectedLevel { get; set; }
        /// <summary>
        /// Colour indexes compared with each entity's colour index in CollectEntity; a SteelColor
        /// below 0 turns the extra line set off.
        /// </summary>
        public short TextColor { get; set; } = 4;
        public short BeamColor { get; set; } = 4;
        public short SteelColor { get; set; } = -1;
        public List<FamilySymbol> SelectedTypes { get; set; } = new List<FamilySymbol>();

        /// <summary>
        /// Results filled by the actions and announced through the events below.
        /// </summary>
        public List<Family> Families { get; private set; } = new List<Family>();
        public List<Level> Levels { get; private set; } = new List<Level>();
        public List<TypeItem> AvailableTypes { get; private set; } = new List<TypeItem>();
        public List<BeamSizeInfo> AnalyzeResult { get; private set; } = new List<BeamSizeInfo>();
        public List<ColumnResultRow> PlacedRows { get; private set; } = new List<ColumnResultRow>();
        public List<ColumnResultRow> SkippedRows { get; private set; } = new List<ColumnResultRow>();
        public string PlacementSummary { get; private set; } = Strings.p();

        public string SelectedCADFileName { get; private set; } = Strings.p();
        public bool HasSelectedCAD => _selectedCad != null;

        public event Action DataLoaded;
        public event Action TypesLoaded;
        public event Action CADPicked;
        /// <summary>
        /// Set from the picked instance through CadUnits.LevelOf.
        /// </summary>
        public ElementId CadLevelId { get; private set; } = ElementId.InvalidElementId;
        /// <summary>Fires when AnalyzeBeams finishes - AnalyzeResult is refilled by then.</summary>
        public event Action AnalyzeCompleted;
        public event Action<string> PlacementCompleted;
        public event Action<string> ErrorOccurred;

        /// <summary>
        /// Runs on Revit's API thread when the external event is raised; an exception escaping Run
        /// is reported, and one thrown by the error handler itself is swallowed so it never reaches
        /// Revit.
        /// </summary>
        public void Execute(UIApplication app)
        {
            try { Run(app); }
            catch (Exception ex) { try { ErrorOccurred?.Invoke(ex.Message); } catch { } }
        }

        private void Run(UIApplication app)
        {
            UIApplication = app;

            var uidoc = app.ActiveUIDocument;
            if (uidoc == null) { ErrorOccurred?.Invoke(Lang.T(Strings.bDf(), Strings.UO())); return; }
            var doc = uidoc.Document;

            switch (Action)
            {
                case BeamAction.LoadData: LoadData(doc); break;
                case BeamAction.LoadTypes: LoadTypes(doc); break;
                case BeamAction.PickCAD: PickCAD(uidoc); break;
                case BeamAction.PlaceBeams: PlaceBeams(doc); break;
                case BeamAction.AnalyzeBeams: AnalyzeBeams(); break;
                // A direct comparison always uses the primary side with no excluded handle and
                // clears old rows first.
                case BeamAction.CompareRevision:
                    _compareMode = RevisionSide.Primary;
                    _excludeHandle = null;
                    RevisionRows = new List<ColumnRevisionRow>();
                    CompareRevision(doc); break;
                case BeamAction.ApplyRevision: ApplyRevision(doc); break;
            }
        }

        public string GetName() => Strings.ckA();

        #region Load Data
        /// <summary>
        /// Lists families whose category is structural framing, naturally sorted by name, and all
        /// levels sorted by elevation, then raises DataLoaded.
        /// </summary>
        private void LoadData(Document doc)
        {
            try
            {
                Families = new FilteredElementCollector(doc)
                    .OfClass(typeof(Family))
                    .Cast<Family>()
                    .Where(f => f.FamilyCategoryId.Value == (long)BuiltInCategory.OST_StructuralFraming)
                    .OrderBy(f => f.Name, NaturalStringComparer.Instance)
                    .ToList();

                Levels = new FilteredElementCollector(doc)
                    .OfClass(typeof(Level))
                    .Cast<Level>()
                    .OrderBy(l => l.Elevation)
                    .ToList();
                DataLoaded?.Invoke();
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(Lang.T(Strings.Cgp() + ex.Message, Strings.CgQ() + ex.Message));
            }
        }
        #endregion

        #region Load Types
        /// <summary>
        /// Without a family the list is emptied and TypesLoaded still fires. Otherwise
        /// TypeReload.CheckedNames receives the current list together with the family it was built
        /// for and the new family, and types whose names are in its result start checked;
        /// _typesFamilyId is updated only after that call so it still describes the old list.
        /// </summary>
        private void LoadTypes(Document doc)
        {
            try
            {
                if (SelectedFamily == null) { AvailableTypes = new List<TypeItem>(); TypesLoaded?.Invoke(); return; }

                var checkedNames = TypeReload.CheckedNames(AvailableTypes, _typesFamilyId, SelectedFamily.Id, t => t.IsChecked, t => t.Symbol);
                _typesFamilyId = SelectedFamily.Id;
                AvailableTypes = SelectedFamily.GetFamilySymbolIds()
                    .Select(id => doc.GetElement(id) as FamilySymbol)
                    .Where(s => s != null)
                    .OrderBy(s => s.Name, NaturalStringComparer.Instance)
                    .Select(s => new TypeItem { Symbol = s, IsChecked = checkedNames.Contains(s.Name) })
                    .ToList();
                TypesLoaded?.Invoke();
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(Lang.T(Strings.Cgq() + ex.Message, Strings.CgR() + ex.Message));
            }
        }
        #endregion

        #region Pick CAD
        /// <summary>
        /// Lets the user pick a linked CAD instance and records its path, transform, type and
        /// scale. The finally block raises CADPicked when no link was picked, so the UI hears back
        /// exactly once whether the pick succeeded, was cancelled or failed.
        /// </summary>
        private void PickCAD(UIDocument uidoc)
        {
            bool picked = false;
            try
            {
                // The pick is not started unless the document holds at least one instance of an
                // externally referenced CAD link type.
                if (GetLinkedCads(uidoc.Document).Count == 0) { ErrorOccurred?.Invoke(Lang.T(Strings.aNa(), Strings.aNB())); return; }

                var reference = uidoc.Selection.PickObject(
                    ObjectType.Element,
                    new BeamCADFilter(),
                    Lang.T(Strings.Cgr(), Strings.CgS()));
                if (reference == null) return;

                var instance = uidoc.Document.GetElement(reference) as ImportInstance;
                if (instance == null) { ErrorOccurred?.Invoke(Lang.T(Strings.Cgt(), Strings.CgU())); return; }

                var linkType = uidoc.Document.GetElement(instance.GetTypeId()) as CADLinkType;
                if (linkType == null || !linkType.IsExternalFileReference())
                { ErrorOccurred?.Invoke(Lang.T(Strings.Cgs(), Strings.CgT())); return; }

                var extRef = linkType.GetExternalFileReference();
                string path = ModelPathUtils.ConvertModelPathToUserVisiblePath(extRef.GetAbsolutePath());

                // ToRevit uses the transform, ReloadCadLink the type id, and CollectData the
                // millimetres per drawing unit.
                _selectedCad = new ImportSettings
                {
                    FilePath = path,
                    Transform = instance.GetTransform(),
                    TypeId = instance.GetTypeId(),
                    MmPerUnit = CadUnits.MmPerUnit(linkType)
                };
                CadLevelId = CadUnits.LevelOf(instance);
                SelectedCADFileName = Path.GetFileName(path);
                picked = true;
                CADPicked?.Invoke();
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(Lang.T(Strings.Cgu() + ex.Message, Strings.CgV() + ex.Message));
            }
            finally
            {
                if (!picked) CADPicked?.Invoke();
            }
        }
        #endregion

        #region Analyze
        /// <summary>
        /// Summarises the drawing's labels without placing anything: each distinct size text, and
        /// in Yi mode each rounded edge gap, becomes one AnalyzeResult row with a count, an average
        /// width and the type it would resolve to among SelectedTypes.
        /// </summary>
        private void AnalyzeBeams()
        {
            try
            {
                if (!HasSelectedCAD) { ErrorOccurred?.Invoke(Lang.T(Strings.CIY(), Strings.CIx())); return; }
                if (!File.Exists(_selectedCad.FilePath)) { ErrorOccurred?.Invoke(Lang.T(Strings.amI(), Strings.ami())); return; }

                double minDist = Mode == BeamMode.Yi ? PairLineMinLength : SingleLineMinLength;
                var data = CollectData(_selectedCad.FilePath, TextColor, BeamColor, minDist);

                var types = SelectedTypes ?? new List<FamilySymbol>();

                // Yi keys join normalized text and rounded gap, so one text at two widths gives
                // two rows. Example: gaps 299.6 and 300.4 both round to 300 and share a key, while
                // 298.4 rounds to 298 and gets its own row.
                var seenTexts = new Dictionary<string, List<double>>(StringComparer.Ordinal);
                var textDisplay = new Dictionary<string, string>(StringComparer.Ordinal);

                if (Mode == BeamMode.Yi)
                {
                    var pairs = PairLines(data.TextData, data.LineData);
                    foreach (var pair in pairs)
                    {
                        string sizeText = NormalizeSize(pair.Text.Text);
                        if (string.IsNullOrEmpty(sizeText)) continue;
                        double w = BetweenDistance(pair.Pair.Line1, pair.Pair.Line2);
                        string dictKey = sizeText + Strings.gS() + (long)Math.Round(w);
                        if (!seenTexts.ContainsKey(dictKey))
                        {
                            seenTexts[dictKey] = new List<double>();
                            textDisplay[dictKey] = sizeText;
                        }
                        seenTexts[dictKey].Add(w);
                    }
                }
                else
                {
                    var pairs = PairTextLines(data.TextData, data.LineData);
                    foreach (var pair in pairs)
                    {
                        string sizeText = NormalizeSize(pair.Text.Text);
                        if (string.IsNullOrEmpty(sizeText)) continue;
                        // Keys in the other mode carry the Strings.cka() suffix and a width of -1.
                        string dictKey = sizeText + Strings.cka();
                        if (!seenTexts.ContainsKey(dictKey))
                        {
                            seenTexts[dictKey] = new List<double>();
                            textDisplay[dictKey] = sizeText;
                        }
                        seenTexts[dictKey].Add(-1);
                    }
                }

                // Yi rows show the rounded average of their gaps. Without selected types every row
                // says so; otherwise ResolveSize reports the match, the ambiguous candidates with
                // the first chosen, or the no-match reason.
                AnalyzeResult = seenTexts.Select(kvp =>
                {
                    string text = textDisplay[kvp.Key];
                    bool gangMode = kvp.Key.EndsWith(Strings.cka());
                    double w = gangMode ? -1 : Math.Round(kvp.Value.Average());
                    string info;
                    if (types.Count == 0) info = Lang.T(Strings.Chi(), Strings.cNK());
                    else
                    {
                        var size = ResolveSize(text, gangMode ? -1 : w, types, false, null);
                        if (size.Match == null) info = Strings.aXU() + size.NoMatch;
                        else if (size.Ambiguous != null)
                            info = Lang.T(Strings.Cx() + size.Match.Name + Strings.cNk() + string.Join(Strings.Bz(), size.Ambiguous) + Strings.bA(),
                                Strings.Cx() + size.Match.Name + Strings.cNL() + string.Join(Strings.Bz(), size.Ambiguous) + Strings.bA());
                        else info = Strings.alt() + size.Match.Name;
                    }
                    return new BeamSizeInfo
                    {
                        TextValue = text,
                        Width_mm = w,
                        WidthText = gangMode ? Strings.Zy() : ProjUnits.LenMm(w, false),
                        Count = kvp.Value.Count,
                        MatchInfo = info
                    };
                })
                .OrderBy(i => i.TextValue, NaturalStringComparer.Instance)
                .ThenBy(i => i.Width_mm)
                .ToList();

                AnalyzeCompleted?.Invoke();
            }
            catch (Exception ex) { ErrorOccurred?.Invoke(Lang.T(Strings.ckB() + ex.Message, Strings.ckb() + ex.Message)); }
        }
        #endregion

        #region Place Beams
        /// <summary>
        /// Asks how to handle new beams that coincide with existing ones: command link 1 means
        /// Skip, 2 Replace, 3 Keep, and any other result, including closing the dialog, means
        /// Cancel.
        /// </summary>
        private PlacementChoice AskConflict(int count)
        {
            var td = new TaskDialog(Strings.ckC())
            {
                MainInstruction = Lang.T(Strings.ckc() + count + Strings.bxs(), Strings.bxT() + count + Strings.ckD()),
                MainContent = Lang.T(Strings.ckd(), Strings.ckE()),
                AllowCancellation = true,
                CommonButtons = TaskDialogCommonButtons.Cancel,
                DefaultButton = TaskDialogResult.Cancel
            };
            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, Lang.T(Strings.CHk(), Strings.CHL()), Lang.T(Strings.cke(), Strings.ckF()));
            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, Lang.T(Strings.bxX(), Strings.bxx()), Lang.T(Strings.ckf(), Strings.ckG()));
            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, Lang.T(Strings.CHn(), Strings.CHO()), Lang.T(Strings.ckg(), Strings.ckH()));
            var dr = td.Show();
            if (dr == TaskDialogResult.CommandLink1) return PlacementChoice.Skip;
            if (dr == TaskDialogResult.CommandLink2) return PlacementChoice.Replace;
            if (dr == TaskDialogResult.CommandLink3) return PlacementChoice.Keep;
            return PlacementChoice.Cancel;
        }

        /// <summary>
        /// Places beams from the drawing on SelectedLevel after checking the inputs: reads the
        /// drawing, builds placements for the current mode, flags those whose ends coincide with an
        /// existing beam, asks once how to treat them, and creates all beams in one transaction.
        /// Result rows, skipped reasons and a summary are published through PlacementCompleted.
        /// </summary>
        private void PlaceBeams(Document doc)
        {
            try
            {
                if (!HasSelectedCAD)
                {
                    ErrorOccurred?.Invoke(Lang.T(Strings.CHp(), Strings.CHQ()));
                    return;
                }

                if (!File.Exists(_selectedCad.FilePath))
                {
                    ErrorOccurred?.Invoke(Lang.T(Strings.CkX(), Strings.Ckx()));
                    return;
                }

                if (SelectedTypes.Count == 0)
                {
                    ErrorOccurred?.Invoke(Lang.T(Strings.CHq(), Strings.CHR()));
                    return;
                }

                if (SelectedLevel == null)
                {
                    ErrorOccurred?.Invoke(Lang.T(Strings.CHr(), Strings.CHS()));
                    return;
                }

                // Clears failure tallies and notes from any earlier run before collecting.
                BeginPlacement();

                double minDist = Mode == BeamMode.Yi ? PairLineMinLength : SingleLineMinLength;
                var freshData = CollectData(_selectedCad.FilePath, TextColor, BeamColor, minDist);
                // An unreadable file also ends here, since CollectData swallows read errors and
                // returns empty lists.
                if (freshData.TextData.Count == 0 && freshData.LineData.Count == 0)
                {
                    ErrorOccurred?.Invoke(Lang.T(Strings.ckh(), Strings.ckI()));
                    return;
                }

                var newEntries = new List<BeamPlacement>();
                if (Mode == BeamMode.Yi)
                    CollectYiPlacements(freshData, newEntries);
                else
                    CollectGangPlacements(freshData, newEntries);

                // Each entry is checked against every framing instance in the model before
                // anything is created; only the first existing beam within DuplicateToleranceMm at
                // both ends, in either direction, is recorded, and the distance is 3D, so a beam
                // at another height can escape.
                var existingNormals = CollectExistingStraightLines(doc);
                foreach (var entry in newEntries)
                {
                    var norm = CheckLineOverlap(entry.StartPoint, entry.EndPoint, existingNormals);
                    if (norm.IsDuplicate && norm.ExistingId != null)
                        entry.DuplicateElementIds.Add(norm.ExistingId);
                }
                var dupCount = newEntries.Count(e => e.DuplicateElementIds.Count > 0);

                // Keep is the default, so without duplicates every entry is simply placed.
                PlacementChoice decision = PlacementChoice.Keep;
                if (dupCount > 0)
                {
                    decision = AskConflict(dupCount);
                    if (decision == PlacementChoice.Cancel)
                    {
                        PlacedRows = new List<ColumnResultRow>();
                        SkippedRows = new List<ColumnResultRow>();
                        PlacementSummary = Lang.T(Strings.CHt(), Strings.CHU());
                        PlacementCompleted?.Invoke(PlacementSummary);
                        return;
                    }
                }

                var placed = new List<Tuple<string, string, string, string>>();
                var typeOnlyEntries = new List<KeyValuePair<ElementId, string>>();
                int placedN = 0, keptN = 0, replacedN = 0;
                using (var tx = new Transaction(doc, Strings.cki()))
                {
                    tx.Start();

                    foreach (var entry in newEntries)
                    {
                        bool overlaps = entry.DuplicateElementIds.Count > 0;
                        if (overlaps && decision == PlacementChoice.Skip)
                        {
                            SkipEntry(Lang.T(Strings.Bv() + entry.OriginalText + Strings.ckJ(), Strings.Bv() + entry.OriginalText + Strings.ckj()));
                            continue;
                        }
                        // With Replace the duplicates are deleted first; a failed delete is
                        // tallied but the new beam is still created.
                        if (overlaps && decision == PlacementChoice.Replace)
                            foreach (var id in entry.DuplicateElementIds)
                            {
                                try { doc.Delete(id); }
                                catch { SkipEntry(Lang.T(Strings.Bv() + entry.OriginalText + Strings.ckK(), Strings.Bv() + entry.OriginalText + Strings.ckk())); }
                            }

                        var sym = entry.Symbol;
                        if (!sym.IsActive) { sym.Activate(); doc.Regenerate(); }

                        try
                        {
                            var line = Line.CreateBound(entry.StartPoint, entry.EndPoint);
                            var fi = doc.Create.NewFamilyInstance(line, sym, SelectedLevel, StructuralType.Beam);
                            // A null instance is skipped without a tally.
                            if (fi == null) continue;

                            // Both collectors always set Label; the tag records the drawing
                            // segment, this run's colours and mode, and the placed points.
                            if (entry.Label != null)
                                BeamTag.Save(fi, BeamTag.Create(entry.Label, _selectedCad.FilePath, Mode, TextColor, BeamColor, entry.StartPoint, entry.EndPoint, sym));

                            string status;
                            if (overlaps && decision == PlacementChoice.Replace) { status = Lang.T(Strings.bYk(), Strings.ayV()); replacedN++; }
                            else if (overlaps) { status = Lang.T(Strings.CHX(), Strings.bYK()); keptN++; }
                            else { status = Lang.T(Strings.CHx(), Strings.bYJ()); placedN++; }
                            // A Note means ResolveSize fell back to a name-only match; those beams
                            // are exported through TypeOnlyMatch.Export after commit.
                            if (entry.Note != null)
                            {
                                status += Lang.T(Strings.CHY(), Strings.CHy());
                                typeOnlyEntries.Add(new KeyValuePair<ElementId, string>(fi.Id, entry.OriginalText + Strings.oZ() + entry.Note));
                            }
                            placed.Add(Tuple.Create(entry.OriginalText, entry.SizeText, sym.Name, status));
                        }
                        catch (Exception ex) { SkipEntry(Lang.T(Strings.CHZ() + ex.Message, Strings.CHz() + ex.Message)); }
                    }

                    TxCheck.CommitOrThrow(tx);
                }

                TypeOnlyMatch.Export(doc, Lang.T(Strings.na(), Strings.ckL()), typeOnlyEntries);

                // Lines with identical text, size, type and status merge into one row with a
                // count.
                PlacedRows = placed
                    .GroupBy(t => new { t.Item1, t.Item2, t.Item3, t.Item4 })
                    .Select(g => new ColumnResultRow
                    {
                        Text = g.Key.Item1,
                        SizeText = g.Key.Item2,
                        TypeName = g.Key.Item3,
                        Status = g.Key.Item4,
                        Count = g.Count()
                    })
                    .OrderBy(r => r.Text, NaturalStringComparer.Instance).ThenBy(r => r.SizeText).ToList();

                // Skipped rows come straight from _hardFailed, largest count first, and their
                // counts sum to the failed total in the summary.
                SkippedRows = _hardFailed
                    .Select(kvp => new ColumnResultRow { Text = kvp.Key, Status = Lang.T(Strings.cIl(), Strings.aNZ()), Count = kvp.Value })
                    .OrderByDescending(r => r.Count).ToList();
                int totalFailed = _hardFailed.Values.Sum();

                string label = _matchSkipNotes.Count <= 0
                    ? Strings.p()
                    : Lang.T(Strings.ckl() + _matchSkipNotes.Count, Strings.ckM() + _matchSkipNotes.Count);
                string core = Strings.bYN() + placedN + Strings.bYn() + replacedN + Strings.bYO() + keptN + Strings.bYo() + totalFailed + label;
                PlacementSummary = Lang.T(core,
                    Strings.bYP() + placedN + Strings.bYp() + replacedN + Strings.bYQ() + keptN + Strings.aQW() + totalFailed + label);
                PlacementCompleted?.Invoke(PlacementSummary);
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(Lang.T(Strings.Cha() + ex.Message, Strings.ChB() + ex.Message));
            }
        }

        /// <summary>
        /// Pairs each label with two parallel edge lines, with reasons for failed labels going into
        /// _hardFailed, measures their gap as the width and resolves a type by name, width and,
        /// when a steel colour is set, the dimensions from EdgeThickness; TypeOnlyMatch.Enabled
        /// allows a name-only fallback. The centreline between the edges, in Revit coordinates at
        /// the level elevation, becomes the beam line.
        /// </summary>
        private void CollectYiPlacements(SketchData data, List<BeamPlacement> newEntries)
        {
            var pairs = PairLines(data.TextData, data.LineData, _hardFailed);
            var steelLines = SteelLines();

            foreach (var pair in pairs)
            {
                double dist = BetweenDistance(pair.Pair.Line1, pair.Pair.Line2);
                var size = ResolveSize(pair.Text.Text, dist, SelectedTypes, TypeOnlyMatch.Enabled, EdgeThickness(steelLines, pair.Pair, dist));

                if (size.Match == null) { SkipEntry(size.NoMatch); continue; }
                // An ambiguous match is still placed with the first candidate; the note lists the
                // alternatives.
                if (size.Ambiguous != null) AddMatchSkipNote(pair.Text.Text, dist, size.Ambiguous, size.Match.Name);
                var symbol = size.Match;

                var centerline = FindLongParallelLine(pair.Pair.Line1, pair.Pair.Line2);
                if (centerline == null)
                    SkipEntry(Lang.T(Strings.Bv() + pair.Text.Text + Strings.ckm(), Strings.ckN() + pair.Text.Text + Strings.Bv()));
                else
                {
                    var start = ToRevit(centerline.StartPoint);
                    var end = ToRevit(centerline.EndPoint);
                    // Z from the link transform is replaced by the selected level's elevation, so
                    // beams sit flat on the level.
                    start = new XYZ(start.X, start.Y, SelectedLevel.Elevation);
                    end = new XYZ(end.X, end.Y, SelectedLevel.Elevation);
                    newEntries.Add(new BeamPlacement
                    {
                        OriginalText = NormalizeSize(pair.Text.Text),
                        SizeText = Lang.T(Strings.ckn() + ProjUnits.LenMm(dist, false), Strings.ckO() + ProjUnits.LenMm(dist, false)),
                        Symbol = symbol,
                        StartPoint = start,
                        EndPoint = end,
                        Label = Segment.Create(pair.Text, centerline, dist),
                        Note = size.Note,
                    });
                }
            }
        }

        /// <summary>
        /// Pairs each label with its nearest line by midpoint and places a beam along it, choosing
        /// the type by name only; the label keeps width -1.
        /// </summary>
        private void CollectGangPlacements(SketchData data, List<BeamPlacement> newEntries)
        {
            var pairs = PairTextLines(data.TextData, data.LineData, _hardFailed);

            foreach (var group in pairs)
            {
                var size = ResolveSize(group.Text.Text, -1, SelectedTypes, false, null);
                if (size.Match == null) { SkipEntry(size.NoMatch); continue; }
                if (size.Ambiguous != null) AddMatchSkipNote(group.Text.Text, -1, size.Ambiguous, size.Match.Name);

                var line = group.Lines.FirstOrDefault();
                if (line == null) continue;

                var start = ToRevit(line.StartPoint);
                var end = ToRevit(line.EndPoint);
                start = new XYZ(start.X, start.Y, SelectedLevel.Elevation);
                end = new XYZ(end.X, end.Y, SelectedLevel.Elevation);

                newEntries.Add(new BeamPlacement
                {
                    OriginalText = NormalizeSize(group.Text.Text),
                    SizeText = Lang.T(Strings.cko(), Strings.ckP()),
                    Symbol = size.Match,
                    StartPoint = start,
                    EndPoint = end,
                    Label = Segment.Create(group.Text, line, -1)
                });
            }
        }

        /// <summary>
        /// Counts one failure under its reason; a null or empty reason is filed under a default
        /// message.
        /// </summary>
        private void SkipEntry(string reason)
        {
            if (string.IsNullOrEmpty(reason)) reason = Lang.T(Strings.Cgb(), Strings.CgC());
            if (!_hardFailed.ContainsKey(reason)) _hardFailed[reason] = 0;
            _hardFailed[reason]++;
        }

        /// <summary>
        /// Records which label, at which width, fitted several types and which one was taken;
        /// identical notes are kept once, so the summary counts distinct cases.
        /// </summary>
        private void AddMatchSkipNote(string labelText, double detectedWidth, List<string> ambiguous, string chosen)
        {
            string widthText = detectedWidth > 0
                ? Lang.T(Strings.ckn() + ProjUnits.LenMm(detectedWidth, false), Strings.ckO() + ProjUnits.LenMm(detectedWidth, false))
                : Lang.T(Strings.bJg(), Strings.Lc());
            string note = Lang.T(
                labelText + Strings.HG() + widthText + Strings.aGn() + string.Join(Strings.eP(), ambiguous) + Strings.bj() + chosen + Strings.Cij(),
                labelText + Strings.HG() + widthText + Strings.aGn() + string.Join(Strings.eP(), ambiguous) + Strings.bj() + chosen + Strings.Eg());
            if (!_matchSkipNotes.Contains(note)) _matchSkipNotes.Add(note);
        }

        /// <summary>
        /// Ordinal keys, so reasons differing only by case stay separate.
        /// </summary>
        private void BeginPlacement()
        {
            _hardFailed = new Dictionary<string, int>(StringComparer.Ordinal);
            _matchSkipNotes = new List<string>();
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Lists instances whose type is a CADLinkType with an external file reference; any error
        /// returns what was gathered so far. Only its count is used, to decide whether PickCAD may
        /// start.
        /// </summary>
        private List<ImportSettings> GetLinkedCads(Document doc)
        {
            var result = new List<ImportSettings>();
            try
            {
                foreach (ImportInstance instance in new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)))
                {
                    var linkType = doc.GetElement(instance.GetTypeId()) as CADLinkType;
                    if (linkType == null || !linkType.IsExternalFileReference()) continue;
                    var extRef = linkType.GetExternalFileReference();
                    result.Add(new ImportSettings
                    {
                        FilePath = ModelPathUtils.ConvertModelPathToUserVisiblePath(extRef.GetAbsolutePath()),
                        Transform = instance.GetTransform()
                    });
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Reads every entity of the drawing into text anchors and line segments of the given
        /// colours, filtering lines by length, and returns them in millimetres.
        /// </summary>
        private SketchData CollectData(string filePath, short textColor, short lineColor, double minLength)
        {
            var data = new SketchData();
            // MmPerUnit turns drawing units into millimetres; without a positive scale,
            // coordinates are taken as millimetres already.
            double scale = _selectedCad != null && _selectedCad.MmPerUnit > 0 ? _selectedCad.MmPerUnit : 1;
            // The length filter runs on raw drawing coordinates, so the millimetre limit is
            // divided first. Example: MmPerUnit 10 and 300 mm gives 30 units.
            minLength /= scale;
            try
            {
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Paths ending with the Strings.amJ() suffix, compared without case, are read
                    // as DWG; all others as DXF.
                    var cad = filePath.EndsWith(Strings.amJ(), StringComparison.OrdinalIgnoreCase)
                        ? DwgReader.Read(fs)
                        : DxfReader.Read(fs);
                    foreach (var entity in cad.Entities)
                        CollectEntity(entity, data, textColor, lineColor, minLength);
                }
            }
            catch (Exception) { }
            // After filtering, text anchors and line ends are scaled to millimetres in place;
            // every later distance and constant assumes millimetres.
            if (Math.Abs(scale - 1) > 1e-12)
            {
                foreach (var t in data.TextData) t.CenterPoint *= scale;
                foreach (var l in data.LineData)
                {
                    l.StartPoint = l.StartPoint * scale;
                    l.EndPoint = l.EndPoint * scale;
                }
            }
            return data;
        }

        /// <summary>
        /// Sorts one entity into text or line data by colour index, skipping null entities and
        /// those CadLayers.Hidden rejects.
        /// </summary>
        private void CollectEntity(ACadSharp.Entities.Entity entity, SketchData data, short textColor, short lineColor, double minLength)
        {
            if (entity == null || CadLayers.Hidden(entity, false)) return;
            short color = 0;
            // An entity whose colour cannot be read gets 0 and is kept only when a colour setting
            // is 0.
            try { color = entity.Color.Index; } catch { }

            if (color == textColor)
            {
                string handle = null;
                // The handle is formatted with Strings.Bbn(); when it cannot be read it stays
                // null, which keeps the label out of handle matching.
                try { handle = entity.Handle.ToString(Strings.Bbn()); } catch { }
                if (entity is ACadSharp.Entities.TextEntity text)
                    data.TextData.Add(new TextNote2 { Text = text.Value, CenterPoint = TextPoint(text), Handle = handle });
                else if (entity is ACadSharp.Entities.MText mtext)
                    data.TextData.Add(new TextNote2 { Text = mtext.Value, CenterPoint = MTextPoint(mtext), Handle = handle });
            }

            // Entities of the text colour that are not text stop here unless the line colour is
            // the same.
            if (color != lineColor) return;

            if (entity is ACadSharp.Entities.Line line)
            {
                CSMath.XYZ s = line.StartPoint;
                CSMath.XYZ e = line.EndPoint;
                AddLine(data, new XYZ(s.X, s.Y, s.Z), new XYZ(e.X, e.Y, e.Z), minLength);
                return;
            }

            // Each pair of consecutive vertices gives one segment; a closed polyline with more
            // than two vertices also gets the last-to-first segment.
            if (entity is ACadSharp.Entities.Polyline3D poly3)
            {
                var vertices = poly3.Vertices.ToList();
                for (int i = 0; i < vertices.Count - 1; i++)
                {
                    CSMath.XYZ a = vertices[i].Location;
                    CSMath.XYZ b = vertices[i + 1].Location;
                    AddLine(data, new XYZ(a.X, a.Y, a.Z), new XYZ(b.X, b.Y, b.Z), minLength);
                }
                if (poly3.IsClosed && vertices.Count > 2)
                {
                    CSMath.XYZ a = vertices[vertices.Count - 1].Location;
                    CSMath.XYZ b = vertices[0].Location;
                    AddLine(data, new XYZ(a.X, a.Y, a.Z), new XYZ(b.X, b.Y, b.Z), minLength);
                }
                return;
            }

            // Each pair of consecutive vertices becomes a straight chord at z 0; no closing
            // segment is added here.
            if (entity is ACadSharp.Entities.LwPolyline lw)
            {
                var vertices = lw.Vertices.ToList();
                for (int i = 0; i < vertices.Count - 1; i++)
                {
                    CSMath.XY a = vertices[i].Location;
                    CSMath.XY b = vertices[i + 1].Location;
                    AddLine(data, new XYZ(a.X, a.Y, 0), new XYZ(b.X, b.Y, 0), minLength);
                }
                return;
            }

            // Vertices are joined in order at z 0, again without a closing segment.
            if (entity is ACadSharp.Entities.Polyline2D poly2)
            {
                var vertices = poly2.Vertices.ToList();
                for (int i = 0; i < vertices.Count - 1; i++)
                {
                    CSMath.XYZ a = vertices[i].Location;
                    CSMath.XYZ b = vertices[i + 1].Location;
                    AddLine(data, new XYZ(a.X, a.Y, 0), new XYZ(b.X, b.Y, 0), minLength);
                }
            }
        }

        /// <summary>
        /// Strictly longer than minLength; a segment exactly at the limit is dropped.
        /// </summary>
        private void AddLine(SketchData data, XYZ start, XYZ end, double minLength)
        {
            if (start.DistanceTo(end) > minLength)
                data.LineData.Add(new LineSegment2 { StartPoint = start, EndPoint = end });
        }

        /// <summary>
        /// Left-baseline text is anchored at its insert point and other alignments at the alignment
        /// point. When the chosen point has X and Y exactly 0, the other point is used if it is not
        /// also at the origin.
        /// </summary>
        private static XYZ TextPoint(ACadSharp.Entities.TextEntity text)
        {
            bool leftBaseline = text.HorizontalAlignment == ACadSharp.Entities.TextHorizontalAlignment.Left
                && text.VerticalAlignment == ACadSharp.Entities.TextVerticalAlignmentType.Baseline;
            CSMath.XYZ p = leftBaseline ? text.InsertPoint : text.AlignmentPoint;
            if (p.X == 0 && p.Y == 0)
            {
                CSMath.XYZ other = leftBaseline ? text.AlignmentPoint : text.InsertPoint;
                if (other.X != 0 || other.Y != 0) p = other;
            }
            return new XYZ(p.X, p.Y, p.Z);
        }

        /// <summary>
        /// Uses the insert point, falling back to the alignment point when the insert point lies at
        /// the XY origin and the alignment point does not.
        /// </summary>
        private static XYZ MTextPoint(ACadSharp.Entities.MText text)
        {
            CSMath.XYZ p = text.InsertPoint;
            if (p.X == 0 && p.Y == 0)
            {
                CSMath.XYZ other = text.AlignmentPoint;
                if (other.X != 0 || other.Y != 0) p = other;
            }
            return new XYZ(p.X, p.Y, p.Z);
        }

        private List<TextLineGroup> PairTextLines(List<TextNote2> texts, List<LineSegment2> lines)
        {
            return PairTextLines(texts, lines, null);
        }

        /// <summary>
        /// Each label with usable text gets the line whose midpoint is nearest, with no distance
        /// limit, so several labels can share one line; a reason is counted only when the drawing
        /// has no lines at all.
        /// </summary>
        private List<TextLineGroup> PairTextLines(List<TextNote2> texts, List<LineSegment2> lines, Dictionary<string, int> failures)
        {
            var result = new List<TextLineGroup>();
            foreach (var text in texts)
            {
                if (string.IsNullOrEmpty(NormalizeSize(text.Text))) continue;
                var nearest = lines.OrderBy(l => text.CenterPoint.DistanceTo(MidPoint(l))).FirstOrDefault();
                if (nearest != null)
                    result.Add(new TextLineGroup { Text = text, Lines = new List<LineSegment2> { nearest } });
                else
                    CountReason(failures, Lang.T(Strings.Bv() + text.Text + Strings.ckY(), Strings.cky() + text.Text + Strings.Bv()));
            }
            return result;
        }

        private XYZ MidPoint(LineSegment2 line)
        {
            return (line.StartPoint + line.EndPoint) * 0.5;
        }

        private List<TextLinePair> PairLines(List<TextNote2> texts, List<LineSegment2> lines)
        {
            return PairLines(texts, lines, null);
        }

        /// <summary>
        /// For each label, tries every line within MaxTextDistance as the first line, finds its
        /// nearest parallel partner by midpoint that lies 1 to MaxPairDistance away and overlaps by
        /// more than MinOverlapMm, and keeps the pair with the lowest PairScore. Labels with no
        /// line, only distant lines, or no partner have their reason counted. Work grows with
        /// labels times lines squared.
        /// </summary>
        private List<TextLinePair> PairLines(List<TextNote2> texts, List<LineSegment2> lines, Dictionary<string, int> failures)
        {
            var result = new List<TextLinePair>();
            foreach (var text in texts)
            {
                if (string.IsNullOrEmpty(NormalizeSize(text.Text))) continue;
                LineSegment2 best1 = null;
                LineSegment2 best2 = null;
                double nearest = double.MaxValue;
                double bestScore = double.MaxValue;
                foreach (var line in lines)
                {
                    // nearest covers every line, so the reason below can tell "no line near
                    // enough" apart from "no partner".
                    double d = DistanceToSegment(text.CenterPoint, line.StartPoint, line.EndPoint);
                    if (d < nearest) nearest = d;
                    if (d > MaxTextDistance) continue;

                    LineSegment2 partner = null;
                    double partnerDist = double.MaxValue;
                    foreach (var other in lines)
                    {
                        if (other == line || !AreParallel(other, line)) continue;
                        double gap = BetweenDistance(line, other);
                        // Gaps under 1 mm exclude the line itself and collinear copies.
                        if (gap < 1 || gap > MaxPairDistance || !OverlapsEnough(line, other)) continue;
                        double mid = MidPoint(line).DistanceTo(MidPoint(other));
                        if (mid < partnerDist)
                        {
                            partnerDist = mid;
                            partner = other;
                        }
                    }
                    if (partner == null) continue;
                    double score = PairScore(text.CenterPoint, line, partner);
                    if (score < bestScore)
                    {
                        bestScore = score;
                        best1 = line;
                        best2 = partner;
                    }
                }

                if (nearest == double.MaxValue)
                    CountReason(failures, Lang.T(Strings.Bv() + text.Text + Strings.ckY(), Strings.cky() + text.Text + Strings.Bv()));
                else if (nearest > MaxTextDistance)
                    CountReason(failures, Lang.T(
                        Strings.Bv() + text.Text + Strings.ckZ() + ProjUnits.LenMm(nearest, true) + Strings.ckz() + ProjUnits.LenMm(MaxTextDistance, true) + Strings.bA(),
                        Strings.cLA() + text.Text + Strings.cLa() + ProjUnits.LenMm(nearest, true) + Strings.cLB() + ProjUnits.LenMm(MaxTextDistance, true) + Strings.bA()));
                else if (best2 == null)
                    CountReason(failures, Lang.T(
                        Strings.Bv() + text.Text + Strings.cLb() + ProjUnits.LenMm(MaxPairDistance, true) + Strings.bA(),
                        Strings.cLC() + text.Text + Strings.cLc() + ProjUnits.LenMm(MaxPairDistance, true) + Strings.bA()));
                else
                    result.Add(new TextLinePair { Text = text, Pair = new LinePair { Line1 = best1, Line2 = best2 } });
            }
            return result;
        }

        private static double PairScore(XYZ point, LineSegment2 line, LineSegment2 partner)
        {
            var dir = line.EndPoint - line.StartPoint;
            double length = dir.GetLength();
            if (length < 1e-09) return double.MaxValue;
            dir /= length;
            double s0 = (partner.StartPoint - line.StartPoint).DotProduct(dir);
            double s1 = (partner.EndPoint - line.StartPoint).DotProduct(dir);
            double from = Math.Max(0, Math.Min(s0, s1));
            double to = Math.Min(length, Math.Max(s0, s1));
            if (to <= from) return double.MaxValue;
            double mid = (from + to) / 2;
            double half = (to - from) / 2;
            double along = (point - line.StartPoint).DotProduct(dir);
            var foot = line.StartPoint + dir * along;
            double across = point.DistanceTo(foot);
            double offMid = Math.Abs(along - mid);
            double outside = Math.Max(0, offMid - half);
            return Math.Sqrt(across * across + offMid * offMid) + outside * 4;
        }

        /// <summary>
        /// A null map means the caller wants no reasons, as in analysis and comparison; otherwise
        /// the same tally rules as SkipEntry apply.
        /// </summary>
        private static void CountReason(Dictionary<string, int> failures, string reason)
        {
            if (failures == null) return;
            if (string.IsNullOrEmpty(reason)) reason = Lang.T(Strings.Cgb(), Strings.CgC());
            if (!failures.ContainsKey(reason)) failures[reason] = 0;
            failures[reason]++;
        }

        /// <summary>
        /// Length of other's projection onto line, clipped to line's own extent, must exceed
        /// MinOverlapMm; a line under 1e-06 long never overlaps.
        /// </summary>
        private bool OverlapsEnough(LineSegment2 line, LineSegment2 other)
        {
            var dir = line.EndPoint - line.StartPoint;
            double length = dir.GetLength();
            if (length < 1e-06) return false;
            dir /= length;
            double s0 = (other.StartPoint - line.StartPoint).DotProduct(dir);
            double s1 = (other.EndPoint - line.StartPoint).DotProduct(dir);
            double lo = Math.Min(s0, s1);
            double hi = Math.Max(s0, s1);
            return Math.Min(length, hi) - Math.Max(0, lo) > MinOverlapMm;
        }

        /// <summary>
        /// Projects onto the segment and clamps to its ends; a zero-length segment measures to its
        /// start.
        /// </summary>
        private double DistanceToSegment(XYZ point, XYZ start, XYZ end)
        {
            var seg = end - start;
            var rel = point - start;
            double length = seg.GetLength();
            if (length == 0) return point.DistanceTo(start);
            double t = Math.Max(0, Math.Min(1, rel.DotProduct(seg) / (length * length)));
            return point.DistanceTo(start + t * seg);
        }

        /// <summary>
        /// The absolute dot product is clamped to 1 so rounding cannot make Acos return NaN;
        /// opposite directions count as parallel.
        /// </summary>
        private bool AreParallel(LineSegment2 a, LineSegment2 b)
        {
            var da = (a.EndPoint - a.StartPoint).Normalize();
            var db = (b.EndPoint - b.StartPoint).Normalize();
            double angle = Math.Acos(Math.Min(1, Math.Abs(da.DotProduct(db)))) * 180 / Math.PI;
            return angle <= ParallelToleranceDeg || Math.Abs(angle - 180) <= ParallelToleranceDeg;
        }

        /// <summary>
        /// Distance from a's start point to segment b. For parallel lines where a's start lies
        /// alongside b this is the perpendicular gap, e.g. a from (0,0) and b along y = 300
        /// spanning x = 0 give 300; otherwise it is measured to b's nearer end and comes out
        /// larger.
        /// </summary>
        private double BetweenDistance(LineSegment2 a, LineSegment2 b)
        {
            return DistanceToSegment(a.StartPoint, b.StartPoint, b.EndPoint);
        }

        /// <summary>
        /// Lines of the steel colour, read again from the drawing with a 1 mm minimum length; null
        /// when the colour is off, no CAD is picked or it equals the beam colour.
        /// </summary>
        private List<LineSegment2> SteelLines()
        {
            if (SteelColor < 0 || _selectedCad == null || SteelColor == BeamColor)
                return null;
            return CollectData(_selectedCad.FilePath, TextColor, SteelColor, 1).LineData;
        }

        /// <summary>
        /// Measures lines lying strictly between the two edges of a pair: their offsets from Line1
        /// give the span of the outer two and, when a symmetric central pair exists, that pair's
        /// gap. Example: b = 300 and offsets 50, 145, 155, 250 give span 200, centre 150, inner
        /// pair 145 and 155, gap 10, so the result is {200, 10}. Without enough lines both values
        /// are 0 and ResolveSize ignores them.
        /// </summary>
        private double[] EdgeThickness(List<LineSegment2> extras, LinePair pair, double b)
        {
            var none = new double[2];
            if (extras == null || extras.Count == 0 || b <= 0) return none;
            var l1 = pair.Line1;
            var l2 = pair.Line2;
            var offsets = new List<double>();
            foreach (var line in extras)
            {
                if (!AreParallel(line, l1)) continue;
                var midpoint = (line.StartPoint + line.EndPoint) * 0.5;
                var d1 = DistanceToSegment(midpoint, l1.StartPoint, l1.EndPoint);
                var d2 = DistanceToSegment(midpoint, l2.StartPoint, l2.EndPoint);
                // Kept only when off both edges by more than 1 mm and the two distances add up to
                // b within max(2, 2% of b).
                if (d1 < b - 1 && d2 < b - 1 && Math.Abs(d1 + d2 - b) < Math.Max(2, b * 0.02)) offsets.Add(d1);
            }
            offsets.Sort();
            var distinct = new List<double>();
            // Offsets closer than 0.5 mm merge into one.
            foreach (var d in offsets) if (distinct.Count == 0 || d - distinct[distinct.Count - 1] > 0.5) distinct.Add(d);
            if (distinct.Count < 2) return none;
            double s = distinct[distinct.Count - 1] - distinct[0];
            if (s <= 10) return none;
            double m = (distinct[0] + distinct[distinct.Count - 1]) / 2;
            double th = 0;
            var inner = distinct.Skip(1).Take(distinct.Count - 2).ToList();
            double lo = inner.Where(d => d < m).DefaultIfEmpty(double.NaN).Max();
            double hi = inner.Where(d => d > m).DefaultIfEmpty(double.NaN).Min();
            if (!double.IsNaN(lo) && !double.IsNaN(hi))
            {
                double t = hi - lo;
                // The central gap counts only when above 1, under 30% of the span and centred
                // within 10% of the span.
                if (t > 1 && t < s * 0.3 && Math.Abs((lo + hi) / 2 - m) < s * 0.1) th = t;
            }
            return new double[] { s, th };
        }

        /// <summary>
        /// Resolves a label to a family type: first by normalized name tokens, then, with a
        /// positive width, by a length parameter within LengthTolerance, optionally narrowed
        /// further by extraDims. When several types remain the first in the given order is chosen
        /// and all names are listed as Ambiguous; failures return a NoMatch reason.
        /// </summary>
        private SymbolMatch ResolveSize(string text, double width, List<FamilySymbol> types, bool allowTypeOnly = false, double[] extraDims = null)
        {
            if (string.IsNullOrEmpty(text) || types == null || types.Count == 0)
                return new SymbolMatch { NoMatch = Lang.T(Strings.CHe(), Strings.CHF()) };
            string size = NormalizeSize(text);
            if (string.IsNullOrEmpty(size))
                return new SymbolMatch { NoMatch = Lang.T(Strings.cLG(), Strings.cLg()) };

            var byName = types.Where(t => NameMatches(NormalizeSize(t.Name), size)).ToList();
            if (byName.Count == 0)
                return new SymbolMatch { NoMatch = Lang.T(Strings.CHf() + text + Strings.CHG(), Strings.CHg() + text + Strings.Bv()) };

            // Without a measured width the name alone decides.
            if (width <= 0)
            {
                if (byName.Count == 1) return new SymbolMatch { Match = byName[0] };
                return new SymbolMatch { Match = byName[0], Ambiguous = byName.Select(t => t.Name).ToList() };
            }

            // Example: width 300 accepts a 290 mm parameter (3.3%) but not 280 mm (6.7%).
            var byWidth = byName.Where(t => HasLengthNear(LengthParamsMm(t), width)).ToList();
            if (extraDims != null)
            {
                foreach (double dim in extraDims)
                {
                    // Each positive extra dimension narrows only while more than one candidate
                    // remains, and only when it leaves at least one.
                    if (dim <= 0 || byWidth.Count <= 1) continue;
                    var narrowed = byWidth.Where(t => HasLengthNear(LengthParamsMm(t), dim)).ToList();
                    if (narrowed.Count > 0) byWidth = narrowed;
                }
            }

            // When name-only fallback is allowed and no width fits, the first name match is used
            // and the Note records the width and chosen type.
            if (byWidth.Count == 0 & allowTypeOnly)
                return new SymbolMatch
                {
                    Match = byName[0],
                    Note = Lang.T(Strings.ckn() + ProjUnits.LenMm(width, false) + Strings.bj() + byName[0].Name,
                        Strings.ckO() + ProjUnits.LenMm(width, false) + Strings.bj() + byName[0].Name)
                };
            if (byWidth.Count == 0)
                return new SymbolMatch
                {
                    NoMatch = Lang.T(Strings.Bv() + text + Strings.cLH() + ProjUnits.LenMm(width, false) + Strings.cLh(),
                        Strings.cLI() + ProjUnits.LenMm(width, false) + Strings.cLi() + text + Strings.Bv())
                };
            if (byWidth.Count == 1) return new SymbolMatch { Match = byWidth[0] };
            return new SymbolMatch { Match = byWidth[0], Ambiguous = byWidth.Select(t => t.Name).ToList() };
        }

        /// <summary>
        /// True when any length lies within LengthTolerance of target relative to target; a
        /// non-positive target never matches.
        /// </summary>
        private bool HasLengthNear(List<double> lengths, double target)
        {
            if (lengths == null || target <= 0) return false;
            foreach (double n in lengths)
                if (Math.Abs(n - target) / target <= LengthTolerance) return true;
            return false;
        }

        /// <summary>
        /// Every positive double parameter whose data type is Length, converted from feet to
        /// millimetres.
        /// </summary>
        private List<double> LengthParamsMm(FamilySymbol symbol)
        {
            var result = new List<double>();
            foreach (Parameter p in symbol.Parameters)
            {
                if (p.StorageType != StorageType.Double || !IsLengthParam(p)) continue;
                double v = p.AsDouble();
                if (!(v <= 0)) result.Add(v * 304.8);
            }
            return result;
        }

        private bool IsLengthParam(Parameter p)
        {
            try { return p.Definition.GetDataType() == SpecTypeId.Length; }
            catch { return false; }
        }

        /// <summary>
        /// Exact match, or size appearing in name as a whole token bounded by non-alphanumeric
        /// characters or the string ends.
        /// </summary>
        private static bool NameMatches(string name, string size)
        {
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(size)) return false;
            if (name == size) return true;
            if (StartsWithToken(name, size)) return true;
            if (ContainsToken(name, size)) return true;
            return false;
        }

        /// <summary>
        /// Example: "B1-A" starts with token "B1", while "B12" does not.
        /// </summary>
        private static bool StartsWithToken(string name, string size)
        {
            if (!name.StartsWith(size, StringComparison.Ordinal)) return false;
            if (name.Length == size.Length) return true;
            return !char.IsLetterOrDigit(name[size.Length]);
        }

        /// <summary>
        /// Searches every occurrence, so a later bounded one still counts: "B12 B1" contains token
        /// "B1", "AB1" does not.
        /// </summary>
        private static bool ContainsToken(string name, string size)
        {
            int i = 0;
            while ((i = name.IndexOf(size, i, StringComparison.Ordinal)) >= 0)
            {
                int end = i + size.Length;
                bool endOk = end >= name.Length || !char.IsLetterOrDigit(name[end]);
                if ((i == 0 || !char.IsLetterOrDigit(name[i - 1])) & endOk) return true;
                i++;
            }
            return false;
        }

        /// <summary>
        /// Trims, removes every match of the Strings.Chb() pattern and upper-cases; null or empty
        /// input returns Strings.p().
        /// </summary>
        private static string NormalizeSize(string text)
        {
            if (string.IsNullOrEmpty(text)) return Strings.p();
            text = text.Trim();
            text = Regex.Replace(text, Strings.Chb(), Strings.p());
            return text.ToUpper();
        }

        /// <summary>
        /// Millimetres to feet, then the link instance transform into model coordinates; needs a
        /// picked CAD.
        /// </summary>
        private XYZ ToRevit(XYZ p)
        {
            return _selectedCad.Transform.OfPoint(new XYZ(p.X * MmToFeet, p.Y * MmToFeet, p.Z * MmToFeet));
        }

        /// <summary>
        /// Builds the centreline of two roughly parallel edges: line2 is projected onto line1, the
        /// overlap is clipped to line1, and each overlap end is averaged with its nearest point on
        /// line2. Example: (0,0)-(6000,0) and (1000,300)-(7000,300) give overlap 1000 to 6000 and
        /// centreline (1000,150)-(6000,150). Overlaps under MinOverlapMm give null.
        /// </summary>
        private LineSegment2 FindLongParallelLine(LineSegment2 line1, LineSegment2 line2)
        {
            var dir = (line1.EndPoint - line1.StartPoint).Normalize();
            double length = (line1.EndPoint - line1.StartPoint).GetLength();
            double t0 = (line2.StartPoint - line1.StartPoint).DotProduct(dir);
            double t1 = (line2.EndPoint - line1.StartPoint).DotProduct(dir);
            if (t0 > t1)
            {
                double tmp = t0;
                t0 = t1;
                t1 = tmp;
            }
            double from = Math.Max(0, t0);
            double to = Math.Min(length, t1);
            if (from >= to || to - from < MinOverlapMm) return null;
            var a = line1.StartPoint + from * dir;
            var b = line1.StartPoint + to * dir;
            var a2 = ClosestPointOnSegment(a, line2.StartPoint, line2.EndPoint);
            var b2 = ClosestPointOnSegment(b, line2.StartPoint, line2.EndPoint);
            return new LineSegment2 { StartPoint = (a + a2) * 0.5, EndPoint = (b + b2) * 0.5 };
        }

        /// <summary>
        /// Clamped projection of point onto the segment; a zero-length segment returns its start.
        /// </summary>
        private XYZ ClosestPointOnSegment(XYZ point, XYZ start, XYZ end)
        {
            var seg = end - start;
            double length = seg.GetLength();
            if (length == 0) return start;
            double t = Math.Max(0, Math.Min(1, (point - start).DotProduct(seg) / (length * length)));
            return start + t * seg;
        }

        /// <summary>
        /// End points and ids of every framing instance with a curve location, used for duplicate
        /// checks; elements that throw are skipped and a failing collector returns what was
        /// gathered.
        /// </summary>
        private List<BeamSegment> CollectExistingStraightLines(Document doc)
        {
            var result = new List<BeamSegment>();
            try
            {
                foreach (FamilyInstance fi in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralFraming).OfClass(typeof(FamilyInstance)))
                {
                    try
                    {
                        var lc = fi.Location as LocationCurve;
                        if (lc?.Curve != null)
                            result.Add(new BeamSegment { StartPoint = lc.Curve.GetEndPoint(0), EndPoint = lc.Curve.GetEndPoint(1), BeamId = fi.Id });
                    }
                    catch { }
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Returns the first existing beam whose two ends both lie within DuplicateToleranceMm, in
        /// feet, of the new ends in the same or the swapped order.
        /// </summary>
        private DuplicateCheck CheckLineOverlap(XYZ start, XYZ end, List<BeamSegment> existing)
        {
            double tolerance = DuplicateToleranceMm * MmToFeet;
            foreach (var e in existing)
            {
                bool same = start.DistanceTo(e.StartPoint) <= tolerance && end.DistanceTo(e.EndPoint) <= tolerance;
                bool reversed = start.DistanceTo(e.EndPoint) <= tolerance && end.DistanceTo(e.StartPoint) <= tolerance;
                if (same | reversed)
                    return new DuplicateCheck { IsDuplicate = true, ExistingId = e.BeamId };
            }
            return new DuplicateCheck { IsDuplicate = false };
        }
        #endregion

        /// <summary>
        /// A label's line in drawing millimetres with its normalized text, CAD handle and width,
        /// where -1 means no measured width.
        /// </summary>
        internal class Segment
        {
            public string Handle;
            public string Text;
            public double StartX;
            public double StartY;
            public double EndX;
            public double EndY;
            public double Width;

            internal static Segment Create(TextNote2 text, LineSegment2 line, double width)
            {
                return new Segment
                {
                    Handle = text?.Handle,
                    Text = NormalizeSize(text?.Text),
                    StartX = line.StartPoint.X,
                    StartY = line.StartPoint.Y,
                    EndX = line.EndPoint.X,
                    EndY = line.EndPoint.Y,
                    Width = width,
                };
            }

            internal Segment Reversed()
            {
                return new Segment
                {
                    Handle = Handle,
                    Text = Text,
                    StartX = EndX,
                    StartY = EndY,
                    EndX = StartX,
                    EndY = StartY,
                    Width = Width,
                };
            }

            internal double MidX => (StartX + EndX) / 2;
            internal double MidY => (StartY + EndY) / 2;
            internal double Length => Math.Sqrt((EndX - StartX) * (EndX - StartX) + (EndY - StartY) * (EndY - StartY));
        }

        /// <summary>
        /// Per-beam record stored as JSON on the element. Start and end are the drawing segment in
        /// millimetres; the placed points are the Revit feet coordinates at placement, used to
        /// detect model edits. Mode is 1 for H and 0 for Yi.
        /// </summary>
        internal class BeamTag
        {
            public int Version = 1;
            public string FilePath;
            public string Handle;
            public string Text;
            public int Mode;
            public double StartX;
            public double StartY;
            public double EndX;
            public double EndY;
            public double Width;
            public short TextColor;
            public short LineColor;
            public double PlacedStartX;
            public double PlacedStartY;
            public double PlacedEndX;
            public double PlacedEndY;
            public string SymbolUniqueId;

            /// <summary>
            /// Fills mode, colours and type id, then copies the label segment and records the
            /// placed points.
            /// </summary>
            internal static BeamTag Create(Segment segment, string filePath, BeamMode mode, short textColor, short lineColor, XYZ start, XYZ end, FamilySymbol symbol)
            {
                var tag = new BeamTag
                {
                    FilePath = filePath,
                    Mode = mode == BeamMode.H ? 1 : 0,
                    TextColor = textColor,
                    LineColor = lineColor,
                    SymbolUniqueId = symbol?.UniqueId,
                };
                tag.CopyFrom(segment);
                tag.SetPlaced(start, end);
                return tag;
            }

            internal void CopyFrom(Segment segment)
            {
                Handle = segment.Handle;
                Text = segment.Text;
                StartX = segment.StartX;
                StartY = segment.StartY;
                EndX = segment.EndX;
                EndY = segment.EndY;
                Width = segment.Width;
            }

            internal void SetPlaced(XYZ start, XYZ end)
            {
                PlacedStartX = start.X;
                PlacedStartY = start.Y;
                PlacedEndX = end.X;
                PlacedEndY = end.Y;
            }

            internal Segment ToSegment()
            {
                return new Segment
                {
                    Handle = Handle,
                    Text = Text,
                    StartX = StartX,
                    StartY = StartY,
                    EndX = EndX,
                    EndY = EndY,
                    Width = Width,
                };
            }

            /// <summary>
            /// All fields are value types or strings, so the shallow copy can be edited without
            /// touching the source tag.
            /// </summary>
            internal BeamTag Clone()
            {
                return (BeamTag)MemberwiseClone();
            }

            internal static void Save(Element element, BeamTag tag)
            {
                ColumnStorage.SaveJson(element, tag);
            }

            /// <summary>
            /// Returns whatever ColumnStorage reads; CompareRevision drops beams for which this is
            /// null.
            /// </summary>
            internal static BeamTag Load(Element element)
            {
                return ColumnStorage.LoadJsonEntity<BeamTag>(element);
            }
        }

        /// <summary>
        /// Extra data for one revision row: the old tag, or for additions a tag holding only
        /// colours and mode; the label segment; whether the curve must move; the new XY end points
        /// in Revit coordinates; and, for additions, the height found on the level.
        /// </summary>
        public class BeamRevisionRow : ColumnRevisionRow
        {
            internal BeamTag tag;
            internal Segment newSegment;
            internal bool geometryChanged;
            internal XYZ newStart;
            internal XYZ newEnd;
            internal double? elevation;
        }

        private class ExistingBeam
        {
            public FamilyInstance Instance;
            public BeamTag Tag;
        }

        /// <summary>
        /// One beam to place, with its resolved type, Revit end points at level height, label
        /// segment for the tag, optional name-only note and the existing beams it coincides with.
        /// </summary>
        private class BeamPlacement
        {
            public string OriginalText;
            public string SizeText;
            public FamilySymbol Symbol;
            public XYZ StartPoint;
            public XYZ EndPoint;
            public Segment Label;
            public string Note;
            public List<ElementId> DuplicateElementIds = new List<ElementId>();
        }

        /// <summary>
        /// Either Match or NoMatch is set; Ambiguous lists every candidate name when more than one
        /// fitted, and Note marks a name-only fallback.
        /// </summary>
        private class SymbolMatch
        {
            public FamilySymbol Match;
            public string NoMatch;
            public List<string> Ambiguous;
            public string Note;
        }

        /// <summary>
        /// How coinciding beams are handled: Replace deletes the existing ones, Keep places beside
        /// them, Skip leaves the entry out, Cancel stops placement.
        /// </summary>
        private enum PlacementChoice
        {
            Cancel,
            Replace,
            Keep,
            Skip,
        }
    }
}
