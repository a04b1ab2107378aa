using System;
using Autodesk.Revit.DB;

namespace QUANOVIO.SheetEdit.Handlers
{
    /// <summary>
    /// Titleblock Type 정보를 담는 클래스
    /// </summary>
    public class TitleblockTypeInfo
    {
        /// <summary>
        /// Revit element id of the titleblock type; Name is its display text.
        /// </summary>
        public ElementId Id { get; set; }
        public string Name { get; set; }
    }
}
