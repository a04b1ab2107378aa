using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace QUANOVIO.FindView
{
    /// <summary>
    /// Ejecuta una edición en modo API sobre un elemento concreto del documento,
    /// dentro de una transacción propia. Se rellena
    /// [TargetId, Field, NewValue, OnResult] y se encola en el handler externo.
    /// Siempre abre una transacción nueva; no reutiliza transacciones existentes.
    /// </summary>
    public class EditElementEventHandler : IExternalEventHandler
    {
        private ElementId targetId;   // ElementId del elemento a editar
        private EditField field;
        private string newValue;
        private Action<bool, string> onResult;

        public ElementId TargetId
        {
            get => targetId;
            set => targetId = value;
        }

        public EditField Field
        {
            get => field;
            set => field = value;
        }

        public string NewValue
        {
            get => newValue;
            set => newValue = value;
        }

        /// <summary>
        /// Callback de resultado: (exito, mensaje de error o null). El caller decide
        /// qué mostrar.
        /// </summary>
        public Action<bool, string> OnResult
        {
            get => onResult;
            set => onResult = value;
        }

        /// <summary>
        /// Runs on the Revit API thread when the external event is raised. OnResult is invoked
        /// exactly once per run, either on the early return or at the end.
        /// </summary>
        public void Execute(UIApplication uiapp)
        {
            bool success = false;
            string error = null;

            try
            {
                Document document = uiapp.ActiveUIDocument?.Document;
                Element element = document?.GetElement(TargetId);
                // With no active document or no element for TargetId, a localized failure message
                // is reported and no transaction is opened.
                if (document == null || element == null)
                {
                    OnResult?.Invoke(false, Shared.Lang.T(Resources.Strings.Cwn(), Resources.Strings.CwO()));
                    return;
                }

                using (Transaction tx = new Transaction(document, Resources.Strings.Cwo()))
                {
                    tx.Start();
                    switch (Field)
                    {
                        // The casts below throw when the element is not of the expected type. The
                        // catch turns that into a failed result with the exception message.
                        case EditField.ViewName:
                            ((View)element).Name = NewValue;
                            break;
                        case EditField.SheetNumber:
                            ((ViewSheet)element).SheetNumber = NewValue;
                            break;
                        case EditField.SheetName:
                            ((ViewSheet)element).Name = NewValue;
                            break;
                        // FamilyName and any unlisted field rename the element itself.
                        case EditField.FamilyName:
                        default:
                            element.Name = NewValue;
                            break;
                    }
                    // success is set only after a commit. If the commit throws, disposing the
                    // started transaction rolls back the rename.
                    TxCheck.CommitOrThrow(tx);
                    success = true;
                }
            }
            catch (Exception ex)
            {
                success = false;
                error = ex.Message;
            }

            // On success the error is null.
            OnResult?.Invoke(success, error);
        }

        public string GetName() => Resources.Strings.CwP();
    }
}
