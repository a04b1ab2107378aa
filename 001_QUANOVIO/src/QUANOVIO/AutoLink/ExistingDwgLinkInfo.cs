using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using Autodesk.Revit.DB;
using QUANOVIO.Shared;

namespace QUANOVIO.AutoLink
{
    /// <summary>
    /// Existing DWG link/import information in Revit Project.
    /// </summary>
    public class ExistingDwgLinkInfo
    {

        public ElementId LinkTypeId { get; set; }


        public string FilePath { get; set; }


        public bool IsLink { get; set; }


        public ElementId OwnerViewId { get; set; }


        /// <summary>
        /// Recomputed on every read. "C:\P\A.dwg" gives "A", and a null FilePath gives null.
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
    /// Result model for DWG relink dialog UI. Maintains binding with File Tree ObservableCollection.
    /// </summary>
    public class DwgRelinkItem : INotifyPropertyChanged
    {
        // INotifyPropertyChanged implementation: Update UI on property change.
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string n = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        }

        // Target identification info.

        public ElementId LinkTypeId { get; set; }


        public string OriginalPath { get; set; }


        public string OriginalName { get; set; }


        public bool IsLink { get; set; }


        public ElementId OwnerViewId { get; set; }


        public string TypeLabel
        {
            // Uses the same label pair as CurrentDwgLinkItem.TypeLabel. Keep the two in step so a
            // row reads the same in both lists.
            get { return IsLink ? "DWGNN" : "ÉCÉďÉ|Å[Égç┌ĆŠFive DWGRHR"; }
        }

        // Candidate list (Existing file exists).

        public ObservableCollection<CandidateItem> Candidates { get; set; }


        public bool HasCandidates
        {
            // A null collection compares as false, so null and empty both read as no candidates.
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
                OnPropertyChanged("ConfidenceLabel");
                // Both display properties derive from the selection and have no setters, so they
                // must be raised here or bindings keep the old text and colour.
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
                        return Lang.T("üíŰ", "Fuzzy") + ((int)Math.Round(selectedCandidate.Score * 100)).ToString() + "%";
                }
            }
        }


        public string ConfidenceColor
        {
            get
            {
                if (selectedCandidate == null)
                {
                    return "#80868F";
                }

                switch (selectedCandidate.Kind)
                {
                    // Exact and Partial use fixed colours whatever the score.
                    case MatchKind.Exact:
                        return "#1FA37A";
                    case MatchKind.Partial:
                        return "#C77D00";
                    // A score of 0.8 or more shares the Exact colour, 0.5 up to 0.8 the Partial
                    // colour, and anything lower gets its own.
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
    public class DwgRelinkResult
    {
        /// <summary>Link Type ID / Import Instance ID.</summary>
        public ElementId LinkTypeId { get; set; }
        /// <summary>New file path after relink.</summary>
        public string NewFilePath { get; set; }
        /// <summary>Target file type (Link / Import).</summary>
        public bool IsLink { get; set; }
        /// <summary>Owner View ID.</summary>
        public ElementId OwnerViewId { get; set; }
    }
}
