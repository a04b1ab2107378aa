/*
 * Runs site work inside Revit's API context when its external event fires; the caller sets Action,
 * Dataset, Options and any forced anchor, then raises the event. Build picks a plan anchor,
 * creates the site geometry in one transaction, records the anchor in the document and hands the
 * result to OnDone. ShowMass unhides the Mass category in the active view. Any error, including a
 * missing document or an empty dataset, goes to OnError as a message instead of being thrown.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.Shared;

namespace QUANOVIO.AutoContour
{
    public class AutoContourHandler : IExternalEventHandler
    {
        public enum SiteAction
        {
            Build,
            ShowMass
        }

        public SiteDataset Dataset;

        public SiteOptions Options = new SiteOptions();

        public double? ForcedAnchorX;

        public double? ForcedAnchorY;

        public Action<SiteBuildResult> OnDone;

        public Action<string> OnError;

        /// <summary>
        /// Set during Execute when a stored anchor is replaced, and cleared at the start of every
        /// run.
        /// </summary>
        private bool anchorReset;

        public SiteAction Action;
        public void Execute(Autodesk.Revit.UI.UIApplication app)
        {
            anchorReset = false;
            try
            {
                Autodesk.Revit.DB.Document document = ((app.ActiveUIDocument != null) ? app.ActiveUIDocument.Document : null);
                if ((object)document == null)
                {
                    ReportError(Lang.T(Resources.Strings.Un(), Resources.Strings.UO()));
                    return;
                }
                if (Action == SiteAction.ShowMass)
                {
                    ShowMassCategory(app, document);
                    return;
                }
                if (Dataset == null || Dataset.Contours.Count == 0)
                {
                    ReportError(Lang.T(Resources.Strings.Uo(), Resources.Strings.UP()));
                    return;
                }
                // Anchor priority is both forced values, then the anchor stored in the document,
                // then the anchor computed from the dataset. A stored anchor more than 15000
                // dataset units from the computed one is replaced. Stored (0, 0) and computed
                // (12000, 9000) are exactly 15000 apart, so the stored anchor is kept.
                SiteBuilder.ComputeAnchor(Dataset, out var computedX, out var computedY);
                double anchorX;
                double anchorY;
                if (ForcedAnchorX.HasValue && ForcedAnchorY.HasValue)
                {
                    anchorX = ForcedAnchorX.Value;
                    anchorY = ForcedAnchorY.Value;
                }
                else if (SiteAnchorStore.TryGet(document, out anchorX, out anchorY))
                {
                    double dx = computedX - anchorX;
                    double dy = computedY - anchorY;
                    if (Math.Sqrt(dx * dx + dy * dy) > 15000.0)
                    {
                        anchorX = computedX;
                        anchorY = computedY;
                        anchorReset = true;
                    }
                }
                else
                {
                    anchorX = computedX;
                    anchorY = computedY;
                }
                SiteBuildResult siteBuildResult;
                // If the commit check throws, the catch reports the message; the anchor is then
                // not saved and OnDone is not called.
                using (Transaction transaction = new Transaction(document, Resources.Strings.hJ()))
                {
                    transaction.Start();
                    siteBuildResult = SiteBuilder.Build(document, Dataset, Options, anchorX, anchorY);
                    TxCheck.CommitOrThrow(transaction);
                }
                // Mass visibility is checked only when something was created, and the anchor is
                // saved only after the build transaction has committed.
                siteBuildResult.MassHiddenInView = siteBuildResult.Created > 0 && IsMassHidden(document, app.ActiveUIDocument.ActiveView);
                SiteAnchorStore.Save(document, anchorX, anchorY);
                if (anchorReset)
                {
                    siteBuildResult.Notes.Add(Lang.T(Resources.Strings.Up(), Resources.Strings.UQ()));
                }
                OnDone?.Invoke(siteBuildResult);
            }
            catch (Exception ex)
            {
                ReportError(ex.Message);
            }
        }

        /// <summary>
        /// Returns false rather than failing when there is no view, no Mass category, or the query
        /// throws.
        /// </summary>
        private static bool IsMassHidden(Document document, View view)
        {
            try
            {
                if ((object)view == null)
                {
                    return false;
                }
                Category category = Category.GetCategory(document, BuiltInCategory.OST_Mass);
                if ((object)category == null)
                {
                    return false;
                }
                return view.GetCategoryHidden(category.Id);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Unhides the Mass category in the active view in its own transaction, and does nothing
        /// without an active view or the category.
        /// </summary>
        private void ShowMassCategory(Autodesk.Revit.UI.UIApplication app, Document document)
        {
            try
            {
                View activeView = app.ActiveUIDocument.ActiveView;
                Category category = Category.GetCategory(document, BuiltInCategory.OST_Mass);
                if (activeView != null && category != null)
                {
                    using Transaction transaction = new Transaction(document, Resources.Strings.Uq());
                    transaction.Start();
                    activeView.SetCategoryHidden(category.Id, false);
                    TxCheck.CommitOrThrow(transaction);
                }
            }
            catch (Exception ex)
            {
                ReportError(ex.Message);
            }
        }

        private void ReportError(string message)
        {
            OnError?.Invoke(message);
        }

        public string GetName()
        {
            return Resources.Strings.UR();
        }
    }
}
