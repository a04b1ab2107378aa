/*
 * Bridges UI code to Revit's API context by pairing each operation's handler object with an
 * ExternalEvent. Every Raise method first copies its arguments onto the matching handler's
 * properties, then queues that handler's event through SafeEvent. The handler properties therefore
 * act as the pending request until Revit runs the handler. Results come back asynchronously
 * through GroupSaved, GroupChanged, LinksLoaded and ColorApplied, which relay the handlers' own
 * callbacks. The pick-hide/show callbacks and the composite mode are shared between the
 * save-selection and add-elements handlers.
 */
using Autodesk.Revit.UI;
using QUANOVIO.IssueRecord.Models;
using QUANOVIO.IssueRecord.Services.Handlers;
using QUANOVIO.Shared;
using Mode = QUANOVIO.Shared.Composites.Mode;

namespace QUANOVIO.IssueRecord.Services;

public class ExternalEventService : IDisposable
{
    /// <summary>
    /// Each handler holds the parameters of its next run, and the ExternalEvent created from it in
    /// the constructor is what gets queued.
    /// </summary>
    private readonly SaveSelectionHandler saveSelectionHandler = new();
    private readonly ZoomToElementsHandler zoomHandler = new();
    private readonly OverrideColorHandler colorHandler = new();
    private readonly SelectElementsHandler selectHandler = new();
    private readonly Create3DViewHandler create3DViewHandler = new();
    private readonly AddElementsHandler addElementsHandler = new();
    private readonly LoadLinksHandler loadLinksHandler = new();
    private readonly ExportPptHandler exportPptHandler = new();
    private readonly ExternalEvent saveSelectionEvent;
    private readonly ExternalEvent zoomEvent;
    private readonly ExternalEvent colorEvent;
    private readonly ExternalEvent selectEvent;
    private readonly ExternalEvent create3DViewEvent;
    private readonly ExternalEvent addElementsEvent;
    private readonly ExternalEvent loadLinksEvent;
    private readonly ExternalEvent exportPptEvent;
    private readonly CheckDeletedHandler checkDeletedHandler = new();
    private readonly ExternalEvent checkDeletedEvent;
    /// <summary>
    /// These are backing fields for PickHide and PickShow; the handlers keep their own copies, so
    /// only the property setters keep all three in step.
    /// </summary>
    private Action? pickHide;
    private Action? pickShow;

    public event Action<IssueGroup>? GroupSaved;
    public event Action<IssueGroup, int, int>? GroupChanged;
    public event Action<List<LinkInstanceData>>? LinksLoaded;

    /// <summary>
    /// Setting this forwards the same callback to both picking handlers, so saving a selection and
    /// adding elements hide the UI the same way during a pick.
    /// </summary>
    public Action? PickHide
    {
        get => pickHide;
        set
        {
            pickHide = value;
            saveSelectionHandler.OnRequestHide = value;
            addElementsHandler.OnRequestHide = value;
        }
    }
    public Action? PickShow
    {
        get => pickShow;
        set
        {
            pickShow = value;
            saveSelectionHandler.OnRequestShow = value;
            addElementsHandler.OnRequestShow = value;
        }
    }
    /// <summary>
    /// The getter reads from the save-selection handler only, while the setter writes both
    /// handlers, so the two agree as long as the mode is changed through this property.
    /// </summary>
    public Mode CompositeMode
    {
        get => saveSelectionHandler.CompositeMode;
        set
        {
            saveSelectionHandler.CompositeMode = value;
            addElementsHandler.CompositeMode = value;
        }
    }

    /// <summary>
    /// Events are created from the handler fields initialized above, then handler callbacks are
    /// wired to the private relays at the end of the class so subscribers to this service receive
    /// results.
    /// </summary>
    public ExternalEventService()
    {
        saveSelectionEvent = SafeEvent.Create(saveSelectionHandler);
        zoomEvent = SafeEvent.Create(zoomHandler);
        colorEvent = SafeEvent.Create(colorHandler);
        selectEvent = SafeEvent.Create(selectHandler);
        create3DViewEvent = SafeEvent.Create(create3DViewHandler);
        addElementsEvent = SafeEvent.Create(addElementsHandler);
        loadLinksEvent = SafeEvent.Create(loadLinksHandler);
        exportPptEvent = SafeEvent.Create(exportPptHandler);
        checkDeletedEvent = SafeEvent.Create(checkDeletedHandler);
        saveSelectionHandler.GroupSaved += HandleGroupSaved;
        addElementsHandler.GroupChanged += HandleGroupChanged;
        loadLinksHandler.OnLinksLoaded = HandleLinksLoaded;
        colorHandler.Done = HandleColorDone;
    }

    /// <summary>
    /// Arguments are the group and clear flag stored on the color handler when it finishes,
    /// followed by the applied and skipped counts.
    /// </summary>
    public event Action<IssueGroup, bool, int, int>? ColorApplied;

