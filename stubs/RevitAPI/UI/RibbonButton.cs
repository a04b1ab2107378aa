// Stand-in for Revit's API: Autodesk.Revit.UI.RibbonButton, a ribbon item with images.
// The images are kept untyped, so that a button without images never loads WPF (tests run where it is missing).
using System.Windows.Media;

namespace Autodesk.Revit.UI
{
    public abstract class RibbonButton : RibbonItem
    {
        private object _image, _largeImage;

        protected RibbonButton(ButtonData data) : base(data)
        {
            _image = data.ImageValue;
            _largeImage = data.LargeImageValue;
        }

        public ImageSource Image { get => (ImageSource)_image; set => _image = value; }
        public ImageSource LargeImage { get => (ImageSource)_largeImage; set => _largeImage = value; }
    }
}
