// Stand-in for RobotStudio (the host program): smart components, dynamic properties, IO signals, bindings and connections.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using ABB.Robotics.Math;
using RobotStudio.API.Internal;

namespace ABB.Robotics.RobotStudio.Stations
{
    public interface IHasDynamicProperties
    {
        DynamicPropertyCollection Properties { get; }
    }

    public interface IHasIOSignals
    {
        IOSignalCollection IOSignals { get; }
    }

    public interface IHasPropertyBindings
    {
        ProjectObjectCollection<PropertyBinding> Bindings { get; }
    }

    public interface IHasIOConnections
    {
        ProjectObjectCollection<IOConnection> Connections { get; }
    }

    public static class KnownAttributeKey
    {
        public const string AllowedValues = "AllowedValues";
        public const string DisplayValues = "DisplayValues";
        public const string AutoApply = "AutoApply";
        public const string Quantity = "Quantity";
        public const string MinValue = "MinValue";
        public const string MaxValue = "MaxValue";
        public const string Slider = "Slider";
    }

    public enum ValueValidationResult
    {
        Ok, Failed, Invalid, InvalidSyntax, ErrorInvalidSyntax, GreaterOrEqual, LessOrEqual, TooSmall, TooLarge,
        InvalidObject, ErrorValueIncorrect, InvalidValue, Error, GenericValidationFailure
    }

    public class ValueValidationInfo
    {
        public ValueValidationInfo(ValueValidationResult result) : this(result, "") { }
        public ValueValidationInfo(ValueValidationResult result, string message) { Result = result; Message = message; }

        public static ValueValidationInfo Valid { get; } = new ValueValidationInfo(ValueValidationResult.Ok);
        public ValueValidationResult Result { get; }
        public string Message { get; }
        public bool Success => Result == ValueValidationResult.Ok;
        public override string ToString() => Result + (string.IsNullOrEmpty(Message) ? "" : ": " + Message);
    }

    public enum IOSignalType { DigitalInput, DigitalOutput, AnalogInput, AnalogOutput, DigitalGroupInput, DigitalGroupOutput }

    public class DynamicProperty
    {
        object _value;

        public DynamicProperty(string name, string valueTypeFullName)
        {
            Name = name;
            ValueType = ResolveType(valueTypeFullName) ?? throw new ArgumentException("Unknown value type '" + valueTypeFullName + "'");
            _value = ValueType.IsValueType ? Activator.CreateInstance(ValueType) : ValueType == typeof(string) ? "" : null;
        }

        public string Name { get; }
        public Type ValueType { get; }
        public AttributeDictionary Attributes { get; private set; } = new AttributeDictionary();
        public bool ReadOnly { get; set; }
        public bool UIVisible { get; set; } = true;
        public string Description { get; set; } = "";
        public ProjectObject Parent { get; internal set; }

        public object Value
        {
            get => _value;
            set
            {
                object v = ConvertValue(value, ValueType), old = _value;
                if (Equals(v, old)) return;
                _value = v;
                if (Parent != null) ApiServices.ModelingService.SmartComponent.PropertyValueChanged(this, old);
            }
        }

        public ValueValidationInfo TrySetValue(object value)
        {
            object v;
            try { v = ConvertValue(value, ValueType); }
            catch (Exception ex) { return new ValueValidationInfo(ValueValidationResult.Invalid, ex.Message); }
            if (Parent is SmartComponent sc && Attributes.TryGetValue("Validate", out var validate)
                && string.Equals(validate, "true", StringComparison.OrdinalIgnoreCase))
            {
                var info = ApiServices.ModelingService.SmartComponent.QueryPropertyValueValid(sc, this, v);
                if (!info.Success) return info;
            }
            Value = v;
            return ValueValidationInfo.Valid;
        }

        public IEnumerable<PropertyBinding> GetBindings()
            => Parent == null ? new List<PropertyBinding>()
             : Parent.GetAllParents(true).OfType<IHasPropertyBindings>().SelectMany(h => h.Bindings)
                     .Where(b => b.SourceObject == Parent && b.SourceProperty == Name).ToList();

        public static IEnumerable<Type> GetValidTypes() => new[]
        {
            typeof(double), typeof(float), typeof(int), typeof(bool), typeof(string), typeof(Vector3), typeof(Color),
            typeof(ProjectObject), typeof(GraphicComponent), typeof(Part), typeof(Mechanism), typeof(SmartComponent),
            typeof(Frame), typeof(Asset), typeof(IHasTransform), typeof(IHasGraphicComponents), typeof(IAttachableChild)
        };

