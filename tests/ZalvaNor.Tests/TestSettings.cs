using Xunit;

// ZalvaNor's SerializerManager fills static dictionaries that are not thread-safe, and several tests
// start servers and programs: the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
