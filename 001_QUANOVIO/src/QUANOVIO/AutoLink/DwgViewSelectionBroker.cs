using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace QUANOVIO.AutoLink
{
    /// <summary>
    /// DWG 가져오기 시 뷰 선택 대기 상태와 확정된 뷰 ID 목록을 메모리에 보관하는 브로커.
    /// </summary>
    public static class DwgViewSelectionBroker
    {
        private static bool _isWaiting;
        private static System.Collections.Generic.List<ElementId> _lastConfirmedIds;

        public static bool IsWaiting => _isWaiting;
        public static System.Collections.Generic.List<ElementId> LastConfirmedIds
        {
            get => _lastConfirmedIds;
            private set => _lastConfirmedIds = value;
        }

        public static void StartWaiting()
        {
            _isWaiting = true;
            LastConfirmedIds = null;
        }

        /// <summary>
        /// 선택 완료 알림. 대기 중일 때만 확정 ID 목록을 저장하고 대기 상태를 해제한다.
        /// </summary>
        public static bool ConfirmViews(System.Collections.Generic.List<ElementId> ids)
        {
            // A confirmation that arrives when no wait is active is rejected, so a late or
            // repeated confirm cannot overwrite the stored list.
            if (!_isWaiting) return false;
            LastConfirmedIds = ids;
            _isWaiting = false;
            return true;
        }

        public static void Cancel()
        {
            // Cancel leaves LastConfirmedIds as it was; only StartWaiting clears it.
            _isWaiting = false;
        }
    }
}
