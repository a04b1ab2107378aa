using System.Collections;
using Autodesk.Revit.DB;

namespace QUANOVIO.AutoOpening;

public static partial class OpeningCutService
{
    /// <summary>The predicates and key selectors that OpeningCutService.FamilyAndSolidCut.cs keeps in static fields.</summary>
    private sealed class DelegateCache
    {
        public static readonly DelegateCache Instance = new DelegateCache();
        public static Func<Family, bool>? IsNamedFamily2;
        public static Func<Level, double>? LevelElevation;
        public static Func<string, bool>? IsNonNull2;
        public static Func<Wall, ElementId>? WallElementId;

        /// <summary>The circular opening family, by its name.</summary>
        public bool IsNamedFamily(Family family) => family != null && family.Name == CircleFamilyName;
        public double GetLevelElevation(Level level) => level.Elevation;
        public bool IsNonNull(string name) => name != null;
        public ElementId GetWallElementId(Wall wall) => wall.Id;
    }

    /// <summary>Resolves ids in one document.</summary>
    private sealed class ElementResolver
    {
        public Document Document = null!;
        public Element ResolveElement(ElementId id) => Document.GetElement(id);
    }

    /// <summary>Names a family's types in one document; a missing type gives null.</summary>
    private sealed class SymbolCreationContext
    {
        public Document Document = null!;
        public string? GetSymbolName(ElementId id) => Document.GetElement(id)?.Name;
    }

    /// <summary>Tests candidate names against one parameter's name.</summary>
    private sealed class NameMatcher
    {
        public string? ExpectedName;
        public bool MatchesName(string name) => string.Equals(name, ExpectedName, StringComparison.Ordinal);
    }

    /// <summary>Tests candidate names against one parameter's definition.</summary>
    private sealed class ParameterCandidate
    {
        public Parameter? Parameter;
        public bool MatchesParameterName(string name) => string.Equals(name, Parameter?.Definition?.Name, StringComparison.Ordinal);
    }

    /// <summary>
    /// The solids with volume of an element's geometry, instances opened, moved by Transform when
    /// it is set.
    /// </summary>
    private sealed class ElementSolidEnumerator : IEnumerable<Solid>
    {
        public Element Element = null!;
        public Transform? Transform;

        public ElementSolidEnumerator(int state) { }

        public IEnumerator<Solid> GetEnumerator()
        {
            GeometryElement? geometry = Element?.get_Geometry(new Options { ComputeReferences = false, IncludeNonVisibleObjects = true, DetailLevel = ViewDetailLevel.Fine });
            return (geometry == null ? Enumerable.Empty<Solid>() : EnumerateGeometrySolids(geometry, Transform)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The solids with volume in a geometry tree, instances opened, moved by Transform when it is set.</summary>
    private sealed class GeometrySolidEnumerator : IEnumerable<Solid>
    {
        public GeometryElement GeometryElement = null!;
        public Transform? Transform;

        public GeometrySolidEnumerator(int state) { }

        public IEnumerator<Solid> GetEnumerator()
        {
            if (GeometryElement == null) yield break;
            foreach (GeometryObject obj in GeometryElement)
            {
                if (obj is Solid solid && solid.Volume > 1e-9)
                    yield return Transform == null ? solid : SolidUtils.CreateTransformed(solid, Transform);
                else if (obj is GeometryInstance instance)
                    foreach (Solid inner in EnumerateGeometrySolids(instance.GetInstanceGeometry(), Transform))
                        yield return inner;
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
