/*
 * Base for tree nodes with a three-state check box and an expanded flag, raising PropertyChanged
 * for binding. Setting IsChecked from the UI propagates both down and up; each subclass decides
 * what those directions do.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace QUANOVIO.FilterPlus.Models
{
    public abstract class CheckableNode : INotifyPropertyChanged
    {
        private bool? _isChecked = false;
        public bool? IsChecked
        {
            get => _isChecked;
            set => SetChecked(value, propagateDown: true, propagateUp: true);
        }
        private bool _isExpanded;
        public bool IsExpanded { get => _isExpanded; set { _isExpanded = value; OnPropertyChanged(); } }

        internal void SetChecked(bool? v, bool propagateDown, bool propagateUp)
        {
            // The early return on an unchanged value ends the parent/child recursion and skips
            // redundant notifications.
            if (_isChecked == v) return;
            _isChecked = v;
            OnPropertyChanged(nameof(IsChecked));
            if (propagateDown) OnPropagateDown(v);
            if (propagateUp) OnPropagateUp();
        }
        protected virtual void OnPropagateDown(bool? value) { }
        protected virtual void OnPropagateUp() { }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
