// Stand-in for Revit's API: Autodesk.Revit.DB.BuiltInFailures, ids of failures Revit posts (the code reads them by reflection).
namespace Autodesk.Revit.DB
{
    public static class BuiltInFailures
    {
        public static class GroupFailures
        {
            public static FailureDefinitionId AtomViolationWhenOnePlaceInstance { get; } =
                Define("0c2e7a51-8f43-4c1e-9e0b-6d2f1b7a3c01", FailureSeverity.Warning);
        }

        public static class JoinElementsFailures
        {
            public static FailureDefinitionId CannotJoinElementsError { get; } =
                Define("5b1d9e22-3a6c-4f8e-b7d4-2e9c0a1f4d02", FailureSeverity.Error, FailureResolutionType.DetachElements);
        }

        private static FailureDefinitionId Define(string guid, FailureSeverity severity, params FailureResolutionType[] resolutions)
        {
            var id = new FailureDefinitionId(new Guid(guid));
            // The definition is registered with an empty description, while Revit's built-in
            // failure definitions carry their own message text.
            var definition = FailureDefinition.CreateFailureDefinition(id, severity, string.Empty);
            foreach (var r in resolutions) definition.AddResolutionType(r);
            return id;
        }
    }
}
