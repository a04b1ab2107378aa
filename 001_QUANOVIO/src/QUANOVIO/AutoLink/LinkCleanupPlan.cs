using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace QUANOVIO.AutoLink
{
    /// <summary>The cleanup the user chose for the checked links.</summary>
    public class LinkCleanupPlan
    {
        public List<TopLinkInfo> Files { get; set; } = new List<TopLinkInfo>();
        public bool ToOverlay { get; set; }
        public bool ToAttachment { get; set; }
        public bool Reposition { get; set; }
        public ImportPlacement RepositionTo { get; set; }
        public bool RemoveRvt { get; set; }
        public bool RemoveCad { get; set; }
        public bool RemoveBroken { get; set; }
        public bool RemoveCoord { get; set; }

        // True when at least one action is chosen.
        public bool Any => ToOverlay || ToAttachment || Reposition || RemoveRvt || RemoveCad || RemoveBroken || RemoveCoord;
    }
}
