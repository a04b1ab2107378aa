// Stand-in for Revit's API: Autodesk.Revit.UI.ButtonData, a button's description with its images.
// The images are kept untyped, so that a button without images never loads WPF (tests run where it is missing).
using System.Windows.Media;

namespace Autodesk.Revit.UI
{
    public abstract class ButtonData : RibbonItemData
    {
        internal object ImageValue, LargeImageValue;

        protected ButtonData(string name, string text) : base(name, text) { }

        public ImageSource Image { get => (ImageSource)ImageValue; set => ImageValue = value; }
        public ImageSource LargeImage { get => (ImageSource)LargeImageValue; set => LargeImageValue = value; }
    }
}