        internal DynamicProperty CopyWith(object value)
        {
            var p = (DynamicProperty)MemberwiseClone();
            p.Attributes = new AttributeDictionary(Attributes);
            p._value = value;
            p.Parent = null;
            return p;
        }

        internal static Type ResolveType(string fullName)
        {
            var type = Type.GetType(fullName);
            if (type != null) return type;
            var assemblies = new[] { typeof(ProjectObject).Assembly, typeof(Vector3).Assembly, typeof(Color).Assembly }
                .Concat(AppDomain.CurrentDomain.GetAssemblies()).Distinct();
            return assemblies.Select(a => a.GetType(fullName)).FirstOrDefault(t => t != null);
        }

        internal static object ConvertValue(object value, Type type)
        {
            if (value == null)
                return type.IsValueType ? throw new InvalidCastException("null is not a valid " + type.Name) : (object)null;
            if (type.IsInstanceOfType(value)) return value;
            if (type.IsEnum && value is string s) return Enum.Parse(type, s);
            if (type == typeof(Vector3) && value is string text && TryParseVector(text.Trim(), out var vector)) return vector;
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(type))
                return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            throw new InvalidCastException(string.Format("Cannot convert {0} to {1}", value.GetType().FullName, type.FullName));
        }

        // The host's UI reads a Vector3 typed as "x,y,z" or "[x y z]".
        static bool TryParseVector(string text, out Vector3 vector)
        {
            bool bracketed = text.StartsWith("[") && text.EndsWith("]");
            string[] parts = bracketed ? text.Trim('[', ']').Split((char[])null, StringSplitOptions.RemoveEmptyEntries) : text.Split(',');
            var xyz = new double[3];
            bool ok = parts.Length == 3;
            for (int i = 0; ok && i < 3; i++)
                ok = double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out xyz[i]);
            vector = ok ? new Vector3(xyz) : default(Vector3);
            return ok;
        }
    }

    // A component's properties or signals, looked up by name (null for a missing name).
    public abstract class NamedItemCollection<T> : IEnumerable<T> where T : class
    {
        readonly List<T> _items = new List<T>();
        readonly ProjectObject _owner;
        readonly string _kind;

        internal NamedItemCollection(ProjectObject owner, string kind) { _owner = owner; _kind = kind; }

        internal abstract string NameOf(T item);
        internal abstract void SetParent(T item, ProjectObject parent);

        public T this[string name] => _items.FirstOrDefault(i => NameOf(i) == name);
        public int Count => _items.Count;
        public bool Contains(string name) => this[name] != null;

        public void Add(T item)
        {
            if (Contains(NameOf(item))) throw new ArgumentException("A " + _kind + " named '" + NameOf(item) + "' already exists");
            _items.Add(item);
            SetParent(item, _owner);
        }

        public void Remove(string name)
        {
            var item = this[name];
            if (item != null && _items.Remove(item)) SetParent(item, null);
        }

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DynamicPropertyCollection : NamedItemCollection<DynamicProperty>
    {
        public DynamicPropertyCollection(ProjectObject owner) : base(owner, "property") { }

        internal override string NameOf(DynamicProperty item) => item.Name;
        internal override void SetParent(DynamicProperty item, ProjectObject parent) => item.Parent = parent;
    }

    public class IOSignal
    {
        object _value;

        public IOSignal(string name, IOSignalType signalType)
        {
            Name = name;
            SignalType = signalType;
            _value = Activator.CreateInstance(GetValueType(signalType));
        }

        public string Name { get; }
        public IOSignalType SignalType { get; }
        public bool ReadOnly { get; set; }
        public bool AutoReset { get; set; }
        public bool UIVisible { get; set; } = true;
        public double MinValue { get; set; }
        public double MaxValue { get; set; }
        public string Description { get; set; } = "";
        public ProjectObject Parent { get; internal set; }

        public object Value
        {
            get => _value;
            set
            {
                object v = DynamicProperty.ConvertValue(value, GetValueType());
                if (Equals(v, _value)) return;
                _value = v;
                if (Parent != null) ApiServices.ModelingService.SmartComponent.IOSignalValueChanged(this);
            }
        }

        public void Pulse()
        {
            Value = 1;
            Value = 0;
        }

        public static Type GetValueType(IOSignalType type)
            => type == IOSignalType.AnalogInput || type == IOSignalType.AnalogOutput ? typeof(double) : typeof(int);

        public Type GetValueType() => GetValueType(SignalType);

        public ValueValidationInfo TrySetValue(object value)
        {
            object v;
            try { v = DynamicProperty.ConvertValue(value, GetValueType()); }
            catch (Exception ex) { return new ValueValidationInfo(ValueValidationResult.Invalid, ex.Message); }
            Value = v;
            if (AutoReset && Convert.ToDouble(v) != 0) Value = 0; // the host's UI sets an autoReset input back at once
            return ValueValidationInfo.Valid;
        }

        public IEnumerable<IOConnection> GetConnections()
            => Parent == null ? new List<IOConnection>()
             : Parent.GetAllParents(true).OfType<IHasIOConnections>().SelectMany(h => h.Connections)
                     .Where(c => c.SourceObject == Parent && c.SourceSignal == Name).ToList();

        internal IOSignal CopyDetached()
        {
            var s = (IOSignal)MemberwiseClone();
            s.Parent = null;
            return s;
        }
    }

    public class IOSignalCollection : NamedItemCollection<IOSignal>
    {
        public IOSignalCollection(ProjectObject owner) : base(owner, "signal") { }

        internal override string NameOf(IOSignal item) => item.Name;
        internal override void SetParent(IOSignal item, ProjectObject parent) => item.Parent = parent;
    }

    // Source/target objects may be given by name only (GraphicComponentCompiler passes null objects for
    // members that do not exist yet); such names are resolved against the owner when first needed.
    public abstract class ObjectLink : ProjectObject
    {
        ProjectObject _source, _target;

        protected ObjectLink(ProjectObject sourceObject, ProjectObject targetObject)
        {
            _source = sourceObject;
            _target = targetObject;
        }

        public string SourceObjectName { get; set; }
        public string TargetObjectName { get; set; }
        public ProjectObject SourceObject => _source ?? (_source = Resolve(SourceObjectName));
        public ProjectObject TargetObject => _target ?? (_target = Resolve(TargetObjectName));
        public bool AllowCycle { get; set; }

        ProjectObject Resolve(string name)
        {
            if (Parent == null || name == null) return null;
            if (name == "" || name == Parent.Name) return Parent;
            return Parent.Descendants(false).FirstOrDefault(o => o.Name == name);
        }
    }

    public class PropertyBinding : ObjectLink
    {
        public PropertyBinding(ProjectObject sourceObject, string sourceProperty, ProjectObject targetObject, string targetProperty)
            : base(sourceObject, targetObject)
        {
            SourceProperty = sourceProperty;
            TargetProperty = targetProperty;
        }

        public string SourceProperty { get; }
        public string TargetProperty { get; }

        public void Update() => ApiServices.ModelingService.SmartComponent.UpdateBinding(this);
    }

    public class IOConnection : ObjectLink
    {
        public IOConnection(ProjectObject sourceObject, string sourceSignal, ProjectObject targetObject, string targetSignal)
            : base(sourceObject, targetObject)
        {
            SourceSignal = sourceSignal;
            TargetSignal = targetSignal;
        }

        public string SourceSignal { get; }
        public string TargetSignal { get; }
    }

    public abstract class SmartComponentCodeBehind
    {
        public virtual void OnInitialize(SmartComponent component) { }
        public virtual void OnLoad(SmartComponent component) { }
        public virtual void OnLibraryReplaced(SmartComponent component) { }
        public virtual void OnPropertyValueChanged(SmartComponent component, DynamicProperty changedProperty, object oldValue) { }
        public virtual void OnIOSignalValueChanged(SmartComponent component, IOSignal changedSignal) { }
        public virtual void OnSimulationStart(SmartComponent component) { }
        public virtual void OnSimulationStep(SmartComponent component, double simulationTime, double previousTime) { }
        public virtual void OnSimulationStop(SmartComponent component) { }
        public virtual double QuerySimulationStep(SmartComponent component, double previousTime) => 0;
        public virtual SimulationActorState QuerySimulationState(SmartComponent component) => SimulationActorState.NotParticipating;
        public virtual IEnumerable<IOSignal> QueryInternalConnections(SmartComponent component, IOSignal input) => new IOSignal[0];
        public virtual IEnumerable<ProjectObject> QueryCollection(SmartComponent component) => new ProjectObject[] { component };

        public virtual ValueValidationInfo QueryPropertyValueValid(SmartComponent component, DynamicProperty owningProperty, object newValue)
            => ValueValidationInfo.Valid;

        public virtual string QueryPropertyAttributeValue(SmartComponent component, DynamicProperty owningProperty, string attributeName)
            => owningProperty.Attributes.TryGetValue(attributeName, out var value) ? value : string.Empty;
    }

    public class SmartComponent : GraphicComponent, IHasGraphicComponents, IHasDynamicProperties, IHasIOSignals,
        IHasPropertyBindings, IHasIOConnections, IAttachableParent
    {
        public SmartComponent()
        {
            GraphicComponents = new GraphicComponentCollection(this);
            CreateCollections();
        }

        void CreateCollections()
        {
            Properties = new DynamicPropertyCollection(this);
            IOSignals = new IOSignalCollection(this);
            Bindings = new ProjectObjectCollection<PropertyBinding>(this);
            Connections = new ProjectObjectCollection<IOConnection>(this);
            Assets = new AssetCollection(this);
            StateCache = new Dictionary<string, object>();
        }

        public GraphicComponentCollection GraphicComponents { get; private set; }
        public DynamicPropertyCollection Properties { get; private set; }
        public IOSignalCollection IOSignals { get; private set; }
        public ProjectObjectCollection<PropertyBinding> Bindings { get; private set; }
        public ProjectObjectCollection<IOConnection> Connections { get; private set; }
        public AssetCollection Assets { get; private set; }
        public Dictionary<string, object> StateCache { get; private set; }
        public string CodeBehindLocation { get; set; } = "";
        public bool CanBeSimulated { get; set; }
        public string Description { get; set; } = "";
        public bool IsProtected { get; set; }

        public Image Icon => Assets.TryGetAsset("Icon", out var icon) ? Image.FromStream(new MemoryStream(icon.GetData())) : null;

        public void RaisePropertyChanged(DynamicProperty property) { }

        // Children attach to the component's own frame; the component itself and its parents cannot attach to it.
        public bool CanAttachChild(IAttachableChild child) => child is GraphicComponent && !GetAllParents(true).Contains(child as ProjectObject);
        public bool Attach(IAttachableChild child, bool mount, Matrix4 offset) => Attachment.Attach(this, Transform.GlobalMatrix, child, mount, offset);
        public bool Detach(IAttachableChild child) => Attachment.Detach(this, child);

        public void InitializeCodeBehind() => ApiServices.ModelingService.SmartComponent.InitializeCodeBehind(this);

        public static IEnumerable<ProjectObject> GetCollectionObjects(ProjectObject obj)
            => (obj is SmartComponent sc ? ApiServices.ModelingService.SmartComponent.QueryCollection(sc) : null)
               ?? new[] { obj };

        protected internal override void CopyFrom(ProjectObject source)
        {
            base.CopyFrom(source);
            var src = (SmartComponent)source;
            CreateCollections();
            GraphicComponents = src.GraphicComponents.CopyFor(this);
            // objects inside the copied tree map to their copies (same tree shape); outside objects stay shared
            var map = src.Descendants(true).Zip(Descendants(true), (a, b) => new { a, b }).ToDictionary(p => p.a, p => p.b);
            ProjectObject Map(ProjectObject o) => o != null && map.TryGetValue(o, out var c) ? c : o;
            foreach (var p in src.Properties) Properties.Add(p.CopyWith(p.Value is ProjectObject po ? Map(po) : p.Value));
            foreach (var s in src.IOSignals) IOSignals.Add(s.CopyDetached());
            foreach (var b in src.Bindings)
                Bindings.Add(new PropertyBinding(Map(b.SourceObject), b.SourceProperty, Map(b.TargetObject), b.TargetProperty)
                    { SourceObjectName = b.SourceObjectName, TargetObjectName = b.TargetObjectName, AllowCycle = b.AllowCycle });
            foreach (var c in src.Connections)
                Connections.Add(new IOConnection(Map(c.SourceObject), c.SourceSignal, Map(c.TargetObject), c.TargetSignal)
                    { SourceObjectName = c.SourceObjectName, TargetObjectName = c.TargetObjectName, AllowCycle = c.AllowCycle });
            foreach (var a in src.Assets) Assets.Add((Asset)a.Copy());
        }
    }
}
