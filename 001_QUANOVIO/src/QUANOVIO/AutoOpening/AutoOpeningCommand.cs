/*
 * Implements a Revit external command that, after a paid-licence check, shows one modeless
 * AutoOpeningWindow parented to Revit's main window. A still-loaded window that
 * DocBinding.ReleaseIfStale does not release is restored instead of being duplicated.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.License;
using QUANOVIO.Shared;

namespace QUANOVIO.AutoOpening;

/// <summary>
/// Holds the settings bundle for openings. Categories start empty, links are included and Shape is
/// Auto by default.
/// </summary>
public class OpeningOptions
{
	public List<BuiltInCategory> Categories = new List<BuiltInCategory>();

	public double ClearanceMm;

	public bool IncludeLinks = true;

	public ExistingMode Existing;

	public OpeningShape Shape = OpeningShape.Auto;
}
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class AutoOpeningCommand : IExternalCommand
{
	/// <summary>
	/// Static, so it is shared across command runs and allows at most one window at a time.
	/// </summary>
	private static AutoOpeningWindow activeWindow;

	public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
	{
		try
		{
			if (!LicenseGuard.VerifyPaid())
			{
				return Result.Cancelled;
			}
			UIApplication application = commandData.Application;
			if (activeWindow != null && activeWindow.IsLoaded && !DocBinding.ReleaseIfStale(activeWindow))
			{
				WindowHelper.Restore(activeWindow);
				return Result.Succeeded;
			}
			activeWindow = null;
			OpeningEventHandler openingEventHandler = new OpeningEventHandler();
			// The close callback clears the static, so the next run builds a fresh window.
			activeWindow = new AutoOpeningWindow(SafeEvent.Create(openingEventHandler), openingEventHandler, false, delegate
			{
				activeWindow = null;
			});
			WindowInteropHelper helper = new WindowInteropHelper(activeWindow);
			// A native handle must exist before Revit's window handle can be set as owner.
			helper.EnsureHandle();
			helper.Owner = application.MainWindowHandle;
			activeWindow.Show();
			return Result.Succeeded;
		}
		catch (Exception ex)
		{
			// On failure the text goes into Revit's message parameter alongside Result.Failed.
			message = Lang.T("Error: ", "错误：") + ex.Message;
			return Result.Failed;
		}
	}
}
