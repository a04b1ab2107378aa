/*
 * Base class that lets derived models tell bound views that a property changed, by name.
 */
using System.ComponentModel;
namespace QUANOVIO.CopyParameter.Models
{
    public class Notifier : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void Raise(string name) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); }
    }
}
