using System.Management;

namespace App.Geometry
{
    internal static partial class MachineIdentity
    {
        /// <summary>
        /// The first non-blank value of the property over the WMI class's instances, trimmed, or ""
        /// when there is none. Errors reach the caller, which falls back to the machine name.
        /// </summary>
        private static string QueryWmi(string wmiClass, string property)
        {
            using (var searcher = new ManagementObjectSearcher("SELECT " + property + " FROM " + wmiClass))
            using (var results = searcher.Get())
            {
                foreach (ManagementBaseObject item in results)
                {
                    using (item)
                    {
                        var value = item[property]?.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(value)) return value;
                    }
                }
            }
            return "";
        }
    }
}
