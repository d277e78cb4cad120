// Stand-in for RobotStudio (the host program): the station, its simulation configurations and the simulation loop.
using System;
using System.Collections.Generic;
using System.Linq;
using RobotStudio.API.Internal;

namespace ABB.Robotics.RobotStudio.Stations
{
    public class Station : Project, IHasGraphicComponents, IHasPropertyBindings, IHasIOConnections, IHasIOSignals, IHasDynamicProperties
    {
        public Station()
        {
            GraphicComponents = new GraphicComponentCollection(this);
            Properties = new DynamicPropertyCollection(this);
            IOSignals = new IOSignalCollection(this);
            Bindings = new ProjectObjectCollection<PropertyBinding>(this);
            Connections = new ProjectObjectCollection<IOConnection>(this);
            Irc5Controllers = new Irc5ControllerCollection(this);
            // In this stub the first Station constructed becomes the active station, unlike
            // RobotStudio, where the active station is the one open in the application.
            if (ActiveStation == null) ActiveStation = this;
        }

        public static Station ActiveStation { get; set; }

        public GraphicComponentCollection GraphicComponents { get; }
        public DynamicPropertyCollection Properties { get; }
        public IOSignalCollection IOSignals { get; }
        public ProjectObjectCollection<PropertyBinding> Bindings { get; }
        public ProjectObjectCollection<IOConnection> Connections { get; }
        public Irc5ControllerCollection Irc5Controllers { get; }
        public List<Attachment> Attachments { get; } = new List<Attachment>();
        public BuiltInDataRecorderSignals BuiltInDataRecorderSignals { get; } = new BuiltInDataRecorderSignals();
        public List<SimulationConfiguration> SimulationConfigurations { get; } = new List<SimulationConfiguration> { new SimulationConfiguration() };

        public override IEnumerable<ProjectObject> Children => GraphicComponents;

        public IEnumerable<GraphicComponent> FindGraphicComponentsByType(Type type)
            => Descendants(false).OfType<GraphicComponent>().Where(type.IsInstanceOfType).ToList();
    }

    public enum VirtualTimeMode { TimeSlice, EventTriggered }

    public class SimulationConfiguration
    {
        public List<GraphicComponent> SimulatedObjects { get; } = new List<GraphicComponent>();
        public VirtualTimeMode VirtualTimeMode { get; set; }
    }

    public enum SimulationState { Stopped, Ready, Starting, Running, Paused, Playing }

    public enum SimulationActorState { NotParticipating, NotDone, Executing, NotExecuted, SimulationStopped }

    public static class Simulator
    {
        static bool _stopRequested;

        public static SimulationState State { get; private set; } = SimulationState.Stopped;
        public static double CurrentTime { get; private set; }
        public static double Resolution { get; set; } = 10;
        public static bool RecordingEnabled { get; set; }
        public static SimulationConfiguration ActiveConfiguration => Station.ActiveStation?.SimulationConfigurations.FirstOrDefault();
        public static DataRecorder DataRecorder { get; } = new DataRecorder();

        public static event EventHandler SimulationStopped;

        public static void StopAsync() => _stopRequested = true;

        static List<SmartComponent> Simulated()
            => ActiveConfiguration?.SimulatedObjects.OfType<SmartComponent>().Distinct().ToList() ?? new List<SmartComponent>();

        // The host's simulation loop: runs the active station's simulated smart components for durationMs (ms).
        // Components that join the configuration while running are started before their first step.
        public static void Run(double durationMs)
        {
            var manager = ApiServices.ModelingService.SmartComponent;
            var started = new List<SmartComponent>();
            List<SmartComponent> StartNew()
            {
                var current = Simulated();
                foreach (var sc in current.Except(started).ToList()) { started.Add(sc); manager.Start(sc); }
                return current;
            }

            _stopRequested = false;
            CurrentTime = 0;
            State = SimulationState.Starting;
            try
            {
                StartNew();
                State = SimulationState.Running;
                for (double t = 0; t < durationMs && !_stopRequested;)
                {
                    var comps = StartNew();
                    double step = Resolution;
                    foreach (var sc in comps)
                    {
                        double s = manager.QuerySimStep(sc, t);
                        if (s > 0 && s < step) step = s;
                    }
                    double next = System.Math.Min(t + step, durationMs);
                    CurrentTime = next;
                    foreach (var sc in comps) manager.BeginSetSimTime(sc, next, t);
                    foreach (var sc in comps) manager.GetSimulationActorState(sc);
                    t = next;
                }
            }
            finally
            {
                foreach (var sc in Simulated().Intersect(started)) manager.Stop(sc);
                State = SimulationState.Stopped;
                _stopRequested = false;
            }
            SimulationStopped?.Invoke(null, EventArgs.Empty);
        }
    }
}
