using System.IO;
using ACadSharp;

namespace QUANOVIO.Shared
{
    /// <summary>
    /// DWG drawings for the add-in's CAD readers: the suffix that marks a DWG path (anything else
    /// is read as DXF) and the read itself, done by ACadSharp.
    /// </summary>
    public static class DwgReader
    {
        public const string Suffix = ".dwg";

        public static CadDocument Read(Stream stream)
        {
            return ACadSharp.IO.DwgReader.Read(stream);
        }
    }
}
