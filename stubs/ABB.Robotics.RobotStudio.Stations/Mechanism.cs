// Stand-in for RobotStudio (the host program): mechanisms (links, joints, limits, poses, flanges, tool data; no
// kinematics solver), attachments, and a virtual robot controller holding named IO values.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Quantity;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.API.Internal;

namespace ABB.Robotics.RobotStudio.Stations
{
    public enum MechanismType { Robot, ExternalAxis, Tool, Device, Irc5Conveyor }

    // The XML names joints Prismatic/Revolute (GraphicComponentCompiler) or Rotational (TextToXml): the same two kinds.
    public enum JointType { Rotational, Linear, Revolute = Rotational, Prismatic = Linear }

    public interface IAttachableChild { }

    public interface IAttachableParent
    {
        bool CanAttachChild(IAttachableChild child);
        bool Attach(IAttachableChild child, bool mount, Matrix4 offset);
        bool Detach(IAttachableChild child);
    }

    public interface IMechanismLink { }

    public class Attachment
    {
        public Attachment(object parent, IAttachableChild child) { AttachmentParent = parent; AttachmentChild = child; }

        public object AttachmentParent { get; }
        public IAttachableChild AttachmentChild { get; }
        public Matrix4 Offset { get; private set; } = Matrix4.Identity;   // the child's pose in the parent frame

        // Attaches child to parent, whose attachment frame is parentFrame (global); mount moves the child onto it.
        internal static bool Attach(object parent, Matrix4 parentFrame, IAttachableChild child, bool mount, Matrix4 offset)
        {
            Transform t = ((IHasTransform)child).Transform;
            if (mount)
                t.GlobalMatrix = parentFrame * offset;
            Matrix4 inverse = parentFrame;
            inverse.InvertRigid();
            List<Attachment> attachments = Station.ActiveStation.Attachments;
            attachments.RemoveAll(a => a.AttachmentChild == child);
            attachments.Add(new Attachment(parent, child) { Offset = inverse * t.GlobalMatrix });
            return true;
        }

        internal static bool Detach(object parent, IAttachableChild child) =>
            Station.ActiveStation.Attachments.RemoveAll(a => a.AttachmentParent == parent && a.AttachmentChild == child) > 0;
    }

    internal class MechanismJoint
    {
        public string Name, ParentLink, ChildLink;
        public Vector3 Point1, Point2;
        public JointType Type;
        public bool Active;
        public double Min = double.NegativeInfinity, Max = double.PositiveInfinity;
        public double[] LimitPoints;
        public PolynomialLimit PolynomialLimit;
        public string LeadJoint, Expression;
        public double Factor;
    }

    internal class MechanismFrame
    {
        public string Name, Link;
        public Matrix4 Frame;
    }

    // A link of a mechanism: holds the link's compiled component; its Parent is the Mechanism.
    internal class MechanismLink : GraphicComponent, IMechanismLink, IHasGraphicComponents
    {
        GraphicComponentCollection _components;

        public MechanismLink() { _components = new GraphicComponentCollection(this); }

        public GraphicComponentCollection GraphicComponents => _components;

        protected internal override void CopyFrom(ProjectObject source)
        {
            base.CopyFrom(source);
            _components = ((MechanismLink)source)._components.CopyFor(this);
        }
    }

    public class Mechanism : GraphicComponent
    {
        ProjectObjectCollection<GraphicComponent> _links;
        double[] _jointValues = new double[0];
        double[] _syncPosition = new double[0];
        Dictionary<string, double[]> _userPositions = new Dictionary<string, double[]>();
        internal MechanismDef Definition = new MechanismDef();

        // Set by MechanismBuilder; not changed after CompileMechanism (copies share them).
        internal List<MechanismJoint> Joints = new List<MechanismJoint>();
        internal List<MechanismFrame> FlangeDefs = new List<MechanismFrame>();
        internal List<MechanismFrame> ToolDataDefs = new List<MechanismFrame>();
        internal string BaseLink, ModelName, CustomKinematicsProgId;
        internal Matrix4 BaseFrame = Matrix4.Identity, KinematicBaseFrame = Matrix4.Identity;
        internal double LoadMass;
        internal Vector3 LoadCenterOfGravity, LoadInertia;
        internal Quaternion LoadAxesOfMoment = Quaternion.Identity;
        internal Matrix4[] CalibrationPosition = new Matrix4[0];
        internal int[] JointMask = new int[0];
        internal double[] CustomKinematicsInitValues = new double[0];

