/*
 * Turns lines and text read from a linked CAD import into wall segments with Revit wall types, and
 * records revision rows for the CAD source currently picked. Revision matching starts from either
 * MatchRevisions or ApplyFromSelection. Each one sets the apply mode, context and CAD source
 * fields and clears RevisionRows before calling ApplyRevisions. TraceWalls first restores a
 * SettingsSnapshot taken by CaptureSettings, so the tolerances and flags it reads come from that
 * snapshot. It then gives each segment a wall type, either by its text label alone or by label
 * plus thickness. Completion and apply callbacks are held in delegate fields whose event accessors
 * update them without locks.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using App.Geometry;
using CheckBoxSelection;
using QUANOVIO.Column;
using QUANOVIO.Shared;
using Resources;

namespace QUANOVIO.AutoWall;

public partial class WallEventHandler : IRevisionMatcher, IExternalEventHandler
{
    private int matchedCount;

    private int lastFailed;

    private System.Action onCompleted;

    private System.Action<string> revisionAppliedHandler;

    private RevisionSide applyMode;

    private string contextName;

    private string cadFilePath;

    private LinkedFileInfo cadLinkSource;

    private const double NearbyRadiusMm = 300d;

    private const double FarRadiusMm = 3000d;

    private WallAction action;

    private ImportInstance cadInstance;

    private Level baseLevel;

    private Level topLevel;

    private bool isTracing;

    private bool useLeaderLines;

    private bool guessTypeByThickness;

    private const double ToleranceFeet = 0.01;

    private System.Action dataLoaded;

    private System.Action cadPicked;

    private System.Action<string> placementCompleted;

    private System.Action<string> errorCallback;

    private UIDocument activeUiDocument;

    private System.Action cancelledHandler;

    /// <summary>
    /// Every revision run starts from an empty list, because MatchRevisions and ApplyFromSelection
    /// both replace it with an empty one before applying.
    /// </summary>
    public List<ColumnRevisionRow> RevisionRows
    {
        get { return this.revisionRows; }
        private set { this.revisionRows = value; }
    }

    public string RevisionSummary
    {
        get { return this.revisionSummaryText; }
        private set { this.revisionSummaryText = value; }
    }

    /// <summary>
    /// True while pendingUpdates holds at least one entry.
    /// </summary>
    public bool HasSilentRefresh
    {
        get { return this.pendingUpdates.Count > 0; }
    }

    public int MatchedCount
    {
        get { return this.matchedCount; }
        private set { this.matchedCount = value; }
    }

    public int LastFailed
    {
        get { return this.lastFailed; }
        private set { this.lastFailed = value; }
    }

    public string LastApplyMessage
    {
        get { return this.lastApplyMessage; }
        private set { this.lastApplyMessage = value; }
    }

    /// <summary>
    /// The add and remove accessors use a compare-exchange loop, so two threads subscribing at once
    /// cannot lose each other's handler. If onCompleted changed between the read and the swap, the
    /// loop takes the new value and combines or removes again.
    /// </summary>
    public event Action RevisionCompared
    {
        add
        {
            Action current = this.onCompleted;
            Action expected;
            do
            {
                expected = current;
                Action updated = (Action)global::System.Delegate.Combine(expected, value);
                current = Interlocked.CompareExchange(ref this.onCompleted, updated, expected);
            }
            while (current != expected);
        }
        remove
        {
            Action current = this.onCompleted;
            Action expected;
            do
            {
                expected = current;
                Action updated = (Action)global::System.Delegate.Remove(expected, value);
                current = Interlocked.CompareExchange(ref this.onCompleted, updated, expected);
            }
            while (current != expected);
        }
    }

    /// <summary>
    /// Uses the same lock-free compare-exchange pattern as RevisionCompared, but on the
    /// revisionAppliedHandler field.
    /// </summary>
    public event global::System.Action<string> RevisionApplied
    {
        add
        {
            global::System.Action<string> current = this.revisionAppliedHandler;
            global::System.Action<string> expected;
            do
            {
                expected = current;
                global::System.Action<string> updated = (global::System.Action<string>)global::System.Delegate.Combine(expected, value);
                current = global::System.Threading.Interlocked.CompareExchange(ref this.revisionAppliedHandler, updated, expected);
            }
            while (current != expected);
        }
        remove
        {
            global::System.Action<string> current = this.revisionAppliedHandler;
            global::System.Action<string> expected;
            do
            {
                expected = current;
                global::System.Action<string> updated = (global::System.Action<string>)global::System.Delegate.Remove(expected, value);
                current = global::System.Threading.Interlocked.CompareExchange(ref this.revisionAppliedHandler, updated, expected);
            }
            while (current != expected);
        }
    }

    private static string Noun
    {
        get { return Lang.T(Strings.WallNoun(), Strings.WallNounAlt()); }
    }

    internal LinkedFileInfo SelectedCad
    {
        get { return this.BuildCadSource(); }
    }

    /// <summary>
    /// Returns null when no CAD instance is picked or its file path is null or empty. Otherwise it
    /// captures the instance transform and type id as they are at the moment of the call.
    /// </summary>
    private LinkedFileInfo BuildCadSource()
    {
        if (this.cadInstance == null)
        {
            return null;
        }
        string path = this.GetCadFilePath();
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }
        return new LinkedFileInfo
        {
            FilePath = path,
            Transform = this.cadInstance.GetTransform(),
            TypeId = this.cadInstance.GetTypeId()
        };
    }

    /// <summary>
    /// Stores the side, context and source, then gives RevisionRows a fresh empty list, all before
    /// handing off to ApplyRevisions.
    /// </summary>
    void IRevisionMatcher.MatchRevisions(Document doc, LinkedFileInfo source, RevisionSide side, string context)
    {
        this.applyMode = side;
        this.contextName = context;
        this.cadLinkSource = source;
        this.RevisionRows = new List<ColumnRevisionRow>();
        this.ApplyRevisions(doc);
    }

    public void RunApply(Document doc)
    {
        this.ApplyRevisionRows(doc);
    }

    /// <summary>
    /// Works on the current CAD selection in Primary mode with no context name. If no source can be
    /// built, the rows are still cleared, and the error goes to errorCallback only when one is set.
    /// </summary>
    private void ApplyFromSelection(Document doc)
    {
        this.applyMode = RevisionSide.Primary;
        this.contextName = null;
        this.cadLinkSource = this.BuildCadSource();
        this.RevisionRows = new List<ColumnRevisionRow>();
        if (this.cadLinkSource == null)
        {
            this.errorCallback?.Invoke(Lang.T(Strings.NoCadSelected(), Strings.NoCadSelectedAlt()));
            return;
        }
        this.ApplyRevisions(doc);
    }

    /// <summary>
    /// Copies settings by position, and the snapshot field names do not match the properties. For
    /// example, AngleToleranceDeg is kept in heightMm and MaxLabelDistanceMm in baseOffsetMm.
    /// RestoreSettings must use the same pairing. The wall type names are saved as layerNames.
    /// </summary>
    private SettingsSnapshot CaptureSettings(List<WallTypeItem> wallTypes)
    {
        SettingsSnapshot snapshot = new SettingsSnapshot();
        snapshot.ColorIndexLine = this.LineColorIndex;
        snapshot.ColorIndexText = this.TextColorIndex;
        snapshot.LayerIndex = this.ArchLineColorIndex;
        snapshot.StyleIndex = this.StructRefColorIndex;
        snapshot.JustifyIndex = this.LeaderColorIndex;
        snapshot.useLevelOffset = this.TraceSingleLines;
        snapshot.useJoinTrim = this.UseLeaderLines;
        snapshot.useBaseAlign = this.GuessTypeByThickness;
        snapshot.minLengthMm = this.MinWallWidthMm;
        snapshot.maxLengthMm = this.MaxWallWidthMm;
        snapshot.heightMm = this.AngleToleranceDeg;
        snapshot.offsetMm = this.ThicknessToleranceMm;
        snapshot.baseOffsetMm = this.MaxLabelDistanceMm;
        snapshot.spacingMm = this.SingleLineMaxRefMm;
        snapshot.toleranceMm = this.LeaderHitToleranceMm;
        snapshot.layerNames = wallTypes.Select(item => item.RevitType.Name).ToList();
        return snapshot;
    }

    private void RestoreSettings(SettingsSnapshot snapshot)
    {
        // A null snapshot leaves the current settings as they are.
        if (snapshot == null)
        {
            return;
        }
        this.LineColorIndex = snapshot.ColorIndexLine;
        this.TextColorIndex = snapshot.ColorIndexText;
        this.ArchLineColorIndex = snapshot.LayerIndex;
        this.StructRefColorIndex = snapshot.StyleIndex;
        this.LeaderColorIndex = snapshot.JustifyIndex;
        this.TraceSingleLines = snapshot.useLevelOffset;
        this.UseLeaderLines = snapshot.useJoinTrim;
        this.GuessTypeByThickness = snapshot.useBaseAlign;
        this.MinWallWidthMm = snapshot.minLengthMm;
        this.MaxWallWidthMm = snapshot.maxLengthMm;
        this.AngleToleranceDeg = snapshot.heightMm;
        this.ThicknessToleranceMm = snapshot.offsetMm;
        this.MaxLabelDistanceMm = snapshot.baseOffsetMm;
        this.SingleLineMaxRefMm = snapshot.spacingMm;
        this.LeaderHitToleranceMm = snapshot.toleranceMm;
    }

    /// <summary>
    /// Names are matched with ordinal, case-sensitive comparison. Null names give an empty set, and
    /// so no wall types. The result is sorted by name with NaturalStringComparer.
    /// </summary>
    private static List<WallTypeItem> CollectWallTypes(Document doc, IEnumerable<string> names)
    {
        HashSet<string> nameSet = new HashSet<string>(names ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
        return new FilteredElementCollector(doc)
            .OfClass(typeof(WallType))
            .Cast<WallType>()
            .Where(type => nameSet.Contains(type.Name))
            .OrderBy(type => type.Name, NaturalStringComparer.Instance)
            .Select(type => new WallTypeItem(type))
            .ToList();
    }

    /// <summary>
    /// Width is converted from feet to millimetres by multiplying by 304.8. A labelled segment
    /// takes the named type closest to its thickness within ThicknessToleranceMm. For example, with
    /// a 200 mm segment, a 5 mm tolerance and named types of 198 mm and 210 mm, only 198 mm
    /// qualifies, so it wins. An unlabelled segment is guessed only when GuessTypeByThickness is on
    /// and its thickness is above zero.
    /// </summary>
    private WallType ResolveWallType(WallSegment segment, List<WallTypeItem> wallTypes, out string reason, out bool guessed)
    {
        reason = Lang.T(Strings.NoWallType(), Strings.NoWallTypeAlt());
        guessed = false;
        if (!string.IsNullOrEmpty(segment.NameFilter))
        {
            List<WallTypeItem> named = wallTypes.Where(item => NamesEqual(item.RevitType.Name, segment.NameFilter)).ToList();
            if (named.Count == 0)
            {
                return null;
            }
            WallTypeItem best = named
                .Where(item => Math.Abs(item.RevitType.Width * 304.8 - segment.Thickness) <= this.ThicknessToleranceMm)
                .OrderBy(item => Math.Abs(item.RevitType.Width * 304.8 - segment.Thickness))
                .FirstOrDefault();
            if (best == null)
            {
                // The mismatch message quotes only the first named type's width, rounded to a
                // whole millimetre.
                double typeWidth = Math.Round(named[0].RevitType.Width * 304.8);
                string primary = $"{Strings.LabelPrefix()}{segment.NameFilter}{Strings.TypeWidthMismatch()}{ProjUnits.LenMm(typeWidth, true)}{Strings.TypeWidthMismatchTail()}{ProjUnits.LenMm(segment.Thickness, true)}";
                string alternate = $"{Strings.LabelPrefix()}{segment.NameFilter}{Strings.TypeWidthMismatchAlt()}{ProjUnits.LenMm(typeWidth, true)}{Strings.TypeWidthMismatchAltTail()}{ProjUnits.LenMm(segment.Thickness, true)}";
                reason = Lang.T(primary, alternate);
                return null;
            }
            return best.RevitType;
        }
        if (this.GuessTypeByThickness && segment.Thickness > 0d)
        {
            List<WallTypeItem> byThickness = wallTypes
                .Where(item => Math.Abs(item.RevitType.Width * 304.8 - segment.Thickness) <= this.ThicknessToleranceMm)
                .ToList();
            // No guess is made when no type, or more than one type, lies within tolerance. In that
            // case the default no-wall-type reason is kept.
            if (byThickness.Count == 1)
            {
                guessed = true;
                return byThickness[0].RevitType;
            }
        }
        return null;
    }

    /// <summary>
    /// Matches by name only and ignores thickness. It takes the first match in the list's natural
    /// sort order.
    /// </summary>
    private static WallType FindMatchingWallType(WallSegment segment, List<WallTypeItem> wallTypes)
    {
        if (string.IsNullOrEmpty(segment.NameFilter))
        {
            return null;
        }
        return wallTypes.FirstOrDefault(item => NamesEqual(item.RevitType.Name, segment.NameFilter))?.RevitType;
    }

    /// <summary>
    /// Returns null when there are no existing segments, so callers use plain type ids. Otherwise
    /// the closure keeps any valid type id. A segment with an invalid id and a label gets a
    /// synthetic id, one per distinct label, counting up from 900000000. For labels A, B, A that
    /// gives 900000000, 900000001 and 900000000. The dictionary and counter belong to that closure
    /// alone.
    /// </summary>
    private static Func<WallSegment, ElementId, ElementId> CreateTypeIdMapper(List<WallSegment> existing)
    {
        if (existing == null || existing.Count == 0)
        {
            return null;
        }
        Dictionary<string, ElementId> syntheticIds = new Dictionary<string, ElementId>();
        long nextId = 900000000L;
        return (segment, typeId) =>
        {
            if (typeId != ElementId.InvalidElementId || string.IsNullOrEmpty(segment.NameFilter))
            {
                return typeId;
            }
            if (!syntheticIds.TryGetValue(segment.NameFilter, out ElementId id))
            {
                id = new ElementId(nextId++);
                syntheticIds[segment.NameFilter] = id;
            }
            return id;
        };
    }

    /// <summary>
    /// Returns null together with an error message on failure, and a list, possibly empty, on
    /// success. Settings are restored before the wall types are collected, so the tolerances used
    /// below come from the snapshot.
    /// </summary>
    private List<TraceResult> TraceWalls(Document doc, int mode, SettingsSnapshot settings, out string error, List<WallSegment> existing = null)
    {
        error = null;
        this.RestoreSettings(settings);
        Func<WallSegment, ElementId, ElementId> idMapper = CreateTypeIdMapper(existing);
        List<WallTypeItem> wallTypes = CollectWallTypes(doc, settings != null ? settings.layerNames : null);
        List<TraceResult> results = new List<TraceResult>();
        try
        {
            // Mode 0 builds segments from the raw CAD geometry. Any other mode uses the Analyze
            // overload that takes the wall type list.
            if (mode == 0)
            {
                (List<LineSegment> lines, List<WallQuery> labels) = this.ReadCadGeometry();
                // Candidate thicknesses are the type widths rounded to whole millimetres, with
                // zero widths and duplicates removed. For example, 0.6562 ft × 304.8 = 200.01,
                // which rounds to 200.
                List<double> thicknesses = wallTypes
                    .Select(item => Math.Round(item.RevitType.Width * 304.8))
                    .Where(thickness => thickness > 0d)
                    .Distinct()
                    .ToList();
                List<WallSegment> segments = this.PairParallelLines(lines, thicknesses, this.ThicknessToleranceMm);
                foreach (WallSegment segment in segments)
                {
                    // The nearest-text pass runs first and AssignLabelsByThickness runs after it,
                    // both limited by MaxLabelDistanceMm.
                    segment.NameFilter = FindNearestText(segment, labels, this.MaxLabelDistanceMm);
                }
                this.AssignLabelsByThickness(segments, labels, this.MaxLabelDistanceMm);
                Func<WallSegment, ElementId> typeIdOf = segment => FindMatchingWallType(segment, wallTypes)?.Id ?? ElementId.InvalidElementId;
                // When a mapper exists, a labelled segment whose label names no collected type
                // gets a synthetic id instead of InvalidElementId.
                segments = this.Analyze(segments, idMapper == null ? typeIdOf : segment => idMapper(segment, typeIdOf(segment)));
                foreach (WallSegment segment in segments)
                {
                    WallType wallType = FindMatchingWallType(segment, wallTypes);
                    TraceResult result = new TraceResult();
                    result.segment = segment;
                    result.wallType = wallType;
                    // In this mode a type is found by label only, and the label holds a reason
                    // only when no type was found.
                    result.label = wallType == null ? Lang.T(Strings.NoWallType(), Strings.NoWallTypeAlt()) : null;
                    results.Add(result);
                }
            }
            else
            {
                AnalysisResult analysis = this.Analyze(wallTypes, idMapper);
                // A group name with no segments is treated as the error message, and nothing is
                // returned.
                if (analysis.groupName != null && analysis.segments.Count == 0)
                {
                    error = analysis.groupName;
                    return null;
                }
                foreach (WallSegment segment in analysis.segments)
                {
                    // The guessed flag is not used here. A failure reason from ResolveWallType
                    // becomes the result label.
                    WallType wallType = this.ResolveWallType(segment, wallTypes, out string reason, out bool guessed);
                    TraceResult result = new TraceResult();
                    result.segment = segment;
                    result.wallType = wallType;
                    result.label = wallType == null ? reason : null;
                    results.Add(result);
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception discards the partial results and passes back only its message.
            error = ex.Message;
            return null;
        }
        return results;
    }
}
