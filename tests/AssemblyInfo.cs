// The device setting and the registry are shared by the process: tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
