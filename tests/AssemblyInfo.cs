using Xunit;

// The daemons share one X display, pipe names and settings folders, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
