/*
 * Checks that the XML compiler imports groups, parts with primitive bodies, smart components,
 * mechanisms (from XML and from a text format) and embedded libraries. It also checks that
 * exported components and station logic import back with the same children, links and values.
 * Shared constants hold a Counter library and a pair of components A and B linked by a binding, an
 * expression binding and a connection. Helpers find children by name, format vectors rounded for
 * stable comparison, and create fresh temporary folders with given files. Lengths and angles
 * written in millimetres and degrees are checked in metres and radians.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.API.Internal;
using Xunit;

namespace RobotStudio.Services.Modeling.Tests
{
    public class XmlCompilerTests
    {
        /// <summary>
        /// XML namespace that every root element in these tests declares.
        /// </summary>
        const string Ns = " xmlns=\"urn:abb-robotics-robotstudio-graphiccomponent\"";
        /// <summary>
        /// Counter library that uses the built-in Counter code-behind. Tests write it into .rslib
        /// files referenced by EmbeddedLibrary.
        /// </summary>
        const string CounterLib = "<SmartComponent name=\"Counter\" codeBehind=\"RobotStudio.Services.Modeling.BuiltIn.Counter, RobotStudio.Services.Modeling\"" + Ns + ">" +
            "<Properties><DynamicProperty name=\"Count\" valueType=\"System.Int32\"/></Properties><Signals><IOSignal name=\"Increase\" signalType=\"DigitalInput\"/>" +
            "<IOSignal name=\"Decrease\" signalType=\"DigitalInput\"/><IOSignal name=\"Reset\" signalType=\"DigitalInput\"/></Signals></SmartComponent>";
        /// <summary>
        /// Two children: A starts with Value 3 and has an Out signal, and B has Value, Copy and an
        /// In signal.
        /// </summary>
        const string AB = "<SmartComponent name=\"A\"><Properties><DynamicProperty name=\"Value\" valueType=\"System.Double\" value=\"3\"/></Properties>" +
            "<Signals><IOSignal name=\"Out\" signalType=\"DigitalOutput\"/></Signals></SmartComponent><SmartComponent name=\"B\"><Properties>" +
            "<DynamicProperty name=\"Value\" valueType=\"System.Double\"/><DynamicProperty name=\"Copy\" valueType=\"System.Double\"/></Properties>" +
            "<Signals><IOSignal name=\"In\" signalType=\"DigitalInput\"/></Signals></SmartComponent>";
        /// <summary>
        /// Links for AB: A.Value is copied to B.Copy, A.Value*2+1 goes into B.Value, and A.Out is
        /// connected to B.In. With A.Value 3, B.Value is 7; with 5, it is 11.
        /// </summary>
        const string ABLinks = "<Bindings><PropertyBinding source=\"A.Value\" target=\"B.Copy\"/><ExpressionBinding sources=\"A.Value\" expression=\"A.Value*2+1\" target=\"B.Value\"/>" +
            "</Bindings><Connections><IOConnection source=\"A.Out\" target=\"B.In\"/></Connections>";

        static IApiXmlCompiler Xml => ApiServices.ModelingService.XmlCompiler;

        /// <summary>
        /// Rounds to six places and adds 0.0 so that a negative zero prints as "0". The invariant
        /// culture keeps "." as the decimal separator, giving for example "0.01,0,0".
        /// </summary>
        static string R(IEnumerable<double> ds) => string.Join(",", ds.Select(d => (Math.Round(d, 6) + 0.0).ToString(CultureInfo.InvariantCulture)));

        static string V(Vector3 v) => R(new[] { v.x, v.y, v.z });

        /// <summary>
        /// Takes the first child with that name and throws if there is none or if it is not a
        /// SmartComponent.
        /// </summary>
        static SmartComponent Child(IHasGraphicComponents parent, string name) => (SmartComponent)parent.GraphicComponents.First(c => c.Name == name);

        static object Val(IHasGraphicComponents parent, string name, string prop) => Child(parent, name).Properties[prop].Value;

        /// <summary>
        /// Lists bindings first, then connections, each as "Source.Member&gt;Target.Member" joined
        /// by ";", so links can be compared before and after export.
        /// </summary>
        static string Links(SmartComponent sc) => string.Join(";", sc.Bindings.Select(b => b.SourceObject.Name + "." + b.SourceProperty + ">" + b.TargetObject.Name + "." + b.TargetProperty)
            .Concat(sc.Connections.Select(c => c.SourceObject.Name + "." + c.SourceSignal + ">" + c.TargetObject.Name + "." + c.TargetSignal)));

        /// <summary>
        /// Recreates an empty temp folder, then writes the files, which are given as name/content
        /// pairs. An odd count would index past the end of the array.
        /// </summary>
        static string Dir(string name, params string[] files)
        {
            string dir = Path.Combine(Path.GetTempPath(), "XmlCompilerTests", name);
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            for (int i = 0; i < files.Length; i += 2)
                File.WriteAllText(Path.Combine(dir, files[i]), files[i + 1]);
            return dir;
        }

        [Fact]
        public void ImportsPartsGroupAndCopies()
        {
            // The group uses millimetres and degrees and is moved 100 mm along x and turned 90
            // degrees about z. P repeats three times with a 10 mm offset.
            var g = Host.Import<GraphicComponentGroup>("<GraphicComponentGroup name=\"G\" lengthUnit=\"mm\" angleUnit=\"deg\" t=\"100,0,0\" euler=\"0,0,90\"" + Ns + ">" +
                "<Attributes><Attribute key=\"k\" value=\"2*3\"/></Attributes><Frames><Frame name=\"F\" type=\"Generic\" t=\"0,10,0\"/></Frames><GraphicComponents>" +
                "<Part name=\"P\" repeat=\"3\" offset=\"10,0,0\"><Bodies><SolidBox size=\"10,20,30\" color=\"255,0,0\"/><SolidSphere radius=\"5\" t=\"1,2,3\"/>" +
                "<SolidCylinder radius=\"1\" height=\"2\"/><SolidCone radius=\"1\" height=\"2\"/><SolidPyramid radius=\"1\" height=\"2\" numSides=\"5\"/></Bodies></Part>" +
                "<Part source=\"box.sat\" quat=\"0,0,0,1\"/><Part name=\"X\" lengthUnit=\"m\" t=\"1,0,0\" x=\"0,1,0\" y=\"-1,0,0\"/></GraphicComponents></GraphicComponentGroup>");

            var parts = g.GraphicComponents.Cast<Part>().ToList();
            Assert.Equal(new[] { "P", "P", "P", "box", "X" }, parts.Select(p => p.Name));
            // Offsets accumulate and are converted to metres: 0, 10 and 20 mm become 0, 0.01 and
            // 0.02.
            Assert.Equal(new[] { "0,0,0", "0.01,0,0", "0.02,0,0" }, parts.Take(3).Select(p => V(p.Transform.Matrix.Translation)));
            // The third copy's local (0.02,0,0), turned 90 degrees about z, gives (0,0.02,0).
            // Adding the group's 0.1 m gives (0.1,0.02,0).
            Assert.Equal("0.1,0.02,0", V(parts[2].Transform.GlobalMatrix.Translation));
            Assert.Equal(new[] { "Box", "Sphere", "Cylinder", "Cone", "Pyramid" }, parts[2].Bodies.Select(b => b.Shape));
            // Body sizes and body offsets are also converted from millimetres.
            Assert.Equal("0.01,0.02,0.03", V(parts[2].Bodies[0].Size));
            Assert.Equal(Color.Red.ToArgb(), parts[2].Bodies[0].Color.ToArgb());
            Assert.Equal("0.001,0.002,0.003", V(parts[0].Bodies[1].Transform.Matrix.Translation));
            Assert.Equal(5, parts[0].Bodies[4].NumSides);
            // Attribute values are evaluated as expressions, so "2*3" becomes "6".
            Assert.Equal("6", g.Attributes["k"]);
            Assert.Equal("0,0.01,0", V(g.Frames.Single().Transform.Matrix.Translation));
            // The part loaded from box.sat takes its name from the file, and its quaternion is
            // expected to map the x axis onto -x.
            Assert.Equal("-1,0,0", V(parts[3].Transform.Matrix.MultiplyVector(new Vector3(1, 0, 0))));
            // X's own lengthUnit of m overrides the group's, so t=1 stays 1 metre. Its x and y
            // axes give a rotation that sends x to (0,1,0).
            Assert.Equal("1,0,0", V(parts[4].Transform.Matrix.Translation));
            Assert.Equal("0,1,0", V(parts[4].Transform.Matrix.MultiplyVector(new Vector3(1, 0, 0))));
        }

        [Fact]
        public void BindingExpressionBindingAndConnectionCarryValuesBetweenChildren()
        {
            // Bindings and the connection are applied at import, so B already holds the values
            // derived from A's initial 3.
            var sc = Host.Import<SmartComponent>("<SmartComponent name=\"Top\"" + Ns + "><GraphicComponents>" + AB + "</GraphicComponents>" + ABLinks + "</SmartComponent>");
            Assert.Equal(3.0, Val(sc, "B", "Copy"));
            Assert.Equal(7.0, Val(sc, "B", "Value"));
            // The expression binding is expected to add a hidden child named Expression.
            Assert.False(Child(sc, "Expression").UIVisible);

            // Changes to A propagate after import: 5 goes to Copy, 5*2+1 = 11 goes to Value, and
            // Out reaches B.In.
            Child(sc, "A").Properties["Value"].Value = 5.0;
            Child(sc, "A").IOSignals["Out"].Value = 1;
            Assert.Equal(5.0, Val(sc, "B", "Copy"));
            Assert.Equal(11.0, Val(sc, "B", "Value"));
            Assert.Equal(1, Child(sc, "B").IOSignals["In"].Value);
        }

        [Fact]
        public void ImportsSmartComponentDefinition()
        {
            // Folder holding an asset, an icon file and a localized resource, res.en.xml.
            string dir = Dir("definition", "data.txt", "hello", "icon.png", "png", "res.en.xml",
                "<LibraryResource xmlns=\"urn:abb-robotics-robotstudio-libraryresource\"><SmartComponent name=\"S\"/></LibraryResource>");
            // Property values use special forms: "[1 2 3]" for a vector, a color name, "this" for
            // the component itself, a child name such as "K", and ".." for the parent as seen from
            // K. dir resolves relative files, and "res" picks up res.en.xml.
            var sc = (SmartComponent)Xml.Import("<SmartComponent name=\"S\" icon=\"icon.png\"" + Ns + "><Properties>" +
                "<DynamicProperty name=\"V\" valueType=\"ABB.Robotics.Math.Vector3\" value=\"[1 2 3]\"/><DynamicProperty name=\"C\" valueType=\"System.Drawing.Color\" value=\"Red\"/>" +
                "<DynamicProperty name=\"Me\" valueType=\"ABB.Robotics.RobotStudio.Stations.GraphicComponent\" value=\"this\" readOnly=\"true\" uiVisible=\"false\"/>" +
                "<DynamicProperty name=\"Kid\" valueType=\"ABB.Robotics.RobotStudio.Stations.IHasTransform\" value=\"K\"><Attribute key=\"Quantity\" value=\"Length\"/></DynamicProperty></Properties>" +
                "<Signals><IOSignal name=\"A\" signalType=\"DigitalInput\" autoReset=\"true\"/><IOSignal name=\"N\" signalType=\"AnalogInput\" minValue=\"0\" maxValue=\"10\" value=\"2.5\"/>" +
                "<IOSignal name=\"O\" signalType=\"DigitalOutput\"/><IOSignal name=\"W\" signalType=\"DigitalInput\" readOnly=\"true\"/></Signals><Assets><Asset source=\"data.txt\" allowSave=\"true\"/></Assets>" +
                "<GraphicComponents><SmartComponent name=\"K\"><Properties><DynamicProperty name=\"Up\" valueType=\"ABB.Robotics.RobotStudio.ProjectObject\" value=\"..\"/></Properties></SmartComponent></GraphicComponents></SmartComponent>",
                Host.NewStation(), dir, "", "res", null);

            Assert.Equal("1,2,3", V((Vector3)sc.Properties["V"].Value));
            Assert.Equal(Color.Red, sc.Properties["C"].Value);
            Assert.Same(sc, sc.Properties["Me"].Value);
            // The readOnly and uiVisible attributes map to the property's flags.
            Assert.True(sc.Properties["Me"].ReadOnly && !sc.Properties["Me"].UIVisible);
            Assert.Same(Child(sc, "K"), sc.Properties["Kid"].Value);
            Assert.Equal("Length", sc.Properties["Kid"].Attributes["Quantity"]);
            Assert.Same(sc, Val(sc, "K", "Up"));
            Assert.True(sc.IOSignals["A"].AutoReset && !sc.IOSignals["A"].ReadOnly);
            Assert.Equal(new object[] { 2.5, 0.0, 10.0 }, new object[] { sc.IOSignals["N"].Value, sc.IOSignals["N"].MinValue, sc.IOSignals["N"].MaxValue });
            // An output signal is read-only even without the attribute, while W is read-only
            // because of its attribute.
            Assert.True(sc.IOSignals["O"].ReadOnly && sc.IOSignals["W"].ReadOnly);
            // Assets in order: data.txt with allowSave, the icon renamed Icon, and the resource
            // stored as Resources.en.xml holding only its SmartComponent element.
            Assert.Equal(new[] { "data.txt:hello:True", "Icon:png:False", "Resources.en.xml:<SmartComponent name=\"S\"  />:False" },
                sc.Assets.Select(a => a.Name + ":" + Encoding.UTF8.GetString(a.GetData()) + ":" + a.AllowSave));
        }

        [Fact]
        public void ImportsMechanismFromTextToXml()
        {
            // In the text format, angles are in degrees and lengths in millimetres, as the
            // expected values show. Limits -180 and 90 become -π and π/2, HOMEPOS 30 becomes π/6,
            // and the link offset 500 becomes 0.5 m.
            string dir = Dir("text", "m.txt", "NAME IRB_01 ROBOT\nLINK L0 1 \\base.sat\nLINK L1 1 \\arm.sat\nLINKTRANSFORM L1 0 1 0 0 0 1 0 0 0 1 0 0 500\n" +
                "JOINT J1 L0 L1 1 1 0 0 0 0 0 100\nLIM J1 1 0 -180 90\nTCP L1 1 0 0 0 1 0 0 0 1 0 0 100 tool0\nHOMEPOS 30\n");
            // TextToXml turns the text file into an XML document, whose markup is then imported
            // like any other.
            var m = Host.Import<Mechanism>(Xml.TextToXml(Path.Combine(dir, "m.txt")).OuterXml, null, dir);

            Assert.Equal("IRB_01", m.Name);
            Assert.Equal(new[] { "J1" }, m.GetActiveJoints());
            m.GetStaticJointLimits(out var lower, out var upper);
            Assert.Equal(-Math.PI, lower[0], 9);
            Assert.Equal(Math.PI / 2, upper[0], 9);
            Assert.Equal(Math.PI / 6, m.GetJointValues()[0], 9);
            Assert.Equal(new[] { "L0", "L1" }, m.Descendants(false).OfType<Part>().Select(p => p.Name));
            Assert.Equal("0,0,0.5", V(m.Descendants(false).OfType<Part>().Last().Transform.Matrix.Translation));
            Assert.Equal("tool0", m.GetFlanges().Single().Name);
        }

        [Fact]
        public void ImportsMechanismWithFourBarJointAndHomePosition()
        {
            var m = Host.Import<Mechanism>("<Mechanism name=\"M\" type=\"Tool\" angleUnit=\"deg\" lengthUnit=\"mm\"" + Ns + "><Links baseLink=\"L0\">" +
                "<Part name=\"L0\"/><Part name=\"L1\"/><Part name=\"L2\"/><Part name=\"L3\"/><Part name=\"L4\"/></Links><Joints>" +
                "<Joint name=\"J1\" parent=\"L0\" child=\"L1\" type=\"Revolute\" point1=\"0,0,0\" point2=\"0,0,100\"/><Joint name=\"J2\" parent=\"L1\" child=\"L2\" type=\"Prismatic\" point1=\"0,0,0\" point2=\"100,0,0\"/>" +
                "<FourBarJoint name=\"J3\" parent=\"L0\" child=\"L3\" axis=\"0,1,0\"><Crank link=\"L4\" point1=\"0,0,0\" point2=\"100,0,0\"/><Lever link=\"L2\" point1=\"0,0,300\" point2=\"100,0,300\"/></FourBarJoint></Joints>" +
                "<Limits><Limit joint=\"J1\" min=\"-90\" max=\"90\" points=\"1,2,3,4\"/><Limit joint=\"J2\" min=\"0\" max=\"500\"/><Limit joint=\"J3\" min=\"-10\" max=\"10\"><Polynomial min=\"1\" max=\"2\"/></Limit></Limits>" +
                "<Dependencies><ConstantDependency joint=\"J2\" leadJoint=\"J1\" factor=\"2\"/></Dependencies><Flanges><Flange name=\"F\" link=\"L2\" t=\"0,0,10\"/></Flanges>" +
                "<ToolDatas><ToolData name=\"tool\" link=\"L2\" t=\"0,0,20\"/></ToolDatas><LoadData mass=\"3\" centerOfGravity=\"0,0,10\"/><Frames><Frame name=\"Fr\" type=\"Generic\"/></Frames>" +
                "<BaseFrame t=\"0,0,5\"/><KinematicBaseFrame t=\"0,0,6\"/><CalibrationPosition><CalibrationFrame/></CalibrationPosition><HomePosition value=\"45,100,5\"/>" +
                "<JointMask value=\"1 1 0\"/><CustomKinematics progID=\"x.y\" initValues=\"1,2\"/></Mechanism>");

            Assert.Equal(new[] { "J1", "J2", "J3" }, m.GetActiveJoints());
            // The home position 45,100,5 is converted by joint type: revolute degrees give π/4,
            // prismatic millimetres give 0.1 m, and the four-bar angle of 5 gives π/36.
            Assert.Equal(R(new[] { Math.PI / 4, 0.1, Math.PI / 36 }), R(m.GetJointValues()));
            m.GetStaticJointLimits(out var lower, out var upper);
            Assert.Equal(R(new[] { -Math.PI / 2, 0, -Math.PI / 18 }), R(lower));
            // Limit points are kept in the definition's attributes under "LimitPoints.J1",
            // converted to radians and joined by spaces.
            Assert.Equal(string.Join(" ", new[] { 1, 2, 3, 4 }.Select(d => System.Xml.XmlConvert.ToString(d * (Math.PI / 180)))), MechanismHelper.GetDefinition(m).Attributes["LimitPoints.J1"]);
            Assert.Equal("F/tool/Fr", m.GetFlanges().Single().Name + "/" + m.GetToolDataInfo().Single().Name + "/" + m.Frames.Single().Name);
        }

        [Fact]
        public void ImportsEmbeddedLibraryWithPropertyAndSignalValues()
        {
            string dir = Dir("library", "counter.rslib", CounterLib);
            // Property values are applied before signal values: Count is set to 4, then Increase
            // raises it to 5. The unknown property Nope is logged as a warning and skipped.
            var sc = Host.Import<SmartComponent>("<SmartComponent name=\"Top\"" + Ns + "><GraphicComponents><EmbeddedLibrary name=\"C1\" source=\"counter.rslib\" t=\"1,0,0\">" +
                "<PropertyValue name=\"Count\" value=\"4\"/><SignalValue name=\"Increase\" value=\"1\"/><PropertyValue name=\"Nope\" value=\"1\"/></EmbeddedLibrary></GraphicComponents></SmartComponent>", null, dir);

            var c1 = Child(sc, "C1");
            // The library keeps the full path of its source file.
            Assert.Equal(Path.Combine(dir, "counter.rslib"), c1.Library.FileInfo.FullName);
            Assert.Equal("1,0,0", V(c1.Transform.Matrix.Translation));
            Assert.Equal(5, c1.Properties["Count"].Value);
            // Decrease lowers Count back to 4, which shows the Counter code-behind is running.
            c1.IOSignals["Decrease"].Pulse();
            Assert.Equal(4, c1.Properties["Count"].Value);
            Assert.Contains(Logger.Messages, m => m.Text == "Property 'Nope' not found in 'C1'" && m.Severity == LogMessageSeverity.Warning);
        }

        [Fact]
        public void ExportedComponentImportsBackTheSame()
        {
            string dir = Dir("export", "counter.rslib", CounterLib, "data.txt", "hello"), outDir = Path.Combine(dir, "out");
            Directory.CreateDirectory(outDir);
            // Top holds an asset, A and B with their links, a box part, an embedded Counter
            // library and a one-joint mechanism.
            var sc = Host.Import<SmartComponent>("<SmartComponent name=\"Top\" t=\"0.1,0,0\"" + Ns + "><Assets><Asset source=\"data.txt\"/></Assets><GraphicComponents>" + AB +
                "<Part name=\"P\"><Bodies><SolidBox size=\"1,1,1\"/></Bodies></Part><EmbeddedLibrary name=\"C1\" source=\"counter.rslib\"><PropertyValue name=\"Count\" value=\"4\"/></EmbeddedLibrary>" +
                "<Mechanism name=\"M\" type=\"Device\"><Links><Part name=\"L0\"/><Part name=\"L1\"/></Links><Joints><Joint name=\"J1\" parent=\"L0\" child=\"L1\" type=\"Prismatic\" point1=\"0,0,0\" point2=\"1,0,0\"/></Joints></Mechanism>" +
                "</GraphicComponents>" + ABLinks + "</SmartComponent>", null, dir);
            // Changed before export, so the reimport must carry the current value and not the
            // initial 3.
            Child(sc, "A").Properties["Value"].Value = 5.0;

            // Export writes files next to top.xml: the mechanism as a library, the part geometry
            // as .sat, and the asset prefixed with its owner's name.
            Xml.Export(sc, Path.Combine(outDir, "top.xml"), outDir);
            Assert.Equal(new[] { "M.rslib", "P.sat", "Top.data.txt", "top.xml" }, Directory.GetFiles(outDir).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
            string xml = File.ReadAllText(Path.Combine(outDir, "top.xml"));
            // The exported mechanism is referenced as an embedded library, while C1 keeps its
            // original absolute source path.
            Assert.Contains("<EmbeddedLibrary source=\"M.rslib\" name=\"M\" />", xml);
            Assert.Contains("<EmbeddedLibrary source=\"" + Path.Combine(dir, "counter.rslib") + "\" name=\"C1\">", xml);

            var back = Host.Import<SmartComponent>(xml, null, outDir);
            Assert.Equal(sc.GraphicComponents.Select(c => c.Name), back.GraphicComponents.Select(c => c.Name));
            Assert.Equal(Links(sc), Links(back));
            // The values survive the round trip: A.Value 5, Copy 5, Value 11 and Count 4.
            Assert.Equal(new object[] { 5.0, 5.0, 11.0, 4 }, new[] { Val(back, "A", "Value"), Val(back, "B", "Copy"), Val(back, "B", "Value"), Val(back, "C1", "Count") });
            Assert.Equal("hello", Encoding.UTF8.GetString(back.Assets.Single().GetData()));
            Assert.Equal(new[] { "J1" }, ((Mechanism)back.GraphicComponents.First(c => c.Name == "M")).GetActiveJoints());
            // The expression binding works again after reimport: 1*2+1 = 3.
            Child(back, "A").Properties["Value"].Value = 1.0;
            Assert.Equal(3.0, Val(back, "B", "Value"));
        }

        [Fact]
        public void ExportedStationLogicImportsBackTheSame()
        {
            string dir = Dir("station", "counter.rslib", CounterLib);
            var station = Host.NewStation();
            // The station-level property Goal (2) is bound by dotted path to Top.C1.Count, and
            // Top.A.Out is connected to Top.C1.Increase.
            Xml.Import("<Station" + Ns + "><Attributes><Attribute key=\"k\" value=\"1\"/></Attributes><Properties><DynamicProperty name=\"Goal\" valueType=\"System.Int32\" value=\"2\"/></Properties><GraphicComponents>" +
                "<SmartComponent name=\"Top\"><GraphicComponents>" + AB + "<EmbeddedLibrary name=\"C1\" source=\"counter.rslib\"/></GraphicComponents>" + ABLinks + "</SmartComponent>" +
                "<SmartComponent name=\"Loose\" codeBehind=\"RobotStudio.Services.Modeling.BuiltIn.Counter, RobotStudio.Services.Modeling\"/><Part name=\"P\"/></GraphicComponents>" +
                "<Bindings><PropertyBinding source=\"Goal\" target=\"Top.C1.Count\"/></Bindings><Connections><IOConnection source=\"Top.A.Out\" target=\"Top.C1.Increase\"/></Connections></Station>", station, dir, "", "", null);
            // Count is 2 right after import, which shows the Goal binding was applied.
            Assert.Equal(2, Val(Child(station, "Top"), "C1", "Count"));

            // Exporting station logic leaves out Loose, whose code-behind is not included, and
            // logs a warning.
            Xml.Export(station, Path.Combine(dir, "logic.xml"), dir);
            Assert.Contains(Logger.Messages, m => m.Text.Contains("code-behind 'Loose' not included") && m.Severity == LogMessageSeverity.Warning);
            var back = Host.NewStation();
            Xml.Import(File.ReadAllText(Path.Combine(dir, "logic.xml")), back, dir, "", "", null);

            // Only Top is expected after reimport; Loose and part P are not written.
            Assert.Equal(new[] { "Top" }, back.GraphicComponents.Select(c => c.Name));
            Assert.Equal(Links(Child(station, "Top")), Links(Child(back, "Top")));
            Assert.Equal("Goal>C1.Count;Out>C1.Increase", string.Join(";", back.Bindings.Select(b => b.SourceProperty + ">" + b.TargetObject.Name + "." + b.TargetProperty)
                .Concat(back.Connections.Select(c => c.SourceSignal + ">" + c.TargetObject.Name + "." + c.TargetSignal))));
            // Setting Out passes through the reimported connection and increments Count from 2 to
            // 3.
            Child(Child(back, "Top"), "A").IOSignals["Out"].Value = 1;
            Assert.Equal(3, Val(Child(back, "Top"), "C1", "Count"));
        }

        [Fact]
        public void ReferencedFileNotFoundAsksForAnotherFile()
        {
            string dir = Dir("notfound", "found.txt", "hello");
            var asked = new List<string>();
            // The callback is called for each missing file and supplies a replacement. The asset
            // then takes the new file's name, and the part is named after its replacement file.
            var sc = (SmartComponent)Xml.Import("<SmartComponent name=\"S\"" + Ns + "><Assets><Asset source=\"lost.txt\"/></Assets><GraphicComponents><Part source=\"lost.sat\"/></GraphicComponents></SmartComponent>",
                Host.NewStation(), dir, "", "", (s, e) => { asked.Add(Path.GetFileName(e.FileName)); e.FileName = Path.Combine(dir, e.FileName.EndsWith(".sat") ? "found.sat" : "found.txt"); });

            // Missing files are reported in document order.
            Assert.Equal(new[] { "lost.txt", "lost.sat" }, asked);
            Assert.Equal("found.txt:hello", sc.Assets.Single().Name + ":" + Encoding.UTF8.GetString(sc.Assets.Single().GetData()));
            Assert.Equal("found", sc.GraphicComponents.Single().Name);
        }

        [Fact]
        public void CancelledFileStopsTheImport()
        {
            // Setting Cancel makes the import throw OperationCanceledException.
            Assert.Throws<OperationCanceledException>(() => Xml.Import("<Part source=\"lost.sat\"" + Ns + "/>", Host.NewStation(), Dir("cancel"), "", "", (s, e) => e.Cancel = true));
        }

        [Fact]
        public void UnknownReferenceLogsAnErrorAndImportGoesOn()
        {
            // Logger.Messages is shared, so it is cleared to compare only the errors from this
            // import.
            Logger.Messages.Clear();
            var sc = Host.Import<SmartComponent>("<SmartComponent name=\"Top\"" + Ns + "><GraphicComponents>" + AB + "</GraphicComponents><Bindings><PropertyBinding source=\"A.Value\" target=\"Missing.X\"/>" +
                "<PropertyBinding source=\"A.Value\" target=\"B.Copy\"/></Bindings><Connections><IOConnection source=\"Nope\" target=\"B.In\"/><IOConnection source=\"A.Out\" target=\"B.In\"/></Connections></SmartComponent>");

            // Each unresolved reference logs one error, and the import still creates the valid
            // binding and connection, as the value checks below show.
            Assert.Equal(new[] { "Property 'Missing.X' not found", "Signal 'Nope' not found" },
                Logger.Messages.Where(m => m.Severity == LogMessageSeverity.Error).Select(m => m.Text));
            Child(sc, "A").Properties["Value"].Value = 8.0;
            Child(sc, "A").IOSignals["Out"].Value = 1;
            Assert.Equal(8.0, Val(sc, "B", "Copy"));
            Assert.Equal(1, Child(sc, "B").IOSignals["In"].Value);
        }
    }
}
