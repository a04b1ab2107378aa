/*
 * Holds DWG files found in a shared folder and pairs plan views with the DWGs matched to them for
 * a relink dialog. DwgMatchItem shows its matches as one comma-joined string and raises change
 * notifications only for IsEnabled; DwgLinkResult carries a view id together with the DWG paths
 * chosen for it.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace QUANOVIO.AutoLink
{
    /// <summary>
    /// Shared folder content list represents DWG file.
    /// </summary>
    public class DwgFileItem
    {
        public string FullPath { get; set; }
        public string DisplayName { get; set; }
        /// <summary>Folder label (Folder A).</summary>
        public string FolderLabel { get; set; }

        /// <summary>
        /// DisplayName is fixed here; later changes to FullPath do not update it.
        /// </summary>
        public DwgFileItem(string p)
        {
            FullPath = p;
            DisplayName = Path.GetFileName(p);
        }


        public override string ToString()
        {
            return DisplayName;
        }
    }

    /// <summary>
    /// Plan view DWG import node for Relink DWG Dialog.
    /// </summary>
    public class DwgMatchItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string n = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        }

        public ElementId ViewId { get; set; }

        public string ViewName { get; set; }


        public Autodesk.Revit.DB.View RevitView { get; set; }


        /// <summary>
        /// Starts as an empty list so MatchedDwgsDisplay can read Count without a null check.
        /// </summary>
        public List<DwgFileItem> MatchedDwgs { get; set; } = new List<DwgFileItem>();

        /// <summary>
        /// Example: matches "A.dwg" and "B.dwg" give "A.dwg, B.dwg"; no matches give the fallback
        /// text. No change notification is raised when the list changes.
        /// </summary>
        public string MatchedDwgsDisplay
        {
            get
            {
                if (MatchedDwgs.Count == 0)
                {
                    return "No matching DWG";
                }

                return string.Join(", ", MatchedDwgs.Select(d => d.DisplayName));
            }
        }

        // Overall enabled flag.
        private bool isEnabled;

        public bool IsEnabled
        {
            get { return isEnabled; }
            set
            {
                // Assigning the current value returns early, so bound controls get no redundant
                // PropertyChanged.
                if (isEnabled == value)
                {
                    return;
                }

                isEnabled = value;
                OnPropertyChanged("IsEnabled");
            }
        }
    }

    /// <summary>
    /// Processing result options selection for DWG insert mode.
    /// </summary>
    public class DwgLinkResult
    {
        public ElementId ViewId { get; set; }

        public List<string> DwgPaths { get; set; }
    }
}
