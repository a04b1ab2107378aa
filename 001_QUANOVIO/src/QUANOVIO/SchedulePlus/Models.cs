using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.Shared;

namespace QUANOVIO.SchedulePlus
{
    // ── Category selector item ────────────────────────────────────
    public class CategoryItem : INotifyPropertyChanged
    {
        // Category names grouped as view-bound annotation categories.
        public static readonly HashSet<string> AnnotationNames =
            new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        // Category names grouped as model categories without geometry.
        public static readonly HashSet<string> NoGeometryNames =
            new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Name lookups in both sets ignore case.
        /// </summary>
        private bool _isSelected;

        public string Name { get; set; }

        // True when this category is listed in one of the name sets above.
        public bool IsAnnotation => Name != null && AnnotationNames.Contains(Name);
        /// <summary>
        /// Annotation wins: a name listed in both sets counts only as annotation and never as
        /// no-geometry.
        /// </summary>
        public bool IsNoGeometry => !IsAnnotation && Name != null
                                    && NoGeometryNames.Contains(Name);

        // Sort normal first, then the note groups, so they sort nicely under the group header.
        public int GroupOrder => IsAnnotation ? 1 : (IsNoGeometry ? 2 : 0);
        /// <summary>
        /// Follows the same precedence as GroupOrder: order 0 is normal, 1 is annotation, 2 is
        /// no-geometry.
        /// </summary>
        public string Group   =>
            !IsAnnotation ? (IsNoGeometry ? Lang.T("Scheduled as instances", "ชนิดซ้ำไม่มี family")
                                          : Lang.T("Normal categories", "หมวดทั่วไป")) :
            Lang.T("Not scheduled normally", "ตัว view ไม่มี instance");

        public bool IsSelected
        {
            get => _isSelected;
            // Notifies only on a real change, so setting the same value twice raises nothing.
            set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(); } }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    // ── Available fields: every Revit-schedulable parameter of the selection, with its source ──
    public class ParameterItem : INotifyPropertyChanged
    {
        // Glyphs are just a label; colour is the signal (green = User, grey = Built-in / unknown).
        private static System.Windows.Media.Brush FrozenBrush(System.Windows.Media.Color c)
        { var b = new System.Windows.Media.SolidColorBrush(c); b.Freeze(); return b; }
        /// <summary>
        /// Frozen brushes are immutable and can be shared by every row and across threads.
        /// </summary>
        private static readonly System.Windows.Media.Brush _brushUser =
            FrozenBrush(System.Windows.Media.Color.FromRgb(0x43, 0xA0, 0x47));   // green
        private static readonly System.Windows.Media.Brush _brushOther =
            FrozenBrush(System.Windows.Media.Color.FromRgb(0x90, 0xA4, 0xAE));   // grey

        private bool _isSelected;
        private ParamKind _kind;
        /// <summary>
        /// Never null: the Format setter replaces null with a new FieldFormat, so FormatBadge can
        /// read it without a check.
        /// </summary>
        private FieldFormat _format = new FieldFormat();

        public string Name { get; set; }                                 // base field name, no badge
        public ParamKind Kind
        {
            get
            {
                // An explicitly set kind wins. Setting Unknown restores derivation. The derived
                // kind is not cached and is recomputed on every read; a throwing lookup leaves it
                // Unknown.
                if (_kind != ParamKind.Unknown) return _kind;
                // Derive from the key suffix first; fall back to the schedulable-field
                // lookup only for keys that carry no suffix.
                var k = ParamKey.KindOfKey(Name);
                if (k == ParamKind.Unknown)
                { try { k = SchedulableFieldService.KindOf(Name); } catch { } }
                return k;
            }
            set => _kind = value;
        }

        /// <summary>Name shown in the builder lists / chips — the bare name plus the
        /// parameter-group qualifier for a user field whose group was resolved, e.g.
        /// "Speed — Dimensions". No group shows just the bare name.</summary>
        public string Display
        {
            get
            {
                // For example, "Speed (User:g1)" shows as "Speed — Dimensions" when TagLabels maps
                // g1 to Dimensions, and as "Speed — g1" otherwise.
                var tag = ParamKey.TagOfKey(Name);
                if (tag != null)
                {
                    // "Name — <label>" — <label> is the group's display name; an
                    // unknown id falls back to the raw id.
                    string label;
                    return ParamKey.Bare(Name) + " — "
                        + (ParamKey.TagLabels.TryGetValue(tag, out label) ? label : tag);
                }
                return ParamKey.Bare(Name);
            }
        }

        /// <summary>The spelled-out source badge used by the tooltips.</summary>
        public string Tip
        {
            get
            {
                switch (Kind)
                {
                    case ParamKind.BuiltIn: return Display + Lang.T(" — Built-in parameter", " — Built-in parameter");
                    case ParamKind.User:    return Display + Lang.T(" — Project parameter", " — Project parameter");
                    default:                return Display;
                }
            }
        }

