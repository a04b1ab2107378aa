using System.Windows.Controls;
using System.Reflection;

namespace App.Failures
{
	/// <summary>
	/// Extension helpers for DataGrid.
	/// </summary>
	internal static class GridExtensions
	{
		// Reads a non-public boolean property of the grid through reflection;
		// a missing property or a non-boolean value yields false.
		public static bool ReadPrivateFlag(this DataGrid grid)
		{
			// GetType() searches the grid's runtime type, so a subclass is inspected too; public
			// and static properties are not found.
			PropertyInfo? property = ((object)grid).GetType().GetProperty(Resources.Strings.BRq(),
				BindingFlags.NonPublic | BindingFlags.Instance);
			return property?.GetValue(grid) is bool value && value;
		}
	}
}
