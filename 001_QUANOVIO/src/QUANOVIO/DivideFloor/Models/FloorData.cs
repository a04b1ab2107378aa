/*
 * Carries one selected floor with a display name used by ToString. The linked constructor also
 * records the link's file path, instance id and total transform; the host constructor leaves those
 * three unset (null), so callers should check IsLinked first.
 */
using System.IO;
using Autodesk.Revit.DB;
using QUANOVIO.Shared;

namespace QUANOVIO.DivideFloor.Models
{
    public class FloorData
    {
        public ElementId Id { get; }
        public string Name { get; }
        public Autodesk.Revit.DB.Floor RevitFloor { get; }

        public bool IsLinked { get; }
        public string LinkPath { get; }
        public Transform LinkTransform { get; }
        public ElementId LinkInstanceId { get; }

        public FloorData(Autodesk.Revit.DB.Floor floor)
        {
            RevitFloor = floor;
            Id = floor.Id;
            IsLinked = false;
            Name = $"{Resources.Strings.bfh()}{floor.Id.Value}{Resources.Strings.bfI()}{floor.FloorType?.Name ?? Resources.Strings.BVQ()}";
        }

        public FloorData(Autodesk.Revit.DB.Floor floor, RevitLinkInstance link, string linkPath)
        {
            RevitFloor = floor;
            Id = floor.Id;
            IsLinked = true;
            LinkPath = linkPath;
            // With no link instance, the id is InvalidElementId and the transform is Identity;
            // Identity is also used when GetTotalTransform throws.
            LinkInstanceId = link != null ? link.Id : ElementId.InvalidElementId;
            try { LinkTransform = link != null ? link.GetTotalTransform() : Transform.Identity; }
            catch { LinkTransform = Transform.Identity; }
            string linkName = Resources.Strings.p();
            // The name shows the link file name without extension; if that call throws, the
            // default resource text stays.
            try { linkName = Path.GetFileNameWithoutExtension(linkPath ?? Resources.Strings.p()); } catch { }
            Name = $"{Resources.Strings.aau()}{linkName}{Resources.Strings.bfi()}{floor.Id.Value}{Resources.Strings.bfI()}{floor.FloorType?.Name ?? Resources.Strings.BVQ()}";
        }

        public override string ToString() => Name;
    }
}
