/*
 * Holds the data shown in the lists. GridItem keeps a grid's name, its end points as text, a
 * visibility flag and one bubble flag per end. From these flags it derives display texts through
 * Lang.T and a color string. ViewItem keeps a view's name, id, type label and sort rank. Its
 * static helpers map a ViewType to both the label and the rank.
 */
using Autodesk.Revit.DB;
using QUANOVIO.Shared;

namespace QUANOVIO.GridTo2D
{
    public class GridItem
    {
        public string Name { get; set; }
        public string StartPoint { get; set; }
        public string EndPoint { get; set; }
        public bool IsVisible { get; set; }
        /// <summary>
        /// The element id is kept as a plain long value.
        /// </summary>
        public long ElementIdValue { get; set; }

        /// <summary>End0 버블 표시 여부.</summary>
        public bool End0BubbleVisible { get; set; }

        /// <summary>End1 버블 표시 여부.</summary>
        public bool End1BubbleVisible { get; set; }

        /// <summary>
        /// Each state passes its own pair of resource strings to Lang.T; which pair is used depends
        /// only on IsVisible.
        /// </summary>
        public string VisibilityText => IsVisible
            ? Lang.T(Resources.Strings.BZQ(), Resources.Strings.BZq())
            : Lang.T(Resources.Strings.BZP(), Resources.Strings.BZp());

        public string VisibilityColor => IsVisible ? Resources.Strings.BYi() : Resources.Strings.atR();

        /// <summary>
        /// End0BubbleText and End1BubbleText use the same string pairs and differ only in which
        /// flag they read.
        /// </summary>
        public string End0BubbleText => End0BubbleVisible
            ? Lang.T(Resources.Strings.BZS(), Resources.Strings.BZs())
            : Lang.T(Resources.Strings.BZR(), Resources.Strings.BZr());

        public string End1BubbleText => End1BubbleVisible
            ? Lang.T(Resources.Strings.BZS(), Resources.Strings.BZs())
            : Lang.T(Resources.Strings.BZR(), Resources.Strings.BZr());
    }

    public class ViewItem
    {
        public string Name { get; set; }
        public long ElementIdValue { get; set; }
        public string ViewTypeName { get; set; }
        public int ViewTypeOrder { get; set; }

        /// <summary>
        /// Returning Name means a control that shows an item without a template displays the view
        /// name.
        /// </summary>
        public override string ToString() => Name;

        public static string GetTypeName(ViewType vt)
        {
            // Any ViewType not listed, for example ViewType.ThreeD, gets the shared fallback pair.
            return vt switch
            {
                ViewType.FloorPlan        => Lang.T(Resources.Strings.BZT(), Resources.Strings.BtY()),
                ViewType.CeilingPlan      => Lang.T(Resources.Strings.BZt(), Resources.Strings.BZU()),
                ViewType.EngineeringPlan  => Lang.T(Resources.Strings.BZu(), Resources.Strings.BZV()),
                ViewType.AreaPlan         => Lang.T(Resources.Strings.BZv(), Resources.Strings.BZW()),
                ViewType.Section          => Lang.T(Resources.Strings.BZw(), Resources.Strings.BUA()),
                ViewType.Elevation        => Lang.T(Resources.Strings.BZX(), Resources.Strings.BtZ()),
                _                         => Lang.T(Resources.Strings.aNS(), Resources.Strings.aNs())
            };
        }

        /// <summary>
        /// The ranks 0 to 5 follow the same order as GetTypeName. Any other type gets 99, so under
        /// ViewItemComparer it sorts after every listed type.
        /// </summary>
        public static int GetTypeOrder(ViewType vt)
        {
            return vt switch
            {
                ViewType.FloorPlan       => 0,
                ViewType.CeilingPlan     => 1,
                ViewType.EngineeringPlan => 2,
                ViewType.AreaPlan        => 3,
                ViewType.Section         => 4,
                ViewType.Elevation       => 5,
                _                        => 99
            };
        }
    }
}
