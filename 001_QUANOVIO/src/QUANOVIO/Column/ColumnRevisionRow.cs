/*
 * Holds one row of data as plain properties over private fields, with no validation and no change
 * notification. Internal fields carry a match level, type and symbol ids, the symbol itself and a
 * lock flag.
 */
using Autodesk.Revit.DB;
using App.Geometry;

namespace QUANOVIO.Column
{
    public class ColumnRevisionRow
    {
        private bool isChecked;
        /// <summary>
        /// Applicable starts true; every other field starts at its default of false or null.
        /// </summary>
        private bool applicable = true;
        private string member, level;
        private string label;
        private string kind;
        private string detail;
        internal MatchLevel typeInfo;
        internal ElementId TypeId, SymbolId;
        internal bool IsLocked;
        internal FamilySymbol Symbol;

        /// <summary>
        /// Changing a value from code after binding raises no notification, so bound views show the
        /// old value until they refresh.
        /// </summary>
        public bool IsChecked {
            get => isChecked;
            set { isChecked = value; }
        }

        public bool Applicable {
            get => applicable;
            set { applicable = value; }
        }

        public string Member {
            get => member;
            set { member = value; }
        }

        public string Level {
            get => level;
            set { level = value; }
        }

        public string Label {
            get => label;
            set { label = value; }
        }

        public string Kind {
            get => kind;
            set { kind = value; }
        }

        public string Detail {
            get => detail;
            set { detail = value; }
        }
    }
}
