// The stand-in engine and the plug-in keep process-wide state, so test classes run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
