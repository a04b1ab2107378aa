/*
 * Opens the element browser as a modeless window owned by the Revit main window, or brings an open
 * one back to the front and asks it to refresh. The window is held in a static field that is
 * cleared when it closes, so later runs of the command reuse it.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.Shared;
using Resources;
using RevitBridge;
using System;
using System.Windows.Interop;

namespace QUANOVIO.Warnings
{
	[Transaction(TransactionMode.Manual)]
	public class WarningsCommand : IExternalCommand
	{
		private static ElementBrowserWindow browserWindow;

		public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
		{
			try
			{
				App.UIApp = commandData.Application;
				// An existing window is reused only if it is loaded and DocBinding.ReleaseIfStale
				// returns false; otherwise a new window replaces the reference.
				if (browserWindow != null && browserWindow.IsLoaded && !DocBinding.ReleaseIfStale(browserWindow))
				{
					WindowHelper.Restore(browserWindow);
					browserWindow.RequestRefresh();
				}
				else
				{
					browserWindow = new ElementBrowserWindow(new RevitQueue(Strings.Rt()));
					WindowInteropHelper helper = new WindowInteropHelper(browserWindow);
					helper.EnsureHandle();
					helper.Owner = commandData.Application.MainWindowHandle;
					// Clearing the static field on close makes the next run build a fresh window
					// instead of touching a closed one.
					browserWindow.Closed += delegate
					{
						browserWindow = null;
					};
					browserWindow.Show();
				}
				return Result.Succeeded;
			}
			catch (Exception ex)
			{
				// Any exception becomes a Failed result with its message handed back to Revit.
				message = ex.Message;
				return Result.Failed;
			}
		}
	}
}
