/*
 * Opens the auto-tag window as a modeless window owned by Revit, but only after a paid-license
 * check passes. A static field holds the window between command runs, so a run that finds a live
 * window restores it instead of building another. A new window gets a fresh handler, an external
 * event wrapping that handler, and a callback that clears the field when the window closes. Any
 * exception becomes a failed result whose message is a localized prefix followed by the exception
 * text.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace QUANOVIO.AutoTag
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class AutoTagCommand : IExternalCommand
    {
        /// <summary>
        /// Outlives each Execute call; it is cleared by the window's close callback or when
        /// ReleaseIfStale returns true.
        /// </summary>
        private static AutoTagWindow pop;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // Otomatik, Hizala(+Kaydir), Ilerle, Yay tumu yazma => ucretli.
                // Kapali yolda kesici acilmaz, hicbir sey tetiklenmez.
                if (!License.LicenseGuard.VerifyPaid()) return Result.Cancelled;

                UIApplication uiapp = commandData.Application;
                if (pop != null && pop.IsLoaded)
                {
                    // A false return keeps the existing window, which is brought back to view. A
                    // true return drops the reference so a new window is built below.
                    if (!Shared.DocBinding.ReleaseIfStale(pop))
                    {
                        Shared.WindowHelper.Restore(pop);
                        return Result.Succeeded;
                    }
                    pop = null;
                }

                TagAlignEventHandler h = new TagAlignEventHandler();
                // The handler goes in twice: once wrapped in the external event and once as the
                // raw object.
                pop = new AutoTagWindow(Shared.SafeEvent.Create(h), h, () => pop = null);

                IntPtr owner = uiapp.MainWindowHandle;
                System.Windows.Interop.WindowInteropHelper helper =
                    new System.Windows.Interop.WindowInteropHelper(pop);
                // The native handle must exist before Owner can be set. Owning by Revit's main
                // window keeps this window in front of Revit and minimized with it.
                helper.EnsureHandle();
                helper.Owner = owner;
                pop.Show();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = Shared.Lang.T(Resources.Strings.ErrOpen, Resources.Strings.ErrOpenEn) + ex.Message;
                return Result.Failed;
            }
        }
    }
}
