/*
 * Turns one XML element of the component format into a station object, choosing by the element's
 * local name: a part loaded from a file or compiled inline, a smart component, a group, a
 * mechanism, an embedded library, a cable prototype, or station logic that is compiled into the
 * parent station, in which case null is returned. The length and angle unit factors are fields
 * shared with the other compile helpers. Compile sets them from the element's unit attributes and
 * restores the old values in a finally block, so a unit holds for the element and its descendants
 * only. Once the element is built, the Progress callback, if set, gets progressEnd and a name.
 */
using ABB.Robotics.RobotStudio;
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;
using Stations = ABB.Robotics.RobotStudio.Stations;

namespace RobotStudio.Services.Modeling
{
	public partial class GraphicComponentCompiler
	{
		private Stations.GraphicComponent Compile(XPathNavigator nav, ProjectObject parent, string defaultName, string defaultResource, List<DeferredPropertyParseData> dppd, double progressStart, double progressEnd)
		{
			// units apply to the element and its descendants
			double lengthFactor = _lengthFactor;
			double angleFactor = _angleFactor;
			// An element without the attribute inherits the current factor. For example, a parent
			// with lengthUnit="mm" sets 0.001, a child without lengthUnit keeps 0.001, and a
			// grandchild with "m" goes back to 1.0 for its own subtree.
			_lengthFactor = ParseUnit(nav, "lengthUnit", "m", "mm", 0.001, _lengthFactor);
			_angleFactor = ParseUnit(nav, "angleUnit", "rad", "deg", Math.PI / 180.0, _angleFactor);

			try
			{
				Stations.GraphicComponent gc;
				switch (nav.LocalName)
				{
					case "Part":
						string source = ParseFileName(nav, "source");
						// A source attribute loads the part from that file; without one, the
						// part's geometry comes from the element itself.
						Stations.Part part = source != null ? Stations.Part.Load(source, Detail) : CompilePart(nav, progressStart, progressEnd);
						// An empty defaultName falls back to the part's own name. A mechanism
						// instead falls back to defaultName.
						CompileCommon(part, nav, String.IsNullOrEmpty(defaultName) ? part.Name : defaultName, defaultResource, dppd, progressStart, progressEnd);
						gc = part;
						break;

					case "SmartComponent":
						// properties, signals and assets first, then the children, then the bindings and connections between them
						Stations.SmartComponent sc = new Stations.SmartComponent();
						CompileSmartComponentOrStationLogic(sc, nav, dppd);
						CompileCommon(sc, nav, defaultName, defaultResource, dppd, progressStart, progressEnd);
						if (!String.IsNullOrEmpty(defaultResource))
							LoadResources(sc, defaultResource);
						CompileBindingsAndConnections(sc, nav);
						gc = sc;
						break;

					case "GraphicComponentGroup":
						gc = new Stations.GraphicComponentGroup();
						CompileCommon(gc, nav, defaultName, defaultResource, dppd, progressStart, progressEnd);
						break;

					case "Mechanism":
						// CompileMechanism may return null. The name and transform are then
						// skipped, null is returned, and progress reports the element name.
						gc = CompileMechanism(nav, defaultName, progressStart, progressEnd);
						if (gc != null)
						{
							// A missing name attribute gives an empty string, so defaultName is
							// used.
							gc.Name = nav.GetAttribute("name", "");
							if (String.IsNullOrEmpty(gc.Name))
								gc.Name = defaultName;
							gc.Transform.Matrix = ParseMatrix(nav);
						}
						break;

					case "EmbeddedLibrary":
						gc = CompileEmbeddedLibrary(nav, defaultName, defaultResource, dppd, progressStart, progressEnd);
						break;

					case "Station":
						// station logic is compiled into the station itself; there is no new component to return
						Stations.Station station = parent as Stations.Station;
						// Station logic needs a station as parent; any other parent, including
						// null, throws.
						if (station == null)
							throw new ArgumentException("Station logic can only be imported into a station", "parent");
						CompileSmartComponentOrStationLogic(station, nav, dppd);
						CompileCommon(station, nav, defaultName, defaultResource, dppd, progressStart, progressEnd);
						CompileBindingsAndConnections(station, nav);
						gc = null;
						break;

					case "CablePrototype":
						gc = CompileCablePrototype(nav);
						break;

					default:
						// The finally block still restores the unit factors when this throws.
						throw new XmlException(String.Format("Unknown graphic component element '{0}'", nav.LocalName));
				}

				// gc is null for station logic or a failed mechanism, so the element's local name
				// is reported instead.
				Progress?.Invoke(progressEnd, gc != null ? gc.Name : nav.LocalName);
				return gc;
			}
			finally
			{
				_lengthFactor = lengthFactor;
				_angleFactor = angleFactor;
			}
		}