        internal Mechanism(MechanismType type)
        {
            MechanismType = type;
            _links = new ProjectObjectCollection<GraphicComponent>(this);
        }

        public MechanismType MechanismType { get; }
        public bool TraceTCP { get; set; }
        public int TraceClearCount { get; private set; }   // host side: how often the TCP trace was erased
        internal ProjectObjectCollection<GraphicComponent> Links => _links;
        public override IEnumerable<ProjectObject> Children => base.Children.Concat(_links);

        /// <summary>
        /// Only a counter goes up here, unlike RobotStudio, which erases the TCP trace drawn in the
        /// 3D view.
        /// </summary>
        public void ClearTrace() => TraceClearCount++;

        // Joint values, poses and limits are over the active joints, in the order they were added.
        MechanismJoint[] ActiveJoints => Joints.Where(j => j.Active).ToArray();

        public JointType[] GetJointTypes() => ActiveJoints.Select(j => j.Type).ToArray();
        public string[] GetActiveJoints() => ActiveJoints.Select(j => j.Name).ToArray();
        public double[] GetJointValues() => (double[])_jointValues.Clone();
        /// <summary>
        /// Only the stored values change in this stub: the flag is ignored, limits are not checked
        /// and the links do not move, unlike RobotStudio, where setting joint values moves the
        /// mechanism's links. Values past the shorter of the two arrays are dropped, so two values
        /// on a six-joint mechanism set joints one and two and leave the rest as they were.
        /// </summary>
        public void SetJointValues(double[] values, bool flag) => Array.Copy(values, _jointValues, System.Math.Min(values.Length, _jointValues.Length));

        public void GetStaticJointLimits(out double[] lower, out double[] upper)
        {
            lower = ActiveJoints.Select(j => j.Min).ToArray();
            upper = ActiveJoints.Select(j => j.Max).ToArray();
        }

        // The builder's home (sync) position is both the sync and the home pose; empty when undefined.
        public double[] GetSyncPosition() => (double[])_syncPosition.Clone();
        public double[] GetHomePosition() => (double[])_syncPosition.Clone();
        internal void SetSyncPosition(double[] values) => _syncPosition = (double[])values.Clone();

        // The mechanism's own poses by name: the host adds user-defined poses to this dictionary.
        public Dictionary<string, double[]> GetUserDefinedJointPositions() => _userPositions;

        public Flange[] GetFlanges() => FlangeDefs.Select(f => new Flange(this, f)).ToArray();
        public ToolDataInfo[] GetToolDataInfo() => ToolDataDefs.Select(f => new ToolDataInfo(this, f)).ToArray();

        // Global pose of a frame given relative to a link (relative to the mechanism when the link is unknown).
        internal Matrix4 GetGlobalFrame(MechanismFrame f)
        {
            GraphicComponent link = _links.FirstOrDefault(l => l.Name == f.Link);
            return (link ?? this).Transform.GlobalMatrix * f.Frame;
        }

        internal void InitJointValues() => _jointValues = new double[ActiveJoints.Length];

        public static Mechanism CreateFromScript(string fileName)
        {
            IApiXmlCompiler compiler = ApiServices.ModelingService.XmlCompiler;
            var doc = compiler.TextToXml(fileName);
            return compiler.Import(doc.OuterXml, null, Path.GetDirectoryName(Path.GetFullPath(fileName)),
                Path.GetFileNameWithoutExtension(fileName), "", null) as Mechanism;
        }

        protected internal override void CopyFrom(ProjectObject source)
        {
            base.CopyFrom(source);
            var s = (Mechanism)source;
            _links = new ProjectObjectCollection<GraphicComponent>(this);
            s._links.CopyTo(_links);
            _jointValues = (double[])s._jointValues.Clone();
            _userPositions = new Dictionary<string, double[]>(s._userPositions);
            Definition = new MechanismDef();
            foreach (var kvp in s.Definition.Attributes)
                Definition.Attributes.Add(kvp.Key, kvp.Value);
        }
    }

