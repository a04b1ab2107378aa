/*
 * Extension method that turns a Revit ElementId into a long by delegating to
 * ElementIdHelper.GetValue.
 */
using Autodesk.Revit.DB;
using QUANOVIO.IssueRecord.Utils;

namespace App.Failures
{
    internal static class ElementIdExtensions
    {
        public static long ToLongId(this ElementId id)
        {
            return ElementIdHelper.GetValue(id);
        }
    }
}
