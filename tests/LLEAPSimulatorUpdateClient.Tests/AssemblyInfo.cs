using Xunit;

// The client keeps state in static members (the log, the manifest written to the temporary folder,
// the one-time password clock), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