    public class MechanismBuilder
    {
        readonly Mechanism _m;
        readonly List<KeyValuePair<string, GraphicComponent>> _links = new List<KeyValuePair<string, GraphicComponent>>();

        public MechanismBuilder(MechanismType type) { _m = new Mechanism(type); }

        public string BaseLink { set => _m.BaseLink = value; }
        public string ModelName { set { _m.ModelName = value; _m.Name = value; } }
        public Matrix4 BaseFrame { set => _m.BaseFrame = value; }
        public Matrix4 KinematicBaseFrame { set => _m.KinematicBaseFrame = value; }

        MechanismJoint Joint(string name) => _m.Joints.First(j => j.Name == name);

        public void AddLink(string name, GraphicComponent link) => _links.Add(new KeyValuePair<string, GraphicComponent>(name, link));

        public void AddJoint(string name, string parentLink, string childLink, Vector3 point1, Vector3 point2, JointType type, bool active) =>
            _m.Joints.Add(new MechanismJoint { Name = name, ParentLink = parentLink, ChildLink = childLink, Point1 = point1, Point2 = point2, Type = type, Active = active });

        public void SetJointLimit(string joint, double min, double max) { var j = Joint(joint); j.Min = min; j.Max = max; }
        public void SetJointLimit(string joint, double min, double max, double[] points) { SetJointLimit(joint, min, max); Joint(joint).LimitPoints = points; }
        public void SetJointLimit(string joint, double min, double max, PolynomialLimit limit) { SetJointLimit(joint, min, max); Joint(joint).PolynomialLimit = limit; }

        public void SetDependency(string joint, string leadJoint, double factor) { var j = Joint(joint); j.LeadJoint = leadJoint; j.Factor = factor; }
        public void SetDependency(string joint, string expression) => Joint(joint).Expression = expression;

        public void AddFlange(string name, string link, Matrix4 frame, bool flag) => _m.FlangeDefs.Add(new MechanismFrame { Name = name, Link = link, Frame = frame });
        public void AddToolData(string name, string link, Matrix4 frame) => _m.ToolDataDefs.Add(new MechanismFrame { Name = name, Link = link, Frame = frame });

        public void SetLoadData(double mass, Vector3 centerOfGravity, Quaternion axesOfMoment, Vector3 inertia)
        {
            _m.LoadMass = mass;
            _m.LoadCenterOfGravity = centerOfGravity;
            _m.LoadAxesOfMoment = axesOfMoment;
            _m.LoadInertia = inertia;
        }

        public void AddFrame(string name, Matrix4 frame, FrameType type)
        {
            var f = new Frame { FrameType = type };
            if (!string.IsNullOrEmpty(name))
                f.Name = name;
            f.Transform.Matrix = frame;
            _m.Frames.Add(f);
        }

        public void SetCalibrationPosition(Matrix4[] frames) => _m.CalibrationPosition = frames;
        public void SetSyncJointPosition(double[] values) => _m.SetSyncPosition(values);
        public void SetJointMask(int[] mask) => _m.JointMask = mask;
        public void SetCustomKinematics(string progId, double[] initValues) { _m.CustomKinematicsProgId = progId; _m.CustomKinematicsInitValues = initValues; }

        public GraphicComponent CompileMechanism()
        {
            foreach (var l in _links)
            {
                var link = new MechanismLink { Name = l.Key };
                link.GraphicComponents.Add(l.Value);
                _m.Links.Add(link);
            }
            _links.Clear();
            _m.InitJointValues();
            return _m;
        }
    }

    // A named frame on one of a mechanism's links that children attach to: a flange or tool data.
    public abstract class MechanismAttachFrame : IAttachableParent
    {
        readonly Mechanism _mechanism;
        readonly MechanismFrame _frame;

        internal MechanismAttachFrame(Mechanism mechanism, MechanismFrame frame) { _mechanism = mechanism; _frame = frame; }

        public string Name => _frame.Name;

        public bool CanAttachChild(IAttachableChild child) => child is GraphicComponent && child != _mechanism;

        public bool Attach(IAttachableChild child, bool mount, Matrix4 offset) =>
            Attachment.Attach(this, _mechanism.GetGlobalFrame(_frame), child, mount, offset);

        public bool Detach(IAttachableChild child) => Attachment.Detach(this, child);
    }

