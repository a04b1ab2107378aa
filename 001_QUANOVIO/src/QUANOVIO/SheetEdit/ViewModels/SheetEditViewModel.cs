/*
 * Holds the sheet grid as a DataTable and keeps a per-row snapshot of the values it was built
 * with, so that user edits can later be turned into SheetChangeItem requests. Worker code hands
 * results in through the Dispatch helpers and SetStatus, which run synchronously on the dispatcher
 * captured at construction. Each of those calls clears IsBusy, and the parameter and titleblock
 * helpers then raise their Loaded event. RefreshData rebuilds the table and snapshot together from
 * SheetRowInfo rows. CollectChanges compares the current cells with that snapshot, and GetSheetIds
 * turns rows back into ElementIds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Data;
using System.Linq;
using Autodesk.Revit.DB;
using QUANOVIO.Shared;
using QUANOVIO.SheetEdit.Handlers;

namespace QUANOVIO.SheetEdit.ViewModels
{
    /// <summary>
    /// ViewModel for Sheet Edit — DataTable-based.
    /// Dispatch helpers marshal updates to the WPF thread.
    /// </summary>
    public class SheetEditViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Captured from the constructing thread, so the view model must be created on the WPF UI
        /// thread; otherwise every Dispatch helper would marshal to the wrong thread.
        /// </summary>
        private readonly System.Windows.Threading.Dispatcher _uiDispatcher;
        /// <summary>
        /// Replaced wholesale by RefreshData and never rebuilt in place, except when
        /// RemoveParameterColumn drops a column.
        /// </summary>
        private DataTable _sheetTable;
        private Action _availableParametersLoaded;
        private Action _titleblockTypesLoaded;
        public SheetEditViewModel()
        {
            _uiDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        }

        #region Properties

        public DataTable SheetTable
        {
            get => _sheetTable;
            // Raises the change with a name from the resource table rather than via
            // CallerMemberName, so bindings are only notified if that name matches the bound
            // property.
            set { _sheetTable = value; OnPropertyChanged(Resources.Strings.bAn()); }
        }

        /// <summary>Active parameter names currently loaded into the DataTable.</summary>
        public List<string> ActiveParameterNames { get; } = new List<string>();

        /// <summary>Read-only parameters (cannot write but can display).</summary>
        public HashSet<string> ReadOnlyParameterNames { get; } = new HashSet<string>();

        /// <summary>All unique user parameter names available across loaded sheets.</summary>
        private List<string> _availableParameters = new List<string>();
        public List<string> AvailableParameters
        {
            get => _availableParameters;
            private set => _availableParameters = value;
        }

        /// <summary>All titleblock types available in the project.</summary>
        private List<TitleblockTypeInfo> _titleblockTypes = new List<TitleblockTypeInfo>();
        public List<TitleblockTypeInfo> TitleblockTypes
        {
            get => _titleblockTypes;
            private set => _titleblockTypes = value;
        }

        /// <summary>Fired when parameter discovery completes.</summary>
        public event Action AvailableParametersLoaded
        {
            add
            {
                // Lock-free subscribe: read the current delegate, build the combined one, and
                // publish it only if no other thread replaced the field in between; otherwise
                // retry with the fresh value.
                Action current, next;
                do
                {
                    current = _availableParametersLoaded;
                    next = (Action)Delegate.Combine(current, value);
                }
                while (System.Threading.Interlocked.CompareExchange(
                    ref _availableParametersLoaded, next, current) != current);
            }
            remove
            {
                // Same compare-exchange retry loop as add, using Delegate.Remove; removing a
                // handler that was never added leaves the field unchanged.
                Action current, next;
                do
                {
                    current = _availableParametersLoaded;
                    next = (Action)Delegate.Remove(current, value);
                }
                while (System.Threading.Interlocked.CompareExchange(
                    ref _availableParametersLoaded, next, current) != current);
            }
        }

        public event Action TitleblockTypesLoaded
        {
            add
            {
                Action current, next;
                do
                {
                    current = _titleblockTypesLoaded;
                    next = (Action)Delegate.Combine(current, value);
                }
                while (System.Threading.Interlocked.CompareExchange(
                    ref _titleblockTypesLoaded, next, current) != current);
            }
            remove
            {
                Action current, next;
                do
                {
                    current = _titleblockTypesLoaded;
                    next = (Action)Delegate.Remove(current, value);
                }
                while (System.Threading.Interlocked.CompareExchange(
                    ref _titleblockTypesLoaded, next, current) != current);
            }
        }

        private Action _dataRefreshed;
        public event Action DataRefreshed
        {
            add
            {
                Action current, next;
                do
                {
                    current = _dataRefreshed;
                    next = (Action)Delegate.Combine(current, value);
                }
                while (System.Threading.Interlocked.CompareExchange(
                    ref _dataRefreshed, next, current) != current);
            }
            remove
            {
                Action current, next;
                do
                {
                    current = _dataRefreshed;
                    next = (Action)Delegate.Remove(current, value);
                }
                while (System.Threading.Interlocked.CompareExchange(
                    ref _dataRefreshed, next, current) != current);
            }
        }

        // Fixed column aliases
        public const string COL_ID = "__SheetId__";
        public const string COL_NUMBER = "SheetNumber";
        public const string COL_NAME = "SheetName";
        public const string COL_TITLEBLOCK = "TitleblockName";
        public const string COL_SCALE = "Scales";

        private string _statusText = Lang.T(Resources.Strings.Bsx(), Resources.Strings.BsY());
        public string StatusText
        {
            get => _statusText;
            set { _statusText = value; OnPropertyChanged(Resources.Strings.atn()); }
        }

        private bool _isError;
        public bool IsError
        {
            get => _isError;
            set { _isError = value; OnPropertyChanged(Resources.Strings.bAO()); }
        }

        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            set { _isBusy = value; OnPropertyChanged(Resources.Strings.aQc()); }
        }

        #endregion

        #region Dispatch Helpers

        /// <summary>
        /// Dispatch DataTable refresh to WPF UI thread.
        /// </summary>
        public void DispatchRefreshData(List<SheetRowInfo> rows)
        {
            // Invoke blocks the calling thread until the rebuild has finished on the UI thread, so
            // the caller can rely on SheetTable being current afterwards.
            _uiDispatcher.Invoke(() => RefreshData(rows));
        }

        /// <summary>
        /// Dispatch parameter discovery result to WPF UI thread.
        /// </summary>
        public void DispatchAvailableParameters(List<string> paramNames,
            HashSet<string> readOnlyNames)
        {
            _uiDispatcher.Invoke(() =>
            {
                // The parameter list is replaced, but read-only names are only added, never
                // cleared here, so the set accumulates across discoveries.
                AvailableParameters = paramNames;
                foreach (var ro in readOnlyNames)
                    ReadOnlyParameterNames.Add(ro);
                // IsBusy is cleared before subscribers run, so a handler that starts new work can
                // set it again without being overwritten.
                IsBusy = false;
                _availableParametersLoaded?.Invoke();
            });
        }

        /// <summary>
        /// Dispatch titleblock types result to WPF UI thread.
        /// </summary>
        public void DispatchTitleblockTypes(List<TitleblockTypeInfo> types)
        {
            _uiDispatcher.Invoke(() =>
            {
                // Replaces the list reference rather than mutating it; no property change is
                // raised, so consumers learn of it through TitleblockTypesLoaded.
                TitleblockTypes = types;
                IsBusy = false;
                _titleblockTypesLoaded?.Invoke();
            });
        }

        /// <summary>
        /// Dispatch status text update to WPF UI thread.
        /// </summary>
        public void SetStatus(string text, bool isError = false)
        {
            _uiDispatcher.Invoke(() =>
            {
                StatusText = text;
                IsError = isError;
                // Every status update also ends the busy state, including error reports.
                IsBusy = false;
            });
        }

        #endregion

        #region Data Refresh

        /// <summary>
        /// Rebuild the DataTable from a list of SheetRowInfo.
        /// Call this after any operation that modifies sheet data.
        /// Dynamically adds columns for active parameters.
        /// </summary>
        private void RefreshData(List<SheetRowInfo> rows)
        {
            // Builds a fresh table every time: the five fixed columns first, then one string
            // column per active parameter.
            var table = new DataTable();
            table.Columns.Add(new DataColumn(COL_ID, typeof(string)));
            table.Columns.Add(new DataColumn(COL_NUMBER, typeof(string)));
            table.Columns.Add(new DataColumn(COL_NAME, typeof(string)));
            table.Columns.Add(new DataColumn(COL_TITLEBLOCK, typeof(string)));
            table.Columns.Add(new DataColumn(COL_SCALE, typeof(string)));

            // Add columns for active parameters
            foreach (string paramName in ActiveParameterNames)
            {
                // Skips a parameter whose name already exists as a column, so a duplicate name
                // cannot make Columns.Add throw.
                if (!table.Columns.Contains(paramName))
                    table.Columns.Add(new DataColumn(paramName, typeof(string)));
            }

            // The snapshot is rebuilt together with the table, so edits made before this refresh
            // stop counting as changes.
            _originalValues.Clear();

            foreach (var row in rows)
            {
                var dataRow = table.NewRow();
                string idStr = row.SheetId.Value.ToString();
                dataRow[COL_ID] = idStr;
                dataRow[COL_NUMBER] = row.SheetNumber;
                dataRow[COL_NAME] = row.SheetName;
                dataRow[COL_TITLEBLOCK] = row.TitleblockName;
                dataRow[COL_SCALE] = row.Scales;

                // Snapshot of this row as loaded. Titleblock and scale are stored, although
                // CollectChanges never compares them.
                var original = new Dictionary<string, string>
                {
                    [COL_NUMBER] = row.SheetNumber,
                    [COL_NAME] = row.SheetName,
                    [COL_TITLEBLOCK] = row.TitleblockName,
                    [COL_SCALE] = row.Scales,
                };

                // Fill parameter values
                foreach (string paramName in ActiveParameterNames)
                {
                    // A sheet without this parameter, or with no ExtraParams at all, gets the
                    // Resources.Strings.p() fallback. The same value goes into the snapshot, so an
                    // untouched cell never reports a change.
                    string value = (row.ExtraParams != null &&
                        row.ExtraParams.TryGetValue(paramName, out string v))
                        ? v : Resources.Strings.p();
                    dataRow[paramName] = value;
                    original[paramName] = value;
                }

                _originalValues[idStr] = original;

                table.Rows.Add(dataRow);
            }

            // Assigned only after all rows are filled, so bindings never see a half-built table;
            // DataRefreshed fires after the property change.
            SheetTable = table;
            _dataRefreshed?.Invoke();
        }

        #endregion

        #region Parameter Management

        /// <summary>
        /// Add parameter columns to the DataTable.
        /// Called after adding new parameters to sheets.
        /// </summary>
        public void AddParameterColumns(List<string> paramNames,
            List<SheetRowInfo> updatedRows)
        {
            // Appends only new names, keeping existing column order; the full rebuild then adds
            // the columns and reloads values and snapshot from updatedRows.
            foreach (string paramName in paramNames)
            {
                if (!ActiveParameterNames.Contains(paramName))
                    ActiveParameterNames.Add(paramName);
            }

            // Refresh with new data (table will include new columns)
            RefreshData(updatedRows);
        }

        /// <summary>
        /// Remove parameter columns from the DataTable.
        /// Called after deleting parameters from sheets.
        /// </summary>
        public void RemoveParameterColumn(string paramName)
        {
            // Removes the column in place without rebuilding. Old snapshot entries for it remain,
            // but CollectChanges no longer looks at them because the name has left
            // ActiveParameterNames.
            ActiveParameterNames.Remove(paramName);
            if (SheetTable != null && SheetTable.Columns.Contains(paramName))
                SheetTable.Columns.Remove(paramName);
        }

        #endregion

        #region Change Detection

        // Store original values for change detection
        private readonly Dictionary<string, Dictionary<string, string>> _originalValues
            = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// Scan DataTable for cells that differ from original values.
        /// Returns change items ready for the handler.
        /// </summary>
        public List<SheetChangeItem> CollectChanges()
        {
            var changes = new List<SheetChangeItem>();
            if (SheetTable == null) return changes;

            foreach (DataRow row in SheetTable.Rows)
            {
                string idStr = row[COL_ID]?.ToString();
                // Rows with no id, or whose id was not part of the last refresh, are ignored.
                if (string.IsNullOrEmpty(idStr) ||
                    !_originalValues.TryGetValue(idStr, out var original))
                    continue;

                var sheetId = new ElementId((long)int.Parse(idStr));

                // Check fixed columns + all parameter columns
                var allColumns = new List<string> { COL_NUMBER, COL_NAME };
                allColumns.AddRange(ActiveParameterNames);

                foreach (string col in allColumns)
                {
                    if (!SheetTable.Columns.Contains(col))
                        continue;

                    // A null cell and a value missing from the snapshot both read as the
                    // Resources.Strings.p() fallback, so they compare equal.
                    string current = row[col]?.ToString() ?? Resources.Strings.p();
                    string prev = original.TryGetValue(col, out string v)
                        ? v : Resources.Strings.p();

                    // Ordinal string comparison. Example: SheetName loaded as "A" and edited to
                    // "B" yields one item with ColumnKey SheetName and NewValue "B"; editing it
                    // back to "A" yields nothing.
                    if (current != prev)
                    {
                        changes.Add(new SheetChangeItem
                        {
                            SheetId = sheetId,
                            ColumnKey = col,
                            NewValue = current,
                        });
                    }
                }
            }
            return changes;
        }

        /// <summary>
        /// Get the ElementIds of the given rows.
        /// </summary>
        public List<ElementId> GetSheetIds(IEnumerable<DataRow> rows)
        {
            // Rows with an empty id are dropped, so the result can be shorter than the input and
            // keeps the input order.
            return rows
                .Select(r => r[COL_ID]?.ToString())
                .Where(s => !string.IsNullOrEmpty(s))
                .Select(s => new ElementId((long)int.Parse(s)))
                .ToList();
        }

        /// <summary>
        /// Get all ElementIds from full DataTable.
        /// </summary>
        public List<ElementId> GetAllSheetIds()
        {
            // With no table loaded this returns an empty list rather than null.
            if (SheetTable == null) return new List<ElementId>();
            return GetSheetIds(SheetTable.Rows.Cast<DataRow>());
        }

        #endregion

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Property setters in this class pass explicit names; the CallerMemberName default applies
        /// only when a caller omits the argument.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        #endregion
    }
}