		private Stations.GraphicComponent CompileEmbeddedLibrary(XPathNavigator nav, string defaultName, string defaultResource, List<DeferredPropertyParseData> dppd, double progressStart, double progressEnd)
		{
			Stations.GraphicComponentLibrary lib = Stations.GraphicComponentLibrary.Load(ParseFileName(nav, "source"), true);
			// The root is copied before the library is closed. The copy is what gets configured
			// and returned.
			Stations.GraphicComponent gc = lib.RootComponent.CopyInstance();
			lib.Close();

			// name, visibility and transform
			CompileCommon(gc, nav, String.IsNullOrEmpty(defaultName) ? gc.Name : defaultName, defaultResource, dppd, progressStart, progressEnd);

			Stations.SmartComponent sc = gc as Stations.SmartComponent;
			if (sc != null)
			{
				var iter = nav.Select("gc:PropertyValue", _nsm);
				while (iter.MoveNext())
				{
					string name = iter.Current.GetAttribute("name", "");
					Stations.DynamicProperty prop = sc.Properties[name];
					// An unknown property name only logs a warning and the loop goes on; the
					// import does not fail.
					if (prop == null)
					{
						Logger.AddMessage(new LogMessage(string.Format("Property '{0}' not found in '{1}'", name, sc.Name), LogMessageSeverity.Warning));
						continue;
					}

					object value = StringToPropertyValue(sc, prop, iter.Current.GetAttribute("value", ""), dppd);
					// A null conversion result leaves the copied component's current value in
					// place.
					if (value != null)
						prop.Value = value;
				}

				iter = nav.Select("gc:SignalValue", _nsm);
				while (iter.MoveNext())
				{
					string name = iter.Current.GetAttribute("name", "");
					Stations.IOSignal signal = sc.IOSignals[name];
					// An unknown signal name is logged as a warning and skipped, like an unknown
					// property.
					if (signal == null)
						Logger.AddMessage(new LogMessage(string.Format("Signal '{0}' not found in '{1}'", name, sc.Name), LogMessageSeverity.Warning));
					else
						signal.Value = StringToSignalValue(signal, iter.Current.GetAttribute("value", ""));
				}
			}

			return gc;
		}

		/// <summary>
		/// Returns current when the attribute is missing or empty, 1.0 for the base unit, and
		/// otherFactor for the other unit. For example, angleUnit="deg" gives π/180 ≈ 0.01745. The
		/// comparison is case-sensitive, so "DEG" throws an XmlException.
		/// </summary>
		private static double ParseUnit(XPathNavigator nav, string attribute, string baseUnit, string otherUnit, double otherFactor, double current)
		{
			string unit = nav.GetAttribute(attribute, "");
			if (String.IsNullOrEmpty(unit))
				return current;
			if (unit == baseUnit)
				return 1.0;
			if (unit == otherUnit)
				return otherFactor;
			throw new XmlException(String.Format("Unknown unit '{0}' in attribute '{1}'", unit, attribute));
		}
	}
}
