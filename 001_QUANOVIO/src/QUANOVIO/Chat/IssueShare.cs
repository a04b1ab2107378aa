using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using QUANOVIO.IssueRecord.Models;
using QUANOVIO.IssueRecord.Services;
using QUANOVIO.Shared;

namespace QUANOVIO.Chat
{
    /// <summary>The data of an issues message: the issue groups and the sender's project room and title.</summary>
    public class IssuePayload
    {
        public List<IssueGroup> Groups { get; set; } = new List<IssueGroup>();
        public string SrcRoom { get; set; }
        public string SrcTitle { get; set; }
    }

    /// <summary>
    /// The current model as the chat sees it (its project room and file name), and the sharing of
    /// Issue Record groups through the chat: packing the user's groups and importing received ones.
    /// </summary>
    public static class IssueShare
    {
        public static Document CurrentDoc()
        {
            try { return App.UIApp?.ActiveUIDocument?.Document; }
            catch { return null; }
        }

        public static string CurrentFileName()
        {
            Document doc = CurrentDoc();
            if (doc == null) return null;
            return string.IsNullOrEmpty(doc.PathName) ? doc.Title : Path.GetFileNameWithoutExtension(doc.PathName);
        }

        /// <summary>
        /// The room of the current workshared model's central file and Revit version, with its title;
        /// null when there is none (no model, not workshared, or no central path).
        /// </summary>
        public static string CurrentRoomId(out string title)
        {
            title = null;
            try
            {
                Document doc = CurrentDoc();
                if (doc == null || !doc.IsWorkshared) return null;
                ModelPath central = doc.GetWorksharingCentralModelPath();
                string path = central != null ? ModelPathUtils.ConvertModelPathToUserVisiblePath(central) : null;
                if (string.IsNullOrEmpty(path)) return null;
                string version = doc.Application.VersionNumber;
                title = ChatService.ProjectRoomTitle(path) ?? doc.Title;
                if (!string.IsNullOrEmpty(version)) title = title + global::Resources.Strings.gn() + version + global::Resources.Strings.bA();
                return ChatService.ProjectRoomId(path, version);
            }
            catch
            {
                return null;
            }
        }

        public static string CurrentProjectRoom(out string title) => CurrentRoomId(out title);

        /// <summary>The current model's issue groups; none without a model.</summary>
        public static List<IssueGroup> MyGroups()
        {
            Document doc = CurrentDoc();
            if (doc == null) return new List<IssueGroup>();
            return DataPersistenceService.Instance.GetGroups(DataPersistenceService.GetDocumentKey(doc)).ToList();
        }

        /// <summary>The message text: each group's name with its element count.</summary>
        public static string Summarize(List<IssueGroup> groups)
        {
            return string.Join("\n", groups.Select(g => g.Name + " (" + g.Elements.Count + ")"));
        }

        public static string BuildPayload(List<IssueGroup> groups)
        {
            string title;
            string room = CurrentRoomId(out title);
            return JsonConvert.SerializeObject(new IssuePayload { Groups = groups, SrcRoom = room, SrcTitle = title ?? CurrentFileName() });
        }

        /// <summary>Null when the payload can't be read.</summary>
        public static IssuePayload Parse(string payload)
        {
            try { return JsonConvert.DeserializeObject<IssuePayload>(payload ?? string.Empty); }
            catch { return null; }
        }

        /// <summary>
        /// Adds the groups to the current model's issue record as new groups (fresh ids, so a group
        /// imported twice stays two groups). Gives the number added; 0 with error when there is no model.
        /// </summary>
        public static int Import(IssuePayload payload, out string error)
        {
            error = null;
            Document doc = CurrentDoc();
            if (doc == null)
            {
                error = Lang.T("열린 모델이 없습니다.", "No model is open.");
                return 0;
            }
            string key = DataPersistenceService.GetDocumentKey(doc);
            int count = 0;
            foreach (IssueGroup group in payload.Groups.Where(g => g != null))
            {
                group.Id = Guid.NewGuid().ToString();
                DataPersistenceService.Instance.SaveGroup(key, group);
                count++;
            }
            return count;
        }
    }
}
