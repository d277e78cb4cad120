/*
 * Compiles graphic-component XML into station objects (graphic components, parts, mechanisms,
 * cable prototypes, smart-component logic) and exports such objects back to XML. Compile validates
 * the XML against the schema while loading it, moves to the root element and compiles the tree. It
 * queues object-typed property values during that pass and resolves them as relative paths once
 * the whole tree exists. Static members (reader settings, parser context, path substitutions,
 * number regex) are built once and shared by all instances. Per-instance state (_refDir, _nsm,
 * unit factors) is set when Compile starts and read by the compile helpers, so those helpers rely
 * on Compile having run first. Export walks the object tree through CreateXml, writes parts,
 * assets and generated libraries as files in refDir, and records their locations relative to the
 * output directory or through a substitution token.
 */
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio;
using RobotStudio.API.Internal;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Schema;
using System.Xml.XPath;
using Stations = ABB.Robotics.RobotStudio.Stations;

namespace RobotStudio.Services.Modeling
{
	public partial class GraphicComponentCompiler
	{
		/// <summary>
		/// Shared reader settings with schema validation against the graphic-component schema. They
		/// are built in the static constructor and reused by every Compile call.
		/// </summary>
		private static XmlReaderSettings _settings;
		/// <summary>
		/// Parser context that binds the empty prefix to the graphic-component URN, so input with
		/// no xmlns declaration is still read into that namespace and validated against the schema.
		/// </summary>
		private static XmlParserContext _ctx;

		/// <summary>
		/// Maps a token to a directory and is used in both directions: ParseFileName expands a
		/// leading token into the directory, and GetSourceString turns a matching directory prefix
		/// back into the token.
		/// </summary>
		private static Dictionary<string, string> _pathSubstitutions;
		/// <summary>
		/// Matches a bracketed list of plain numbers separated only by whitespace, such as "[1 2.5
		/// -3e2]"; ParseDoubleArray then also splits at spaces. A list with commas, such as "[1, 2,
		/// 3]", does not match and is split at commas only.
		/// </summary>
		private static Regex _propArrayRegex;

		/// <summary>
		/// Settings shared by all compiler instances; the static constructor sets Detail to Medium.
		/// </summary>
		public static Stations.DetailLevels Detail { get; set; }
		public static Verbosity Verbosity { get; set; }

		/// <summary>
		/// Progress range handed to the root element by Compile, 0 to 1 by default. CompileCommon
		/// and CompileMechanism divide the range they receive evenly among their child elements.
		/// </summary>
		public static ProgressNotification Progress { get; set; }
		public static double ProgressStart { get; set; }
		public static double ProgressEnd { get; set; }

		/// <summary>
		/// Base directory for relative asset, icon and resource file references; each Compile call
		/// overwrites it.
		/// </summary>
		private string _refDir;
		/// <summary>
		/// Namespace manager that binds the "gc" prefix. It is rebuilt on each document's name
		/// table in Compile, and every XPath query in the helpers needs it.
		/// </summary>
		private XmlNamespaceManager _nsm;
		/// <summary>
		/// Multiplier applied to parsed lengths (this field) and to parsed angles (_angleFactor);
		/// 1.0 keeps values as written. GetPolynomialLimits reads an angle factor of exactly 1 as
		/// radians and any other value as degrees.
		/// </summary>
		private double _lengthFactor = 1.0;
		private double _angleFactor = 1.0;

		/// <summary>
		/// Runs once per process before first use. It loads the schema file from the data directory
		/// and fills the shared settings, the parser context and the substitution map.
		/// </summary>
		static GraphicComponentCompiler()
		{
			_propArrayRegex = new Regex(@"^\[(\s*[-+]?[0-9]*\.?[0-9]+([eE][-+]?[0-9]+)?\s*)+\]$");

			_settings = new XmlReaderSettings();
			_settings.NameTable = new NameTable();
			_settings.Schemas.Add(
				"urn:abb-robotics-robotstudio-graphiccomponent",
				Path.Combine(RobotStudio.API.Internal.ApiConfiguration.DataDirectory, @"Schemas/GraphicComponentSchema.xsd")
			);
			// No ValidationEventHandler is attached, so a schema violation surfaces as an
			// exception from the reader while the document loads.
			_settings.ConformanceLevel = ConformanceLevel.Fragment;
			_settings.ValidationFlags |= XmlSchemaValidationFlags.ReportValidationWarnings;
			_settings.ValidationType = ValidationType.Schema;

			// Binding the empty prefix to the component URN puts unprefixed elements in that
			// namespace, which is what lets the "gc:" queries match documents written without
			// xmlns.
			XmlNamespaceManager nsm = new XmlNamespaceManager(_settings.NameTable);
			nsm.AddNamespace("", "urn:abb-robotics-robotstudio-graphiccomponent");
			_ctx = new XmlParserContext(_settings.NameTable, nsm, "", XmlSpace.Default);

			_pathSubstitutions = new Dictionary<string, string>();
			// The static constructor registers one token, which expands to the ABB library
			// directory.
			_pathSubstitutions.Add("%ABBLIBRARY%", RobotStudio.API.Internal.ApiConfiguration.ABBLibraryDirectory);

			// initialize default parameters
			GraphicComponentCompiler.Detail = Stations.DetailLevels.Medium;
			GraphicComponentCompiler.ProgressStart = 0;
			GraphicComponentCompiler.ProgressEnd = 1;
		}

		public GraphicComponentCompiler()
		{

		}

		public event ReferencedProjectFileNotFoundEventHandler ReferencedFileNotFound;

		/// <summary>
		/// The order is load, compile, then resolve references. Deferred values are resolved last
		/// because a reference such as "../Other" may point to a component that is compiled after
		/// the property that refers to it.
		/// </summary>
		public Stations.GraphicComponent Compile(ProjectObject parent, string xml, string refDir, string defaultName, string defaultResource)
		{
			_refDir = refDir;

			// Validation runs while the XPathDocument loads, so invalid input throws here before
			// any station object is created.
			XPathDocument doc = new XPathDocument(XmlReader.Create(new StringReader(xml), _settings, _ctx));
			XPathNavigator nav = doc.CreateNavigator();
			_nsm = new XmlNamespaceManager(nav.NameTable);
			_nsm.AddNamespace("gc", "urn:abb-robotics-robotstudio-graphiccomponent");

			// Moves from the document node to the first element child, which is compiled as the
			// top-level component.
			nav.MoveToChild(XPathNodeType.Element);

			List<DeferredPropertyParseData> dppd = new List<DeferredPropertyParseData>();
			// StringToPropertyValue fills dppd with properties whose type is a ProjectObject or an
			// interface. The loop below assigns each one the object that GetObjectFromPath finds
			// from the property's owner.
			var gc = Compile(nav, parent, defaultName, defaultResource, dppd, ProgressStart, ProgressEnd);

			// deferred value parsing
			foreach (DeferredPropertyParseData d in dppd)
				d.Property.Value = GetObjectFromPath(d.Parent as ProjectObject, d.ValueString);

			return gc;
		}

		/// <summary>
		/// A Station is exported as station logic: only smart-component children are written, and
		/// assets are skipped. Part geometry, assets and generated libraries are saved as files in
		/// refDir, and their source attributes are made relative to the directory of path when
		/// possible.
		/// </summary>
		public static void Export(ProjectObject gc, string path, string refDir)
		{
			XmlDocument doc = new XmlDocument();
			string rootDir = Path.GetDirectoryName(path);
			XmlElement root = CreateXml(gc, doc, rootDir, refDir, gc is Stations.Station);
			root.SetAttribute("xmlns", "urn:abb-robotics-robotstudio-graphiccomponent");
			doc.AppendChild(root);
			doc.Save(path);
		}

