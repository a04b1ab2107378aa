/*
 * Ties WPF windows from this add-in's assembly to the Revit document that was active when each
 * window loaded, and reacts when the user switches or closes documents. Install hooks view
 * activation, document closing and closed events, and class-wide Loaded and SizeChanged handlers
 * for every Window. OnLoaded records windows in a shared weak-reference list stamped with the
 * current bound key. Each view activation runs Reconcile, which overlays and disables windows
 * bound to another document and re-enables matching ones. A successful document close makes
 * CloseDocWindows close that document's windows, while ExportQuiet separately counts file exports
 * in progress.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfPoint = System.Windows.Point;
using WpfSize = System.Windows.Size;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.DB.Events;

namespace QUANOVIO.Shared
{
public static class DocBinding
{
	/// <summary>
	/// Windows whose type name appears here are never tracked, so they stay usable across document
	/// switches.
	/// </summary>
	private static readonly HashSet<string> IgnoreWindowTypes = new HashSet<string>(StringComparer.Ordinal) { "ErrorWindow", "Error", "MessageBoxEx", "TabMain", "TabManager", "TreeWindow", "TreeOfSystem", "PickFacet", "CreatePanels", "RoofCurves", "FloorCurves", "GenericModel", "FacetSubDivWindow", "PickFacetDialog", "PickSymbol", "TaskDialog", "DocSwitchDialog", "AuthorizationErrorDialog", "PolyCalcDialog", "FamilyMatchDialog" };
	/// <summary>
	/// _boundKey stays null until the first view activation with a document; OnLoaded and
	/// ReleaseIfStale do nothing until then.
	/// </summary>
	private static string _boundKey, _boundTitle;
	private static bool _installed;
	private static readonly List<TrackedWindow> _watches = new List<TrackedWindow>();
	/// <summary>
	/// The window is held weakly so tracking never keeps a closed window alive; path holds the
	/// document key and title the name shown in the overlay.
	/// </summary>
	private class TrackedWindow { public System.WeakReference WindowReference; public string path, title; public System.Windows.Documents.Adorner adorner; }
	/// <summary>
	/// Covers the adorned content with a translucent dark layer and a centred message panel; being
	/// hit-test visible, it absorbs clicks on the covered content.
	/// </summary>
	private sealed class BusyAdorner : System.Windows.Documents.Adorner
	{
		private readonly System.Windows.Controls.Grid _root;
		public BusyAdorner(System.Windows.UIElement adorned, string message) : base(adorned)
		{
			var tb = new System.Windows.Controls.TextBlock { Text = message, Foreground = System.Windows.Media.Brushes.White, FontSize = 14, FontWeight = System.Windows.FontWeights.SemiBold, TextAlignment = System.Windows.TextAlignment.Center, TextWrapping = System.Windows.TextWrapping.Wrap, LineHeight = 22 };
			var pill = new System.Windows.Controls.Border { Child = tb, Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(240, 0x26, 0x28, 0x2D)), CornerRadius = new System.Windows.CornerRadius(10), Padding = new System.Windows.Thickness(22, 16, 22, 16), Margin = new System.Windows.Thickness(24), MaxWidth = 460, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
			_root = new System.Windows.Controls.Grid { Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(153, 0x10, 0x10, 0x12)) };
			_root.Children.Add(pill);
			AddVisualChild(_root);
			IsHitTestVisible = true;
		}
		protected override int VisualChildrenCount { get { return 1; } }
		protected override System.Windows.Media.Visual GetVisualChild(int index) { return _root; }
		/// <summary>
		/// Sized to the adorned element's rendered size rather than the constraint, so the overlay
		/// exactly covers the content.
		/// </summary>
		protected override System.Windows.Size MeasureOverride(System.Windows.Size constraint) { _root.Measure(AdornedElement.RenderSize); return AdornedElement.RenderSize; }
		protected override System.Windows.Size ArrangeOverride(System.Windows.Size finalSize) { _root.Arrange(new System.Windows.Rect(AdornedElement.RenderSize)); return finalSize; }
	}
	/// <summary>
	/// When wrong is true, disables the content and adds at most one overlay, because an existing
	/// adorner returns early; when false, re-enables it and removes the overlay. Without an adorner
	/// layer the content is still disabled but no message appears.
	/// </summary>
	private static void StaleToggle(TrackedWindow w, Window win, bool wrong)
	{
		try
		{
			var content = win.Content as System.Windows.UIElement;
			if (content == null) return;
			var layer = System.Windows.Documents.AdornerLayer.GetAdornerLayer(content);
			if (wrong)
			{
				if (w.adorner != null) return;
				content.IsEnabled = false;
				if (layer == null) return;
				w.adorner = new BusyAdorner(content, Lang.T(Lang.En ? "DWISP_STALE_EN" : "DWISP_STALE_RU", "This window belongs to \"" + w.title + "\".\n\nClose it and open the window a second time in this document."));
				layer.Add(w.adorner);
			}
			else
			{
				content.IsEnabled = true;
				if (w.adorner != null && layer != null) layer.Remove(w.adorner);
				w.adorner = null;
			}
		}
		catch { }
	}
	/// <summary>
	/// The closed event supplies only the document id, so the key is captured here while the
	/// document is still available.
	/// </summary>
	private static readonly System.Collections.Generic.Dictionary<int, string> _closingKey = new System.Collections.Generic.Dictionary<int, string>();
	public static event System.Action ViewChanged;
	/// <summary>
	/// ThreadStatic, so the flag is true only on the dispatcher thread and only during a Close
	/// issued by CloseDocWindows.
	/// </summary>
	[System.ThreadStatic]
	public static bool FileClosed;
	public static void Install(UIControlledApplication app)
	{
		if (_installed) return;
		_installed = true;
		app.ViewActivated += (s, e) =>
		{
			try
			{
				var doc = e.Document; if (doc == null) return;
				_boundKey = Key(doc);
				_boundTitle = DocTitle(doc);
				Reconcile();
				try { ViewChanged?.Invoke(); } catch { }
			}
			catch { }
		};
		try
		{
			app.ControlledApplication.DocumentClosing += (s, e) =>
			{
				try
				{
					var doc = e.Document;
					// Linked documents and closes during a host swap record no entry, so
					// DocumentClosed returns early for them.
					if (doc == null || doc.IsLinked || HostSwap.Swapping) return;
					lock (_closingKey) { _closingKey[e.DocumentId] = Key(doc); }
				}
				catch { }
			};
			app.ControlledApplication.DocumentClosed += (s, e) =>
			{
				try
				{
					string key;
					// The entry is removed even when the close fails, so a cancelled close leaves
					// its windows open.
					lock (_closingKey) { if (!_closingKey.TryGetValue(e.DocumentId, out key)) return; _closingKey.Remove(e.DocumentId); }
					if (e.Status != RevitAPIEventStatus.Succeeded || HostSwap.Swapping) return;
					CloseDocWindows(key);
				}
				catch { }
			};
		}
		catch { }
		// Class handlers fire for every Window in the process; later checks in OnLoaded narrow
		// this to this assembly's windows.
		EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnLoaded));
		// SizeChanged retries tracking for windows skipped at load, such as one loaded while a
		// modal loop ran; the duplicate check prevents double entries.
		EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.SizeChangedEvent, new SizeChangedEventHandler((s, e) => OnLoaded(s, e)));
	}
	private static void CloseDocWindows(string key)
	{
		var targets = new List<Window>();
		lock (_watches)
		{
			_watches.RemoveAll(w => !w.WindowReference.IsAlive);
			foreach (var w in _watches.Where(w => string.Equals(w.path, key, StringComparison.Ordinal)))
				if (w.WindowReference.Target is Window win) targets.Add(win);
		}
		foreach (var win in targets)
		{
			// Closing is posted to each window's own dispatcher, and the finally block clears
			// FileClosed even if Close throws.
			try { win.Dispatcher.BeginInvoke((Action)(() => { try { FileClosed = true; if (win.IsLoaded) win.Close(); } catch { } finally { FileClosed = false; } })); } catch { }
		}
	}
	/// <summary>
	/// Saved documents are keyed by lowercased full path, so "C:\P\A.rvt" becomes "c:\p\a.rvt";
	/// unsaved ones use "new:" plus the title, so two unsaved documents with the same title share a
	/// key.
	/// </summary>
	private static string Key(Document doc)
	{
		string p = doc.PathName;
		return string.IsNullOrEmpty(p) ? "new:" + doc.Title : p.ToLowerInvariant();
	}
	private static string DocTitle(Document doc)
	{
		string p = doc.PathName;
		return string.IsNullOrEmpty(p) ? doc.Title : System.IO.Path.GetFileName(p);
	}
	private static void OnLoaded(object sender, RoutedEventArgs e)
	{
		try
		{
			if (!(sender is Window win) || _boundKey == null) return;
			if (win.GetType().Assembly != typeof(DocBinding).Assembly) return;
			if (IgnoreWindowTypes.Contains(win.GetType().Name)) return;
			if (ComponentDispatcher.IsThreadModal) return;
			lock (_watches)
			{
				if (_watches.Any(w => w.WindowReference.Target == (object)win)) return;
				var w = new TrackedWindow { WindowReference = new System.WeakReference(win), path = _boundKey, title = _boundTitle };
				_watches.Add(w);
				// Removing the entry on Closed keeps the list from holding closed windows until
				// the next cleanup.
				win.Closed += (s2, e2) => { lock (_watches) { _watches.Remove(w); } };
			}
		}
		catch { }
	}
	/// <summary>
	/// Closes w only when it is tracked and bound to a document other than the current one; returns
	/// true only if the window ended up unloaded, so a cancelled close or an untracked or matching
	/// window yields false.
	/// </summary>
	public static bool ReleaseIfStale(Window w)
	{
		try
		{
			if (w == null || _boundKey == null) return false;
			TrackedWindow sw;
			lock (_watches) { sw = _watches.FirstOrDefault(x => x.WindowReference.Target == (object)w); }
			if (sw == null || string.Equals(sw.path, _boundKey, StringComparison.Ordinal)) return false;
			w.Close();
			return !w.IsLoaded;
		}
		catch { return false; }
	}
	private static void Reconcile()
	{
		List<TrackedWindow> snapshot;
		// The snapshot is taken under the lock so dispatching and overlay work happen outside it.
		lock (_watches) { _watches.RemoveAll(w => !w.WindowReference.IsAlive); snapshot = _watches.ToList(); }
		foreach (TrackedWindow w in snapshot)
		{
			var win = w.WindowReference.Target as Window; if (win == null) continue;
			bool wrong = !string.Equals(w.path, _boundKey, StringComparison.Ordinal);
			try { win.Dispatcher.BeginInvoke((Action)(() => { StaleToggle(w, win, wrong); })); } catch { }
		}
	}
}

public static class ExportQuiet
{
	/// <summary>
	/// Counts exports in progress; the decrement stops at zero so an unmatched FileExported never
	/// makes the count negative.
	/// </summary>
	private static int _depth;
	public static bool Active { get { return _depth > 0; } }
	public static void Install(UIControlledApplication app)
	{
		app.ControlledApplication.FileExporting += (s, d) => _depth++;
		app.ControlledApplication.FileExported += (s, d) => { if (_depth > 0) _depth--; };
	}
}
}
