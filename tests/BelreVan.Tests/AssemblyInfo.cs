using Xunit;

// The client keeps its state in statics and per-user settings, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
