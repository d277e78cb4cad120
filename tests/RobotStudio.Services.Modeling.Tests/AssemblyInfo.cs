using Xunit;

// The stand-in host keeps one active station, one undo context and one simulator, as RobotStudio does.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
