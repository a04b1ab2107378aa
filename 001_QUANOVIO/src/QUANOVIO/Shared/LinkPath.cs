using Autodesk.Revit.DB;

namespace QUANOVIO.Shared
{
    /// <summary>Resolve a Revit link's source file/model path as a user-visible string.
    /// Every failure degrades to null, which callers treat as "not resolvable".</summary>
    public static class LinkPath
    {
        /// <summary>Absolute path when resolvable, otherwise the declared path.
        /// Swallow refusal and fall through to the declared path.</summary>
        public static string Of(ExternalFileReference extRef)
        {
            if (extRef == null) return null;
            try
            {
                // The absolute path is tried first. If it is missing, blank or throws, the
                // declared path is used instead.
                ModelPath abs = extRef.GetAbsolutePath();
                if (abs != null)
                {
                    string p = ModelPathUtils.ConvertModelPathToUserVisiblePath(abs);
                    if (!string.IsNullOrWhiteSpace(p)) return p;
                }
            }
            catch { }
            try
            {
                ModelPath path = extRef.GetPath();
                if (path != null)
                {
                    string p = ModelPathUtils.ConvertModelPathToUserVisiblePath(path);
                    if (!string.IsNullOrWhiteSpace(p)) return p;
                }
            }
            catch { }
            return null;
        }

        /// <summary>Convenience wrapper for the two concrete link-type kinds every tool uses.</summary>
        public static string Of(Element linkTypeElement)
        {
            try
            {
                // Elements other than Revit or CAD link types give null.
                if (linkTypeElement is RevitLinkType rlt)
                    return Of(rlt.GetExternalFileReference());
                if (linkTypeElement is CADLinkType clt)
                    return Of(clt.GetExternalFileReference());
            }
            catch { }
            return null;
        }
    }
}
