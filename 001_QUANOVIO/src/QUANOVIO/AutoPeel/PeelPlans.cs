/*
 * Plain data holders that describe a planned split of a wall into its member layers. A
 * PeelWallPlan for each host wall owns its layer plans and door plans, plus an optional outer loop
 * and inner loops of curves when IsProfiled is set. PeelOptions carries the user's choices,
 * including conflict decisions keyed by type name without regard to case. TypeConflict pairs the
 * material and width of an existing type with those of a new one, and PeelResultRow reports the
 * outcome for each wall. The only logic here is the CanPeel check.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using QUANOVIO.Shared;

namespace QUANOVIO.AutoPeel
{
    /// <summary>One member layer of a wall plus where it should end up.</summary>
    public class PeelLayerPlan
    {
        public int LayerIndex { get; set; }
        public MaterialFunctionAssignment Function { get; set; }
        public double Width { get; set; }          // feet
        public ElementId MaterialId { get; set; }
        public string MaterialName { get; set; } = "";
        public double CenterOffset { get; set; }
        public string TargetTypeName { get; set; } = "";
        public bool TypeAlreadyExists { get; set; }
        /// <summary>InvalidElementId until the target type is resolved.</summary>
        public ElementId ResolvedTypeId { get; set; } = ElementId.InvalidElementId;
    }

    /// <summary>Everything the peel does to one host wall.</summary>
    public class PeelWallPlan
    {
        public ElementId WallId { get; set; }
        public string WallTypeName { get; set; } = "";
        public double TotalWidth { get; set; }
        public WallLocationLine LocationLine { get; set; }
        public bool Flipped { get; set; }
        /// <summary>
        /// Any value other than None blocks the peel through CanPeel, whatever the layer list
        /// holds.
        /// </summary>
        public PeelSkipReason Skip { get; set; } = PeelSkipReason.None;
        public int DroppedZeroWidth { get; set; }
        public List<PeelLayerPlan> Layers { get; } = new List<PeelLayerPlan>();
        public List<PeelDoorPlan> Doors { get; } = new List<PeelDoorPlan>();

        public bool IsProfiled { get; set; }
        /// <summary>
        /// Stays null unless assigned, whereas InnerLoops is always a list, even when it is empty.
        /// </summary>
        public List<Curve> OuterLoop { get; set; }
        public List<List<Curve>> InnerLoops { get; } = new List<List<Curve>>();

        /// <summary>
        /// True only when no skip reason is set and at least two layers are listed, so a one-layer
        /// wall has nothing to split into.
        /// </summary>
        public bool CanPeel => Skip == PeelSkipReason.None && Layers.Count > 1;
    }

    public class PeelDoorPlan
    {
        public ElementId DoorId { get; set; }
        public string Name { get; set; } = "";
        public int KeepOnLayerIndex { get; set; }
        public bool FacesExterior { get; set; }
        public XYZ Origin { get; set; }
    }

    public class TypeConflict
    {
        public string TypeName { get; set; } = "";
        public string NewMaterial { get; set; } = "";
        public double NewWidthMm { get; set; }
        public string OldMaterial { get; set; } = "";
        public double OldWidthMm { get; set; }
    }

    public class PeelOptions
    {
        public bool DeleteOriginal { get; set; } = true;
        public bool TrimSameMaterial { get; set; } = false;
        /// <summary>
        /// Keys compare ordinally and ignore case, so decisions stored under "Brick" and "BRICK"
        /// share one entry.
        /// </summary>
        public Dictionary<string, TypeConflictAction> ConflictDecisions { get; } =
            new Dictionary<string, TypeConflictAction>(StringComparer.OrdinalIgnoreCase);
    }

    public class PeelResultRow
    {
        public string WallName { get; set; } = "";
        public long WallId { get; set; }
        public int CreatedCount { get; set; }
        public string Status { get; set; } = "";
        public bool Ok { get; set; }
    }
}
