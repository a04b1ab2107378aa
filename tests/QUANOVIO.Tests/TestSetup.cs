using Xunit;

// The Revit stand-in keeps one session per process (UIApplication.Current, registered updaters and schemas),
// so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
