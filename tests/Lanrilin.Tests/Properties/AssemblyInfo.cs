using Xunit;

// The logger, the ISC context and the component factory are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
