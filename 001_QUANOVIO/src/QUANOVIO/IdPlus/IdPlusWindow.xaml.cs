/*
 * Drives a Revit window that keeps a per-document pool of ID matches in a grid and sends each user
 * action to the Revit API through an external event. Each button stores its inputs (Action,
 * SelectedItems and similar fields) on the shared IdPlusHandler and then queues the event. When
 * the handler finishes, it reports back through the callbacks wired in the constructor. Those
 * callbacks refresh the grid and the status line on the UI dispatcher. The pool is saved to
 * IdPlusStore under the active document's key, and the window switches pools when it is
 * reactivated on another project.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Interop;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.Shared;
using Strings = global::Resources.Strings;

namespace QUANOVIO.IdPlus
{
    public partial class IdPlusWindow : Window
    {
        /// <summary>
        /// Kept so that CurrentDocKey and PurgeMissingDummies can reach the active document at any
        /// later time, not only the document open at construction.
        /// </summary>
        private readonly UIApplication uiApp;
        private readonly ExternalEvent externalEvent;
        /// <summary>
        /// Shared with the external event: the fields set here are the only channel that carries a
        /// request to the handler's run.
        /// </summary>
        private readonly IdPlusHandler idHandler;
        /// <summary>
        /// Bound to MatchGrid as its ItemsSource, so adding or removing items updates the table
        /// directly. It is the in-memory copy of the pool that IdPlusStore holds for docKey.
        /// </summary>
        private readonly ObservableCollection<IdMatch> matches = new ObservableCollection<IdMatch>();
        // Key della lista corrente: ogni documento ha la propria lista.
        private string docKey;

        /// <summary>
        /// The ExternalEvent and the handler are expected to be a pair, so that raising ev runs
        /// this handler.
        /// </summary>
        public IdPlusWindow(UIApplication uiApp, ExternalEvent ev, IdPlusHandler handler)
        {
            // Must run first, because the named controls such as MatchGrid and StatusText are null
            // until it does.
            InitializeComponent();
            // El-01: owner con handle nativo reale (WindowInteropHelper.Owner),
            // così lo z-order è affidabile.
            var hw = new WindowInteropHelper(this);
            hw.EnsureHandle();
            hw.Owner = uiApp.MainWindowHandle;
            QUANOVIO.Shared.FontScaler.Attach(this);
            QUANOVIO.Shared.TypeAhead.Attach(this);
            this.uiApp = uiApp;
            this.externalEvent = ev;
            this.idHandler = handler;
            // Assigning the callbacks replaces any delegates already on the handler, so only the
            // most recently built window gets the results.
            idHandler.OnSearchDone = ShowSearchResults;
            idHandler.OnDummiesCreated = ShowDummiesCreated;
            idHandler.OnDummiesDeleted = ShowDummiesDeleted;
            idHandler.OnInfo = ShowInfo;
            idHandler.OnError = ShowError;
            idHandler.OnPickStart = MinimizeForPick;
            idHandler.OnPickEnd = RestoreAfterPick;
            idHandler.OnWarn = ShowWarning;
            MatchGrid.ItemsSource = matches;
            // Stato ID+ per documento.
            docKey = CurrentDocKey();
            foreach (var e in IdPlusStore.For(docKey)) matches.Add(e);
            Activated += OnActivated;
            ThemeManager.Initialize();
            ApplyTheme(ThemeManager.ForWindow(this));
        }

        /// <summary>
        /// La pool è per documento: se il progetto è cambiato dall'apertura della
        /// finestra, salva la pool del vecchio documento e passa a quella del nuovo.
        /// Così IdMatch + dummy restano alla tabella giusta e non
        /// inquinano i progetti aperti dopo.
        /// </summary>
        private void SyncDocument()
        {
            // Any exception ends the switch silently, and the window keeps whatever list it held
            // at that point.
            try
            {
                var key = CurrentDocKey();
                // No key means no identifiable document, so the current pool stays on screen
                // untouched.
                if (string.IsNullOrEmpty(key)) return;
                if (string.Equals(key, docKey, StringComparison.OrdinalIgnoreCase)) return;
                // Saving under the old docKey must happen before docKey is overwritten; otherwise
                // the old project's edits would be lost or written under the new key.
                IdPlusStore.Set(docKey, matches);          // salva la pool del documento che si chiude
                docKey = key;
                matches.Clear();
                foreach (var e in IdPlusStore.For(key)) matches.Add(e);
                SetStatus(matches.Count > 0
                    ? QUANOVIO.Shared.Lang.T($"{Strings.auT()}{matches.Count}{Strings.aut()}", $"{Strings.auU()}{matches.Count}{Strings.auu()}")
                    : QUANOVIO.Shared.Lang.T(Strings.auV(), Strings.auv()));
            }
            catch { }
        }

        /// <summary>Azzera nella lista i riferimenti ai dummy non più presenti nel modello.</summary>
        private void PurgeMissingDummies()
        {
            // Only rows whose DummyId no longer resolves in the active document are reset; the
            // matches themselves stay in the pool.
            try
            {
                var doc = uiApp.ActiveUIDocument?.Document;
                if (doc == null) return;
                int removed = 0;
                // ToList takes a snapshot, so the rows can be changed while the loop runs.
                foreach (var e in matches.Where(e => e.HasDummy).ToList())
                {
                    if (doc.GetElement(e.DummyId) == null)
                    {
                        e.DummyId = ElementId.InvalidElementId;
                        // Notifies the row that its dummy state changed, so the grid cell updates
                        // without a full refresh.
                        e.RaiseDummyChanged();
                        removed++;
                    }
                }
                // The store is written only when at least one reference was cleared, so most
                // activations do no save.
                if (removed > 0)
                {
                    SaveStore();
                    SetStatus(QUANOVIO.Shared.Lang.T($"{Strings.auW()}{removed}{Strings.auw()}", $"{removed}{Strings.auX()}"));
                }
            }
            catch { }
        }

        /// <summary>
        /// SyncDocument runs first, so the purge checks the pool of the document that is now active
        /// and not the previous one.
        /// </summary>
        private void OnActivated(object s, System.EventArgs e) { SyncDocument(); PurgeMissingDummies(); }

        private void OnThemeClick(object f, RoutedEventArgs g)
        {
            ThemeManager.ToggleWindow(this);
            ApplyTheme(ThemeManager.ForWindow(this));
        }

        /// <summary>
        /// Both branches write the same eleven resource keys and the same three SearchButton
        /// properties, so switching themes never leaves a brush from the other palette behind.
        /// </summary>
        private void ApplyTheme(bool f)
        {
            var res = Resources;
            if (f)
            {
                res["WinBg"] = Brush(Strings.aDf());
                res["PanelBg"] = Brush(Strings.aDg());
                res["InputBg"] = Brush(Strings.aDh());
                res["Border"] = Brush(Strings.aDM());
                res["AccentSoft"] = Brush(Strings.aDN());
                res["InputBorder"] = Brush(Strings.aDP());
                res["GridBg"] = Brush(Strings.aaL());
                res["RowAlt"] = Brush(Strings.aDg());
                res["CardBg"] = Brush(Strings.auy());
                res["GridRow"] = Brush(Strings.auZ());
                res["Selection"] = Brush(Strings.aDP());
                SearchButton.Content = Strings.aDr();
                SearchButton.Foreground = Brush(Strings.BH());
                SearchButton.ToolTip = QUANOVIO.Shared.Lang.T(Strings.aJl(), Strings.aJM());
            }
            else
            {
                res["WinBg"] = Brush(Strings.Bj());
                res["PanelBg"] = Brush(Strings.BH());
                res["InputBg"] = Brush(Strings.BK());
                res["Border"] = Brush(Strings.Bp());
                res["AccentSoft"] = Brush(Strings.uc());
                res["InputBorder"] = Brush(Strings.uC());
                res["GridBg"] = Brush(Strings.aao());
                res["RowAlt"] = Brush(Strings.BH());
                res["CardBg"] = Brush(Strings.auz());
                res["GridRow"] = Brush(Strings.BK());
                res["Selection"] = Brush(Strings.BK());
                SearchButton.Content = Strings.aDU();
                SearchButton.Foreground = Brush(Strings.aDa());
                SearchButton.ToolTip = QUANOVIO.Shared.Lang.T(Strings.aJo(), Strings.aJP());
            }
        }

        /// <summary>
        /// ColorConverter.ConvertFromString returns an object that is cast to Color; a string it
        /// cannot parse throws instead of returning a default colour.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush Brush(string f)
        {
            return new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(f));
        }

        private void SetStatus(string f)
        {
            // Dispatcher.Invoke runs the update on the window's UI thread whichever thread calls
            // it, which is why handler callbacks route through here.
            Dispatcher.Invoke(() => StatusText.Text = f);
        }

        private void ShowInfo(string f) { SetStatus(f); }

        /// <summary>
        /// Lang.T takes an Italian and an English variant, as the literals elsewhere in this window
        /// show. The prefix picked by the language is followed by the handler's raw message.
        /// </summary>
        private void ShowError(string f) { SetStatus(QUANOVIO.Shared.Lang.T(Strings.EA(), Strings.Ea()) + f); }

        private void ShowWarning(string f)
        {
            // The status update and the message box both run inside one dispatcher call.
            // SetStatus's own Invoke then runs inline on the same thread.
            Dispatcher.Invoke(() =>
            {
                SetStatus(QUANOVIO.Shared.Lang.T(Strings.cDR(), Strings.cDr()));
                QUANOVIO.Shared.Msg.Notify(this, f, QUANOVIO.Shared.Lang.T(Strings.cDS(), Strings.cDs()), MessageBoxButton.OK, MessageBoxImage.Warning);
            });
        }

        private void MinimizeForPick()
        {
            // Minimized while the handler waits for a pick in Revit, so the window does not cover
            // the model. RestoreAfterPick brings it back.
            WindowState = WindowState.Minimized;
        }

        private void RestoreAfterPick()
        {
            QUANOVIO.Shared.WindowHelper.Restore(this);
        }

        private List<IdMatch> GetSelection()
        {
            // OfType drops anything in the grid selection that is not an IdMatch. An empty
            // selection gives an empty list, never null.
            return MatchGrid.SelectedItems.OfType<IdMatch>().ToList();
        }

        // Aggiunge solo le match non già presenti in pool (stesso ID, file e link)
        // e salva una volta sola.
        internal List<IdMatch> MergeMatches(string source, IEnumerable<IdMatch> match)
        {
            // Syncing first ensures the merge lands in the pool of the document that is active
            // now.
            SyncDocument();
            var r = new List<IdMatch>();
            // Example: the pool holds ID 123 in file A with link 5, and the input is 123/A/5 and
            // 456/A/5. Only 456 is added, and the result holds the existing 123 object followed by
            // the new 456 object.
            foreach (var item in match)
            {
                var ex = matches.FirstOrDefault(e =>
                    e.SearchId == item.SearchId
                    && e.FileName == item.FileName
                    && e.LinkInstanceId == item.LinkInstanceId);
                if (ex == null) { matches.Add(item); ex = item; }
                r.Add(ex);
            }
            // One save after the whole loop, whether or not anything was added.
            IdPlusStore.Set(docKey, matches);
            return r;
        }

        private string CurrentDocKey()
        {
            // If resolving the key throws, a fixed fallback value is returned instead, and
            // SyncDocument skips it when it is empty.
            try { return QUANOVIO.Shared.DocKey.For(uiApp.ActiveUIDocument?.Document); }
            catch { return Strings.p(); }
        }

        private void SaveStore()
        {
            IdPlusStore.Set(docKey, matches);
        }

        private void OnSearchClick(object f, RoutedEventArgs g)
        {
            // Button and Enter key share RunSearch, so both take the same path.
            RunSearch();
        }

        private void OnFromSelectionClick(object f, RoutedEventArgs g)
        {
            // The handler reads Action when the queued event runs. Setting it before RaiseQueued
            // is what selects the operation.
            idHandler.Action = IdPlusAction.FromSelection;
            SetStatus(QUANOVIO.Shared.Lang.T(Strings.aVA(), Strings.aVa()));
            QUANOVIO.Shared.SafeEvent.RaiseQueued(externalEvent);
        }

        private void OnSearchKeyDown(object f, KeyEventArgs g)
        {
            if (g.Key == Key.Enter) RunSearch();
        }

        private void RunSearch()
        {
            SyncDocument();
            idHandler.Action = IdPlusAction.Search;
            // The raw text goes to the handler unparsed; splitting and validating the IDs happens
            // there.
            idHandler.SearchIdText = SearchBox.Text;
            SetStatus(QUANOVIO.Shared.Lang.T(Strings.aVB(), Strings.aVb()));
            QUANOVIO.Shared.SafeEvent.RaiseQueued(externalEvent);
        }

        private void OnCreateDummiesClick(object f, RoutedEventArgs g)
        {
            var sel = GetSelection();
            // Every selection-based action makes this same check and stops with a status message
            // when nothing is selected.
            if (sel.Count == 0)
            {
                StatusText.Text = QUANOVIO.Shared.Lang.T("Selezionare un'istanza nella tabella.", "Select an instance in the table.");
                return;
            }
            idHandler.SelectedItems = sel;
            idHandler.Action = IdPlusAction.CreateDummies;
            StatusText.Text = QUANOVIO.Shared.Lang.T(Strings.aVD(), Strings.aVd());
            QUANOVIO.Shared.SafeEvent.RaiseQueued(externalEvent);
        }

        /// <summary>
        /// Items.Refresh re-reads every row so DummyId changes show up. The removed part of the
        /// message appears only when removed is above zero.
        /// </summary>
        private void ShowDummiesCreated(int created, int removed)
        {
            Dispatcher.Invoke(() =>
            {
                MatchGrid.Items.Refresh();
                StatusText.Text = QUANOVIO.Shared.Lang.T($"{Strings.cDN()}{created}{Strings.bBG()}", $"{Strings.aiZ()}{created}{Strings.cDn()}")
                    + (removed > 0
                        ? QUANOVIO.Shared.Lang.T($"{Strings.cDO()}{removed}{Strings.BjV()}", $"{Strings.HG()}{removed}{Strings.cDo()}")
                        : Strings.p())
                    + QUANOVIO.Shared.Lang.T(Strings.cDP(), Strings.cDp());
            });
        }

        private void OnZoomClick(object f, RoutedEventArgs g)
        {
            var sel = GetSelection();
            if (sel.Count == 0)
            {
                StatusText.Text = QUANOVIO.Shared.Lang.T("Selezionare un'istanza nella tabella.", "Select an instance in the table.");
                return;
            }
            // Every selected row goes to the handler, not only the first one.
            idHandler.SelectedItems = sel;             // tutte quelle selezionate
            idHandler.Action = IdPlusAction.Zoom;
            QUANOVIO.Shared.SafeEvent.RaiseQueued(externalEvent);
        }

        /// <summary>
        /// Duplicates are found by search ID, file name and found element ID. Rows that are already
        /// present are collected into res, and only those get selected in the grid. New rows are
        /// added but left unselected.
        /// </summary>
        private void ShowSearchResults(System.Collections.Generic.List<IdMatch> f)
        {
            Dispatcher.Invoke(() =>
            {
                int found = 0;
                var res = new System.Collections.Generic.List<IdMatch>();
                foreach (var match in f)
                {
                    var ex = matches.FirstOrDefault(e => e.SearchId == match.SearchId && e.FileName == match.FileName && e.FoundElementId.Equals(match.FoundElementId));
                    if (ex != null) { res.Add(ex); continue; }
                    matches.Add(match);
                    found++;
                }
                SaveStore();
                // Example: f has 3 results and 1 is already pooled. Then found is 2, the status
                // reports 3 found, 2 new and 1 already listed, and the one existing row is
                // selected and scrolled into view.
                if (res.Count > 0)
                {
                    MatchGrid.SelectedItems.Clear();
                    foreach (var r in res) MatchGrid.SelectedItems.Add(r);
                    MatchGrid.ScrollIntoView(res[0]);
                }
                StatusText.Text = f.Count > 0
                    ? $"{f.Count} trovati — {found} nuovi rilevati, {f.Count - found} già in lista — pool: {matches.Count} ID" + (res.Count > 0 ? $" ({res.Count} selezionati)" : "")
                    : QUANOVIO.Shared.Lang.T("Nessun elemento trovato con questi ID.", "No elements found with these IDs.");
            });
        }

        // Doppio clic su una riga: stesso ZOOM del tasto ZOOM, sull'istanza cliccata.
        private void OnGridDoubleClick(object s, System.Windows.Input.MouseButtonEventArgs e)
        {
            // e.OriginalSource is the visual element under the mouse, such as a text block inside
            // a cell. FindRow walks up from it to the containing row.
            var row = FindRow(e.OriginalSource as DependencyObject);
            // A double-click outside any row, for example on the header or the empty area, finds
            // no row and does nothing.
            if (row == null) return;
            if (!(row.Item is IdMatch clicked)) return;
            // Only the clicked row is zoomed, even when several rows are selected.
            idHandler.SelectedItems = new System.Collections.Generic.List<IdMatch> { clicked };
            idHandler.Action = IdPlusAction.Zoom;
            QUANOVIO.Shared.SafeEvent.RaiseQueued(externalEvent);
        }

        /// <summary>
        /// Walks visual parents until it reaches a DataGridRow or runs out of parents, in which
        /// case it returns null.
        /// </summary>
        private static DataGridRow FindRow(DependencyObject d)
        {
            while (d != null && !(d is DataGridRow)) d = System.Windows.Media.VisualTreeHelper.GetParent(d);
            return d as DataGridRow;
        }

        private void OnSectionBoxClick(object f, RoutedEventArgs g)
        {
            var sel = GetSelection();
            if (sel.Count == 0)
            {
                StatusText.Text = QUANOVIO.Shared.Lang.T("Selezionare un'istanza nella tabella.", "Select an instance in the table.");
                return;
            }
            idHandler.SelectedItems = sel;
            idHandler.Action = IdPlusAction.SectionBox;
            QUANOVIO.Shared.SafeEvent.RaiseQueued(externalEvent);
        }

        private void OnPpaBoxClick(object f, RoutedEventArgs g)
        {
            var sel = GetSelection();
            if (sel.Count == 0)
            {
                StatusText.Text = QUANOVIO.Shared.Lang.T("Selezionare un'istanza nella tabella.", "Select an instance in the table.");
                return;
            }
            idHandler.SelectedItems = sel;
            idHandler.Action = IdPlusAction.PpaBox;
            StatusText.Text = QUANOVIO.Shared.Lang.T(Strings.aVE(), Strings.aVe());
            QUANOVIO.Shared.SafeEvent.RaiseQueued(externalEvent);
        }

        private void OnCreateFilterClick(object f, RoutedEventArgs g)
        {
            var sel = GetSelection();
            if (sel.Count == 0)
            {
                StatusText.Text = QUANOVIO.Shared.Lang.T("Selezionare un'istanza nella tabella.", "Select an instance in the table.");
                return;
            }
            idHandler.SelectedItems = sel;
            idHandler.Action = IdPlusAction.CreateObjectFilter;
            StatusText.Text = QUANOVIO.Shared.Lang.T("Creazione del filtro ID+ nella vista attiva...", "Creating the ID+ filter in the active view...");
            QUANOVIO.Shared.SafeEvent.RaiseQueued(externalEvent);
        }

        private void OnRemoveClick(object f, RoutedEventArgs g)
        {
            var sel = GetSelection();
            if (sel.Count == 0)
            {
                StatusText.Text = QUANOVIO.Shared.Lang.T("Selezionare un'istanza nella tabella.", "Select an instance in the table.");
                return;
            }
            int n = sel.Count;
            // Anything other than an explicit Yes, including closing the dialog, cancels the
            // action.
            if (QUANOVIO.Shared.Msg.Show(QUANOVIO.Shared.Lang.T($"{Strings.CR()}{n}{Strings.aVG()}", $"{Strings.aVg()}{n}{Strings.aVH()}"),
                QUANOVIO.Shared.Lang.T("Rimuovi dalla lista", "Remove from list"),
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // Removes rows from the pool only; nothing in the Revit model is touched. n is read
            // before removal so the message reports how many were removed.
            foreach (IdMatch item in sel) matches.Remove(item);
            SaveStore();
            StatusText.Text = QUANOVIO.Shared.Lang.T($"{Strings.CR()}{n}{Strings.aVi()}{matches.Count}{Strings.air()}", $"{Strings.aiP()}{n}{Strings.aVJ()}{matches.Count}{Strings.aVj()}");
        }

        private void OnDeleteFilterClick(object f, RoutedEventArgs g)
        {
            // null means the user cancelled the choice dialog, and then nothing is queued.
            bool? allViews = AskDeleteFilterScope();
            if (allViews == null) return;                 // annullato
            idHandler.DeleteFilterAllViews = allViews.Value;
            idHandler.Action = IdPlusAction.DeleteFilter;
            StatusText.Text = QUANOVIO.Shared.Lang.T("Eliminazione filtro ID+...", "Deleting ID+ filter...");
            QUANOVIO.Shared.SafeEvent.RaiseQueued(externalEvent);
        }

        /// <summary>
        /// Msg.Choose returns the index of the chosen option: 0 for all views, 1 for the current
        /// view, and any other value counts as cancelled.
        /// </summary>
        private bool? AskDeleteFilterScope()
        {
            switch (QUANOVIO.Shared.Msg.Choose(this,
                QUANOVIO.Shared.Lang.T("Elimina filtro ID+", "Delete ID+ filter"),
                QUANOVIO.Shared.Lang.T("Eliminare il filtro \"ID+\"?", "Delete the \"ID+\" filter?"),
                new[] { QUANOVIO.Shared.Lang.T("Tutte le viste", "All views"), QUANOVIO.Shared.Lang.T("Solo la vista corrente", "Current view only") }))
            {
                case 0: return true;    // tutte le viste
                case 1: return false;   // solo la vista corrente
                default: return null;
            }
        }

        private void OnDeleteDummiesClick(object f, RoutedEventArgs g)
        {
            var sel = GetSelection();
            if (sel.Count == 0)
            {
                StatusText.Text = QUANOVIO.Shared.Lang.T("Selezionare un'istanza nella tabella.", "Select an instance in the table.");
                return;
            }
            int n = sel.Count;
            // The dummies are deleted in the model by the handler, after confirmation.
            // ShowDummiesDeleted then refreshes the rows.
            if (QUANOVIO.Shared.Msg.Show(QUANOVIO.Shared.Lang.T($"{Strings.CR()}{n}{Strings.aVP()}", $"{Strings.aVp()}{n}{Strings.aVQ()}"),
                QUANOVIO.Shared.Lang.T("Cancella dummy", "Delete dummies"), MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            idHandler.SelectedItems = sel;
            idHandler.Action = IdPlusAction.DeleteDummies;
            StatusText.Text = QUANOVIO.Shared.Lang.T("Eliminazione dummy...", "Deleting dummies...");
            QUANOVIO.Shared.SafeEvent.RaiseQueued(externalEvent);
        }

        /// <summary>
        /// f is the number of dummies deleted, as reported by the handler. The grid is refreshed so
        /// the rows show their cleared dummy references.
        /// </summary>
        private void ShowDummiesDeleted(int f)
        {
            Dispatcher.Invoke(() =>
            {
                MatchGrid.Items.Refresh();
                StatusText.Text = QUANOVIO.Shared.Lang.T($"{Strings.cDN()}{f}{Strings.cDQ()}", $"{Strings.abD()}{f}{Strings.cDq()}");
            });
        }

    }
}
