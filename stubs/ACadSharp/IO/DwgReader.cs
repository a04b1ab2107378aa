// Replacement for ACadSharp: DWG reader stand-in. It reads nothing: DWG is a closed, compressed binary
// format whose reader cannot be written small, so every call throws NotSupportedException with a message
// the callers show; save the drawing as ASCII DXF to read it.
using System;
using System.IO;

namespace ACadSharp.IO;

public static class DwgReader
{
    public static CadDocument Read(string path, Action<string> notification = null) => throw NotRead();

    public static CadDocument Read(Stream stream, Action<string> notification = null) => throw NotRead();

    private static NotSupportedException NotRead() =>
        new NotSupportedException("DWG files are not read in this build; save the drawing as DXF (ASCII) and pick that file.");
}
