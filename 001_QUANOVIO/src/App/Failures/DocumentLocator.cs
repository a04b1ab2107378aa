/*
 * Finds which Revit model files are already open in the current session and builds message text
 * about them. FindOpenDocument compares a normalized form of the requested path with the path of
 * each open, valid, non-linked document. IsDocumentOpen and GetExistingDocumentNames build on that
 * search, and the two Build methods format a label and a name list. No state is kept between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.Shared;
namespace App.Failures
{
    internal static class DocumentLocator
    {
        // True when a main (non-linked) model at `path` is currently open in Revit.
        public static bool IsDocumentOpen(UIApplication aa, string ab)
        {
            return FindOpenDocument(aa, ab) != null;
        }

        // The open main (non-linked) model at `path`, or null.
        public static Document FindOpenDocument(UIApplication aa, string ab)
        {
            if (aa == null || string.IsNullOrWhiteSpace(ab))
            {
                return null;
            }
            // The requested path and each document path are normalized the same way and compared
            // ignoring case, so "C:\Models\..\A.rvt" matches "c:\a.rvt".
            string path = NormalizePath(ab);
            try
            {
                foreach (Document document in aa.Application.Documents)
                {
                    if (document != null && document.IsValidObject && !document.IsLinked)
                    {
                        string pathName = null;
                        // If reading PathName throws, pathName stays null, so that document is
                        // skipped and the loop goes on.
                        try
                        {
                            pathName = document.PathName;
                        }
                        catch
                        {
                        }
                        if (!string.IsNullOrWhiteSpace(pathName) && string.Equals(NormalizePath(pathName), path, StringComparison.OrdinalIgnoreCase))
                        {
                            return document;
                        }
                    }
                }
            }
            catch
            {
            }
            // Reached when nothing matches or when enumerating the open documents throws; both
            // give null.
            return null;
        }

        public static string BuildDocumentLabel(string aa)
        {
            return Lang.T(Resources.Strings.ali() + aa + Resources.Strings.bMI(), Resources.Strings.ali() + aa + Resources.Strings.bMi());
        }

        // Names of the distinct model paths that are already open in Revit
        // (the given name, or the file name when none is given).
        public static List<string> GetExistingDocumentNames(UIApplication aa, IEnumerable<KeyValuePair<string, string>> pathAndName)
        {
            List<string> result = new List<string>();
            // Duplicates are caught on the raw key ignoring case, before normalization. For
            // example, ("C:\A.rvt", "") then ("c:\a.rvt", "Main") checks the file once and, if it
            // is open, adds only "A.rvt".
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, string> kv in pathAndName)
            {
                if (string.IsNullOrWhiteSpace(kv.Key))
                {
                    continue;
                }
                if (!seen.Add(kv.Key))
                {
                    continue;
                }
                if (IsDocumentOpen(aa, kv.Key))
                {
                    result.Add(string.IsNullOrWhiteSpace(kv.Value)
                        ? Path.GetFileName(kv.Key)
                        : kv.Value);
                }
            }
            return result;
        }

        public static string BuildNameListMessage(List<string> aa)
        {
            return Lang.T(Resources.Strings.bMJ(), Resources.Strings.bMj()) + Resources.Strings.om() + string.Join(Resources.Strings.adN(), aa.ToArray());
        }

        // Full file path; falls back to the raw string if it cannot be resolved.
        private static string NormalizePath(string aa)
        {
            try
            {
                // GetFullPath resolves a relative path against the current directory. An invalid
                // path throws, and the raw text is compared instead.
                return Path.GetFullPath(aa);
            }
            catch
            {
                return aa;
            }
        }
    }
}
