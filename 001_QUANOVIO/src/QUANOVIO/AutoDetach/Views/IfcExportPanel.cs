using System.Collections.Generic;
using System.Windows.Controls;

namespace QUANOVIO.AutoDetach.Views;

/// <summary>
/// The IFC export panel of Auto Detach. The first commit names only its parameter list, which App fills from the
/// active model before the window is built.
/// </summary>
public class IfcExportPanel : UserControl
{
    public static List<string> ParamNames { get; set; } = new List<string>();
}
