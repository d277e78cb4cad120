// Stand-in for RobotStudio (the host program): graphic components, their transforms, collections and assets.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ABB.Robotics.Math;
using RobotStudio.API.Internal;

namespace ABB.Robotics.RobotStudio.Stations
{
    public interface IHasTransform
    {
        Transform Transform { get; }
    }

    public interface IHasGraphicComponents
    {
        GraphicComponentCollection GraphicComponents { get; }
    }

    public class Transform
    {
        readonly ProjectObject _owner;

        public Transform(ProjectObject owner)
        {
            _owner = owner;
            Matrix = Matrix4.Identity;
        }

        internal Transform CopyFor(ProjectObject owner) => new Transform(owner) { Matrix = Matrix };

        public Matrix4 Matrix { get; set; }

        Transform ParentTransform => _owner.GetAllParents(false).OfType<IHasTransform>().FirstOrDefault()?.Transform;

        public Matrix4 GlobalMatrix
        {
            get
            {
                var p = ParentTransform;
                return p == null ? Matrix : p.GlobalMatrix * Matrix;
            }
            set
            {
                var p = ParentTransform;
                if (p == null) { Matrix = value; return; }
                var inv = p.GlobalMatrix;
                inv.InvertRigid();
                Matrix = inv * value;
            }
        }

        public Matrix4 GetRelativeTransform(IHasTransform reference)
        {
            var inv = reference.Transform.GlobalMatrix;
            inv.InvertRigid();
            return inv * GlobalMatrix;
        }

        public void SetRelativeTransform(IHasTransform reference, Matrix4 matrix)
            => GlobalMatrix = reference.Transform.GlobalMatrix * matrix;
    }

    public class ProjectObjectCollection<T> : IEnumerable<T>, IProjectObjectCollection where T : ProjectObject
    {
        protected readonly List<T> Items = new List<T>();

        public ProjectObjectCollection(ProjectObject owner)
        {
            Owner = owner;
            owner.OwnedCollections.Add(this);
        }

        protected ProjectObject Owner { get; }
        public int Count => Items.Count;
        public T this[int index] => Items[index];
        public bool Contains(T item) => Items.Contains(item);

        public virtual void Add(T item)
        {
            item.DetachFromParent();
            Items.Add(item);
            item.Parent = Owner;
        }

        public virtual void Remove(T item)
        {
            if (Items.Remove(item)) item.Parent = null;
        }

        public void Clear()
        {
            foreach (var item in Items.ToList()) Remove(item);
        }

        // Adds a copy of each item to target (a copied owner's new collection).
        internal void CopyTo(ProjectObjectCollection<T> target)
        {
            foreach (var item in Items) target.Add((T)item.Copy());
        }

        bool IProjectObjectCollection.RemoveObject(ProjectObject obj)
        {
            if (!(obj is T item) || !Items.Contains(item)) return false;
            Remove(item);
            return true;
        }

        public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class GraphicComponentCollection : ProjectObjectCollection<GraphicComponent>
    {
        public GraphicComponentCollection(ProjectObject owner) : base(owner) { }

        internal GraphicComponentCollection CopyFor(ProjectObject owner)
        {
            var copy = new GraphicComponentCollection(owner);
            CopyTo(copy);
            return copy;
        }

        public override void Add(GraphicComponent gc)
        {
            base.Add(gc);
            if (Owner.ContainingProject is Station) ApiServices.ModelingService.OnComponentAdded(gc);
        }

        public override void Remove(GraphicComponent gc)
        {
            if (!Contains(gc)) return;
            bool inStation = Owner.ContainingProject is Station;
            base.Remove(gc);
            if (inStation) ApiServices.ModelingService.OnComponentRemoved(gc);
        }

        /// <summary>
        /// The deleteGraphics flag is ignored in this stub, so the component is removed just as
        /// Remove(gc) removes it. In RobotStudio, the flag chooses whether the component's graphics
        /// are deleted as well.
        /// </summary>
        public void Remove(GraphicComponent gc, bool deleteGraphics) => Remove(gc);

        public bool TryGetGraphicComponent(string name, out GraphicComponent gc)
        {
            gc = Items.FirstOrDefault(c => c.Name == name);
            return gc != null;
        }
    }

