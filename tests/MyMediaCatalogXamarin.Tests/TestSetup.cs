// The app keeps its state in statics (Application.Current, the settings, the database path), so
// the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
