using System.Collections.Generic;

namespace QUANOVIO.AutoTag
{
    /// <summary>
    /// What TagAlignEventHandler does when raised. The window's "select tags" button sets
    /// SelectTags and the handler picks on Pick: they are one action under two names.
    /// </summary>
    public enum TagAlignAction { Pick, SelectTags = Pick, FilterSelect, SelectRoomTags, SelectTextNotes, Landing, Spread, OrderMatch, Run, PinRoomAnchors }

    /// <summary>The kind of element in the working set.</summary>
    public enum SelKind { Tags, RoomTags, TextNotes, Mixed }

    /// <summary>The arrangement a pattern button applies; the buttons' Tag spells these names (the window's
    /// "Center V" button spells AlignCenterV for AlignMiddleV).</summary>
    public enum TagOp { AlignLeft, AlignRight, AlignCenterH, AlignTop, AlignBottom, AlignMiddleV, AlignCenterV = AlignMiddleV, DistributeH, DistributeV }

    /// <summary>The window's control state for one run.</summary>
    public class TagAlignOptions
    {
        public TagOp Op { get; set; }
        public bool Zigzag { get; set; }
        public bool EnableLeader { get; set; }
        public bool Reverse { get; set; }
        public int LandingAngleDeg { get; set; }
        public bool LandingDiagFromTag { get; set; }
        public bool LandingReverse { get; set; }
        public bool PinRoomInside { get; set; }
    }

    /// <summary>What a run did: counts, skip reasons, or an error that replaces them.</summary>
    public class TagAlignOutcome
    {
        public string Error { get; set; }
        public int Total { get; set; }
        public int Moved { get; set; }
        public int Skipped { get; set; }
        public List<string> Reasons { get; } = new List<string>();
    }
}
