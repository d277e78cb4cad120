/*
 * Exposes the IO signals and float or double properties of smart components in the active station
 * as data recorder signals, and writes their values. GetSignals walks each smart component that
 * has no protected smart-component ancestor. It builds one signal per IO signal and per numeric
 * property, taking ids from the station's built-in signal registry and adding a display path. The
 * same registry supplies the ids when values are written, so recorded data matches the listed
 * signals. Display paths hold the ancestor chain with '#'-prefixed unique ids, and GetImageKey
 * splits them again to pick an icon.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using RobotStudio.API.Internal;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;

using IOSignal = ABB.Robotics.RobotStudio.Stations.IOSignal;
using SmartComponent = ABB.Robotics.RobotStudio.Stations.SmartComponent;

namespace RobotStudio.Services.Modeling
{
	public sealed class DataRecorderSmartComponentSource : DataRecorderSourceBase
	{
		/// <summary>
		/// Prefix that marks unique-id entries in a display path, keeping them distinct from
		/// display names.
		/// </summary>
		private const string uniqueChar = "#";
		
		/// <summary>
		/// Initializes a new instance of the <see cref="DataRecorderSmartComponentSource"/> class.
		/// </summary>
		/// <param name="sourceId">Id of the source.</param>
		public DataRecorderSmartComponentSource(string sourceId) : base(sourceId)
		{
			base.DisplayName = RobotStudio.Resources.Strings.DataRecorderSmartComponentSourceDisplayName;
		}
		
		private List<string> GetDisplayPath(SmartComponent sc)
		{
			List<string> displayPath = new List<string>();
			displayPath.Add(DisplayName);			
			displayPath.Add(uniqueChar + sc.UniqueId);
			displayPath.Add(sc.DisplayName);
			// Walks up to, but not including, the station, inserting each ancestor just after the
			// source name; for example, component C in group G inside H gives [source, #H, H, #G,
			// G, #C, C].
			for (ProjectObject parent = sc.Parent; parent!= null && !(parent is Station); parent = parent.Parent)
			{
				displayPath.Insert(1, uniqueChar + parent.UniqueId);
				displayPath.Insert(2, parent.DisplayName);
			}
			return displayPath;
		}
		private string GetDisplayPath(SmartComponent sc, IOSignal io)
		{
			List<string> displayPath = GetDisplayPath(sc);
			// Adds the IO folder name and then the signal name after the component entries.
			displayPath.Add(RobotStudio.Resources.Strings.DataRecorderIOSignalDisplayName);
			displayPath.Add(io.Name);
			return DataRecorderSignal.GetPathFromParameters(displayPath.ToArray());
		}
		private string GetDisplayPath(SmartComponent sc, DynamicProperty prop)
		{
			List<string> displayPath = GetDisplayPath(sc);
			displayPath.Add(RobotStudio.Resources.Strings.DataRecorderPropertyDisplayName);
			displayPath.Add(prop.Name);
			return DataRecorderSignal.GetPathFromParameters(displayPath.ToArray());
		}

		internal void WriteIOSignalValue(double time, SmartComponent sc, IOSignal ioSignal, object value)
		{
			// Values from components that are not inside a station are dropped.
			Station station = sc.ContainingProject as Station;
			if (station == null)
				return;

			base.WriteData(time, station.BuiltInDataRecorderSignals.SmartComponentSignals.GetIOSignalId(sc, ioSignal), value);
		}
		
		internal void WritePropertyValue(double time, SmartComponent sc, DynamicProperty prop, object value)
		{
			Station station = sc.ContainingProject as Station;
			if (station == null)
				return;
			
			// only add numeric properties.
			if ((prop.ValueType == typeof(double)) || (prop.ValueType == typeof(float)))
			{
				// Other property types are skipped without notice; the same type test in
				// GetSignals means only listed signals receive data.
				base.WriteData(time, station.BuiltInDataRecorderSignals.SmartComponentSignals.GetPropertySignalId(sc, prop), value);
			}
		}
		
		/// <summary>
		/// Returns current set of signals from this source.
		/// These are the built-in signals provided by the source that can be subscribed to.
		/// </summary>
		/// <returns>Read-only collection of the current signals.</returns>
		public override ReadOnlyCollection<DataRecorderSignal> GetSignals()
		{
			List<DataRecorderSignal> signals = new List<DataRecorderSignal>();
			// With no active station the returned collection is empty.
			Station currentStation = Station.ActiveStation;
			if (currentStation != null)
			{
				IEnumerable<GraphicComponent> sysComponentsBase = currentStation.FindGraphicComponentsByType(typeof(SmartComponent));
				foreach (SmartComponent sc in sysComponentsBase)
				{
					// Filter out IO signals from protected system components.
					// Check if any of its parent system components are protected.
					IEnumerable<SmartComponent> sysComponentParents = sc.GetAllParents(false).OfType<SmartComponent>();
					if (sysComponentParents.Any(p => p.IsProtected))
						continue;
					
					// Add built-in signals for io
					foreach (IOSignal ioSig in sc.IOSignals)
					{
						// IO signals whose value type is int are recorded as integers; every other
						// value type is recorded as a float.
						SignalDataType sigDataType = (ioSig.GetValueType() == typeof(int)) ? SignalDataType.Integer : SignalDataType.Float;
						DataRecorderSignalInfo sigInfo = new DataRecorderSignalInfo(
							sigDataType,
							SignalInterpolationType.Step,
							BuiltInSmartComponentSourceSignals.IOSignalTag,
							BuiltinQuantity.None,
							ioSig.MinValue,
							ioSig.MaxValue,
							ioSig.Description);
						signals.Add(CreateSignal(Id, currentStation.BuiltInDataRecorderSignals.SmartComponentSignals.GetIOSignalId(sc, ioSig), sigInfo, GetDisplayPath(sc, ioSig)));
					}

					// Add built-in signals for properties
					foreach (DynamicProperty prop in sc.Properties)
					{
						if ((prop.ValueType == typeof(double)) || (prop.ValueType == typeof(float)))
						{
							BuiltinQuantity quantity = BuiltinQuantity.None;
							double minValue = 0;
							double maxValue = 0;
							
							string s;
							// If the parse fails, TryParse writes the enum's default value into
							// quantity.
							if (prop.Attributes.TryGetValue(KnownAttributeKey.Quantity, out s))
								Enum.TryParse(s, out quantity);
							
							string ss;
							// Limits are read only when both attributes exist, otherwise both stay
							// 0. Commas become dots before an invariant-culture parse, so "1,5"
							// reads as 1.5, and a failed parse gives 0.
							if ((prop.Attributes.TryGetValue(KnownAttributeKey.MinValue, out s))
								&& (prop.Attributes.TryGetValue(KnownAttributeKey.MaxValue, out ss)))
							{
								Double.TryParse(s.Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out minValue);
								Double.TryParse(ss.Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out maxValue);
							}
								
							DataRecorderSignalInfo sigInfo = new DataRecorderSignalInfo(
								SignalDataType.Float,
								SignalInterpolationType.Step,
								BuiltInSmartComponentSourceSignals.PropertySignalTag,
								quantity,
								minValue,
								maxValue,
								prop.Description);
							signals.Add(CreateSignal(Id, currentStation.BuiltInDataRecorderSignals.SmartComponentSignals.GetPropertySignalId(sc, prop), sigInfo, GetDisplayPath(sc, prop)));
						}
					}
				}
			}
			return new ReadOnlyCollection<DataRecorderSignal>(signals);
		}
		
		/// <summary>
		/// Resolve the image key for a signal or a component based on the displayPath.
		/// </summary>
		/// <param name="displayPath">The display path to get image key for.</param>
		/// <returns>The image key.</returns>
		public override string GetImageKey(string displayPath)
		{
			string key = "SmartComponent";
			string[] path = displayPath.Split(new char[] {'\\'});
			// Only even-length paths longer than three parts count as folder nodes; for example,
			// [source, #id, C, IO folder] has four parts and its last part is matched against the
			// folder names, while any other path keeps the default key.
			if (path.Length > 3 && path.Length%2 == 0)
			{
				string folder = path[path.Length-1];
				if (folder == RobotStudio.Resources.Strings.DataRecorderIOSignalDisplayName)
					key = "IOSystem";
				else if (folder == RobotStudio.Resources.Strings.DataRecorderPropertyDisplayName)
					key = "Properties";
			}
			return key;
		}
	}
}
