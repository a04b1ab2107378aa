/*
 * Immutable description of one view parameter, fixed in the constructor; the editor window uses
 * its Name and StorageType to build and filter rows.
 */
using Autodesk.Revit.DB;

namespace QUANOVIO.CopyView
{
    /// <summary>
    /// Lightweight metadata describing a view parameter.
    /// </summary>
    public class ViewParameterInfo
    {
        public string Name { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; }

        public ViewParameterInfo(string name, StorageType storageType, bool isReadOnly)
        {
            Name = name;
            StorageType = storageType;
            IsReadOnly = isReadOnly;
        }
    }
}
