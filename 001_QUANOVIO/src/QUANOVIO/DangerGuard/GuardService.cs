/*
 * Stops pinned grids, levels and Revit links from being deleted or unpinned by posting
 * error-severity failures from a dynamic model updater. Install creates the two failure
 * definitions, registers the updater with triggers for those categories and calls SeedPinStates
 * when a document opens or a view activates. On each run the updater compares the pin state it
 * last recorded for each element with the element's current state. The on/off switch is read once
 * from the current user's registry and then cached, and open Bypass scopes suppress all checks.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Microsoft.Win32;
using QUANOVIO.IssueRecord.Utils;
using QUANOVIO.Shared;

namespace QUANOVIO.DangerGuard
{
    public static partial class GuardService
    {
        static readonly HashSet<string> _deletionAlerted = new();
        /// <summary>
        /// Last known Pinned flag per element, keyed by Key(). A true entry here is what makes a
        /// later deletion or unpin count as a violation.
        /// </summary>
        static readonly Dictionary<string, bool> _pinState = new();
        const string RegPath = "Software\\QUANOVIO";
        const string RegValue = "DangerGuard";
        /// <summary>
        /// Count of open BypassScope objects, so scopes can nest; the updater does nothing while it
        /// is above zero.
        /// </summary>
        static int _bypass;
        /// <summary>
        /// Null means the registry has not been read yet; Reset puts it back to null so the next
        /// read of Enabled goes to the registry again.
        /// </summary>
        static bool? _enabled;
        static FailureDefinitionId _deleteFailureId;
        static FailureDefinitionId _changeFailureId;
        static GuardUpdater _updater;

        public static bool Enabled
        {
            get
            {
                if (_enabled.HasValue) return _enabled.Value;
                try
                {
                    using var rk = Registry.CurrentUser.OpenSubKey(RegPath);
                    var v = rk?.GetValue(RegValue);
                    // A missing key, a missing value or a non-integer value counts as enabled; an
                    // integer counts as enabled only when it is 1, so 0 or 2 disable. A failed
                    // read also enables.
                    _enabled = v is not int i || i == 1;
                }
                catch { _enabled = true; }
                return _enabled.Value;
            }
        }

        public static void SetEnabled(bool on)
        {
            try
            {
                using var rk = Registry.CurrentUser.CreateSubKey(RegPath);
                rk?.SetValue(RegValue, on ? 1 : 0);
            }
            catch { }

            // The cache changes even when the registry write failed, so the setting still holds
            // for this session.
            _enabled = on;
            // Turning on clears recorded pin states so that states left over from before the guard
            // was switched off are not compared against.
            if (on)
            {
                _deletionAlerted.Clear();
                _pinState.Clear();
            }
        }

        public static void Reset()
        {
            try
            {
                using var rk = Registry.CurrentUser.OpenSubKey(RegPath, true);
                // Passing false means a missing value is not an error. With the value gone,
                // Enabled falls back to true.
                rk?.DeleteValue(RegValue, false);
            }
            catch { }

            _enabled = null;
        }

        /// <summary>
        /// Intended for a using block; each scope raises the bypass count until it is disposed.
        /// </summary>
        public static IDisposable Bypass() => new BypassScope();

        sealed class BypassScope : IDisposable
        {
            bool _done;
            public BypassScope() { _bypass++; }
            public void Dispose()
            {
                // Dispose is idempotent, so disposing twice does not lower the count twice.
                if (_done) return;
                _done = true;
                _bypass--;
            }
        }

        public static void Install(UIControlledApplication app)
        {
            try
            {
                _deleteFailureId = new FailureDefinitionId(new Guid(Resources.Strings.Guid_DeleteFail()));
                _changeFailureId = new FailureDefinitionId(new Guid(Resources.Strings.Guid_ChangeFail()));
                // Revit only accepts new failure definitions while the application is starting up,
                // so Install has to run from startup.
                FailureDefinition.CreateFailureDefinition(_deleteFailureId, FailureSeverity.Error, Lang.T(Resources.Strings.Msg_DeleteFail(), Resources.Strings.Msg_DeleteFail_Neg()));
                FailureDefinition.CreateFailureDefinition(_changeFailureId, FailureSeverity.Error, Lang.T(Resources.Strings.Msg_ChangeFail(), Resources.Strings.Msg_ChangeFail_Neg()));

                _updater = new GuardUpdater(app.ActiveAddInId);
                // True registers the updater as optional, so documents it touched do not warn when
                // it is absent.
                UpdaterRegistry.RegisterUpdater(_updater, true);

                var filter = new LogicalOrFilter(new List<ElementFilter>
                {
                    new ElementCategoryFilter(BuiltInCategory.OST_Grids),
                    new ElementCategoryFilter(BuiltInCategory.OST_Levels),
                    new ElementCategoryFilter(BuiltInCategory.OST_RvtLinks)
                });
                // Each trigger has its own try, so one failing does not stop the others from being
                // added.
                try { UpdaterRegistry.AddTrigger(_updater.GetUpdaterId(), filter, Element.GetChangeTypeElementDeletion()); } catch { }
                try { UpdaterRegistry.AddTrigger(_updater.GetUpdaterId(), filter, Element.GetChangeTypeAny()); } catch { }
                try { UpdaterRegistry.AddTrigger(_updater.GetUpdaterId(), filter, Element.GetChangeTypeElementAddition()); } catch { }

                app.ControlledApplication.DocumentOpened += (s, e) =>
                {
                    try { SeedPinStates(e.Document); } catch { }
                };
                app.ViewActivated += (s, e) =>
                {
                    try { SeedPinStates(e.Document); } catch { }
                };
            }
            catch { }
        }

        /// <summary>
        /// Does nothing if Install never created the updater.
        /// </summary>
        public static void Uninstall()
        {
            try { if (_updater != null) UpdaterRegistry.UnregisterUpdater(_updater.GetUpdaterId()); } catch { }
        }

        /// <summary>Unique per document + element id key for the pin-state map.</summary>
        static string Key(Document d, ElementId e) => d.GetHashCode() + Resources.Strings.KeySeparator() + ElementIdHelper.GetValue(e);

        /// <summary>True if the document is the one the user is currently editing,
        /// or if no active document can be determined.</summary>
        static bool IsActiveDoc(Document d)
        {
            try
            {
                var ui = App.UIApp?.ActiveUIDocument?.Document;
                return ui == null || ui.Equals(d);
            }
            catch { return true; }
        }

    sealed class GuardUpdater : IUpdater
    {
            readonly UpdaterId _id;
            public GuardUpdater(AddInId addinId) => _id = new UpdaterId(addinId, new Guid(Resources.Strings.Guid_GuardUpdater()));

            public void Execute(UpdaterData data)
            {
                // Checks are skipped while disabled, bypassed, or while the ExportQuiet or
                // OpenQuiet flags are active.
                if (!Enabled || _bypass > 0 || ExportQuiet.Active) return;
                if (OpenQuiet.Active) return;
                var doc = data.GetDocument();
                // Only the document being edited is checked; changes arriving in other open
                // documents pass unchecked.
                if (doc == null || !IsActiveDoc(doc)) return;

            try { SeedPinStates(doc); } catch { }

                var deleted = data.GetDeletedElementIds();
                if (deleted != null && deleted.Count > 0)
                {
                    bool pinnedDelete = false;
                    // Only a deleted id recorded as pinned counts. The deletion failure is then
                    // posted on its own, and the unpin check is skipped for that transaction.
                    foreach (var id in deleted)
                        if (_pinState.TryGetValue(Key(doc, id), out var wasPinned) && wasPinned) { pinnedDelete = true; break; }
                    if (pinnedDelete)
                    {
                        doc.PostFailure(new FailureMessage(_deleteFailureId));
                        return;
                    }
                }

                // Example: an element recorded true that is now unpinned goes into changed, and
                // its true record is left as is. Every other case, including pinning a previously
                // unpinned element, overwrites the record with the current state.
                var changed = new List<ElementId>();
                foreach (var id in data.GetModifiedElementIds())
                {
                    var el = doc.GetElement(id);
                    if (el == null) continue;
                    var key = Key(doc, id);
                    if (_pinState.TryGetValue(key, out var wasPinned) && wasPinned && !el.Pinned)
                        changed.Add(id);
                    else
                        _pinState[key] = el.Pinned;
                }
                // New elements are recorded so that unpinning them later can be detected.
                foreach (var id in data.GetAddedElementIds())
                {
                    var el = doc.GetElement(id);
                    if (el == null) continue;
                    _pinState[Key(doc, id)] = el.Pinned;
                }

                if (changed.Count > 0)
                {
                    // Listing the unpinned elements as failing elements ties the error to them.
                    doc.PostFailure(new FailureMessage(_changeFailureId).SetFailingElements(changed));
                }
            }

            public UpdaterId GetUpdaterId() => _id;
            public ChangePriority GetChangePriority() => ChangePriority.Views;
            public string GetUpdaterName() => Resources.Strings.Updater_Name();
            public string GetAdditionalInformation() => Resources.Strings.Updater_Desc();
        }
    }
}
