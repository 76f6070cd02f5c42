// The command line (console input) is global: tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