    public class AttributeDictionary : Dictionary<string, string>
    {
        public AttributeDictionary() { }
        public AttributeDictionary(IDictionary<string, string> source) : base(source) { }
        public new void Add(string key, string value) => this[key] = value;
    }

    public class GraphicComponent : ProjectObject, IHasTransform, IGfxObject, IAttachableChild
    {
        GfxObject _gfx = new GfxObject();

        public GraphicComponent()
        {
            Transform = new Transform(this);
            Frames = new ProjectObjectCollection<Frame>(this);
        }

        public Transform Transform { get; private set; }
        public bool Visible { get; set; } = true;
        public bool PickingEnabled { get; set; } = true;
        public AttributeDictionary Attributes { get; private set; } = new AttributeDictionary();
        public PhysicsMotionControl PhysicsMotionControl { get; set; }
        public ProjectObjectCollection<Frame> Frames { get; private set; }
        public GraphicComponentLibrary Library { get; internal set; }
        GfxObject IGfxObject.Gfx => _gfx;

        public override IEnumerable<ProjectObject> Children
            => this is IHasGraphicComponents h ? h.GraphicComponents.Concat<ProjectObject>(Frames) : Frames;

        protected internal override void CopyFrom(ProjectObject source)
        {
            base.CopyFrom(source);
            var gc = (GraphicComponent)source;
            Transform = gc.Transform.CopyFor(this);
            Attributes = new AttributeDictionary(gc.Attributes);
            _gfx = new GfxObject();
            Frames = new ProjectObjectCollection<Frame>(this);
            gc.Frames.CopyTo(Frames);
        }

        public GraphicComponent CopyInstance() => (GraphicComponent)Copy();

        public virtual void DeleteGeometry()
        {
            foreach (var part in Descendants(true).OfType<Part>().ToList()) part.ClearBodies();
        }

        public GraphicComponentLibrary MoveDefinitionToLibrary()
        {
            var lib = new GraphicComponentLibrary();
            lib.RootComponent = this;
            return lib;
        }

        public static GraphicComponent ImportXml(string fileName)
        {
            string full = Path.GetFullPath(fileName), name = Path.GetFileNameWithoutExtension(full);
            return ImportXml(File.ReadAllText(full), Path.GetDirectoryName(full), name, name);
        }

        public static GraphicComponent ImportXml(string xml, string refDir, string defaultName, string defaultResource)
            => ApiServices.ModelingService.XmlCompiler.Import(xml, null, refDir, defaultName, defaultResource, null);
    }

    public class GraphicComponentGroup : GraphicComponent, IHasGraphicComponents
    {
        public GraphicComponentGroup() { GraphicComponents = new GraphicComponentCollection(this); }

        public GraphicComponentCollection GraphicComponents { get; private set; }

        protected internal override void CopyFrom(ProjectObject source)
        {
            base.CopyFrom(source);
            GraphicComponents = ((GraphicComponentGroup)source).GraphicComponents.CopyFor(this);
        }
    }

    public class Asset : ProjectObject
    {
        byte[] _data = new byte[0];

        public bool AllowSave { get; set; }
        public string OriginalSource { get; set; }
        public byte[] GetData() => _data;
        public void SetData(byte[] data) => _data = data;
    }

    public class AssetCollection : ProjectObjectCollection<Asset>
    {
        public AssetCollection(ProjectObject owner) : base(owner) { }

        public bool TryGetAsset(string name, out Asset asset)
        {
            asset = Items.FirstOrDefault(a => a.Name == name);
            return asset != null;
        }
    }
}
