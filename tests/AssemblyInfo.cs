// The factory hands out one instance of each tool, as the host runs one tool at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
