/*
 * Wraps grid picking in a Revit external event. Execute runs a multi-pick restricted by
 * GridSelectionFilter and wraps each picked Grid in a GridData. It then hands the list to the
 * OnGridsSelected callback. The callback fires on success, on cancel and after other errors.
 * SelectedGrids is a single list reused across runs and passed to the callback by reference.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.Exceptions;

namespace QUANOVIO.Shared
{
    /// <summary>
    /// 그리드 데이터 모델
    /// </summary>
    public class GridData
    {
        public ElementId Id { get; }
        public string Name { get; }
        public Grid RevitGrid { get; }
        public Autodesk.Revit.DB.Curve Curve { get; }

        public GridData(Autodesk.Revit.DB.Grid grid)
        {
            RevitGrid = grid;
            Id = grid.Id;
            Curve = grid.Curve;
            // A grid with a null Name falls back to a fixed placeholder text.
            var rawName = grid.Name ?? "이름없음";
            var isLine = Curve is Autodesk.Revit.DB.Line;
            // Any non-line curve, such as an arc, gets a suffix on its display name so it can be
            // told apart in lists.
            Name = isLine ? rawName : rawName + "(호그리드)";
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// External Event Handler로 그리드 선택
    /// </summary>
    public class GridSelectionHandler : IExternalEventHandler
    {
        public List<GridData> SelectedGrids { get; private set; } = new List<GridData>();
        private Action<List<GridData>> _onGridsSelected;

        public Action<List<GridData>> OnGridsSelected
        {
            get => _onGridsSelected;
            set => _onGridsSelected = value;
        }

        /// <summary>
        /// External Event 실행
        /// </summary>
        public void Execute(UIApplication app)
        {
            try
            {
                var uiDoc = app.ActiveUIDocument;
                var selection = uiDoc.Selection;

                // 그리드 선택
                var refs = selection.PickObjects(
                    ObjectType.Element,
                    new GridSelectionFilter(),
                    "그리드 선택 (ESC 누르면 전체 선택됨)");

                var doc = uiDoc.Document;
                // Clearing runs only after PickObjects returns, so a cancelled pick leaves the
                // previous run's grids in place.
                SelectedGrids.Clear();

                foreach (var r in refs)
                {
                    var elem = doc.GetElement(r.ElementId);
                    // The type check guards the cast; any picked element that is not a Grid is
                    // skipped.
                    if (elem is Autodesk.Revit.DB.Grid grid)
                    {
                        SelectedGrids.Add(new GridData(grid));
                    }
                }

                // The callback receives the same list instance that the next run will clear and
                // refill.
                _onGridsSelected?.Invoke(SelectedGrids);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Cancelling the pick lands here and still notifies, with whatever SelectedGrids
                // held before (empty on the first run).
                _onGridsSelected?.Invoke(SelectedGrids);
            }
            catch (Exception ex)
            {
                // Other failures show the message first and then notify, so the caller is not left
                // waiting.
                Msg.Show(ex.Message, Lang.T("그리드 선택", "Grid Selection"));
                _onGridsSelected?.Invoke(SelectedGrids);
            }
        }

        /// <summary>
        /// External Event 이름
        /// </summary>
        public string GetName()
        {
            return "GridSelectionHandler";
        }
    }

    /// <summary>
    /// 그리드만 선택 가능하도록 필터링
    /// </summary>
    public class GridSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem)
        {
            // Accepts by category id only; a null element or a null category yields false.
            return elem?.Category?.Id.Value == -2000220; // OST_Grids
        }

        public bool AllowReference(Autodesk.Revit.DB.Reference reference, Autodesk.Revit.DB.XYZ position)
        {
            // Rejecting every reference means only whole elements can be picked.
            return false;
        }
    }
}
