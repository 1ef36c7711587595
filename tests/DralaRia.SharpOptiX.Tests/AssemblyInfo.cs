using Xunit;

// PyOptiX7 holds one static scene, as the Python host uses it: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
