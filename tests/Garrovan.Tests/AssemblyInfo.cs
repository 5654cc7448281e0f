// The engine stand-in keeps one scene and static services per process: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
