// Tests run one at a time: under Mono, parallel first loads of the add-ins' assemblies have crashed the test host.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