    /// <summary>
    /// The values stay on the handler until Revit runs it, and a second call before that replaces
    /// them.
    /// </summary>
    public void RaiseSaveSelection(string name, string note, string colorHex)
    {
        saveSelectionHandler.RequestedGroupName = name;
        saveSelectionHandler.RequestedNote = note;
        saveSelectionHandler.RequestedColor = colorHex;
        SafeEvent.RaiseQueued(saveSelectionEvent);
    }
    public void RaiseZoomTo(IssueGroup group)
    {
        zoomHandler.TargetGroup = group;
        SafeEvent.RaiseQueued(zoomEvent);
    }
    /// <summary>
    /// Apply and clear share one handler and one event; the Clear flag selects the mode.
    /// </summary>
    public void RaiseApplyColor(IssueGroup group)
    {
        colorHandler.TargetGroup = group;
        colorHandler.Clear = false;
        SafeEvent.RaiseQueued(colorEvent);
    }
    public void RaiseClearColor(IssueGroup group)
    {
        colorHandler.TargetGroup = group;
        colorHandler.Clear = true;
        SafeEvent.RaiseQueued(colorEvent);
    }
    public void RaiseSelectInRevit(IssueGroup group)
    {
        selectHandler.TargetGroup = group;
        SafeEvent.RaiseQueued(selectEvent);
    }
    public void RaiseCreate3DView(IssueGroup group)
    {
        create3DViewHandler.TargetGroup = group;
        SafeEvent.RaiseQueued(create3DViewEvent);
    }
    /// <summary>
    /// InputIds is reset to null so an id list from an earlier RaiseAddById does not remain on the
    /// handler for a pick request.
    /// </summary>
    public void RaiseAddHostPick(string groupId)
    {
        addElementsHandler.TargetGroupId = groupId;
        addElementsHandler.Source = AddSource.HostPick;
        addElementsHandler.InputIds = null;
        SafeEvent.RaiseQueued(addElementsEvent);
    }
    public void RaiseAddLinkedPick(string groupId)
    {
        addElementsHandler.TargetGroupId = groupId;
        addElementsHandler.Source = AddSource.LinkedPick;
        addElementsHandler.InputIds = null;
        SafeEvent.RaiseQueued(addElementsEvent);
    }
    /// <summary>
    /// Unlike the pick variants, this supplies element ids directly, together with a link instance
    /// id.
    /// </summary>
    public void RaiseAddById(string groupId, long linkInstanceId, List<long> ids)
    {
        addElementsHandler.TargetGroupId = groupId;
        addElementsHandler.Source = AddSource.ById;
        addElementsHandler.LinkInstanceId = linkInstanceId;
        addElementsHandler.InputIds = ids;
        SafeEvent.RaiseQueued(addElementsEvent);
    }
    /// <summary>
    /// All export options and the completion callback are stored on the handler before queuing, and
    /// done becomes the handler's OnDone.
    /// </summary>
    public void RaiseExportPpt(List<IssueGroup> groups, PptGrouping grouping,
        bool images, bool cover, bool plan, string path, Action<string, string, string> done)
    {
        exportPptHandler.Groups = groups;
        exportPptHandler.Grouping = grouping;
        exportPptHandler.Images = images;
        exportPptHandler.Cover = cover;
        exportPptHandler.Plan = plan;
        exportPptHandler.OutPath = path;
        exportPptHandler.OnDone = done;
        SafeEvent.RaiseQueued(exportPptEvent);
    }
    public void RaiseLoadLinks() => SafeEvent.RaiseQueued(loadLinksEvent);
    public void RaiseCheckDeleted(
        List<IssueGroup> groups,
        Action<HashSet<IssueElement>> done)
    {
        checkDeletedHandler.Groups = groups;
        checkDeletedHandler.Done = done;
        SafeEvent.RaiseQueued(checkDeletedEvent);
    }
    /// <summary>
    /// Disposes each of the nine external events; the handler objects and their callback wiring are
    /// left as they are.
    /// </summary>
    public void Dispose()
    {
        saveSelectionEvent.Dispose();
        zoomEvent.Dispose();
        colorEvent.Dispose();
        selectEvent.Dispose();
        create3DViewEvent.Dispose();
        addElementsEvent.Dispose();
        loadLinksEvent.Dispose();
        exportPptEvent.Dispose();
        checkDeletedEvent.Dispose();
    }
    private void HandleGroupSaved(IssueGroup group) => this.GroupSaved?.Invoke(group);
    private void HandleGroupChanged(IssueGroup group, int added, int skipped) => this.GroupChanged?.Invoke(group, added, skipped);
    private void HandleLinksLoaded(List<LinkInstanceData> links) => LinksLoaded?.Invoke(links);
    /// <summary>
    /// TargetGroup and Clear are read at completion time, so the reported group and mode are
    /// whatever the latest RaiseApplyColor or RaiseClearColor call stored.
    /// </summary>
    private void HandleColorDone(int applied, int skipped) => ColorApplied?.Invoke(colorHandler.TargetGroup, colorHandler.Clear, applied, skipped);
}
