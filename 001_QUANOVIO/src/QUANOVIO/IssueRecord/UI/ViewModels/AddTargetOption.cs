/*
 * Describes a choice of where to add elements: the host model, or a link instance identified by
 * its id, with 0 meaning the host.
 */
using QUANOVIO.Shared;

namespace QUANOVIO.IssueRecord.UI.ViewModels
{
    public class AddTargetOption
    {
        private readonly string _display;
        private readonly long _linkInstanceId;

        public static readonly AddTargetOption Host = new AddTargetOption(Lang.T("主机模型","Host"), 0);

        public AddTargetOption(string display, long linkInstanceId)
        {
            _display = display;
            _linkInstanceId = linkInstanceId;
        }

        public string Display => _display;
        public long LinkInstanceId => _linkInstanceId;
        /// <summary>
        /// Any option built with id 0 counts as the host, not only the Host instance.
        /// </summary>
        public bool IsHost => LinkInstanceId == 0;

        /// <summary>
        /// Lets list controls show Display without an item template.
        /// </summary>
        public override string ToString() => Display;
    }
}
