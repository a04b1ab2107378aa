/*
 * Collects what a view-copy window needs about each Revit view, and opens that window from a
 * command. ViewItem flattens a View into plain strings: name, type, discipline, dependent flag and
 * every parameter value keyed by parameter name, with per-field fallbacks so one unreadable value
 * does not stop construction. CopyViewCommand keeps the window, its RevitApiHandler and the
 * ExternalEvent in static fields. These live for the whole Revit session, so repeated runs reuse a
 * single handler and event and bring back an open window instead of creating a second one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using QUANOVIO.Shared;

namespace QUANOVIO.CopyView
{
    // ViewItem 클래스
    public class ViewItem
    {
        public ElementId Id { get; set; }
        public string Name { get; set; }
        public string ViewType { get; set; }
        public string ViewTypeKorean { get; set; }
        public bool IsDependent { get; set; }
        public string ViewCategory { get; set; }
        public string Discipline { get; set; }
        public Dictionary<string, string> AllParameters { get; set; }
        public string GroupingValue { get; set; }
        public string GroupingValue2 { get; set; }
        public int BrowserDepth { get; set; }

        public static string BrowserOrgName;
        public static string BrowserError;
        public static string DocKey;

        /// <summary>
        /// k is zero-based while the key suffix is one-based, so k=0 gives a key ending in
        /// "Level1".
        /// </summary>
        public static string BrowserKey(int k) { return Lang.T("★브라우저조직_레벨", "★BrowserOrg_Level") + (k + 1).ToString(); }

        public ViewItem(View view)
        {
            AllParameters = new Dictionary<string, string>();
            GroupingValue = Lang.T("선택 안됨", "Not Selected");
            GroupingValue2 = Lang.T("선택 안됨", "Not Selected");

            Id = view.Id;
            Name = view.Name;
            ViewType = view.ViewType.ToString();
            // GetKoreanViewTypeName returns its input unchanged, so this equals ViewType.
            ViewTypeKorean = GetKoreanViewTypeName(view.ViewType.ToString());

            try
            {
                // A view with a valid primary view id counts as dependent, and any exception
                // counts as not dependent.
                IsDependent = view.GetPrimaryViewId() != ElementId.InvalidElementId;
            }
            catch
            {
                IsDependent = false;
            }

            try
            {
                Discipline = view.Discipline.ToString();
            }
            catch
            {
                Discipline = "";
            }

            ViewCategory = "";
            try
            {
                // Tries the localized parameter name first and then the Korean name. When it holds
                // a valid element id, ViewCategory becomes that element's name; otherwise, or on
                // any exception, it stays empty.
                Parameter b = view.LookupParameter(Lang.T("★문서파일명Q2", "★DocFileNameQ2")) ?? view.LookupParameter("★문서파일명Q2");
                if (b != null && b.HasValue)
                {
                    ElementId bid = b.AsElementId();
                    if (bid != ElementId.InvalidElementId)
                        ViewCategory = view.Document.GetElement(bid)?.Name ?? "";
                }
            }
            catch { }

            foreach (Parameter param in view.Parameters)
            {
                string name = param.Definition.Name;
                string value = "";

                try
                {
                    // String parameters are read raw and all others as display strings, and the
                    // switch below falls back to the stored number or id value when that display
                    // string is empty.
                    value = param.StorageType == StorageType.String ? param.AsString() : param.AsValueString();

                    if (string.IsNullOrEmpty(value) && param.HasValue)
                    {
                        switch (param.StorageType)
                        {
                            case StorageType.Integer:
                                value = param.AsInteger().ToString();
                                break;
                            case StorageType.Double:
                                value = param.AsDouble().ToString();
                                break;
                            case StorageType.ElementId:
                                value = param.AsElementId().Value.ToString();
                                break;
                        }
                    }
                }
                catch { }

                // Empty or unreadable values become a visible placeholder rather than an empty
                // string.
                if (string.IsNullOrEmpty(value))
                    value = Lang.T("값 없음", "No Value");

                // When two parameters share a name, the first one read is kept.
                if (!AllParameters.ContainsKey(name))
                    AllParameters.Add(name, value);
            }

            // 기본 파라미터 추가
            if (!AllParameters.ContainsKey(Lang.T("뷰이름", "ViewName"))) AllParameters.Add(Lang.T("뷰이름", "ViewName"), Name);
            // These entries are added only when no real parameter already uses the name, so a view
            // parameter with the same name wins over the property value.
            if (!AllParameters.ContainsKey(Lang.T("뷰타입한글", "ViewTypeKorean"))) AllParameters.Add(Lang.T("뷰타입한글", "ViewTypeKorean"), ViewTypeKorean);
            if (!AllParameters.ContainsKey(Lang.T("규정", "Discipline"))) AllParameters.Add(Lang.T("규정", "Discipline"), Discipline);
            if (!AllParameters.ContainsKey(Lang.T("★문서파일명Q2", "★DocFileNameQ2"))) AllParameters.Add(Lang.T("★문서파일명Q2", "★DocFileNameQ2"), ViewCategory);

            try
            {
                Parameter idParam = view.get_Parameter(BuiltInParameter.ID_PARAM);
                if (idParam != null)
                {
                    string idValue = idParam.AsValueString() ?? idParam.AsString() ?? "";
                    if (!string.IsNullOrEmpty(idValue))
                    {
                        // Written under both the localized key and the Korean key, so in Korean
                        // mode both lines set one entry. Existing values are overwritten, unlike
                        // the additions above.
                        AllParameters[Lang.T("뷰ID", "ViewID")] = idValue;
                        AllParameters["뷰ID"] = idValue;
                    }
                }
            }
            catch { }
        }

        public static string GetKoreanViewTypeName(string viewType)
        {
            return viewType;
        }
    }

    // 메인 External Command - RevitApiHandler 사용
    [Transaction(TransactionMode.Manual)]
    public class CopyViewCommand : IExternalCommand
    {
        /// <summary>
        /// Static fields survive between command runs. _window is reset to null when the window
        /// closes, while the handler and event are created once and reused.
        /// </summary>
        private static ViewCopierWindow _window = null;
        private static RevitApiHandler _apiHandler = null;
        private static ExternalEvent _externalEvent = null;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                if (_apiHandler == null)
                {
                    _apiHandler = new RevitApiHandler();
                    _externalEvent = SafeEvent.Create(_apiHandler);
                }

                if (_window == null)
                {
                    // The handler gets the window reference so it can report back to it.
                    _window = new ViewCopierWindow(_externalEvent, _apiHandler);
                    _apiHandler.WindowInstance = _window;
                    try
                    {
                        // Making Revit's main window the owner keeps this modeless window above
                        // Revit and minimizes it with Revit. If this step fails, the window still
                        // opens, just without an owner.
                        var helper = new System.Windows.Interop.WindowInteropHelper(_window);
                        IntPtr parentHwnd = commandData.Application.MainWindowHandle;
                        if (parentHwnd != IntPtr.Zero)
                        {
                            helper.EnsureHandle();
                            helper.Owner = parentHwnd;
                        }
                    }
                    catch (System.Exception) { }
                    // Clearing the static reference on close makes the next run build a fresh
                    // window.
                    _window.Closed += (s, args) => _window = null;
                    _window.Show();
                }
                else
                {
                    // A window that is already open is restored and reused, so only one exists at
                    // a time.
                    WindowHelper.Restore(_window);
                }

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // The error goes both into Revit's message out-parameter and into a dialog, and
                // the command returns Failed.
                message = Lang.T("프로그램 실행 중 오류: ", "Error occurred while running program: ") + ex.Message;
                Msg.Show(message, Lang.T("오류", "Error"));
                return Result.Failed;
            }
        }
    }
}
