// Stand-in for Revit's API: Autodesk.Revit.DB.IndependentTag, a tag with its tagged references, head position and leader.
namespace Autodesk.Revit.DB
{
    public class IndependentTag : Element
    {
        private readonly List<Reference> _references;
        private Dictionary<ElementId, XYZ> _leaderEnds = new Dictionary<ElementId, XYZ>();
        private Dictionary<ElementId, XYZ> _leaderElbows = new Dictionary<ElementId, XYZ>();

        /// <summary>Tags are placed in Revit; a test adds one through Document.AddElement.</summary>
        public IndependentTag(IList<Reference> taggedReferences, XYZ tagHeadPosition)
        {
            _references = taggedReferences.ToList();
            TagHeadPosition = tagHeadPosition;
        }

        public XYZ TagHeadPosition { get; set; }
        public bool HasLeader { get; set; }
        public LeaderEndCondition LeaderEndCondition { get; set; }

        public IList<Reference> GetTaggedReferences() => _references.ToList();

        public ISet<ElementId> GetTaggedLocalElementIds() => new HashSet<ElementId>(_references.Select(r => r.ElementId));

        /// <summary>The end set for the reference, else the tagged element's location point; throws without a leader, as Revit does.</summary>
        public XYZ GetLeaderEnd(Reference referenceTagged)
        {
            if (!HasLeader) throw new InvalidOperationException("The tag has no leader.");
            if (_leaderEnds.TryGetValue(referenceTagged.ElementId, out var end)) return end;
            return (Document.GetElement(referenceTagged.ElementId)?.Location as LocationPoint)?.Point ?? TagHeadPosition;
        }

        public void SetLeaderEnd(Reference referenceTagged, XYZ pntEnd)
        {
            if (!HasLeader || LeaderEndCondition != LeaderEndCondition.Free) throw new InvalidOperationException("The leader end is not free.");
            _leaderEnds[referenceTagged.ElementId] = pntEnd;
        }

        public void SetLeaderElbow(Reference referenceTagged, XYZ pntElbow)
        {
            if (!HasLeader) throw new InvalidOperationException("The tag has no leader.");
            _leaderElbows[referenceTagged.ElementId] = pntElbow;
        }

        protected internal override bool DependsOn(ElementId id) => base.DependsOn(id) || _references.Any(r => r.ElementId == id);

        protected internal override Element CopyElement()
        {
            var copy = (IndependentTag)base.CopyElement();
            copy._leaderEnds = new Dictionary<ElementId, XYZ>(_leaderEnds);
            copy._leaderElbows = new Dictionary<ElementId, XYZ>(_leaderElbows);
            return copy;
        }
    }
}
