/*
 * Extends ColumnRevisionRow with block-link state for one row: a RowSnapshot, the TagRecord and
 * PlacedBlock from the storage classes, the chosen FamilySymbol, an element id and five flags. All
 * of these fields are internal, and the class adds no logic, so other code sets and reads them.
 */
using System.Windows;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Creation;
using Document = Autodesk.Revit.DB.Document;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.Exceptions;
using ACadSharp;
using ACadSharp.IO;
using ACadSharp.Tables.Collections;
using ACadSharp.Tables;
using ACadSharp.Types.Units;
using ACadSharp.Entities;
using QUANOVIO.Shared;
using QUANOVIO.Column;
using Color = Autodesk.Revit.DB.Color;
namespace QUANOVIO.BlockLink
{
    public class BlockRevisionRow : ColumnRevisionRow
    {
        internal CheckBoxSelection.RowSnapshot snapshot;
        internal CheckBoxSelection.TagRecord tag;
        internal FamilySymbol familySymbol;
        internal CheckBoxSelection.PlacedBlock placement;
        internal bool isSelected, isLocked, isVisible, isDirty, isPinned;
        internal ElementId elementId;
    }
}
