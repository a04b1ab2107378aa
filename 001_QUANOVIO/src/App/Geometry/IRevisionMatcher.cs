using System.Collections.Generic;
using Autodesk.Revit.DB;
using QUANOVIO.Column;

namespace App.Geometry
{
    /// <summary>
    /// A placement handler (column, footing, beam, wall) that compares its elements with a CAD
    /// source and applies the reviewed rows; RevisionUtilities.RunRevisionWorkflow runs them all.
    /// </summary>
    internal interface IRevisionMatcher
    {
        void MatchRevisions(Document doc, LinkedFileInfo source, RevisionSide side, string sourcePath);
        int MatchedCount { get; }
        List<ColumnRevisionRow> RevisionRows { get; }
        bool HasSilentRefresh { get; }
        string RevisionSummary { get; }
        string LastApplyMessage { get; }
        void RunApply(Document doc);
    }

    /// <summary>Which side of the revision the source drawing stands for.</summary>
    internal enum RevisionSide { Primary, Alternate }

    /// <summary>Kind of a revision row: Low = changed element, LowAlt = new in the drawing, High = only in the model.</summary>
    internal enum MatchLevel { Low, LowAlt, High }
}