		/// <summary>
		/// Fills the members shared by graphic components (name, visibility, transform,
		/// attributes), then child components, physics setup and frames. When obj is not a
		/// GraphicComponent, only the child-component step applies.
		/// </summary>
		private void CompileCommon(ProjectObject obj, XPathNavigator nav, string defaultName, string defaultResource, List<DeferredPropertyParseData> deferredPropertySetters, double progressStart, double progressEnd)
		{
			Stations.GraphicComponent gc = obj as Stations.GraphicComponent;
			if (gc != null)
			{
				gc.Name = nav.GetAttribute("name", "");
				// Child components are compiled with string.Empty as the default, so an unnamed
				// child gets an empty name rather than its parent's default.
				if (String.IsNullOrEmpty(gc.Name))
					gc.Name = defaultName;
				gc.UIVisible = ParseBoolean(nav, "uiVisible", true);
				gc.Visible = ParseBoolean(nav, "gfxVisible", true);
				gc.Transform.Matrix = ParseMatrix(nav);
			}

			// attributes
			var iter = nav.Select("gc:Attributes/gc:Attribute", _nsm);
			// Each value that parses as a valid math expression is stored as its evaluated result
			// in invariant culture; for example "2*3" is stored as "6". Any other value is stored
			// verbatim.
			while (gc != null && iter.MoveNext())
			{
				string val = iter.Current.GetAttribute("value", "");
				MathExpression exp = new MathExpression(val);
				if (exp.IsValid)
					val = exp.Evaluate().ToString(CultureInfo.InvariantCulture);
				gc.Attributes.Add(iter.Current.GetAttribute("key", ""), val);
			}

			// graphic components
			Stations.IHasGraphicComponents ihgc = obj as Stations.IHasGraphicComponents;
			if (ihgc != null)
			{
				iter = nav.Select("gc:GraphicComponents/*", _nsm);

				// The progress range is split evenly: for 0 to 1 with four children, the children
				// get 0–0.25, 0.25–0.5 and so on. With no children the increment is 0, which
				// avoids a division by zero.
				double progressIncr = iter.Count > 0 ? (progressEnd - progressStart) / iter.Count : 0;
				double progress = progressStart;

				while (iter.MoveNext())
				{
					// Arguments are evaluated left to right, so the start argument reads the old
					// progress, the end argument reads the advanced value, and the variable
					// carries the new start to the next child.
					var comp = Compile(iter.Current, obj, string.Empty, defaultResource, deferredPropertySetters, progress, progress += progressIncr);

					// A "repeat" attribute replicates the child. N is a plain integer or an
					// evaluated expression truncated to int, and the offset is scaled by the
					// length factor. With N of 0 or less, the compiled child is not added at all.
					var arrayAttr = iter.Current.GetAttribute("repeat", "");
					if (string.IsNullOrEmpty(arrayAttr))
						ihgc.GraphicComponents.Add(comp);
					else
					{
						int N;
						if (!int.TryParse(arrayAttr, out N))
							N = (int)new MathExpression(arrayAttr).Evaluate();

						Vector3 offset = new Vector3(ParseDoubleArray(iter.Current.GetAttribute("offset", ""), _lengthFactor));

						// The first instance is the compiled component itself, and later ones come
						// from CopyInstance. Example: repeat "3" with offset "100,0,0" and no
						// rotation places instances at x = 0, 100 and 200, because mat is advanced
						// by the offset after each instance.
						Matrix4 mat = comp.Transform.Matrix;
						for (int i = 0; i < N; i++)
						{
							// copy component
							Stations.GraphicComponent comp2 = i == 0 ? comp : comp.CopyInstance();
							comp2.Transform.Matrix = mat;
							ihgc.GraphicComponents.Add(comp2);
							mat.Translate(offset);
						}
					}
				}
			}

			// Enable physics if needed
			if (gc != null)
			{
				// The value must be a PhysicsMotionControl member name; Enum.Parse throws on
				// anything else.
				string physicsmotioncontrolStr = nav.GetAttribute("motionControl", "");
				if (!string.IsNullOrEmpty(physicsmotioncontrolStr))
					gc.PhysicsMotionControl = (RobotStudio.API.Internal.PhysicsMotionControl)Enum.Parse(typeof(RobotStudio.API.Internal.PhysicsMotionControl), physicsmotioncontrolStr);

				// When physics is enabled, collision geometry is requested for each Part among the
				// descendants, and each request is waited on before compilation continues.
				if (gc.PhysicsMotionControl != RobotStudio.API.Internal.PhysicsMotionControl.None)
				{
					IEnumerable<ProjectObject> all = (gc as ProjectObject).Descendants(true);
					foreach (Stations.Part part in all.OfType<Stations.Part>())
					{
						RobotStudio.API.Internal.StationsApiExtensionMethods.GetCollisionGeometry(part, true, -1).Wait();
					}
				}
			}

			// frames
			if (gc != null)
			{
				// A frame element needs a type attribute naming a FrameType member, because
				// Enum.Parse throws on an empty or unknown value. The name is optional.
				iter = nav.Select("gc:Frames/gc:Frame", _nsm);
				while (iter.MoveNext())
				{
					Matrix4 transform = ParseMatrix(iter.Current);
					Stations.FrameType type = (Stations.FrameType)Enum.Parse(typeof(Stations.FrameType), iter.Current.GetAttribute("type", ""));
					string name = iter.Current.GetAttribute("name", "");
					var frame = new Stations.Frame();
					frame.FrameType = type;
					frame.Transform.Matrix = transform;
					if (!String.IsNullOrEmpty(name))
						frame.Name = name;
					gc.Frames.Add((Stations.Frame)frame);
				}
			}
		}

		/// <summary>
		/// Builds a part from primitive body elements. Each body reads its transform, scales its
		/// dimensions by the length factor and may set a color written as "r,g,b" or "r,g,b,a".
		/// </summary>
		private Stations.Part CompilePart(XPathNavigator nav, double progressStart, double progressEnd)
		{
			Stations.Part part = new Stations.Part(true);

			var iter = nav.Select("gc:Bodies/*", _nsm);
			while (iter.MoveNext())
			{
				Stations.Body body = null;

				Matrix4 transform = ParseMatrix(iter.Current);

				switch (iter.Current.LocalName)
				{
					case "SolidBox":
						Vector3 size = ParseVector(iter.Current.GetAttribute("size", ""), _lengthFactor);
						body = Stations.Body.CreateSolidBox(transform, size);
						break;

					case "SolidSphere":
						double sr = ParseDouble(iter.Current.GetAttribute("radius", ""), _lengthFactor);
						// A sphere takes only the translation of the transform; a rotation has no
						// effect on its shape.
						body = Stations.Body.CreateSolidSphere(transform.Translation, sr);
						break;

					case "SolidCylinder":
						double sr2 = ParseDouble(iter.Current.GetAttribute("radius", ""), _lengthFactor);
						double h2 = ParseDouble(iter.Current.GetAttribute("height", ""), _lengthFactor);
						body = Stations.Body.CreateSolidCylinder(transform, sr2, h2);
						break;

					case "SolidCone":
						double sr3 = ParseDouble(iter.Current.GetAttribute("radius", ""), _lengthFactor);
						double h3 = ParseDouble(iter.Current.GetAttribute("height", ""), _lengthFactor);
						body = Stations.Body.CreateSolidCone(transform, sr3, h3);
						break;

					case "SolidPyramid":
						double sr4 = ParseDouble(iter.Current.GetAttribute("radius", ""), _lengthFactor);
						double h4 = ParseDouble(iter.Current.GetAttribute("height", ""), _lengthFactor);
						// numSides is read as a plain integer through XmlConvert, so unlike the
						// other dimensions it accepts no expression and no unit factor.
						int n4 = XmlConvert.ToInt32(iter.Current.GetAttribute("numSides", ""));
						body = Stations.Body.CreateSolidPyramid(transform, sr4, h4, n4);
						break;
				}

				string colorStr = iter.Current.GetAttribute("color", "");
				if (!string.IsNullOrEmpty(colorStr))
					body.Color = ParseColor(colorStr);

				part.Bodies.Add((Stations.Body)body);
			}

			return part;
		}

