using System;
using System.Reflection;

namespace App.Geometry
{
    /// <summary>Version ของโปรแกรม (อ้างอิงเวอร์ชัน assembly)</summary>
    internal static class AppVersion
    {
        /// <summary>Version จาก AssemblyVersion 3 ส่วน (Major.Minor.Build), fallback "28.0.0"</summary>
        private static string BuildVersionString()
        {
            Version v = Assembly.GetExecutingAssembly().GetName().Version;
            return v != null ? $"{v.Major}.{v.Minor}.{v.Build}" : "28.0.0";
        }

        /// <summary>Version หลัก 3 ส่วน เช่น "3.1.0"</summary>
        public static string Version { get; } = BuildVersionString();

    }
}
