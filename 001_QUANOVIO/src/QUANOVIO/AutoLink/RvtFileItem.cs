using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using QUANOVIO.Shared;

namespace QUANOVIO.AutoLink
{
    /// <summary>
    /// Shared folder content list represents RVT file.
    /// </summary>
    public class RvtFileItem
    {
        public string FullPath { get; set; }
        public string DisplayName { get; set; }
        /// <summary>Folder label (Folder A).</summary>
        public string FolderLabel { get; set; }

        /// <summary>
        /// DisplayName is taken once here, so setting FullPath later leaves the old name. For
        /// example, "C:\P\A.rvt" gives "A.rvt".
        /// </summary>
        public RvtFileItem(string p)
        {
            FullPath = p;
            DisplayName = Path.GetFileName(p);
        }


        /// <summary>
        /// Lists without an item template show the file name.
        /// </summary>
        public override string ToString()
        {
            return DisplayName;
        }
    }

    /// <summary>
    /// Existing link information in Revit Project.
    /// </summary>
    public class ExistingLinkInfo
    {

        public ElementId LinkTypeId { get; set; }


        public string FilePath { get; set; }


        /// <summary>
        /// Recomputed on every read. "C:\P\A.rvt" gives "A", and a null FilePath gives null.
        /// </summary>
        public string FileName
        {
            get
            {
                // File name excludes extension. For display.
                return Path.GetFileNameWithoutExtension(FilePath);
            }
        }

    }

    /// <summary>
    /// A candidate file for relink. Scored by name matching and date.
    /// </summary>
    public class CandidateItem
    {

        public string FullPath { get; set; }


        public string DisplayName { get; set; }


        public string NameWithoutExt { get; set; }

        /// <summary>
        /// Defaults to Fuzzy, so an item whose Kind is never set gets the score-based label and
        /// colour.
        /// </summary>
        public MatchKind Kind { get; set; } = MatchKind.Fuzzy;

        /// <summary>Longest Common Subsequence length. Used for Partial sorting.</summary>
        public int LcsLength { get; set; }

        /// <summary>Similarity score 01. Used for sorting.</summary>
        public double Score { get; set; }


        /// <summary>
        /// Null means not read yet. Once filled, the value is never refreshed, even if the file
        /// changes.
        /// </summary>
        private string modifiedText;

        public override string ToString()
        {
            return DisplayName;
        }

        /// <summary>
        /// Last modified date and time of the file. Format: yyyy/MM/dd HH:mm.
        /// </summary>
        public string ModifiedText
        {
            get
            {
                // Only read when needed.
                if (modifiedText == null)
                {
                    try
                    {
                        // File.Exists is false for null or invalid paths, so those show the dash.
                        // The "/" and ":" in the format take the current culture's separators. The
                        // catch covers errors after the existence check, such as access denied.
                        modifiedText = File.Exists(FullPath) ? File.GetLastWriteTime(FullPath).ToString("yyyy/MM/dd HH:mm") : "—";
                    }
                    catch
                    {
                        modifiedText = "—";
                    }
                }

                return modifiedText;
            }
        }
    }

    /// <summary>
    /// Result model for relink dialog UI. Maintains binding with File Tree ObservableCollection.
    /// </summary>
    public class RelinkItem : INotifyPropertyChanged
    {
        // INotifyPropertyChanged implementation: Update UI on property change.
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Callers pass names explicitly, so renaming a property needs its string updated too.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string n = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        }

        // Target identification info.

        public ElementId LinkTypeId { get; set; }


        public string OriginalPath { get; set; }


        public string OriginalName { get; set; }


        public System.Collections.ObjectModel.ObservableCollection<CandidateItem> Candidates { get; set; }


        /// <summary>
        /// A null collection compares as false, so null and empty both read as no candidates.
        /// </summary>
        public bool HasCandidates
        {
            get { return Candidates?.Count > 0; }
        }

        // Selected candidate. Synced with RadioButton grouping.
        private CandidateItem selectedCandidate;

        public CandidateItem SelectedCandidate
        {
            get { return selectedCandidate; }
            set
            {
                // This is reference equality. Re-selecting the same item raises nothing and does
                // not re-enable the row.
                if (selectedCandidate == value)
                {
                    return;
                }

                selectedCandidate = value;
                OnPropertyChanged("SelectedCandidate");
                // Both display properties derive from the selection and have no setters, so they
                // must be raised here or bindings keep the old text and colour.
                OnPropertyChanged("ConfidenceLabel");
                OnPropertyChanged("ConfidenceColor");
                // Uncheck RadioButton / CheckBox auto recovers CheckBox state.
                if (value != null)
                {
                    // Selecting a candidate turns the row on. Clearing the selection to null
                    // leaves IsEnabled as it was.
                    IsEnabled = true;
                }
            }
        }

        // Overall enabled flag. Checked by relink loop.
        private bool isEnabled;

        public bool IsEnabled
        {
            get { return isEnabled; }
            set
            {
                if (isEnabled == value)
                {
                    return;
                }

                isEnabled = value;
                OnPropertyChanged("IsEnabled");
            }
        }

        // UI display helpers.

        public string ConfidenceLabel
        {
            get
            {
                if (selectedCandidate == null)
                {
                    return Lang.T("ãé", "None");
                }

                switch (selectedCandidate.Kind)
                {
                    case MatchKind.Exact:
                        return Lang.T("ãŠüíł", "Exact");
                    case MatchKind.Partial:
                        return Lang.T("üíŻ", "Partial");
                    default:
                        // A score of 0.456 shows 46%. Math.Round rounds halves to even, so 0.125
                        // shows 12%.
                        return Lang.T("üíŰ", "Fuzzy") + ((int)System.Math.Round(selectedCandidate.Score * 100)).ToString() + "%";
                }
            }
        }


        public string ConfidenceColor
        {
            get
            {
                if (selectedCandidate == null)
                {
                    // No selection has its own colour, distinct from the three match colours.
                    return "#80868F";
                }

                switch (selectedCandidate.Kind)
                {
                    // Exact and Partial use fixed colours whatever the score.
                    case MatchKind.Exact:
                        return "#1FA37A";
                    case MatchKind.Partial:
                        return "#C77D00";
                    // A score of 0.8 or more shares the Exact colour, and 0.5 up to 0.8 shares the
                    // Partial colour.
                    default:
                        // Fallback: score-based when no Kind is assigned.
                        if (selectedCandidate.Score >= 0.8)
                        {
                            return "#1FA37A";
                        }
                        else if (selectedCandidate.Score >= 0.5)
                        {
                            return "#C77D00";
                        }
                        else
                        {
                            return "#D9342B";
                        }
                }
            }
        }
    }

    /// <summary>
    /// Processing result set.
    /// </summary>
    public class RelinkResult
    {
        /// <summary>Link Type ID.</summary>
        public ElementId LinkTypeId { get; set; }
        /// <summary>New file path after relink.</summary>
        public string NewFilePath { get; set; }
    }
}
