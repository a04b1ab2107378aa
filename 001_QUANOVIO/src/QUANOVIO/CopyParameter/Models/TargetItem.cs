/*
 * Row models for choosing categories and target files. CategoryPick pairs a category name and id
 * with a selection flag and a visibility flag. TargetFileItem describes a target document with its
 * path, progress status and link details. Each change is announced through Notifier.
 */
namespace QUANOVIO.CopyParameter.Models
{
    public class CategoryPick : Notifier
    {
        bool _sel;
        public bool Selected { get { return _sel; } set { if (_sel == value) return; _sel = value; Raise("Selected"); } }
        public string Name { get; set; }
        public int Bic { get; set; }

        /// <summary>
        /// Categories start visible until marked otherwise.
        /// </summary>
        bool _visible = true;   // 이 카테고리가 대상 파일에 로드되어 있는지
        public bool Visible { get { return _visible; } set { if (_visible == value) return; _visible = value; Raise("Visible"); } }
    }
    public class TargetFileItem : Notifier
    {
        /// <summary>
        /// Target files start selected by default.
        /// </summary>
        bool _sel = true;
        public bool Selected { get { return _sel; } set { if (_sel == value) return; _sel = value; Raise("Selected"); } }
        public string Name { get; set; }       // 표시 이름
        public string FullPath { get; set; }   // 전체 경로(링크), 또는 null(현재 프로젝트)
        public string SubText { get; set; }    // 캡션

        string _status = "";                   // 작업 진행 표시(대기/처리중/완료/오류)
        /// <summary>
        /// Every assignment raises a notice, even an unchanged value.
        /// </summary>
        public string Status { get { return _status; } set { _status = value; Raise("Status"); } }

        public bool IsLink { get; set; }
        public long LinkTypeId { get; set; }
        public bool WasLoaded { get; set; }    // 처리 시 일시 보이기했다가 원복
    }
}
