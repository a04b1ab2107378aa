using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using QUANOVIO.Shared;

namespace QUANOVIO.Chat
{
    /// <summary>A shared view: its unique id and name in the model of the room it came from.</summary>
    public class ViewRef
    {
        public string Uid { get; set; }
        public string Name { get; set; }
        public string SrcRoom { get; set; }
    }

    /// <summary>The data of a views message: the views, the sender's note and the sender's project room.</summary>
    public class ViewPayload
    {
        public List<ViewRef> Views { get; set; } = new List<ViewRef>();
        public string Note { get; set; }
        public string SrcRoom { get; set; }
    }

    /// <summary>
    /// Shares views in the chat: builds a views message from picked view ids, reads one back, and
    /// opens a shared view in the current model through an external event.
    /// </summary>
    public static class ViewShare
    {
        private static readonly OpenViewHandler Handler = new OpenViewHandler();
        private static ExternalEvent _openEvent;

        /// <summary>Made while Revit lets an external event be created (the chat window opens from a command).</summary>
        public static void EnsureEvent()
        {
            if (_openEvent == null) _openEvent = ExternalEvent.Create(Handler);
        }

        /// <summary>Null when no model is open or none of the ids is a view.</summary>
        public static ViewPayload Build(List<ElementId> viewIds, string note)
        {
            Document doc = IssueShare.CurrentDoc();
            if (doc == null || viewIds == null) return null;
            string title;
            string room = IssueShare.CurrentRoomId(out title);
            List<ViewRef> views = viewIds.Select(id => doc.GetElement(id) as View).Where(v => v != null)
                .Select(v => new ViewRef { Uid = v.UniqueId, Name = v.Name, SrcRoom = room }).ToList();
            return views.Count == 0 ? null : new ViewPayload { Views = views, Note = note, SrcRoom = room };
        }

        /// <summary>The message text: the view names, then the note on its own line.</summary>
        public static string Summarize(ViewPayload payload)
        {
            string names = string.Join(", ", payload.Views.Select(v => v.Name));
            return string.IsNullOrWhiteSpace(payload.Note) ? names : names + "\n" + payload.Note;
        }

        public static string Serialize(ViewPayload payload) => JsonConvert.SerializeObject(payload);

        /// <summary>The views of a views message; an unreadable payload gives none.</summary>
        public static List<ViewRef> Parse(string payload)
        {
            try
            {
                ViewPayload p = JsonConvert.DeserializeObject<ViewPayload>(payload ?? string.Empty);
                if (p?.Views == null) return new List<ViewRef>();
                foreach (ViewRef v in p.Views) v.SrcRoom = v.SrcRoom ?? p.SrcRoom;
                return p.Views;
            }
            catch
            {
                return new List<ViewRef>();
            }
        }

        /// <summary>
        /// A view from this project's room is found by its unique id, one from another room by its
        /// name. False, with the reason in message, when the view is not in the current model.
        /// </summary>
        public static bool RequestOpen(ViewRef view, string srcRoom, out string message)
        {
            message = null;
            Document doc = IssueShare.CurrentDoc();
            string title;
            bool sameRoom = !string.IsNullOrEmpty(srcRoom) && srcRoom == IssueShare.CurrentRoomId(out title);
            View target = doc == null ? null : sameRoom
                ? doc.GetElement(view.Uid ?? string.Empty) as View
                : new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().FirstOrDefault(v => !v.IsTemplate && v.Name == view.Name);
            if (target == null || _openEvent == null)
            {
                message = Lang.T("이 모델에 '" + view.Name + "' 뷰가 없습니다.", "The view '" + view.Name + "' is not in this model.");
                return false;
            }
            Handler.ViewId = target.Id;
            _openEvent.Raise();
            return true;
        }

        private sealed class OpenViewHandler : IExternalEventHandler
        {
            public ElementId ViewId;

            public void Execute(UIApplication app)
            {
                UIDocument uidoc = app.ActiveUIDocument;
                if (uidoc?.Document.GetElement(ViewId) is View view) uidoc.ActiveView = view;
            }

            public string GetName() => nameof(ViewShare);
        }
    }
}
