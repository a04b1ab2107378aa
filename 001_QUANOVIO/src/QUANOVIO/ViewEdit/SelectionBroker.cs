/*
 * Keeps the last confirmed sheet, view and link ElementId selections in static lists. Each Confirm
 * method replaces its list first and then raises its matching event with no arguments, so
 * subscribers read the new selection from the property.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace QUANOVIO.ViewEdit;

/// <summary>
/// 메인 창 ↔ 브릿지를 잇는 선택 정보 전달.
/// Confirm* 호출 시 선택을 보관하고, 해당 이벤트로 구독자에게 알린다.
/// </summary>
public static class SelectionBroker
{
    /// <summary>
    /// The getter hands out the stored list itself, and only ConfirmSheets replaces it.
    /// </summary>
    public static List<ElementId> SelectedSheetIds
    {
        get
        {
            return selectedSheetIds;
        }

        private set
        {
            selectedSheetIds = value;
        }
    }

    public static List<ElementId> SelectedViewIds
    {
        get
        {
            return selectedViewIds;
        }

        private set
        {
            selectedViewIds = value;
        }
    }

    public static List<ElementId> SelectedLinkIds
    {
        get
        {
            return selectedLinkIds;
        }

        private set
        {
            selectedLinkIds = value;
        }
    }

    /// <summary>시트 선택이 확정될 때 알린다.</summary>
    public static event System.Action SheetsConfirmed;

    public static event System.Action ViewsConfirmed;

    public static event System.Action LinksConfirmed;

    public static void ConfirmSheets(IEnumerable<ElementId> ids)
    {
        // The copy is stored before the event fires so that handlers see the new list. A null ids
        // throws here, so no event is raised.
        SelectedSheetIds = new List<ElementId>(ids);
        SheetsConfirmed?.Invoke();
    }

    public static void ConfirmViews(IEnumerable<ElementId> ids)
    {
        SelectedViewIds = new List<ElementId>(ids);
        ViewsConfirmed?.Invoke();
    }

    public static void ConfirmLinks(IEnumerable<ElementId> ids)
    {
        SelectedLinkIds = new List<ElementId>(ids);
        LinksConfirmed?.Invoke();
    }

    /// <summary>
    /// Starts empty, so reads made before any Confirm call get an empty list rather than null.
    /// </summary>
    private static List<ElementId> selectedSheetIds = new List<ElementId>();

    private static List<ElementId> selectedViewIds = new List<ElementId>();

    private static List<ElementId> selectedLinkIds = new List<ElementId>();
}
