using Autodesk.Revit.UI;

namespace QUANOVIO.FindView
{
    /// <summary>
    /// Pide que se active una vista concreta del proyecto. El objeto se rellena
    /// fuera del contexto de la API y se encola para ejecutarse aquí.
    /// </summary>
    public class OpenViewEventHandler : IExternalEventHandler
    {
        private Autodesk.Revit.DB.View targetView;   // View elegida en la lista del panel

        /// <summary>Vista a activar (View, o ViewSheet que es un View).</summary>
        public Autodesk.Revit.DB.View TargetView
        {
            get => targetView;
            set => targetView = value;
        }

        public void Execute(UIApplication uiapp)
        {
            // With no target or no active document, it returns without any feedback.
            if (TargetView == null)
            {
                return;
            }
            UIDocument uidoc = uiapp.ActiveUIDocument;
            if (uidoc == null)
            {
                return;
            }
            // Exceptions from setting ActiveView are swallowed, so the caller never learns whether
            // activation happened.
            try
            {
                if (TargetView is Autodesk.Revit.DB.ViewSheet sheet)
                {
                    uidoc.ActiveView = sheet;
                }
                else
                {
                    uidoc.ActiveView = TargetView;
                }
            }
            catch
            {
                // La vista puede no ser activable.
            }
        }

        public string GetName() => Resources.Strings.Cwp();
    }
}
