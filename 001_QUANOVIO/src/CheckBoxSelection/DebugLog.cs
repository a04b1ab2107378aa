/*
 * Appends timestamped diagnostic lines to a log file under the user's roaming application data
 * folder, and can delete that file. Writes happen only while the shared DiagLog flag is enabled.
 * Both operations swallow every exception, so logging cannot interrupt the calling code.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.UI;
using Application = Autodesk.Revit.ApplicationServices.Application;
using Color = System.Windows.Media.Color;
using Line = Autodesk.Revit.DB.Line;
using Point = Autodesk.Revit.DB.Point;
using Window = System.Windows.Window;
using MessageBox = System.Windows.MessageBox;

namespace CheckBoxSelection
{
    internal static class DebugLog
    {
        /// <summary>
        /// The path is computed once, when the type is first used, from the application data folder
        /// and two resource strings.
        /// </summary>
        private static readonly string LogFilePath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Resources.Strings.cg(), Resources.Strings.bRb());

        public static void DeleteLogFile()
        {
            try { System.IO.File.Delete(LogFilePath); } catch { }
        }

        public static void AppendLog(string message)
        {
            if (!QUANOVIO.Shared.DiagLog.Enabled) return;
            try
            {
                var dir = System.IO.Path.GetDirectoryName(LogFilePath);
                // Creates the folder on the first write, so AppendAllText does not fail for a
                // missing directory.
                if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
                // Each entry is one line: a timestamp formatted with a resource format string, a
                // resource separator, then the message.
                System.IO.File.AppendAllText(LogFilePath, DateTime.Now.ToString(Resources.Strings.bDC()) + Resources.Strings.gT() + message + Environment.NewLine);
            }
            catch { }
        }
    }
}
