using System.ComponentModel;

namespace QUANOVIO.AutoSeparate;

// Base INotifyPropertyChanged helper shared by the AutoSeparate view models.
public class Notifier : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    protected void Raise(string name)
    {
        // Copying the delegate first means a subscriber leaving between the null check and the
        // call cannot cause a null call.
        PropertyChangedEventHandler h = PropertyChanged;
        if (h != null) h(this, new PropertyChangedEventArgs(name));
    }
}