        /// <summary>
        /// Empty for Unknown, in step with KindVisibility collapsing the badge.
        /// </summary>
        public string KindBadge => Kind == ParamKind.BuiltIn ? Lang.T("B", "B")
                                 : Kind == ParamKind.User    ? Lang.T("P", "P") : string.Empty;

        /// <summary>Badge visible only when the source is known.</summary>
        public System.Windows.Visibility KindVisibility =>
            Kind == ParamKind.Unknown ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

        /// <summary>
        /// Built-in and Unknown share the grey brush; only User is green.
        /// </summary>
        public System.Windows.Media.Brush KindBrush =>
            Kind == ParamKind.User ? _brushUser : _brushOther;

        public bool IsSelected
        {
            get => _isSelected;
            set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(); } }
        }

        // Per-field formatting (append/prepend, things-to-remove, case).
        public FieldFormat Format
        {
            get => _format;
            set
            {
                _format = value ?? new FieldFormat();
                NotifyFormatChanged();
            }
        }

        /// <summary>The badge of this row's field format.</summary>
        public string FormatBadge => _format.Badge;

        /// <summary>Re-raise the format-derived badge + active flag after a format edit.</summary>
        public void NotifyFormatChanged()
        {
            OnPropertyChanged(nameof(FormatBadge));
            // Raised by a literal name, so renaming that property means updating this string too.
            OnPropertyChanged("IsFormatActive");
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    // ── Internal identifier ↔ user-facing labels ────────────────────

    /// <summary>
    /// A parameter's identity INSIDE the add-in: the bare name plus a source-kind suffix
    /// (" (Built-in)" / " (User)"), or for a grouped user field a " (User:<group>)" qualifier.
    /// Keys are built here and nowhere else, so no path hand-rolls its own suffix.
    /// </summary>
    public static partial class ParamKey
    {
        /// <summary>
        /// These suffixes are part of stored keys; changing them stops existing keys from parsing.
        /// </summary>
        public const string BuiltInSuffix = " (Built-in)";
        public const string UserSuffix    = " (User)";

        /// <summary>The qualifier placed between the bare name and the closing ")"
        /// of a grouped user field's key.</summary>
        public const string UserTagPrefix = " (User:";

        /// <summary>Tag heads: "s" + GUID for a shared parameter, "g" + group TypeId otherwise.</summary>
        public const string SharedGroupTag = "s";
        public const string GroupTag = "g";

        /// <summary>Key of a user field qualified with its group tag; without a tag, or for a
        /// non-user kind, the plain suffixed key.</summary>
        public static string Make(string name, ParamKind kind, string tag)
            => !string.IsNullOrEmpty(tag) && kind == ParamKind.User && !string.IsNullOrEmpty(name)
                ? name + UserTagPrefix + tag + ")"
                : Make(name, kind);

        /// <summary>
        /// The group qualifier of a " (User:<tag>)" key, or NULL when the key carries none.
        /// </summary>
        public static string TagOfKey(string key)
        {
            // For "Speed (User:g1)", the prefix is found at index 5 and the tag starts at 12, with
            // length 15 - 5 - 7 - 1 = 2, giving "g1". "Speed (User:)" yields null.
            if (string.IsNullOrEmpty(key) || !key.EndsWith(")", StringComparison.Ordinal)) return null;
            // The last occurrence is used, so a name that itself contains " (User:" still splits
            // at the final qualifier.
            int at = key.LastIndexOf(UserTagPrefix, StringComparison.Ordinal);
            if (at < 0) return null;                       // no group qualifier
            string tag = key.Substring(at + UserTagPrefix.Length,
                                       key.Length - at - UserTagPrefix.Length - 1);  // strip trailing ")"
            return tag.Length == 0 ? null : tag;
        }

        /// <summary>
        /// The group identity of a live parameter: the shared-parameter GUID for a shared
        /// parameter, otherwise the group TypeId. Returns null when the parameter or its
        /// definition is missing. Never throws.
        /// </summary>
        public static string TagOf(Autodesk.Revit.DB.Parameter p)
        {
            try
            {
                if (p == null) return null;
                // Shared parameters are tagged by their 32-hex-digit GUID regardless of group. Two
                // non-shared parameters with no group get the same bare GroupTag.
                if (p.IsShared)
                    return ParamKey.SharedGroupTag + p.GUID.ToString("N");
                var def = p.Definition;
                if (def == null) return null;
                var tid = def.GetGroupTypeId();
                return ParamKey.GroupTag + (tid == null || tid.Empty() ? "" : tid.TypeId);
            }
            catch { return null; }
        }

        /// <summary>
        /// The label of the group a parameter lives in (e.g. "Dimensions"); the raw TypeId
        /// when no label is found, and "(Blank)" when the group cannot be resolved. Never throws.
        /// </summary>
        public static string GroupLabel(Autodesk.Revit.DB.Parameter p)
        {
            try
            {
                var def = p?.Definition;
                if (def == null) return "(Blank)";
                var tid = def.GetGroupTypeId();
                if (tid == null || tid.Empty()) return "(Blank)";
                var lbl = Autodesk.Revit.DB.LabelUtils.GetLabelForGroup(tid);
                return string.IsNullOrEmpty(lbl) ? tid.TypeId : lbl;
            }
            catch { return "(Blank)"; }
        }

        /// <summary>
        /// True when the live parameter fits the key: same source kind, and for a
        /// group-qualified key the same group identity. A key without a kind matches anything.
        /// </summary>
        public static bool Matches(Autodesk.Revit.DB.Parameter p, string key)
        {
            // Unkeyed keys match without inspecting p, even when p is null.
            var kind = ParamKey.KindOfKey(key);                  // builtin / user, from the suffix
            if (kind == ParamKind.Unknown)
                return true;                // sentinel key — no parameter to verify

            // A null or unreadable parameter classifies as Unknown and so never matches a keyed
            // key.
            if (KindOf(p) != kind) return false;

            var tag = TagOfKey(key);
            // Compared ordinally. A TagOf failure returns null, which never equals a non-null tag.
            return tag == null || string.Equals(TagOf(p), tag, StringComparison.Ordinal);
        }

        /// <summary>
        /// Key for a parameter name: " (Built-in)" or " (User)" appended by kind.
        /// Sentinels (unknown kind) stay bare.
        /// </summary>
        public static string Make(string name, ParamKind kind)
        {
            // Null or empty names come back unchanged and without a suffix.
            if (string.IsNullOrEmpty(name)) return name;
            switch (kind)
            {
                case ParamKind.BuiltIn: return name + BuiltInSuffix;
                case ParamKind.User:    return name + UserSuffix;
                default:                return name;      // sentinels stay BARE
            }
        }

        /// <summary>
        /// The source a key declares, recovered from its own suffix. Unknown for a key that
        /// somehow stayed bare.
        /// </summary>
        public static ParamKind KindOfKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return ParamKind.Unknown;
            if (key.EndsWith(BuiltInSuffix, StringComparison.Ordinal)) return ParamKind.BuiltIn;
            if (key.EndsWith(UserSuffix, StringComparison.Ordinal))    return ParamKind.User;
            // A "(User:<tag>)" group-qualified key is a user parameter too.
            if (TagOfKey(key) != null)    return ParamKind.User;
            return ParamKind.Unknown;                     // sentinel / legacy unsuffixed key
        }

        /// <summary>
        /// Source of a schedule field's parameter id: non-negative ids are user parameters,
        /// negative ids are built-in.
        /// </summary>
        public static ParamKind KindOfParamId(long paramId)
        {
            // Zero counts as a user id; only strictly negative ids are built-in.
            if (paramId >= 0) return ParamKind.User;            // project / shared
            return ParamKind.BuiltIn;                           // negative: built-in
        }
        public static string Bare(string key)
        {
            // Inverse of Make: "Speed (Built-in)", "Speed (User)" and "Speed (User:g1)" all give
            // "Speed".
            if (string.IsNullOrEmpty(key)) return key;
            if (key.EndsWith(BuiltInSuffix, StringComparison.Ordinal))
                return key.Substring(0, key.Length - BuiltInSuffix.Length);
            if (key.EndsWith(UserSuffix, StringComparison.Ordinal))
                return key.Substring(0, key.Length - UserSuffix.Length);
            // Strip the group qualifier too.
            if (TagOfKey(key) != null)
                return key.Substring(0, key.LastIndexOf(UserTagPrefix, StringComparison.Ordinal));
            return key;
        }

        /// <summary>True for a key carrying either explicit marker (a variant cue).</summary>
        public static bool IsKeyed(string key) => KindOfKey(key) != ParamKind.Unknown;

        /// <summary>
        /// The user-facing name for a keyed identity.
        /// </summary>
        public static string Display(string key)
        {
            // Unlike ParameterItem.Display, an empty group label here also falls back to the raw
            // tag. A plain user key reads "Speed (Project/Shared)" in the first language.
            var kind = KindOfKey(key);
            switch (kind)
            {
                case ParamKind.BuiltIn: return Bare(key) + Lang.T(" (Built-in)", " (Built-in)");
                case ParamKind.User:
                {
                    var tag = TagOfKey(key);
                    if (tag != null)
                    {
                        // "Name (User: <group-label>)" — an id outside the label map falls
                        // back to the raw id.
                        string grp;
                        return Bare(key) + " (User: "
                            + (TagLabels.TryGetValue(tag, out grp) && !string.IsNullOrEmpty(grp) ? grp : tag) + ")";
                    }
                    return Bare(key) + Lang.T(" (Project/Shared)", " (User)");
                }
                default: return key;   // sentinels carry no suffix
            }
        }

        /// <summary>
        /// Classify a live parameter's source from its own API surface — the single axis
        /// KindOfKey reads back out of the suffix, now read off the element itself.
        /// </summary>
        public static ParamKind KindOf(Autodesk.Revit.DB.Parameter p)
        {
            if (p == null) return ParamKind.Unknown;
            try
            {
                // Shared parameters and non-internal definitions count as User. Only an internal
                // definition with a valid BuiltInParameter counts as BuiltIn.
                if (p.IsShared) return ParamKind.User;
                var def = p.Definition as Autodesk.Revit.DB.InternalDefinition;
                if (def == null) return ParamKind.User;
                return def.BuiltInParameter == Autodesk.Revit.DB.BuiltInParameter.INVALID
                    ? ParamKind.User : ParamKind.BuiltIn;
            }
            catch { return ParamKind.Unknown; }
        }

        /// <summary>
        /// The parameter a key addresses on an element. A key without a kind is looked up by
        /// its raw name; otherwise the bare name is matched (case-insensitive) and the
        /// parameter must pass Matches.
        /// </summary>
        public static Autodesk.Revit.DB.Parameter Find(Autodesk.Revit.DB.Element el, string key)
        {
            if (el == null || string.IsNullOrEmpty(key)) return null;
            // Unkeyed keys use Revit's own name lookup. Keyed keys scan every parameter, so
            // parameters with the same name but a different source or group are told apart.
            if (KindOfKey(key) == ParamKind.Unknown)
            {
                try { return el.LookupParameter(key); }
                catch { return null; }
            }

            string bare = Bare(key);
            try
            {
                foreach (Autodesk.Revit.DB.Parameter p in el.Parameters)
                {
                    string name = null;
                    // A parameter whose name cannot be read is skipped. A failure while
                    // enumerating returns null.
                    try { name = p?.Definition?.Name; } catch { }
                    if (!string.IsNullOrEmpty(name)
                        && string.Equals(name, bare, StringComparison.OrdinalIgnoreCase)
                        && Matches(p, key))
                        return p;
                }
            }
            catch { }
            // Null when nothing passes. The first parameter that passes is returned.
            return null;
        }

        /// <summary>Display labels for group tags.</summary>
        public static readonly System.Collections.Generic.Dictionary<string, string> TagLabels =
            new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);
    }

    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    [Autodesk.Revit.Attributes.Regeneration(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
    public class SchedulePlusCommand : IExternalCommand
    {
        /// <summary>
        /// Only one window at a time. It is cleared on Closed so the next run builds a fresh one.
        /// </summary>
        private static SchedulePlusWindow _openWindow;

        public Autodesk.Revit.UI.Result Execute(
            Autodesk.Revit.UI.ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            try
            {
                if (!QUANOVIO.License.LicenseGuard.VerifyPaid())
                    return Autodesk.Revit.UI.Result.Cancelled;   // commercial gate (paying customers only)

                var uiApp = commandData.Application;

                // Reuse the open window unless its document binding went stale.
                if (_openWindow != null && _openWindow.IsLoaded
                    && !QUANOVIO.Shared.DocBinding.ReleaseIfStale(_openWindow))
                {
                    QUANOVIO.Shared.WindowHelper.Restore(_openWindow);
                    return Autodesk.Revit.UI.Result.Succeeded;
                }

                // The modeless window cannot call the Revit API directly, so apply and select each
                // get their own external event and handler.
                var handler     = new ApplyToRevitHandler();
                ExternalEvent applyEv = SafeEvent.Create(handler);
                // Second event — selecting the source element in Revit.
                var selHandler     = new SelectInRevitHandler();
                ExternalEvent selectEv = SafeEvent.Create(selHandler);

                _openWindow = new SchedulePlusWindow(uiApp, handler, applyEv,
                    selHandler, selectEv);
                _openWindow.Closed += delegate { _openWindow = null; };
                // Show rather than ShowDialog, so the command returns while the window stays open.
                _openWindow.Show();

                return Autodesk.Revit.UI.Result.Succeeded;
            }
            catch (System.Exception ex)
            {
                // On Failed, Revit shows this message to the user.
                message = Lang.T("Schedule+ failed: ", "Schedule+ failed: ") + ex.Message;
                return Autodesk.Revit.UI.Result.Failed;
            }
        }
    }
}
