// Stand-in for RobotStudio (the host program): the internal API through which the host and the modeling service meet.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;

namespace RobotStudio.API.Internal
{
    public interface IApiModelingService
    {
        ISmartComponentManager SmartComponent { get; }
        IApiXmlCompiler XmlCompiler { get; }
        IApiKinModeler CreateKinModeler();
        void OnComponentAdded(GraphicComponent component);
        void OnComponentRemoved(GraphicComponent component);
    }

    public interface ISmartComponentManager
    {
        Stack<object> Context { get; }
        void InitializeCodeBehind(SmartComponent smartComponent);
        void ComponentLoaded(SmartComponent component);
        void LoadComplete(Project proj);
        void PropertyValueChanged(DynamicProperty prop, object oldValue);
        void IOSignalValueChanged(IOSignal signal);
        void UpdateBinding(PropertyBinding binding);
        void UpdateConnection(IOConnection connection);
        void UpdateConnection(ProjectObject owner, ProjectObject target, string signal, object value, bool allowCycle);
        double QuerySimStep(SmartComponent smartComponent, double dPrevSimTime);
        void BeginSetSimTime(SmartComponent smartComponent, double dSimTime, double dPrevSimTime);
        SimulationActorState GetSimulationActorState(SmartComponent smartComponent);
        void Start(SmartComponent smartComponent);
        void Stop(SmartComponent smartComponent);
        IEnumerable<ProjectObject> QueryCollection(SmartComponent smartComponent);
        ValueValidationInfo QueryPropertyValueValid(SmartComponent smartComponent, DynamicProperty prop, object newValue);
        string QueryPropertyAttributeValue(SmartComponent smartComponent, DynamicProperty prop, string attribute);
        void LibraryReplaced(SmartComponent component);
    }

    public interface IApiXmlCompiler
    {
        GraphicComponent Import(string xml, ProjectObject parent, string refDir, string defaultName, string defaultResource,
            ReferencedProjectFileNotFoundEventHandler notFound);
        GraphicComponent Import(string libraryXmlFile, string libraryFileName, Dictionary<string, string> replacements);
        void Export(ProjectObject gc, string path, string refDir);
        XmlDocument TextToXml(string xmlFile);
    }

    public interface IApiKinModeler { }

    public static class ApiServices
    {
        static IApiModelingService _modelingService;

        // Created at first use by type name, as RobotStudio does at start-up (its user data folder made first).
        public static IApiModelingService ModelingService
            => _modelingService ?? (_modelingService = CreateModelingService());

        static IApiModelingService CreateModelingService()
        {
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ABB Industrial IT\\Robotics IT\\RobotStudio\\"));
            return (IApiModelingService)Activator.CreateInstance(Type.GetType(
                "RobotStudio.Services.Modeling.ModelingService, RobotStudio.Services.Modeling", true));
        }

        public static SimulatorService Simulator { get; } = new SimulatorService();
        public static ControllerService Controller { get; } = new ControllerService();
    }

    public class SimulatorService
    {
        public double AcceptedSimTime() => ABB.Robotics.RobotStudio.Stations.Simulator.CurrentTime;
    }

    public static class ApiConfiguration
    {
        static readonly string HostDirectory = Path.GetDirectoryName(new Uri(typeof(ApiConfiguration).Assembly.CodeBase).LocalPath);

        public static string DataDirectory { get; set; } = Path.Combine(HostDirectory, "Data");
        public static string ABBLibraryDirectory { get; set; } = Path.Combine(HostDirectory, "ABB Library");
    }

    public enum PhysicsMotionControl { None, Kinematic, Dynamic }

    public static class StationsHelper
    {
        // A binding target that names a CLR property (possibly a dotted path such as "Transform.Matrix") of TargetObject.
        public static bool GetCLRBindingTargetPropertyInfo(PropertyBinding binding, out object target, out PropertyInfo propInfo)
        {
            target = binding.TargetObject;
            propInfo = null;
            if (target == null || binding.TargetProperty == null
                || (target is IHasDynamicProperties hdp && hdp.Properties.Contains(binding.TargetProperty)))
                return false;
            var parts = binding.TargetProperty.Split('.');
            for (int i = 0; target != null; i++)
            {
                propInfo = target.GetType().GetProperty(parts[i], BindingFlags.Public | BindingFlags.Instance);
                if (propInfo == null) return false;
                if (i == parts.Length - 1) return propInfo.CanWrite;
                target = propInfo.GetValue(target, null);
            }
            return false;
        }
    }

    public static class RobotStudioAPI
    {
        public static bool EnableProjectObjectChangedEvents { get; set; } = true;
    }

    public enum GfxRenderStateUsage { Selection, Highlight }

    public class GfxObject
    {
        public Dictionary<GfxRenderStateUsage, Color> RenderStates { get; } = new Dictionary<GfxRenderStateUsage, Color>();

        public void AddRenderState(GfxRenderStateUsage usage, Color color, int flags) => RenderStates[usage] = color;
        public void RemoveRenderState(GfxRenderStateUsage usage, int flags) => RenderStates.Remove(usage);
    }

    public interface IGfxObject
    {
        GfxObject Gfx { get; }
    }

    public static class GfxProperties
    {
        public static void SetVisible(IGfxObject obj, bool visible)
        {
            if (obj is GraphicComponent gc) gc.Visible = visible;
        }
    }

    public enum SimEventType { Sound }

    public static class SimRecorder
    {
        public static List<KeyValuePair<SmartComponent, SimEventType>> Events { get; } = new List<KeyValuePair<SmartComponent, SimEventType>>();

        public static void RecordEvent(SmartComponent component, SimEventType type)
            => Events.Add(new KeyValuePair<SmartComponent, SimEventType>(component, type));
    }
}
