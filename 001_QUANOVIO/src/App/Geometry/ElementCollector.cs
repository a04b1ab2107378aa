using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace App.Geometry;

/// <summary>The element catalog of one model file, as <see cref="CompareEngine"/> builds and caches it.</summary>
public sealed class ElementCollector
{
    public string Source { get; set; }
    public string SourceName { get; set; }

    /// <summary>True when the catalog holds the elements' parameters.</summary>
    public bool NextGen { get; set; }

    public Dictionary<long, ElementEntry> Values { get; set; } = new Dictionary<long, ElementEntry>();

    /// <summary>Cache file of a model's catalog for a Revit version; it changes when the file does.</summary>
    public static string CachePath(string path, string version)
        => GeometryCache.BuildCachePath(path, nameof(ElementCollector) + version, false, false);

    /// <summary>A cached catalog, or null when the file is missing or unreadable.</summary>
    public static ElementCollector Load(string path)
    {
        try { return JsonConvert.DeserializeObject<ElementCollector>(File.ReadAllText(path)); }
        catch { return null; }
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, JsonConvert.SerializeObject(this));
    }
}
