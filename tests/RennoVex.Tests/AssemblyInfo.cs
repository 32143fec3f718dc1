using Xunit;

// The SDK keeps process-wide singletons (RobotProvider, BridgeBase, the factories, the bridge behaviour).
[assembly: CollectionBehavior(DisableTestParallelization = true)]
