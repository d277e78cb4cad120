// Stand-in for RobotStudio (the host program): the geometry kernel. Parts hold bodies; solid bodies record their shape
// and size, wire bodies are polylines of straight edges; .sat files load as blank placeholder parts.
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;

namespace ABB.Robotics.RobotStudio.Stations
{
    public class Part : GraphicComponent
    {
        ProjectObjectCollection<Body> _bodies;

        public Part(bool flag)
        {
            Name = "Part";
            _bodies = new ProjectObjectCollection<Body>(this);
        }

        public ProjectObjectCollection<Body> Bodies => _bodies;
        public bool HasGeometry => _bodies.Count > 0;
        public override IEnumerable<ProjectObject> Children => base.Children.Concat(_bodies);

        // No geometry kernel here: a loaded .sat file gives a blank part named after the file.
        public static Part Load(string path) => new Part(true) { Name = Path.GetFileNameWithoutExtension(path) };
        /// <summary>
        /// The detail level is ignored in this stub, unlike RobotStudio, where it sets how finely
        /// the loaded geometry is tessellated.
        /// </summary>
        public static Part Load(string path, DetailLevels detail) => Load(path);

        /// <summary>
        /// Only a line of text is written in this stub, unlike RobotStudio, which saves the part's
        /// geometry to the file.
        /// </summary>
        public void SaveAs(string path) =>
            File.WriteAllText(path, "Stand-in placeholder for part '" + Name + "' with " + _bodies.Count + " bodies\n");

        internal void ClearBodies() => _bodies.Clear();

        protected internal override void CopyFrom(ProjectObject source)
        {
            base.CopyFrom(source);
            _bodies = new ProjectObjectCollection<Body>(this);
            ((Part)source)._bodies.CopyTo(_bodies);
        }
    }

    public enum BodyType { Solid, Wire }

    public class Body : ProjectObject, IHasTransform
    {
        Transform _transform;

        Body(string shape, BodyType type, Matrix4 transform)
        {
            Name = shape;
            Shape = shape;
            BodyType = type;
            _transform = new Transform(this) { Matrix = transform };
        }

        public string Shape { get; }
        public BodyType BodyType { get; }
        public Vector3 Size { get; private set; }
        public double Radius { get; private set; }
        public double Height { get; private set; }
        public int NumSides { get; private set; }
        public Color Color { get; set; } = Color.Gray;
        public List<Shell> Shells { get; private set; } = new List<Shell>();
        public Transform Transform => _transform;
        public override IEnumerable<ProjectObject> Children => Shells.SelectMany(s => s.Wires);

        /// <summary>
        /// Solid bodies here get no shells, faces or edges, so their Shells list and Children stay
        /// empty, unlike a RobotStudio solid body, whose shells hold real faces and edges.
        /// </summary>
        public static Body CreateSolidBox(Matrix4 transform, Vector3 size) => new Body("Box", BodyType.Solid, transform) { Size = size };

        public static Body CreateSolidSphere(Vector3 center, double radius)
        {
            Matrix4 m = Matrix4.Identity;
            m.Translation = center;
            return new Body("Sphere", BodyType.Solid, m) { Radius = radius };
        }

        public static Body CreateSolidCylinder(Matrix4 transform, double radius, double height) =>
            new Body("Cylinder", BodyType.Solid, transform) { Radius = radius, Height = height };

        public static Body CreateSolidCone(Matrix4 transform, double radius, double height) =>
            new Body("Cone", BodyType.Solid, transform) { Radius = radius, Height = height };

        public static Body CreateSolidPyramid(Matrix4 transform, double radius, double height, int numSides) =>
            new Body("Pyramid", BodyType.Solid, transform) { Radius = radius, Height = height, NumSides = numSides };