		/// <summary>
		/// Collects links, joints, limits, dependencies, flanges, tool data, load data, frames,
		/// calibration, home position, joint mask and custom kinematics into a MechanismBuilder,
		/// then compiles the mechanism. The factors map records a unit multiplier for each joint,
		/// so limit and home values are scaled according to that joint's type.
		/// </summary>
		private Stations.GraphicComponent CompileMechanism(XPathNavigator nav, string defaultName, double progressStart, double progressEnd)
		{
			Stations.MechanismBuilder builder = new Stations.MechanismBuilder((Stations.MechanismType)Enum.Parse(typeof(Stations.MechanismType), nav.GetAttribute("type", "")));

			Dictionary<string, object> additionalAttributes = new Dictionary<string, object>();

			{
				// links
				var iter = nav.Select("gc:Links/*", _nsm);

				double progressIncr = iter.Count > 0 ? (progressEnd - progressStart) / iter.Count : 0;
				double progress = progressStart;

				// Each link is compiled with tempGroup as its parent and briefly added to it. The
				// group is emptied afterwards, so links reach the mechanism only through
				// builder.AddLink. No deferred list is passed for link elements.
				Stations.GraphicComponentGroup tempGroup = new Stations.GraphicComponentGroup();
				while (iter.MoveNext())
				{
					Stations.GraphicComponent link = Compile(iter.Current, tempGroup, string.Empty, string.Empty, null, progress, progress += progressIncr);
					tempGroup.GraphicComponents.Add(link);
					builder.AddLink(link.Name, link);
				}
				tempGroup.GraphicComponents.Clear();

				// The base link is named by an attribute on the Links element itself, not on a
				// link.
				iter = nav.Select("gc:Links", _nsm);
				if (iter.MoveNext())
				{
					string baseLink = iter.Current.GetAttribute("baseLink", "");
					builder.BaseLink = baseLink;
				}
			}

			Dictionary<string, double> factors = new Dictionary<string, double>();
			List<string> activeJoints = new List<string>();

			{
				// explicit joints
				var iter = nav.Select("gc:Joints/*", _nsm);
				while (iter.MoveNext())
				{
					string name = iter.Current.GetAttribute("name", "");
					string parent = iter.Current.GetAttribute("parent", "");
					string child = iter.Current.GetAttribute("child", "");

					// plain joint
					if (iter.Current.LocalName == "Joint")
					{
						double[] p1 = ParseDoubleArray(iter.Current.GetAttribute("point1", ""), _lengthFactor);
						double[] p2 = ParseDoubleArray(iter.Current.GetAttribute("point2", ""), _lengthFactor);
						Stations.JointType type = (Stations.JointType)Enum.Parse(typeof(Stations.JointType), iter.Current.GetAttribute("type", ""));
						bool active = ParseBoolean(iter.Current, "active", true);
						builder.AddJoint(name, parent, child, new Vector3(p1), new Vector3(p2), type, active);
						// Prismatic joints use the length factor, revolute joints the angle
						// factor, and any other type 1.0. Limits and home values for the joint are
						// scaled the same way.
						factors.Add(name, type == Stations.JointType.Prismatic ? _lengthFactor : type == Stations.JointType.Revolute ? _angleFactor : 1.0);
						if (active)
							activeJoints.Add(name);
					}
					else if (iter.Current.LocalName == "FourBarJoint")
					{
						// The axis is a direction, so it is not scaled by the length factor.
						Vector3 axis = ParseVector(iter.Current.GetAttribute("axis", ""), 1.0);

						XPathNavigator c = iter.Current.SelectSingleNode("gc:Crank", _nsm);
						Vector3 cp1 = ParseVector(c.GetAttribute("point1", ""), _lengthFactor);
						Vector3 cp2 = ParseVector(c.GetAttribute("point2", ""), _lengthFactor);
						string clink = c.GetAttribute("link", "");

						XPathNavigator l = iter.Current.SelectSingleNode("gc:Lever", _nsm);
						Vector3 lp1 = ParseVector(l.GetAttribute("point1", ""), _lengthFactor);
						Vector3 lp2 = ParseVector(l.GetAttribute("point2", ""), _lengthFactor);
						string llink = l.GetAttribute("link", "");

						// A four-bar joint counts as one active angular joint, the crank. Its two
						// bridge joints are passive and get no factor entry.
						factors.Add(name, _angleFactor);
						activeJoints.Add(name);
						AddFourBarJoint(builder, name, parent, child, axis, cp1, cp2, clink, lp1, lp2, llink);
					}
				}

				// joint limits
				iter = nav.Select("gc:Limits/gc:Limit", _nsm);
				while (iter.MoveNext())
				{
					string joint = iter.Current.GetAttribute("joint", "");
					// A limit must name a joint declared in Joints; factors has no entry for any
					// other name and the indexer throws.
					double factor = factors[joint];

					double min = ParseDouble(iter.Current.GetAttribute("min", ""), factor);
					double max = ParseDouble(iter.Current.GetAttribute("max", ""), factor);
					double[] points = ParseDoubleArray(iter.Current.GetAttribute("points", ""), factor);

					// Polynomial limits take precedence, then a points list, then plain min/max. A
					// points list is also stored as the attribute "LimitPoints.<joint>" on the
					// mechanism definition.
					var limit = GetPolynomialLimits(iter);
					if (limit != null)
						builder.SetJointLimit(joint, min, max, limit);
					else if (points.Length > 0)
					{
						builder.SetJointLimit(joint, min, max, points);
						// props
						additionalAttributes.Add("LimitPoints." + joint, String.Join(" ", points.Select(p => XmlConvert.ToString(p)))); // for round trip	
					}
					else
						builder.SetJointLimit(joint, min, max);
				}
			}

			{
				// joint dependencies, processed in the specified order
				var iter = nav.Select("gc:Dependencies/*", _nsm);
				while (iter.MoveNext())
				{
					if (iter.Current.LocalName == "ConstantDependency")
					{
						string joint = iter.Current.GetAttribute("joint", "");
						string leadJoint = iter.Current.GetAttribute("leadJoint", "");
						// The dependency factor is a ratio between joint values, so no unit factor
						// is applied.
						double factor = ParseDouble(iter.Current.GetAttribute("factor", ""), 1);
						builder.SetDependency(joint, leadJoint, factor);
					}
					else if (iter.Current.LocalName == "VariableDependency")
					{
						string joint = iter.Current.GetAttribute("joint", "");
						string expression = iter.Current.GetAttribute("expression", "");
						builder.SetDependency(joint, expression);
					}
				}
			}

			{
				// flanges
				var iter = nav.Select("gc:Flanges/gc:Flange", _nsm);
				while (iter.MoveNext())
				{
					string name = iter.Current.GetAttribute("name", "");
					string link = iter.Current.GetAttribute("link", "");
					Matrix4 t = ParseMatrix(iter.Current);
					builder.AddFlange(name, link, t, false);
				}
			}

			{
				// tool data
				var iter = nav.Select("gc:ToolDatas/gc:ToolData", _nsm);
				while (iter.MoveNext())
				{
					string name = iter.Current.GetAttribute("name", "");
					string link = iter.Current.GetAttribute("link", "");
					Matrix4 t = ParseMatrix(iter.Current);
					builder.AddToolData(name, link, t);
				}
			}

			{
				// load data
				var iter = nav.Select("gc:LoadData", _nsm);
				if (iter.MoveNext())
				{
					double ldMass = ParseDouble(iter.Current.GetAttribute("mass", ""), 1.0);
					double[] cogArray = ParseDoubleArray(iter.Current.GetAttribute("centerOfGravity", ""), _lengthFactor);
					double[] qArray = ParseDoubleArray(iter.Current.GetAttribute("axesOfMoment", ""), 1.0);
					double[] inertiaArray = ParseDoubleArray(iter.Current.GetAttribute("inertia", ""), 1.0);

					// Each vector falls back to a neutral value unless it has exactly the expected
					// count: 3 for center of gravity and inertia (zero vector), 4 for the
					// quaternion (identity). Only the center of gravity is scaled by the length
					// factor.
					builder.SetLoadData(ldMass,
						cogArray.Length == 3 ? new Vector3(cogArray) : Vector3.ZeroVector,
						qArray.Length == 4 ? new Quaternion(qArray[0], qArray[1], qArray[2], qArray[3]) : Quaternion.Identity,
						inertiaArray.Length == 3 ? new Vector3(inertiaArray) : Vector3.ZeroVector);
				}
			}

			{
				// attachment points
				var iter = nav.Select("gc:AttachmentPoints/gc:AttachmentPoint", _nsm);
				while (iter.MoveNext())
				{
					Matrix4 t = ParseMatrix(iter.Current);
					// Attachment points become unnamed Generic frames on the mechanism.
					builder.AddFrame(string.Empty, t, Stations.FrameType.Generic);
				}
			}

			{
				// custom frames
				var iter = nav.Select("gc:Frames/gc:Frame", _nsm);
				while (iter.MoveNext())
				{
					Matrix4 t = ParseMatrix(iter.Current);
					Stations.FrameType type = (Stations.FrameType)Enum.Parse(typeof(Stations.FrameType), iter.Current.GetAttribute("type", ""));
					builder.AddFrame(iter.Current.GetAttribute("name", ""), t, type);
				}
			}

			{
				// base frame
				var iter = nav.Select("gc:BaseFrame", _nsm);
				if (iter.MoveNext())
				{
					Matrix4 t = ParseMatrix(iter.Current);
					builder.BaseFrame = t;
				}
			}

			{
				// kinematic base frame
				var iter = nav.Select("gc:KinematicBaseFrame", _nsm);
				if (iter.MoveNext())
				{
					Matrix4 t = ParseMatrix(iter.Current);
					builder.KinematicBaseFrame = t;
				}
			}

			{
				// calibration position
				var matrixes = new List<Matrix4>();
				var iter = nav.Select("gc:CalibrationPosition/gc:CalibrationFrame", _nsm);
				while (iter.MoveNext())
				{
					Matrix4 t = ParseMatrix(iter.Current);
					matrixes.Add(t);
				}
				// The calibration position is set only when at least one CalibrationFrame exists.
				if (matrixes.Count > 0)
					builder.SetCalibrationPosition(matrixes.ToArray());
			}

			{
				// home position
				var iter = nav.Select("gc:HomePosition", _nsm);
				if (iter.MoveNext())
				{
					// Values are listed in the order of active joints, and each is scaled by that
					// joint's factor. Example: active joints A (revolute) and B (prismatic) with
					// "[10 20]" give [10 × angle factor, 20 × length factor]. The list must not be
					// longer than the number of active joints.
					double[] value = ParseDoubleArray(iter.Current.GetAttribute("value", ""), 1.0);
					for (int i = 0; i < value.Length; i++)
						value[i] *= factors[activeJoints[i]];
					builder.SetSyncJointPosition(value);
				}
			}

			{
				// joint mask
				var iter = nav.Select("gc:JointMask", _nsm);
				if (iter.MoveNext())
				{
					// The mask is split at spaces and commas, and each entry must be a plain
					// integer.
					string[] strs = iter.Current.GetAttribute("value", "").Split(" ,".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
					List<int> jointMask = new List<int>();
					foreach (string str in strs)
						jointMask.Add(XmlConvert.ToInt32(str));
					builder.SetJointMask(jointMask.ToArray());
				}
			}

			{
				// custom kinematics
				var iter = nav.Select("gc:CustomKinematics", _nsm);
				if (iter.MoveNext())
				{
					string progId = iter.Current.GetAttribute("progID", "");
					double[] args = ParseDoubleArray(iter.Current.GetAttribute("initValues", ""), 1.0);
					builder.SetCustomKinematics(progId, args);
				}
			}

			{
				// The model name falls back from modelName to name to the caller's default.
				string modelName = nav.GetAttribute("modelName", "");
				if (string.IsNullOrEmpty(modelName))
					modelName = nav.GetAttribute("name", "");
				if (string.IsNullOrEmpty(modelName))
					modelName = defaultName;
				builder.ModelName = modelName;

				// If the builder's result is not a Mechanism, the cast yields null and null is
				// returned.
				Stations.Mechanism mechanism = builder.CompileMechanism() as Stations.Mechanism;
				if (mechanism != null)
				{
					RobotStudio.API.Internal.MechanismDef def = RobotStudio.API.Internal.MechanismHelper.GetDefinition(mechanism);
					foreach (var kvp in additionalAttributes)
						def.Attributes.Add(kvp.Key, kvp.Value);

					// The home position is applied only when it has one value per joint type.
					double[] home = mechanism.GetHomePosition();
					if (home != null && home.Length == mechanism.GetJointTypes().Length)
						mechanism.SetJointValues(home, false);
				}

				return mechanism;
			}
		}

		/// <summary>
		/// Models a planar four-bar linkage driven by one active crank joint named name, which
		/// rotates clink about axis through cp1. Two passive revolute joints, name_D1 (clink to
		/// child at cp2) and name_D2 (parent to llink at lp1), follow the crank through dependency
		/// expressions in the crank joint value $JN&lt;name&gt;.
		/// </summary>
		public static void AddFourBarJoint(Stations.MechanismBuilder builder, string name, string parent, string child, Vector3 axis, Vector3 cp1, Vector3 cp2, string clink, Vector3 lp1, Vector3 lp2, string llink)
		{
			// add an explicit joint for the crank
			builder.AddJoint(name, parent, clink, cp1 + axis, cp1, Stations.JointType.Revolute, true);

			// project all points to a plane having the joint axis as normal, centered around the crank first point
			Plane proj = new Plane(axis, cp1);
			// Projecting onto the plane through cp1 with the axis as normal keeps the angles in
			// the plane of motion even when points are offset along the axis.
			Vector3 c1 = proj.ProjectPoint(cp1);
			Vector3 c2 = proj.ProjectPoint(cp2);
			Vector3 l1 = proj.ProjectPoint(lp1);
			Vector3 l2 = proj.ProjectPoint(lp2);

			// calculate recurring angles
			Vector3 a1 = l1 - c1;
			// Initial angles measured from the ground line c1→l1: angle1 to the crank, angle2 to
			// the coupler (c2→l2) and angle3 to the lever (l1→l2). They convert between angles
			// from the ground line and joint values that start at zero.
			double angle1 = a1.Angle(c2 - c1);
			double angle2 = a1.Angle(l2 - c2);
			double angle3 = a1.Angle(l2 - l1);

			// calculate expressions
			string n1 = string.Format(CultureInfo.InvariantCulture, "$JN{0} + {1}", name, angle1);

			// Link lengths come from the unprojected 3D points: d1 crank, d2 coupler, d3 lever, d4
			// ground.
			double d1 = (cp1 - cp2).Length();
			double d2 = (lp2 - cp2).Length();
			double d3 = (lp1 - lp2).Length();
			double d4 = (lp1 - cp1).Length();

			double a = d4 / d1;
			double b = d4 / d3;
			double c = (d1 * d1 + d3 * d3 + d4 * d4 - d2 * d2) / (2 * d1 * d3);
			double d = d4 / d2;
			double e = (d3 * d3 - d4 * d4 - d1 * d1 - d2 * d2) / (2 * d1 * d2);

			// Each triple (value, S1, S2) holds the coefficients A, B and C of a quadratic A·t² +
			// B·t + C = 0 in t = tan(θ/2). Numbers are formatted in invariant culture so the
			// expression parser always sees '.' as the decimal separator.
			string dVal = string.Format(CultureInfo.InvariantCulture, "(cos({0}) - {1} - {2} * cos({0}) + ({3}))", n1, a, b, c);
			string dS1 = string.Format(CultureInfo.InvariantCulture, "(-2 * sin({0}))", n1);
			string dS2 = string.Format(CultureInfo.InvariantCulture, "({1} - ({2} + 1) * cos({0}) + ({3}))", n1, a, b, c);

			string eVal = string.Format(CultureInfo.InvariantCulture, "(cos({0}) - {1} + {2} * cos({0}) + ({3}))", n1, a, d, e);
			string eS1 = string.Format(CultureInfo.InvariantCulture, "(-2 * sin({0}))", n1);
			string eS2 = string.Format(CultureInfo.InvariantCulture, "({1} + ({2} - 1) * cos({0}) + ({3}))", n1, a, d, e);

			// θ = 2·atan2(−B − sqrt(B² − 4AC), 2A) takes one of the two roots, which fixes one of
			// the two ways the linkage can close.
			string n2 = string.Format(CultureInfo.InvariantCulture, "2 * atan2(-{1} - sqrt({1}^2 - 4 * {0} * {2}), 2 * {0})", eVal, eS1, eS2); // child-link angle
			string n3 = string.Format(CultureInfo.InvariantCulture, "2 * atan2(-{1} - sqrt({1}^2 - 4 * {0} * {2}), 2 * {0})", dVal, dS1, dS2); // lever-link angle

			string leadExp = string.Format(CultureInfo.InvariantCulture, "{0} - ({1}) - $JN{2}", n2, angle2, name); // child link rotation relative to crank rotation
			// The lever is attached to the parent, so its joint value only needs its initial angle
			// subtracted. The coupler joint rides on the crank link and so also subtracts the
			// crank joint value.
			string followExp = string.Format(CultureInfo.InvariantCulture, "{0} - ({1})", n3, angle3);

			// create bridge joints between the two pairs and set up the dependency expressions
			builder.AddJoint(name + "_D1", clink, child, cp2 + axis, cp2, Stations.JointType.Revolute, false);
			// Both bridge joints are inactive, so only their dependency expressions move them.
			builder.AddJoint(name + "_D2", parent, llink, lp1 + axis, lp1, Stations.JointType.Revolute, false);
			builder.SetDependency(name + "_D1", leadExp);
			builder.SetDependency(name + "_D2", followExp);
		}

		/// <summary>
		/// Returns null when the limit has no Polynomial children. Otherwise it gathers the min and
		/// max strings of all Polynomial elements in document order, and the last angleUnit
		/// attribute found overrides the default unit taken from _angleFactor.
		/// </summary>
		private RobotStudio.API.Internal.PolynomialLimit GetPolynomialLimits(XPathNodeIterator iter)
		{
			var iter2 = iter.Current.Select("gc:Polynomial", _nsm);

			if (iter2.Count == 0)
				return null;

			var minmin = new List<string>();
			var minmax = new List<string>();
			ABB.Robotics.RobotStudio.Quantity.AngleUnit angleUnit = (_angleFactor == 1) ? ABB.Robotics.RobotStudio.Quantity.AngleUnit.Rad : ABB.Robotics.RobotStudio.Quantity.AngleUnit.Deg;

			while (iter2.MoveNext())
			{
				string s = iter2.Current.GetAttribute("min", "");
				if (!string.IsNullOrEmpty(s))
					minmin.Add(s);

				s = iter2.Current.GetAttribute("max", "");
				if (!string.IsNullOrEmpty(s))
					minmax.Add(s);

				s = iter2.Current.GetAttribute("angleUnit", "");
				if (!string.IsNullOrEmpty(s))
					angleUnit = (s == "deg") ? ABB.Robotics.RobotStudio.Quantity.AngleUnit.Deg : ABB.Robotics.RobotStudio.Quantity.AngleUnit.Rad;
			}

			return new RobotStudio.API.Internal.PolynomialLimit(minmin.ToArray(), minmax.ToArray(), angleUnit);
		}

		/// <summary>
		/// Builds a cable prototype from its control points and attributes. Positions, radius and
		/// maxSegmentLength are scaled by the length factor; direction, Young's modulus and damping
		/// are not. A point with attachedTo carries a direction (zero if missing) and the
		/// attachment name, while a free point carries only its position.
		/// </summary>
		private RobotStudio.API.Internal.CablePrototype CompileCablePrototype(XPathNavigator nav)
		{
			List<RobotStudio.API.Internal.CableControlPoint> controlPoints = new List<RobotStudio.API.Internal.CableControlPoint>();

			var iter = nav.Select("gc:ControlPoints/*", _nsm);
			while (iter.MoveNext())
			{
				Vector3 pos = ParseVector(iter.Current.GetAttribute("position", ""), _lengthFactor); // Convert the unit
				string dir = iter.Current.GetAttribute("direction", ""); // Vector direction should not change.
				string attachedTo = iter.Current.GetAttribute("attachedTo", "");
				RobotStudio.API.Internal.CableControlPoint cp;
				if (!string.IsNullOrEmpty(attachedTo))
				{
					cp = new RobotStudio.API.Internal.CableControlPoint(pos, !string.IsNullOrEmpty(dir) ? ParseVector(dir, 1.0) : Vector3.ZeroVector, attachedTo);
				}
				else
				{
					cp = new RobotStudio.API.Internal.CableControlPoint(pos);
				}
				controlPoints.Add(cp);
			}

			double initialRadius = ParseDouble(nav.GetAttribute("radius", ""), _lengthFactor); // Convert the unit
			RobotStudio.API.Internal.CablePrototype cablePrototype = new RobotStudio.API.Internal.CablePrototype(initialRadius, controlPoints);
			cablePrototype.Name = nav.GetAttribute("name", "");
			cablePrototype.YoungsModulus = ParseDouble(nav.GetAttribute("youngsModulus", ""), 1.0);
			string colorStr = nav.GetAttribute("color", "");
			if (!string.IsNullOrEmpty(colorStr))
				cablePrototype.Color = ParseColor(colorStr);

			string dampingStr = nav.GetAttribute("damping", "");
			if (!string.IsNullOrEmpty(dampingStr))
				cablePrototype.Damping = ParseDouble(dampingStr, 1.0);

			string maxSegmentLengthStr = nav.GetAttribute("maxSegmentLength", "");
			if (!string.IsNullOrEmpty(maxSegmentLengthStr))
				cablePrototype.MaxSegmentLength = ParseDouble(maxSegmentLengthStr, _lengthFactor); // Convert the unit

			return cablePrototype;
		}

		/// <summary>
		/// Applies to smart components and to any object with dynamic properties or signals.
		/// Properties and signals are handled for whichever interfaces obj implements, while
		/// code-behind, assets and the icon apply only to smart components.
		/// </summary>
		private void CompileSmartComponentOrStationLogic(ProjectObject obj, XPathNavigator nav, List<DeferredPropertyParseData> dppd)
		{
			Stations.SmartComponent sc = obj as Stations.SmartComponent;
			if (sc != null)
			{
				sc.CodeBehindLocation = nav.GetAttribute("codeBehind", "");
				sc.CanBeSimulated = ParseBoolean(nav, "canBeSimulated", false);
			}

			if (obj is Stations.IHasDynamicProperties)
			{
				var iter = nav.Select("gc:Properties/gc:DynamicProperty", _nsm);
				while (iter.MoveNext())
				{
					// The property's type comes from the valueType string, and its value is parsed
					// only after the attributes are attached.
					Stations.DynamicProperty prop = new Stations.DynamicProperty(iter.Current.GetAttribute("name", ""), iter.Current.GetAttribute("valueType", ""));
					prop.UIVisible = ParseBoolean(iter.Current, "uiVisible", true);
					prop.ReadOnly = ParseBoolean(iter.Current, "readOnly", false);

					var iter2 = iter.Current.Select("gc:Attribute", _nsm);
					while (iter2.MoveNext())
						prop.Attributes.Add(iter2.Current.GetAttribute("key", ""), iter2.Current.GetAttribute("value", ""));

					string valueString = iter.Current.GetAttribute("value", "");
					// Object-typed values come back as null and are queued in dppd, so prop.Value
					// stays unset until Compile resolves the queue.
					object propValue = StringToPropertyValue(obj, prop, valueString, dppd);
					if (propValue != null)
						prop.Value = propValue;

					// Any exception from Add is logged, that property is dropped and the loop goes
					// on.
					try
					{
						(obj as Stations.IHasDynamicProperties).Properties.Add(prop);
					}
					catch (Exception ex)
					{
						Logger.AddMessage(new ExceptionLogMessage(ex.Message, ex));
					}
				}
			}

			if (obj is Stations.IHasIOSignals)
			{
				var iter = nav.Select("gc:Signals/gc:IOSignal", _nsm);
				while (iter.MoveNext())
				{
					Stations.IOSignalType type = (Stations.IOSignalType)Enum.Parse(typeof(Stations.IOSignalType), iter.Current.GetAttribute("signalType", ""));
					Stations.IOSignal signal = new Stations.IOSignal(iter.Current.GetAttribute("name", ""), type);

					string valueString = iter.Current.GetAttribute("value", "");
					if (!String.IsNullOrEmpty(valueString))
					{
						// The value is converted to the CLR type of the signal type in invariant
						// culture.
						object val = Convert.ChangeType(valueString, Stations.IOSignal.GetValueType(type), CultureInfo.InvariantCulture);
						signal.Value = val;
					}

					// readOnly defaults to true for DigitalOutput, AnalogOutput and
					// DigitalGroupOutput. uiVisible defaults to true unless the signal auto-resets
					// and is not an input, so an auto-reset DigitalOutput is hidden by default.
					// That default reads AutoReset, so autoReset must be parsed before uiVisible.
					signal.ReadOnly = ParseBoolean(iter.Current, "readOnly", type == Stations.IOSignalType.DigitalOutput || type == Stations.IOSignalType.AnalogOutput || type == Stations.IOSignalType.DigitalGroupOutput);
					signal.AutoReset = ParseBoolean(iter.Current, "autoReset", false);
					signal.UIVisible = ParseBoolean(iter.Current, "uiVisible", !signal.AutoReset || (type == Stations.IOSignalType.AnalogInput || type == Stations.IOSignalType.DigitalGroupInput || type == Stations.IOSignalType.DigitalInput));

					valueString = iter.Current.GetAttribute("minValue", "");
					if (!String.IsNullOrEmpty(valueString))
						signal.MinValue = Convert.ToDouble(valueString, CultureInfo.InvariantCulture);

					valueString = iter.Current.GetAttribute("maxValue", "");
					if (!String.IsNullOrEmpty(valueString))
						signal.MaxValue = Convert.ToDouble(valueString, CultureInfo.InvariantCulture);

					try
					{
						(obj as Stations.IHasIOSignals).IOSignals.Add(signal);
					}
					catch (Exception ex)
					{
						Logger.AddMessage(new ExceptionLogMessage(ex.Message, ex));
					}
				}
			}

			if (sc != null)
			{
				var iter = nav.Select("gc:Assets/gc:Asset", _nsm);
				while (iter.MoveNext())
				{
					var asset = new Stations.Asset();
					// ParseFileName resolves tokens and _refDir and may ask a handler to find the
					// file. The asset name defaults to the file name, and allowSave is true only
					// for the text "true" in any case.
					string sourceFileName = ParseFileName(iter.Current, "source");
					asset.Name = iter.Current.GetAttribute("name", "");
					asset.AllowSave = iter.Current.GetAttribute("allowSave", "").ToLowerInvariant() == "true";

					if (string.IsNullOrEmpty(asset.Name))
						asset.Name = Path.GetFileName(sourceFileName);

					// The file is read into memory; OriginalSource is kept so Export can reuse the
					// original file name.
					byte[] data = File.ReadAllBytes(sourceFileName);
					asset.SetData(data);
					asset.OriginalSource = sourceFileName;

					sc.Assets.Add(asset);
				}

				// icon
				if (!String.IsNullOrWhiteSpace(nav.GetAttribute("icon", "")))
				{
					// The icon path is combined with _refDir only, with no token expansion. A
					// missing icon file is skipped without a message, and a found one is stored as
					// an asset named "Icon".
					string iconFile = Path.Combine(_refDir, nav.GetAttribute("icon", ""));
					if (File.Exists(iconFile))
					{
						var icon = new Stations.Asset();
						icon.Name = "Icon";
						icon.SetData(File.ReadAllBytes(iconFile));
						sc.Assets.Add(icon);
					}
				}
			}
		}

		/// <summary>
		/// Resolves binding and connection references by walking child components by name, so it
		/// must run after the children exist. The last loop reads hpb.Bindings unconditionally, so
		/// obj is expected to implement IHasPropertyBindings.
		/// </summary>
		private void CompileBindingsAndConnections(ProjectObject obj, XPathNavigator nav)
		{
			Stations.IHasPropertyBindings hpb = obj as Stations.IHasPropertyBindings;
			Stations.IHasIOConnections ioc = obj as Stations.IHasIOConnections;

			var iter = nav.Select("gc:Bindings/*", _nsm);
			while (iter.MoveNext())
			{
				if (iter.Current.LocalName == "PropertyBinding")
				{
					string source = iter.Current.GetAttribute("source", "");
					string target = iter.Current.GetAttribute("target", "");

					ProjectObject sourceObj;
					string sourcePro;
					string sourceObjName;
					// An unresolved reference gives a null object and a logged error, and the
					// binding is still added with the raw names.
					ParsePropertyRef(source, obj, out sourceObj, out sourcePro, out sourceObjName);

					ProjectObject targetObj;
					string targetPro;
					string targetObjName;
					ParsePropertyRef(target, obj, out targetObj, out targetPro, out targetObjName);

					hpb.Bindings.Add(new Stations.PropertyBinding(sourceObj, sourcePro, targetObj, targetPro) { SourceObjectName = sourceObjName, TargetObjectName = targetObjName });
				}
				else if (iter.Current.LocalName == "ExpressionBinding" && obj is Stations.IHasGraphicComponents)
				{
					// Each expression binding adds a hidden copy of the library Expression
					// component to obj. Each source reference, such as "Conveyor.Speed" in
					// "Conveyor.Speed;Factor", is bound to the expression component property named
					// by that whole reference string, and its Result is bound to the target.
					var lib = Stations.GraphicComponentLibrary.Load(Path.Combine(RobotStudio.API.Internal.ApiConfiguration.ABBLibraryDirectory, @"Components\Expression.rslib"), true);
					Stations.SmartComponent expressionComp = lib.RootComponent.CopyInstance() as Stations.SmartComponent;
					lib.Close();
					expressionComp.UIVisible = false;
					(obj as Stations.IHasGraphicComponents).GraphicComponents.Add(expressionComp);

					string sources = iter.Current.GetAttribute("sources", "");
					string expression = iter.Current.GetAttribute("expression", "");
					expressionComp.Properties["Expression"].Value = expression;
					expressionComp.Properties["Expression"].ReadOnly = true;

					foreach (string si in sources.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
					{
						ProjectObject sourceObj;
						string sourcePro;
						string sourceObjName;
						ParsePropertyRef(si, obj, out sourceObj, out sourcePro, out sourceObjName);
						hpb.Bindings.Add(new Stations.PropertyBinding(sourceObj, sourcePro, expressionComp, si) { SourceObjectName = sourceObjName });
					}

					string target = iter.Current.GetAttribute("target", "");
					ProjectObject targetObj;
					string targetPro;
					string targetObjName;
					ParsePropertyRef(target, obj, out targetObj, out targetPro, out targetObjName);
					hpb.Bindings.Add(new Stations.PropertyBinding(expressionComp, "Result", targetObj, targetPro) { TargetObjectName = targetObjName });
				}
			}

			// Signal references are resolved like property references, but through ParseSignalRef,
			// which also reaches controllers of a station.
			iter = nav.Select("gc:Connections/*", _nsm);
			while (iter.MoveNext())
			{
				if (iter.Current.LocalName == "IOConnection")
				{
					string source = iter.Current.GetAttribute("source", "");
					string target = iter.Current.GetAttribute("target", "");

					ProjectObject sourceObj;
					string sourceSig;
					string sourceObjName;
					ParseSignalRef(source, obj, out sourceObj, out sourceSig, out sourceObjName);

					ProjectObject targetObj;
					string targetSig;
					string targetObjName;
					ParseSignalRef(target, obj, out targetObj, out targetSig, out targetObjName);

					ioc.Connections.Add(new Stations.IOConnection(sourceObj, sourceSig, targetObj, targetSig) { SourceObjectName = sourceObjName, TargetObjectName = targetObjName });
				}
			}

			// Code-behind is initialized only after bindings and connections exist. Each binding
			// is then updated once so targets start with their source values.
			if (obj is Stations.SmartComponent)
				(obj as Stations.SmartComponent).InitializeCodeBehind();

			foreach (Stations.PropertyBinding pb in hpb.Bindings)
				pb.Update();
		}

		/// <summary>
		/// Looks in _refDir for files named "&lt;resourceName&gt;.&lt;lang&gt;.xml" and stores the
		/// SmartComponent element whose name matches sc.Name as an asset. Example: "MyLib.de.xml"
		/// splits into ["MyLib","de","xml"], the second-to-last part "de" is the language and the
		/// asset is "Resources.de.xml". At high verbosity, visible properties and signals without a
		/// resource entry are logged as warnings.
		/// </summary>
		private void LoadResources(Stations.SmartComponent sc, string resourceName)
		{
			if (!Directory.Exists(_refDir))
				return;

			XmlDocument doc = new XmlDocument();

			XmlNamespaceManager nsm = new XmlNamespaceManager(doc.NameTable);

			nsm.AddNamespace("ns", "urn:abb-robotics-robotstudio-libraryresource");

			UTF8Encoding enc = new UTF8Encoding(true);

			foreach (string lang in Directory.GetFiles(_refDir, resourceName + ".*.xml"))
			{
				doc.Load(lang);

				string path = "/ns:LibraryResource/ns:SmartComponent";

				XmlElement el = doc.SelectNodes(path, nsm).OfType<XmlElement>().FirstOrDefault(e => e.GetAttribute("name") == sc.Name);

				if (el != null)
				{
					var asset = new Stations.Asset();

					string[] split = Path.GetFileName(lang).Split('.');
					string langName = split[split.Length - 2];
					asset.Name = "Resources." + langName + ".xml";

					// The namespace declaration is removed as text, so the stored fragment is
					// unqualified.
					String xml = el.OuterXml.Replace("xmlns=\"urn:abb-robotics-robotstudio-libraryresource\"", "");
					asset.SetData(enc.GetBytes(xml));

					sc.Assets.Add(asset);

					if (GraphicComponentCompiler.Verbosity > Verbosity.Normal)
					{
						Logger.AddMessage(new LogMessage("Added '" + langName + "' resources to " + sc.Name));

						foreach (Stations.DynamicProperty prop in sc.Properties)
						{
							if (prop.UIVisible)
								if (el.SelectSingleNode(string.Format("ns:DynamicProperty[@name='{0}']", prop.Name), nsm) == null)
									Logger.AddMessage(new LogMessage("Resources missing for " + sc.Name + "." + prop.Name, LogMessageSeverity.Warning));
						}

						foreach (Stations.IOSignal sig in sc.IOSignals)
						{
							if (sig.UIVisible)
								if (el.SelectSingleNode(string.Format("ns:IOSignal[@name='{0}']", sig.Name), nsm) == null)
									Logger.AddMessage(new LogMessage("Resources missing for " + sc.Name + "." + sig.Name, LogMessageSeverity.Warning));
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns null for an empty attribute and leaves rooted paths unchanged. In a relative
		/// path, the part before the first platform directory separator is checked against the
		/// substitution tokens; if it is no token, the path is combined with _refDir. Example:
		/// "%ABBLIBRARY%\x.sat" on Windows expands to the library directory.
		/// </summary>
		private string ParseFileName(XPathNavigator nav, string attribute)
		{
			string fileName = nav.GetAttribute(attribute, "");
			if (string.IsNullOrEmpty(fileName))
				return null;

			int pos = fileName.IndexOf(Path.DirectorySeparatorChar);
			string subst = (pos != -1) ? fileName.Substring(0, pos) : String.Empty;

			if (!Path.IsPathRooted(fileName))
			{
				if (_pathSubstitutions.ContainsKey(subst))
				{
					fileName = fileName.Replace(subst, _pathSubstitutions[subst]);
				}
				else
				{
					fileName = Path.Combine(_refDir, fileName);
				}
			}

			// if the referenced file does not exist, raise an event asking the user to locate it
			if (!File.Exists(fileName) && ReferencedFileNotFound != null)
			{
				// If a handler is subscribed and the file is missing, the handler may supply
				// another name; the returned name is used as given. Cancel aborts compilation with
				// OperationCanceledException.
				var args = new ReferencedProjectFileNotFoundEventArgs(ProjectType.Asset, fileName);
				ReferencedFileNotFound(null, args);
				if (args.Cancel)
					throw new OperationCanceledException();

				fileName = args.FileName;
			}

			return fileName;
		}

		/// <summary>
		/// An empty string returns null, so the property keeps its default. A Color accepts a
		/// signed ARGB integer ("-65536" is 0xFFFF0000, opaque red) or a known color name.
		/// ProjectObject and interface types are queued for later resolution and return null. Other
		/// types go through Convert.ChangeType in invariant culture.
		/// </summary>
		private object StringToPropertyValue(ProjectObject sc, Stations.DynamicProperty prop, string str, List<DeferredPropertyParseData> dppd)
		{
			if (!String.IsNullOrEmpty(str))
			{
				object val = null;
				{
					if (prop.ValueType == typeof(Vector3))
					{
						val = new Vector3(ParseDoubleArray(str, 1.0));
					}
					else if (prop.ValueType == typeof(Color))
					{
						int argb;
						if (Int32.TryParse(str, out argb))
							val = Color.FromArgb(argb);
						else
							val = Color.FromName(str);
					}
					else if (typeof(ProjectObject).IsAssignableFrom(prop.ValueType) || prop.ValueType.IsInterface)
					{
						dppd.Add(new DeferredPropertyParseData
						{
							Parent = sc as Stations.IHasDynamicProperties,
							Property = prop,
							ValueString = str
						});
					}
					else
					{
						val = Convert.ChangeType(str, prop.ValueType, CultureInfo.InvariantCulture);
					}
				}
				return val;
			}
			return null;
		}

		private object StringToSignalValue(Stations.IOSignal signal, string str)
		{
			return Convert.ChangeType(str, signal.GetValueType(), CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// A missing or empty attribute gives the default. Other values go through XmlConvert,
		/// which accepts "true", "false", "1" and "0" and throws on anything else.
		/// </summary>
		private bool ParseBoolean(XPathNavigator nav, string attr, bool _default)
		{
			string b = nav.GetAttribute(attr, "");
			if (string.IsNullOrEmpty(b))
				return _default;
			return XmlConvert.ToBoolean(b);
		}

		/// <summary>
		/// Writes the translation and quaternion with five significant digits (G5), so 123.456789
		/// becomes "123.46" and a reload is only that precise.
		/// </summary>
		private static void WriteMatrix(XmlElement elem, Matrix4 mat)
		{
			elem.SetAttribute("t", String.Format(CultureInfo.InvariantCulture, "{0:G5}, {1:G5}, {2:G5}", mat.t.x, mat.t.y, mat.t.z));
			Quaternion q = mat.Quaternion;
			elem.SetAttribute("quat", String.Format(CultureInfo.InvariantCulture, "{0:G5}, {1:G5}, {2:G5}, {3:G5}", q.q1, q.q2, q.q3, q.q4));
		}

		private Matrix4 ParseMatrix(XPathNavigator nav)
		{
			return ParseMatrix(nav, _lengthFactor, _angleFactor);
		}

		/// <summary>
		/// The rotation is taken from euler first, then quat, then x/y/z axes, with unit axes for
		/// any that are missing. With no attributes the result is identity at the origin. The
		/// translation is scaled by lengthFactor and Euler angles by angleFactor; quaternions and
		/// axes are not scaled.
		/// </summary>
		internal static Matrix4 ParseMatrix(XPathNavigator nav, double lengthFactor, double angleFactor)
		{
			string t = nav.GetAttribute("t", "");
			Vector3 translation = String.IsNullOrEmpty(t) ? Vector3.ZeroVector : new Vector3(ParseDoubleArray(t, lengthFactor));

			string euler = nav.GetAttribute("euler", "");
			string quat = nav.GetAttribute("quat", "");

			string x = nav.GetAttribute("x", "");
			string y = nav.GetAttribute("y", "");
			string z = nav.GetAttribute("z", "");

			if (!String.IsNullOrEmpty(euler))
			{
				Vector3 rot = new Vector3(ParseDoubleArray(euler, angleFactor));
				return new Matrix4(translation, rot);
			}
			else if (!String.IsNullOrEmpty(quat))
			{
				double[] q = ParseDoubleArray(quat, 1.0);
				// quat must have at least four values.
				Quaternion quaternion = new Quaternion(q[0], q[1], q[2], q[3]);
				return new Matrix4(translation, quaternion);
			}
			else
			{
				Vector3 x_axis = String.IsNullOrEmpty(x) ? new Vector3(1, 0, 0) : new Vector3(ParseDoubleArray(x, 1.0));
				Vector3 y_axis = String.IsNullOrEmpty(y) ? new Vector3(0, 1, 0) : new Vector3(ParseDoubleArray(y, 1.0));
				Vector3 z_axis = String.IsNullOrEmpty(z) ? new Vector3(0, 0, 1) : new Vector3(ParseDoubleArray(z, 1.0));
				return new Matrix4(x_axis, y_axis, z_axis, translation);
			}
		}

		internal static Vector3 ParseVector(string str, double factor)
		{
			return new Vector3(ParseDoubleArray(str, factor));
		}

		/// <summary>
		/// Each element is parsed as a number or expression and then scaled. Example: "[10 20 30]"
		/// with factor 0.001 gives [0.01, 0.02, 0.03]. An empty string gives an empty array.
		/// </summary>
		internal static double[] ParseDoubleArray(string str, double factor)
		{
			string[] split = _propArrayRegex.IsMatch(str) ?
				SplitExpressionArray(str.Trim('[', ']'), true).ToArray() :
				SplitExpressionArray(str).ToArray();
			double[] array = new double[split.Length];
			for (int i = 0; i < split.Length; i++)
				array[i] = ParseDouble(split[i], factor);
			return array;
		}

		/// <summary>
		/// Expects "r,g,b" or "r,g,b,a"; alpha defaults to 255. Alpha is written last in the
		/// attribute but passed first to FromArgb.
		/// </summary>
		internal static Color ParseColor(string colorAttr)
		{
			int[] values = colorAttr.Split(',').Select(s => Int32.Parse(s)).ToArray();
			return Color.FromArgb(values.Length > 3 ? values[3] : 255, values[0], values[1], values[2]);
		}

		/// <summary>
		/// Always splits at ';', even inside parentheses. It splits at ',' (and at spaces when
		/// asked) only outside parentheses, so "max(1,2), 3" yields "max(1,2)" and " 3". Tokens
		/// keep their surrounding spaces, and blank tokens are dropped.
		/// </summary>
		internal static IEnumerable<string> SplitExpressionArray(string str, bool splitAtWhitespace = false)
		{
			int parens = 0;
			string s = "";
			foreach (char c in str)
			{
				if (c == '(')
				{
					s += c.ToString();
					parens++;
				}
				else if (c == ')')
				{
					s += c.ToString();
					parens--;
				}
				else if (c == ';' || ((c == ',' && parens <= 0) || (c == ' ' && splitAtWhitespace && parens <= 0)))
				{
					if (!String.IsNullOrWhiteSpace(s))
						yield return s;
					s = "";
				}
				else
					s += c.ToString();
			}
			if (!String.IsNullOrWhiteSpace(s))
				yield return s;
		}

		/// <summary>
		/// Outer whitespace and brackets are trimmed. A plain number is parsed in invariant
		/// culture; anything else is evaluated as a MathExpression. The result is multiplied by
		/// factor, so "(1+2)" with factor 2 gives 6.
		/// </summary>
		internal static double ParseDouble(string str, double factor = 1.0)
		{
			double d;
			return ((double.TryParse(str.Trim().TrimStart('[').TrimEnd(']'), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out d)) ? d : new MathExpression(str.Trim().TrimStart('[').TrimEnd(']')).Evaluate()) * factor;
		}

		/// <summary>
		/// Resolution order: a signal of inObj named by the whole string; on a station, a
		/// controller named by everything before the last dot; a child component named by the first
		/// segment, then the rest is resolved recursively. Example: "Gripper.DI1" finds child
		/// Gripper and then its signal DI1. Failure gives a null object, the unresolved remainder
		/// as the name and a logged error.
		/// </summary>
		private void ParseSignalRef(string str, ProjectObject inObj, out ProjectObject outObj, out string signalName, out string objName)
		{
			Stations.IHasIOSignals ithas = inObj as Stations.IHasIOSignals;
			Stations.IHasGraphicComponents ihgc = inObj as Stations.IHasGraphicComponents;
			Stations.Station station = inObj as Stations.Station;

			int fpos = str.IndexOf('.');
			int lpos = str.LastIndexOf('.');

			if (ithas != null && ithas.IOSignals.Contains(str))
			{
				outObj = inObj;
				signalName = str;
				objName = outObj.Name;
			}
			else if (station != null && lpos != -1 && station.Irc5Controllers.TryGetIrc5Controller(str.Substring(0, lpos), out var ircCon))
			{
				outObj = ircCon;
				objName = outObj.Name;
				signalName = str.Substring(lpos + 1);
			}
			else if (ihgc != null && fpos != -1 && ihgc.GraphicComponents.TryGetGraphicComponent(str.Substring(0, fpos), out var gc))
			{
				ParseSignalRef(str.Substring(fpos + 1), gc, out outObj, out signalName, out objName);
			}
			else
			{
				outObj = null;
				signalName = str;
				objName = inObj.Name;
				Logger.AddMessage(new LogMessage(string.Format("Signal '{0}' not found", str), LogMessageSeverity.Error));
			}
		}

		/// <summary>
		/// Resolution order: a dynamic property named by the whole string; a CLR property of inObj
		/// named by the first segment (the full dotted string stays the property name); a child
		/// component named by the first segment, resolved recursively. Failure gives a null object,
		/// the remainder as the name and a logged error.
		/// </summary>
		private void ParsePropertyRef(string str, ProjectObject inObj, out ProjectObject outObj, out string propName, out string objName)
		{
			Stations.IHasDynamicProperties ithas = inObj as Stations.IHasDynamicProperties;
			Stations.IHasGraphicComponents ihgc = inObj as Stations.IHasGraphicComponents;

			int pos = str.IndexOf('.');
			string pname = pos != -1 ? str.Substring(0, pos) : str;

			if (ithas != null && ithas.Properties.Contains(str))
			{
				outObj = inObj;
				propName = str;
				objName = inObj.Name;

			}
			else if (inObj.GetType().GetProperty(pname) != null)
			{
				outObj = inObj;
				propName = str;
				objName = inObj.Name;
			}
			else if (ihgc != null && pos != -1 && ihgc.GraphicComponents.TryGetGraphicComponent(pname, out var gc))
			{
				ParsePropertyRef(str.Substring(pos + 1), gc, out outObj, out propName, out objName);
			}
			else
			{
				outObj = null;
				propName = str;
				objName = inObj.Name;
				Logger.AddMessage(new LogMessage(string.Format("Property '{0}' not found", str), LogMessageSeverity.Error));
			}
		}

		/// <summary>
		/// Writes an element named after the runtime type with name, visibility and a transform
		/// when not identity. Parts are saved beside the output, smart components and stations add
		/// properties, bindings, signals, connections and assets, and child components follow. A
		/// child with a library, and a mechanism without one, become EmbeddedLibrary references;
		/// other children are written inline by recursion.
		/// </summary>
		private static XmlElement CreateXml(ProjectObject obj, XmlDocument doc, string rootDir, string refDir, bool asStationLogic)
		{
			XmlElement elem = doc.CreateElement(obj.GetType().Name);
			elem.SetAttribute("name", obj.Name);
			if (!obj.UIVisible)
				elem.SetAttribute("uiVisible", "false");

			Stations.GraphicComponent gc = obj as Stations.GraphicComponent;

			if (gc != null)
			{
				if (!gc.Visible)
					elem.SetAttribute("gfxVisible", "false");

				Matrix4 mat = gc.Transform.Matrix;
				if (!mat.AlmostEquals(Matrix4.Identity))
					WriteMatrix(elem, mat);
			}

			if (obj is Stations.Part)
			{
				Stations.Part part = (Stations.Part)obj;
				// A part is saved as "<name>.sat" when it has geometry and as "<name>.rsgfx"
				// otherwise, in refDir.
				string fullPath = Path.Combine(refDir, part.Name + (part.HasGeometry ? ".sat" : ".rsgfx"));
				part.SaveAs(fullPath);
				elem.SetAttribute("source", GetSourceString(fullPath, rootDir));
			}

			if (obj is Stations.SmartComponent || obj is Stations.Station)
			{
				Stations.SmartComponent sc = obj as Stations.SmartComponent;
				if (sc != null)
				{
					if (!String.IsNullOrEmpty(sc.CodeBehindLocation))
						elem.SetAttribute("codeBehind", sc.CodeBehindLocation);

					if (sc.CanBeSimulated)
						elem.SetAttribute("canBeSimulated", "true");
				}

				// dynamic properties
				Stations.IHasDynamicProperties ihdp = obj as Stations.IHasDynamicProperties;
				if (ihdp != null)
				{
					XmlElement props = doc.CreateElement("Properties");
					foreach (Stations.DynamicProperty prop in ihdp.Properties)
					{
						XmlElement p = doc.CreateElement("DynamicProperty");
						p.SetAttribute("name", prop.Name);
						p.SetAttribute("valueType", prop.ValueType.ToString());
						// Object-valued properties are written as relative paths, which Compile
						// resolves through its deferred parsing.
						if (prop.Value is ProjectObject)
							p.SetAttribute("value", GetRelativePath(obj, prop.Value as ProjectObject));
						else if (prop.Value != null)
							p.SetAttribute("value", Convert.ToString(prop.Value, CultureInfo.InvariantCulture));
						if (!prop.UIVisible)
							p.SetAttribute("uiVisible", "false");
						if (prop.ReadOnly)
							p.SetAttribute("readOnly", "true");
						foreach (KeyValuePair<string, string> kvp in prop.Attributes)
						{
							XmlElement attr = doc.CreateElement("Attribute");
							attr.SetAttribute("key", kvp.Key);
							attr.SetAttribute("value", kvp.Value);
							p.AppendChild(attr);
						}
						props.AppendChild(p);
					}
					if (props.ChildNodes.Count > 0)
						elem.AppendChild(props);
				}

				// property bindings
				Stations.IHasPropertyBindings ihpb = obj as Stations.IHasPropertyBindings;
				if (ihpb != null)
				{
					XmlElement props = doc.CreateElement("Bindings");
					foreach (Stations.PropertyBinding pb in ((Stations.IHasPropertyBindings)obj).Bindings)
					{
						XmlElement bind = doc.CreateElement("PropertyBinding");
						// References are dotted paths from obj, the same form ParsePropertyRef and
						// ParseSignalRef resolve on load.
						bind.SetAttribute("source", GetPropertyOrSignalRef(obj, pb.SourceObject, pb.SourceProperty));
						bind.SetAttribute("target", GetPropertyOrSignalRef(obj, pb.TargetObject, pb.TargetProperty));
						props.AppendChild(bind);
					}

					if (props.ChildNodes.Count > 0)
						elem.AppendChild(props);
				}

				// io signals
				Stations.IHasIOSignals ihs = obj as Stations.IHasIOSignals;
				if (ihs != null)
				{
					XmlElement signals = doc.CreateElement("Signals");
					foreach (Stations.IOSignal signal in ihs.IOSignals)
					{
						XmlElement s = doc.CreateElement("IOSignal");
						s.SetAttribute("name", signal.Name);
						s.SetAttribute("signalType", signal.SignalType.ToString());
						s.SetAttribute("value", Convert.ToString(signal.Value, CultureInfo.InvariantCulture));
						if (!signal.UIVisible)
							s.SetAttribute("uiVisible", "false");
						if (signal.ReadOnly)
							s.SetAttribute("readOnly", "true");
						if (signal.AutoReset)
							s.SetAttribute("autoReset", "true");
						// Limits are written only when they differ, so equal min and max values
						// leave no limit attributes.
						if (signal.MinValue != signal.MaxValue)
						{
							s.SetAttribute("minValue", Convert.ToString(signal.MinValue, CultureInfo.InvariantCulture));
							s.SetAttribute("maxValue", Convert.ToString(signal.MaxValue, CultureInfo.InvariantCulture));
						}
						signals.AppendChild(s);
					}
					if (signals.ChildNodes.Count > 0)
						elem.AppendChild(signals);
				}

				// io connections
				Stations.IHasIOConnections ihic = obj as Stations.IHasIOConnections;
				if (ihic != null)
				{
					XmlElement signals = doc.CreateElement("Connections");
					foreach (Stations.IOConnection conn in ihic.Connections)
					{
						XmlElement s = doc.CreateElement("IOConnection");
						s.SetAttribute("source", GetPropertyOrSignalRef(obj, conn.SourceObject, conn.SourceSignal));
						s.SetAttribute("target", GetPropertyOrSignalRef(obj, conn.TargetObject, conn.TargetSignal));
						signals.AppendChild(s);
					}
					if (signals.ChildNodes.Count > 0)
						elem.AppendChild(signals);
				}

				// smartcomponent assets
				if (sc != null)
				{
					if (!asStationLogic)
					{
						XmlElement assets = doc.CreateElement("Assets");
						foreach (Stations.Asset asset in sc.Assets)
						{
							XmlElement a = doc.CreateElement("Asset");
							a.SetAttribute("name", asset.Name);
							// Asset files are named "<component>.<original file name or asset
							// name>" and written to refDir, with the source attribute pointing at
							// them.
							string fileName = sc.Name + "." + (String.IsNullOrEmpty(asset.OriginalSource) ? asset.Name : Path.GetFileName(asset.OriginalSource));
							string fullPath = Path.Combine(refDir, fileName);
							a.SetAttribute("source", GetSourceString(fullPath, rootDir));
							a.SetAttribute("allowSave", asset.AllowSave.ToString().ToLower());
							File.WriteAllBytes(fullPath, asset.GetData());
							assets.AppendChild(a);
						}

						if (assets.ChildNodes.Count > 0)
							elem.AppendChild(assets);
					}
				}

			}

			if (obj is Stations.IHasGraphicComponents)
			{
				XmlElement subcomps = doc.CreateElement("GraphicComponents");
				foreach (Stations.GraphicComponent subgc in ((Stations.IHasGraphicComponents)obj).GraphicComponents)
				{
					// In station logic only smart-component children are kept.
					if (asStationLogic && !(subgc is Stations.SmartComponent))
						continue;

					string componentFileName = string.Empty;
					if (subgc.Library != null)
						componentFileName = subgc.Library.FileInfo.FullName;
					else if (subgc is Stations.Mechanism)
					{
						// generate a component library for the mechanism
						Stations.GraphicComponentLibrary customLib = new Stations.GraphicComponentLibrary();
						customLib.RootComponent = subgc.Copy() as Stations.GraphicComponent;
						string compName = subgc.Name;

						// Invalid path characters become '_', and a numeric suffix is added until
						// the name is free. Example: "Robot.rslib" exists, so "Robot_1.rslib" is
						// tried next.
						foreach (char c in Path.GetInvalidPathChars())
							compName = compName.Replace(c, '_');

						componentFileName = Path.Combine(refDir, compName + ".rslib");
						for (int i = 1; File.Exists(componentFileName); i++)
							componentFileName = Path.Combine(refDir, compName + "_" + i.ToString() + ".rslib");

						customLib.SaveAs(componentFileName);
						customLib.Close();
					}

					XmlElement sc = null;

					if (!String.IsNullOrEmpty(componentFileName))
					{
						sc = doc.CreateElement("EmbeddedLibrary");
						sc.SetAttribute("source", GetSourceString(componentFileName, rootDir));

						sc.SetAttribute("name", subgc.Name);
						if (!subgc.UIVisible)
							sc.SetAttribute("uiVisible", "false");
						if (!subgc.Visible)
							sc.SetAttribute("gfxVisible", "false");

						Matrix4 mat = subgc.Transform.Matrix;
						if (!mat.AlmostEquals(Matrix4.Identity))
							WriteMatrix(sc, mat);

						// property values
						if (subgc is Stations.SmartComponent)
						{
							// Only properties with a non-null value are written as PropertyValue
							// overrides, while every signal gets a SignalValue.
							foreach (Stations.DynamicProperty prop in (subgc as Stations.SmartComponent).Properties)
							{
								if (prop.Value != null)
								{
									XmlElement pv = doc.CreateElement("PropertyValue");
									pv.SetAttribute("name", prop.Name);
									if (prop.Value is ProjectObject)
										pv.SetAttribute("value", GetRelativePath(subgc, prop.Value as ProjectObject));
									else
										pv.SetAttribute("value", Convert.ToString(prop.Value, CultureInfo.InvariantCulture));

									sc.AppendChild(pv);
								}
							}

							foreach (Stations.IOSignal signal in (subgc as Stations.SmartComponent).IOSignals)
							{
								XmlElement pv = doc.CreateElement("SignalValue");
								pv.SetAttribute("name", signal.Name);
								pv.SetAttribute("value", Convert.ToString(signal.Value, CultureInfo.InvariantCulture));
								sc.AppendChild(pv);
							}
						}
					}
					else if (asStationLogic && !String.IsNullOrEmpty((subgc as Stations.SmartComponent).CodeBehindLocation))
					{
						// In station logic every child reaching this branch is a SmartComponent,
						// so the cast holds. Unconnected components with code-behind are left out
						// with a warning.
						Logger.AddMessage(new LogMessage(string.Format("Export station logic: Disonnected component with code-behind '{0}' not included", subgc), LogMessageSeverity.Warning));
						continue;
					}
					else
					{
						sc = CreateXml(subgc, doc, rootDir, refDir, asStationLogic);
					}

					if (sc != null)
						subcomps.AppendChild(sc);
				}
				if (subcomps.ChildNodes.Count > 0)
					elem.AppendChild(subcomps);
			}
			return elem;
		}

		/// <summary>
		/// Builds the dotted path from sc down to obj by prefixing parent names. Example: obj
		/// Sensor under Gripper under sc with item "DI1" gives "Gripper.Sensor.DI1". A null obj or
		/// sc itself gives item alone, and an obj that is not below sc throws.
		/// </summary>
		private static string GetPropertyOrSignalRef(ProjectObject sc, ProjectObject obj, string item)
		{
			if (obj == sc || obj == null)
				return item;

			string objName = string.Empty;

			while (obj != sc)
			{
				if (!String.IsNullOrEmpty(objName))
					objName = "." + objName;

				objName = obj.Name + objName;
				obj = obj.Parent;

				if (obj == null)
					throw new Exception("Invalid connection/binding");
			}

			return objName + "." + item;
		}

		/// <summary>
		/// The prefix test ignores case. A path under rootDir loses rootDir and one separator
		/// ("C:\Out\lib\a.sat" with "C:\Out" gives "lib\a.sat"). Otherwise a matching substitution
		/// directory is replaced by its token, and any other path stays absolute.
		/// </summary>
		private static string GetSourceString(string fullPath, string rootDir)
		{
			string lcFullPath = fullPath.ToLowerInvariant();

			if (!string.IsNullOrEmpty(rootDir) && lcFullPath.StartsWith(rootDir.ToLowerInvariant()))
			{
				return fullPath.Substring(rootDir.Length + 1);
			}

			foreach (string subst in _pathSubstitutions.Keys)
			{
				string path = _pathSubstitutions[subst];

				if (lcFullPath.StartsWith(path.ToLowerInvariant()))
				{
					return subst + fullPath.Substring(path.Length);
				}
			}

			return fullPath;
		}

		/// <summary>
		/// Produces "this" for the same object, an empty string when there is no common ancestor,
		/// and otherwise '/'-joined steps: ".." for each ancestor of from before the common one,
		/// then names down to to. GetObjectFromPath reads this format back.
		/// </summary>
		private static string GetRelativePath(ProjectObject from, ProjectObject to)
		{
			if (from == to)
				return "this";

			var fromAllParents = from.GetAllParents(true);
			var toAllParents = to.GetAllParents(true);
			ProjectObject commonParent = fromAllParents.Intersect(toAllParents).FirstOrDefault();
			if (commonParent == null)
				return string.Empty;

			List<string> parts = new List<string>();

			foreach (var parent in fromAllParents.TakeWhile(o => o != commonParent))
				parts.Add("..");

			foreach (var obj in toAllParents.TakeWhile(o => o != commonParent).Reverse())
				parts.Add(obj.Name);

			return String.Join("/", parts);
		}

		/// <summary>
		/// "this" returns from. Each ".." moves to Parent; any other segment moves to the child
		/// with that name, but only when the current object implements IHasGraphicComponents, and
		/// is otherwise ignored. Any missing step returns null.
		/// </summary>
		private static ProjectObject GetObjectFromPath(ProjectObject from, string path)
		{
			if (path == "this")
				return from;

			ProjectObject temp = from;
			string[] parts = path.Split("/".ToCharArray());
			foreach (var part in parts)
			{
				if (part == "..")
					temp = temp.Parent;
				else if (temp is Stations.IHasGraphicComponents)
				{
					temp = temp.Children.FirstOrDefault(o => o.Name == part);
				}

				if (temp == null)
					return null;
			}
			return temp;
		}
	}
}
