using Xunit;

// The client keeps its state in statics (as in Unity), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
