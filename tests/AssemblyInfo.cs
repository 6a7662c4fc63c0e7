// The engine tests share process-wide state (the generator registry, the services' registry,
// raw sockets), so the test classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
