using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace QUANOVIO.Chat
{
    /// <summary>
    /// The chat window's wait for views picked in the view finder: the chat registers a callback,
    /// and the finder confirms the picked view ids or cancels.
    /// </summary>
    public static class ChatViewPick
    {
        private static Action<List<ElementId>> _onPicked;

        public static void StartWaiting(Action<List<ElementId>> onPicked)
        {
            _onPicked = onPicked;
        }

        /// <summary>
        /// Hands the ids to the waiting chat and ends the wait. With no wait active it returns false,
        /// so the finder goes on to its other pickers.
        /// </summary>
        public static bool ConfirmViews(List<ElementId> ids)
        {
            Action<List<ElementId>> onPicked = _onPicked;
            if (onPicked == null) return false;
            _onPicked = null;
            onPicked(ids);
            return true;
        }

        public static void Cancel()
        {
            _onPicked = null;
        }
    }
}
