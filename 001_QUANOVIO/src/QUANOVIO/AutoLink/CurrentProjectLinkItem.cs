/*
 * Display models for the current project's list, each deriving its shown name from a stored file
 * path.
 */
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;

namespace QUANOVIO.AutoLink
{

    public class CurrentRvtLinkItem
    {

        public string FilePath { get; set; }


        /// <summary>
        /// Path.GetFileName keeps the extension: "C:\Links\A.rvt" gives "A.rvt"; a null FilePath
        /// yields null.
        /// </summary>
        public string DisplayName
        {
            get
            {
                return Path.GetFileName(FilePath);
            }
        }
    }

    /// <summary>
    /// DWG link/import information for Current Project List UI display.
    /// </summary>
    public class CurrentDwgLinkItem
    {

        public string FilePath { get; set; }


        public string DisplayName
        {
            get
            {
                return Path.GetFileName(FilePath);
            }
        }


        public bool IsLink { get; set; }


        /// <summary>
        /// IsLink alone chooses between the link label and the import label; TypeColor follows the
        /// same flag.
        /// </summary>
        public string TypeLabel
        {
            get { return IsLink ? "DWGNN" : "ÉCÉďÉ|Å[Égç┌ĆŠFive DWGRHR"; }
        }


        public string TypeColor
        {
            get
            {
                return IsLink ? "#1A73E8" : "#404770";
            }
        }
    }
}
