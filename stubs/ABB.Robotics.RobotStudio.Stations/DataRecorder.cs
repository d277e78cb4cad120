// Stand-in for RobotStudio (the host program): the data recorder. Sources register once and write values of their
// signals; the recorder keeps what they write (DataRecorderSourceBase.Data) for the host to read.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ABB.Robotics.RobotStudio.Stations
{
    public class DataRecorder
    {
        public List<DataRecorderSourceBase> Sources { get; } = new List<DataRecorderSourceBase>();
    }

    public abstract class DataRecorderSourceBase
    {
        protected DataRecorderSourceBase(string sourceId)
        {
            Id = sourceId;
            DisplayName = sourceId;
        }

        public string Id { get; }
        public string DisplayName { get; set; }

        // Recorded values in write order: time in seconds, signal id, value.
        public List<(double Time, int Id, object Value)> Data { get; } = new List<(double Time, int Id, object Value)>();

        public void WriteData(double timeSeconds, int id, object value)
        {
            if (!Simulator.DataRecorder.Sources.Contains(this))
                throw new ArgumentException("Data recorder source '" + Id + "' is not registered");
            Data.Add((timeSeconds, id, value));
        }

        public DataRecorderSignal CreateSignal(string sourceId, int id, DataRecorderSignalInfo info, string displayPath) =>
            new DataRecorderSignal(sourceId, id, info, displayPath);

        public abstract ReadOnlyCollection<DataRecorderSignal> GetSignals();

        public virtual string GetImageKey(string displayPath) => string.Empty;
    }

    public class DataRecorderSignal
    {
        public DataRecorderSignal(string sourceId, int id, DataRecorderSignalInfo info, string displayPath)
        {
            SourceId = sourceId;
            Id = id;
            Info = info;
            DisplayPath = displayPath;
        }

        public string SourceId { get; }
        public int Id { get; }
        public DataRecorderSignalInfo Info { get; }
        public string DisplayPath { get; }

        public static string GetPathFromParameters(params string[] parts) => string.Join("\\", parts);
    }

    public enum SignalDataType { Integer, Float }

    public enum SignalInterpolationType { Step }

    public class DataRecorderSignalInfo
    {
        public DataRecorderSignalInfo(SignalDataType dataType, SignalInterpolationType interpolationType, string tag,
            BuiltinQuantity quantity, double minValue, double maxValue, string description)
        {
            DataType = dataType;
            InterpolationType = interpolationType;
            Tag = tag;
            Quantity = quantity;
            MinValue = minValue;
            MaxValue = maxValue;
            Description = description;
        }

        public SignalDataType DataType { get; }
        public SignalInterpolationType InterpolationType { get; }
        public string Tag { get; }
        public BuiltinQuantity Quantity { get; }
        public double MinValue { get; }
        public double MaxValue { get; }
        public string Description { get; }
    }

    public class BuiltInDataRecorderSignals
    {
        public BuiltInSmartComponentSourceSignals SmartComponentSignals { get; } = new BuiltInSmartComponentSourceSignals();
    }

    // Signal ids of a station's smart-component IO signals and properties: stable per (component, signal/property).
    public class BuiltInSmartComponentSourceSignals
    {
        readonly Dictionary<string, int> _ids = new Dictionary<string, int>();

        public static string IOSignalTag => "SmartComponentIOSignal";
        public static string PropertySignalTag => "SmartComponentProperty";

        public int GetIOSignalId(SmartComponent sc, IOSignal signal) => GetId(sc.UniqueId + "\\IO\\" + signal.Name);
        public int GetPropertySignalId(SmartComponent sc, DynamicProperty property) => GetId(sc.UniqueId + "\\Property\\" + property.Name);

        int GetId(string key)
        {
            if (!_ids.TryGetValue(key, out int id))
                _ids.Add(key, id = _ids.Count + 1);
            return id;
        }
    }
}
