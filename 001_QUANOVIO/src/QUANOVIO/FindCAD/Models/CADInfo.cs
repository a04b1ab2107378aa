/*
 * Row model for one imported or linked CAD instance: id, category name, workset, file paths,
 * origin and owner view. The full constructor reads all of these from the Revit instance and
 * document once. Afterward, only IsSelected raises change notifications, so UI bindings to other
 * properties do not refresh if those properties are set later. The parameterless constructor
 * leaves everything unset.
 */
using Autodesk.Revit.DB;
using System.ComponentModel;
using System.IO;
using QUANOVIO.Shared;

namespace QUANOVIO.FindCAD.Models
{
    public class CADInfo : INotifyPropertyChanged
    {
        public Autodesk.Revit.DB.ElementId ElementId { get; set; }
        public string Name { get; set; }

        public string FilePath { get; set; }      // แสดง (Resolve แล้ว ถ้า resolve ได้)
        public bool IsLinked { get; set; }        // ใช้แยก Linked/Imported
        public string StoredPath { get; set; }    // ✅ newPath: path ที่เก็บใน Revit (Model link มักเป็นแบบนี้)
        public string HostDir { get; set; }       // ✅ โฟลเดอร์ของไฟล์ .rvt ปัจจุบัน (ใช้ resolve relative)
        /// <summary>
        /// Computed from IsLinked on each read, so it follows any later change to that flag.
        /// </summary>
        public string TypeDisplay => IsLinked ? "Linked" : "Imported";


        /// <summary>
        /// Set from the origin of the instance's transform when built from an instance.
        /// </summary>
        public XYZ Origin { get; set; }    // เก็บตำแหน่งโลก


        public string WorksetName { get; set; }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Ignoring a same-value set avoids raising PropertyChanged for no-ops and stops
                // binding feedback loops.
                if (_isSelected == value) return;
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }



        // ✅ ชื่อ View ที่ CAD วางไว้
        public string ViewName { get; set; }
        public ElementId OwnerViewId { get; set; }


        public CADInfo(ImportInstance instance, Document doc)
        {
            ElementId = instance.Id;
            // Name holds the instance's category name, not a file name, and falls back to a
            // localized "not specified".
            Name = instance.Category?.Name ?? Lang.T("ไม่ระบุ", "Not specified");

            IsLinked = instance.IsLinked;

            // On a document without worksharing, WorksetName stays null.
            if (doc.IsWorkshared)
            {
                WorksetTable worksetTable = doc.GetWorksetTable();

                WorksetName = worksetTable
                    .GetWorkset(instance.WorksetId)
                    ?.Name ?? "—";
            }



            // ✅ พาธจริงของ CAD (เฉพาะ Linked)
            if (IsLinked)
            {
                // Path lookups run only for linked instances. Any failure leaves FilePath and
                // StoredPath null and does not stop the constructor.
                try
                {
                    ElementId typeId = instance.GetTypeId();
                    CADLinkType cadType = doc.GetElement(typeId) as CADLinkType;

                    ExternalFileReference extRef = cadType?.GetExternalFileReference();

                    // ✅ oldPath (resolve ได้)
                    ModelPath oldPath = extRef?.GetAbsolutePath();
                    // FilePath is the resolved absolute path used for display, while StoredPath
                    // below is the path as saved in the link reference; the two can differ for
                    // relative links.
                    if (oldPath != null)
                        FilePath = ModelPathUtils.ConvertModelPathToUserVisiblePath(oldPath);

                    // ✅ newPath (path ที่ถูกบันทึกไว้จริง ๆ)
                    ModelPath newPath = extRef?.GetPath();
                    if (newPath != null)
                        StoredPath = ModelPathUtils.ConvertModelPathToUserVisiblePath(newPath);
                }
                catch
                {
                }

                // ✅ เก็บโฟลเดอร์ host (rvt)
                try
                {
                    // An unsaved document has an empty PathName, so HostDir stays null.
                    HostDir = string.IsNullOrEmpty(doc.PathName) ? null : Path.GetDirectoryName(doc.PathName);
                }
                catch
                {
                }
            }

            Origin = instance.GetTransform().Origin;   // < — ดึงจุดตั้ง Import จริง


            // ✅ View เจ้าของ CAD
            ElementId ownerId = instance.OwnerViewId;
            // Instances placed in model space have no owner view. Null, InvalidElementId and a raw
            // value of -1 are all treated as "no owner", and InvalidElementId itself has the value
            // -1.
            if (ownerId != null && ownerId != ElementId.InvalidElementId && ownerId.Value != -1)
            {
                OwnerViewId = ownerId;

                var ownerView = doc.GetElement(ownerId) as View;
                // The id can exist but not resolve to a View, in which case a localized
                // placeholder name is used.
                ViewName = ownerView?.Name ?? Lang.T("--ไม่ระบุ View--", "--Unspecified View--");
            }
            else
            {
                // Null, rather than InvalidElementId, is what ResolveTargetView checks before it
                // falls back to the active view.
                OwnerViewId = null;
                ViewName = Lang.T("⚠️ CAD ไม่มี OwnerView", "⚠️ CAD Has no OwnerView");
            }



        }

        public CADInfo() { }

        /// <summary>
        /// Shows "—" when ElementId is null.
        /// </summary>
        public string ElementIdDisplay => ElementId?.Value.ToString() ?? "—";

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
