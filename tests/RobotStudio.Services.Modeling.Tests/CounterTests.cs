/*
 * Checks the built-in counter component through a hand-built SmartComponent. It gets a Count
 * property and Increase, Decrease and Reset inputs, and is placed in a new active station. Each
 * pulse then changes Count: three increases give 3, one decrease gives 2, and a reset gives 0.
 */
using ABB.Robotics.RobotStudio.Stations;
using Xunit;

namespace RobotStudio.Services.Modeling.Tests
{
    public class CounterTests
    {
        [Fact]
        public void CountsPulsesAndResets()
        {
            var station = new Station();
            Station.ActiveStation = station;
            // CodeBehindLocation is an assembly-qualified type name ("Type, Assembly"), from which
            // the component's behavior is taken.
            var counter = new SmartComponent { Name = "Counter", CodeBehindLocation = "RobotStudio.Services.Modeling.BuiltIn.Counter, RobotStudio.Services.Modeling" };
            counter.Properties.Add(new DynamicProperty("Count", "System.Int32"));
            foreach (string name in new[] { "Increase", "Decrease", "Reset" })
                counter.IOSignals.Add(new IOSignal(name, IOSignalType.DigitalInput));
            station.GraphicComponents.Add(counter);

            // Each Pulse raises Count by one, so three pulses take it from 0 to 3.
            for (int i = 0; i < 3; i++)
                counter.IOSignals["Increase"].Pulse();
            Assert.Equal(3, counter.Properties["Count"].Value);
            counter.IOSignals["Decrease"].Pulse();
            Assert.Equal(2, counter.Properties["Count"].Value);
            counter.IOSignals["Reset"].Pulse();
            Assert.Equal(0, counter.Properties["Count"].Value);
        }
    }
}
