// Mono's Windows Forms is not thread-safe: test classes that build forms must not run in parallel.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