        // Host side (the user draws a curve): a wire body of straight edges through the points, in body coordinates.
        public static Body CreateWire(IEnumerable<Vector3> points, bool closed)
        {
            var body = new Body("Wire", BodyType.Wire, Matrix4.Identity);
            var p = points.ToList();
            var coedges = new List<Coedge>();
            for (int i = 0; i + 1 < p.Count; i++)
                coedges.Add(new Coedge(new Edge(p[i], p[i + 1]), false));
            if (closed && p.Count > 2)
                coedges.Add(new Coedge(new Edge(p[p.Count - 1], p[0]), false));
            var shell = new Shell();
            shell.Wires.Add(new Wire(coedges, closed) { Parent = body });
            body.Shells.Add(shell);
            return body;
        }

        protected internal override void CopyFrom(ProjectObject source)
        {
            base.CopyFrom(source);
            _transform = ((Body)source)._transform.CopyFor(this);
            Shells = ((Body)source).Shells.Select(s =>
            {
                var shell = new Shell();
                foreach (Wire w in s.Wires)
                {
                    var wc = (Wire)w.Copy();
                    wc.Parent = this;
                    shell.Wires.Add(wc);
                }
                return shell;
            }).ToList();
        }
    }

    public class Shell
    {
        public List<Wire> Wires { get; } = new List<Wire>();
    }

    // A wire's Parent is its Body (GetParent finds it with GetInternalParentOfType<Body>()).
    public class Wire : ProjectObject
    {
        internal Wire(List<Coedge> coedges, bool closed) { Name = "Wire"; Coedges = coedges; Closed = closed; }

        public List<Coedge> Coedges { get; }
        public bool Closed { get; }
    }

    public class Face : ProjectObject
    {
    }

    public class Coedge
    {
        internal Coedge(Edge edge, bool reversed) { Edge = edge; Reversed = reversed; }

        public Edge Edge { get; }
        public bool Reversed { get; }
    }

    // A straight edge; its curve parameter is the arc length from the start point.
    public class Edge
    {
        readonly Vector3 _start, _direction;

        internal Edge(Vector3 start, Vector3 end)
        {
            _start = start;
            _direction = end - start;
            Length = _direction.Length();
            if (Length > 0) _direction.Normalize();
        }

        public double Length { get; }
        public double GetParameterAtLength(double length) => length;
        public Vector3 GetPointAtParameter(double t) => _start + _direction * t;
        public Vector3 GetTangent(double t) => _direction;
    }

    public enum FrameType { Generic }

    public class Frame : ProjectObject, IHasTransform
    {
        Transform _transform;

        public Frame()
        {
            Name = "Frame";
            _transform = new Transform(this);
        }

        public FrameType FrameType { get; set; }
        public Transform Transform => _transform;

        protected internal override void CopyFrom(ProjectObject source)
        {
            base.CopyFrom(source);
            _transform = ((Frame)source)._transform.CopyFor(this);
        }
    }

    public enum DetailLevels { Default, Medium, Collision }

    public struct OptimizeMeshParameters
    {
        public static OptimizeMeshParameters Default => new OptimizeMeshParameters
        {
            MergeVertices = false, PreserveWireframe = true, PreserveSnapPoints = true, PreserveTextureCoordinates = true
        };

        public bool MergeVertices { get; set; }
        public bool PreserveWireframe { get; set; }
        public bool PreserveSnapPoints { get; set; }
        public bool PreserveTextureCoordinates { get; set; }
    }

    // No meshes to optimise in the stand-in.
    public static class MeshServices
    {
        public static void OptimizeGraphics(GraphicComponent gc, OptimizeMeshParameters parameters, bool verbose,
            ProgressNotification progress, double progressStart, double progressEnd)
        {
        }
    }
}

namespace RobotStudio.API.Internal
{
    public static class StationsApiExtensionMethods
    {
        // No collision kernel in the stand-in: nothing to compute.
        public static Task GetCollisionGeometry(this Part part, bool flag, int level) => Task.FromResult(0);
    }
}