    // A flange of a mechanism.
    public class Flange : MechanismAttachFrame
    {
        internal Flange(Mechanism mechanism, MechanismFrame frame) : base(mechanism, frame) { }
    }

    // Tool data (TCP) of a tool mechanism.
    public class ToolDataInfo : MechanismAttachFrame
    {
        internal ToolDataInfo(Mechanism mechanism, MechanismFrame frame) : base(mechanism, frame) { }

        public bool Attach(IAttachableChild child, bool mount) => Attach(child, mount, Matrix4.Identity);
    }

    // A robot controller in the station, connected to a virtual controller. IOValues is its IO table (signal name ->
    // value); the host (or a test) adds the signals.
    public class RsIrc5Controller : ProjectObject
    {
        public RsIrc5Controller(string name) { Name = name; }

        public object ControllerConnection { get; } = new object();
        public Dictionary<string, object> IOValues { get; private set; } = new Dictionary<string, object>();

        protected internal override void CopyFrom(ProjectObject source)
        {
            base.CopyFrom(source);
            IOValues = new Dictionary<string, object>(((RsIrc5Controller)source).IOValues);
        }
    }

    public class Irc5ControllerCollection : IEnumerable<RsIrc5Controller>
    {
        readonly ProjectObjectCollection<RsIrc5Controller> _items;

        public Irc5ControllerCollection(Station owner) { _items = new ProjectObjectCollection<RsIrc5Controller>(owner); }

        public int Count => _items.Count;
        public void Add(RsIrc5Controller controller) => _items.Add(controller);

        public bool TryGetIrc5Controller(string name, out RsIrc5Controller controller)
        {
            controller = _items.FirstOrDefault(c => c.Name == name);
            return controller != null;
        }

        public IEnumerator<RsIrc5Controller> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace RobotStudio.API.Internal
{
    public static class MechanismHelper
    {
        public static MechanismDef GetDefinition(Mechanism mechanism) => mechanism.Definition;
    }

    public class MechanismDef
    {
        public Dictionary<string, object> Attributes { get; } = new Dictionary<string, object>();
    }

    public class PolynomialLimit
    {
        public PolynomialLimit(string[] minExpressions, string[] maxExpressions, AngleUnit angleUnit)
        {
            MinExpressions = minExpressions;
            MaxExpressions = maxExpressions;
            AngleUnit = angleUnit;
        }

        public string[] MinExpressions { get; }
        public string[] MaxExpressions { get; }
        public AngleUnit AngleUnit { get; }
    }

    public class CableControlPoint
    {
        public CableControlPoint(Vector3 position) : this(position, Vector3.ZeroVector, "") { }
        public CableControlPoint(Vector3 position, Vector3 direction, string attachedTo)
        {
            Position = position;
            Direction = direction;
            AttachedTo = attachedTo;
        }

        public Vector3 Position { get; }
        public Vector3 Direction { get; }
        public string AttachedTo { get; }
    }

    // A cable definition; a component so that the compiler can return it where it compiles components.
    public class CablePrototype : GraphicComponent
    {
        public CablePrototype(double initialRadius, List<CableControlPoint> controlPoints)
        {
            InitialRadius = initialRadius;
            ControlPoints = new List<CableControlPoint>(controlPoints);
        }

        public double InitialRadius { get; }
        public List<CableControlPoint> ControlPoints { get; private set; }
        public double YoungsModulus { get; set; }
        public Color Color { get; set; }
        public double Damping { get; set; }
        public double MaxSegmentLength { get; set; }

        protected internal override void CopyFrom(ProjectObject source)
        {
            base.CopyFrom(source);
            ControlPoints = new List<CableControlPoint>(ControlPoints);
        }
    }

    // The virtual controller service: sets a signal in the controller's IO table; an unknown signal fails.
    public class ControllerService
    {
        public Task SetIOValue(RsIrc5Controller controller, string signalName, object value, bool flag1, bool flag2)
        {
            if (!controller.IOValues.ContainsKey(signalName))
                return Task.FromException(new ArgumentException("Unknown IO signal '" + signalName + "' in controller '" + controller.Name + "'"));
            controller.IOValues[signalName] = value;
            return Task.FromResult(0);
        }
    }
}
