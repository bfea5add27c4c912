using Xunit;

// The core keeps its state in statics and in files beside the process: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
