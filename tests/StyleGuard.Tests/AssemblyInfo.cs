using Xunit;

// The core and the program keep static state: run the tests one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
