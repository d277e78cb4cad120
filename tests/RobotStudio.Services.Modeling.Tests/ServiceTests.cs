/*
 * Checks how the smart-component manager drives code-behinds, bindings, IO connections,
 * simulation, undo, code-behind resolution, assembly trust and the data recorder. Probe appends
 * "Name.Call" entries to a shared static list and throws for components whose names start with
 * "Bad", so tests can assert on call sequences and on the errors the manager reports. The
 * ServiceTests static constructor subscribes once to the Error and certificate-verification
 * events. The instance constructor resets the captured errors, the call list, the trust answer and
 * the prompt count before each test. Helpers build smart-component XML and import it into a
 * station.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;
using Microsoft.CSharp;
using RobotStudio.API.Internal;
using Xunit;
using Trust = RobotStudio.Services.Modeling.VerifyingCertificateEventArgs.CertTrust;

namespace RobotStudio.Services.Modeling.Tests
{
    // A code-behind (loaded from this test assembly's file, trusted through the host's Yes) that records its calls; Bad* throws.
    public class Probe : SmartComponentCodeBehind
    {
        /// <summary>
        /// Shared by every test and every component. The ServiceTests constructor clears it, so
        /// assertions see only the calls made since the current test began.
        /// </summary>
        public static readonly List<string> Calls = new List<string>();

        /// <summary>
        /// The entry is recorded before any throw, so a failing call still shows in Calls, and the
        /// exception message is the call text.
        /// </summary>
        static void Log(SmartComponent c, string call)
        {
            Calls.Add(c.Name + "." + call);
            if (c.Name.StartsWith("Bad")) throw new InvalidOperationException(call);
        }

        public override void OnInitialize(SmartComponent c) => Log(c, "Init");
        public override void OnLoad(SmartComponent c) => Log(c, "Load");
        public override void OnLibraryReplaced(SmartComponent c) => Log(c, "Replaced");
        public override void OnPropertyValueChanged(SmartComponent c, DynamicProperty p, object old)
        {
            Log(c, p.Name + "=" + p.Value);
            // Chains values through bindings. Setting In to 1 writes Out = 2, a binding from Out
            // carries 2 to another Probe's In, and that Probe then writes 3 to its own Out. The
            // cast assumes an Int32 value.
            if (p.Name == "In") c.Properties["Out"].Value = (int)p.Value + 1;
        }
        public override void OnIOSignalValueChanged(SmartComponent c, IOSignal s)
        {
            Log(c, s.Name + "=" + s.Value);
            // Inverts the digital input into Out, so In 1 gives Out 0 and In 0 gives Out 1. This
            // is why a pulse on A.In leaves the connected B.In at 1 in the signal test.
            if (s.Name == "In") c.IOSignals["Out"].Value = 1 - (int)s.Value;
        }
        public override void OnSimulationStart(SmartComponent c) => Log(c, "Start");
        public override void OnSimulationStep(SmartComponent c, double t, double prev)
        {
            // Concatenating the double gives entries such as "Step4" for a time of 4, which the
            // simulation test matches.
            Log(c, "Step" + t);
            // Optional hooks: a "T" property receives the step time, and a "Go" signal is pulsed
            // on every step. The data recorder and simulation tests declare these names to get
            // values recorded and to drive a built-in Source.
            if (c.Properties.Contains("T")) c.Properties["T"].Value = t;
            if (c.IOSignals.Contains("Go")) c.IOSignals["Go"].Pulse();
        }
        public override void OnSimulationStop(SmartComponent c) => Log(c, "Stop");
        /// <summary>
        /// Asks for a step of 4 each time. With a run length of 10, the simulation test expects
        /// steps at 4, 8 and then 10, so the last step is shortened to end the run.
        /// </summary>
        public override double QuerySimulationStep(SmartComponent c, double prev) { Log(c, "QStep"); return 4; }
        public override SimulationActorState QuerySimulationState(SmartComponent c) { Log(c, "State"); return SimulationActorState.Executing; }
        public override IEnumerable<ProjectObject> QueryCollection(SmartComponent c) { Log(c, "Coll"); return new ProjectObject[0]; }
        /// <summary>
        /// Negative values are rejected as TooSmall, so TrySetValue(-1) fails. The cast assumes an
        /// Int32 value.
        /// </summary>
        public override ValueValidationInfo QueryPropertyValueValid(SmartComponent c, DynamicProperty p, object v)
        { Log(c, "Valid"); return new ValueValidationInfo((int)v < 0 ? ValueValidationResult.TooSmall : ValueValidationResult.Ok); }
        /// <summary>
        /// Echoes the queried attribute name with "!" appended, so "Max" returns "Max!".
        /// </summary>
        public override string QueryPropertyAttributeValue(SmartComponent c, DynamicProperty p, string a) { Log(c, "Attr"); return a + "!"; }
    }

    public class ServiceTests
    {
        /// <summary>
        /// Default codeBehind location for X and Import, written in "type, assembly file" form,
        /// that resolves to Probe in this test assembly.
        /// </summary>
        const string ProbeCb = "RobotStudio.Services.Modeling.Tests.Probe, RobotStudio.Services.Modeling.Tests.dll";
        /// <summary>
        /// Filled by the manager's Error event. Tests compare the error codes in the order they
        /// were reported.
        /// </summary>
        static readonly List<ErrorEventArgs> Errors = new List<ErrorEventArgs>();
        /// <summary>
        /// Trust given to every certificate prompt. The constructor resets it to Yes, and the
        /// assembly test switches it between No, Yes and Always.
        /// </summary>
        static Trust Answer;
        static int Asked;

        /// <summary>
        /// Handlers are attached once per AppDomain here, not once per test instance, so they do
        /// not stack up across tests.
        /// </summary>
        static ServiceTests()
        {
            SmartComponentManager.Error += (s, e) => Errors.Add(e);
            CodeBehindManager.VerifyingCertificate += (s, e) => { Asked++; e.Trust = Answer; };
        }

        /// <summary>
        /// xUnit creates a new instance for each test, so this resets all shared static state
        /// before every test.
        /// </summary>
        public ServiceTests() { Errors.Clear(); Probe.Calls.Clear(); Answer = Trust.Yes; Asked = 0; }

        static ISmartComponentManager Manager => ApiServices.ModelingService.SmartComponent;
        /// <summary>
        /// attrs becomes the element's content, typically Attribute elements such as the Validate
        /// flag.
        /// </summary>
        static string P(string n, string t, string attrs = "") => $"<DynamicProperty name=\"{n}\" valueType=\"{t}\">{attrs}</DynamicProperty>";
        static string S(string n, string t) => $"<IOSignal name=\"{n}\" signalType=\"{t}\"/>";
        /// <summary>
        /// inner is placed inside GraphicComponents, so passing the result of another X call nests
        /// a child smart component. Every component is marked simulatable and uses Probe unless cb
        /// overrides it; an empty cb gives no code-behind.
        /// </summary>
        static string X(string name, string props = "", string signals = "", string inner = "", string cb = ProbeCb)
            => $"<SmartComponent name=\"{name}\" codeBehind=\"{cb}\" canBeSimulated=\"true\" xmlns=\"urn:abb-robotics-robotstudio-graphiccomponent\">"
             + $"<Properties>{props}</Properties><Signals>{signals}</Signals><GraphicComponents>{inner}</GraphicComponents></SmartComponent>";
        static SmartComponent Import(Station st, string name, string props = "", string signals = "", string inner = "", string cb = ProbeCb)
            => Host.Import<SmartComponent>(X(name, props, signals, inner, cb), st);
        static ErrorCode[] Codes() => Errors.Select(e => e.ErrorCode).ToArray();

        [Fact]
        public void ComponentsAddedToStationAreSimulated()
        {
            var st = Host.NewStation();
            // Added before the import. The assertion below expects every configuration, this one
            // included, to list the simulated components.
            st.SimulationConfigurations.Add(new SimulationConfiguration());
            var outer = Import(st, "Outer", inner: X("Inner"));
            st.GraphicComponents.Add(new SmartComponent { Name = "Idle" });
            // The imported component and its nested child are expected in that order, while Idle,
            // which has no code-behind, is left out.
            Assert.All(st.SimulationConfigurations, c => Assert.Equal(new[] { outer, outer.GraphicComponents[0] }, c.SimulatedObjects));
            Simulator.Run(10);
            Assert.Contains("Inner.Start", Probe.Calls);
            Assert.Contains("Outer.Stop", Probe.Calls);
            // Removing the outer component is expected to take its nested child out of every
            // configuration too, so the next run calls no code-behind.
            st.GraphicComponents.Remove(outer);
            Assert.All(st.SimulationConfigurations, c => Assert.Empty(c.SimulatedObjects));
            Probe.Calls.Clear();
            Simulator.Run(10);
            Assert.Empty(Probe.Calls);
            Assert.NotNull(ApiServices.ModelingService.CreateKinModeler());
            // The XmlCompiler property is expected to return one shared instance.
            Assert.Same(ApiServices.ModelingService.XmlCompiler, ApiServices.ModelingService.XmlCompiler);
        }

        [Fact]
        public void PropertyChangesReachCodeBehindAndBindings()
        {
            var st = Host.NewStation();
            string ints = P("In", "System.Int32") + P("Out", "System.Int32");
            var a = Import(st, "A", ints + P("Show", "System.Boolean") + P("Text", "System.String"));
            var b = Import(st, "B", ints);
            var part = new Part(true) { Visible = false };
            st.GraphicComponents.Add(part);
            var visible = new PropertyBinding(a, "Show", part, "Visible");
            // The bindings are A.Out to B.In, A.Show to the part's Visible, and A.Text (String) to
            // B.In (Int32). The last one fails only once Text is set.
            foreach (var binding in new[] { new PropertyBinding(a, "Out", b, "In"), visible, new PropertyBinding(a, "Text", b, "In") })
                st.Bindings.Add(binding);
            // Trace: A.In = 1 makes Probe set A.Out = 2, the binding gives B.In = 2, and Probe
            // then sets B.Out = 3.
            a.Properties["In"].Value = 1;
            Assert.Equal(3, b.Properties["Out"].Value);
            Assert.Contains("B.In=2", Probe.Calls);
            a.Properties["Show"].Value = true;
            Assert.True(part.Visible);
            part.Visible = false;
            // Update pushes the source value again, which restores Visible after the direct
            // change.
            visible.Update();
            Assert.True(part.Visible);
            Assert.Empty(Errors);
            // Closes the loop A.Out → B.In → B.Out → A.In. The change that follows is expected to
            // report this loop as IllegalPropertyBinding.
            st.Bindings.Add(new PropertyBinding(b, "Out", a, "In"));
            a.Properties["In"].Value = 5;
            // The string "x" cannot go into the Int32 B.In, so BindingFailed is reported with an
            // unsuccessful ValidationInfo.
            a.Properties["Text"].Value = "x";
            Assert.Equal(new[] { ErrorCode.IllegalPropertyBinding, ErrorCode.BindingFailed }, Codes());
            Assert.False(Errors[1].ValidationInfo.Success);
        }

        [Fact]
        public void SignalChangesReachCodeBehindAndConnections()
        {
            var st = Host.NewStation();
            string io = S("In", "DigitalInput") + S("Out", "DigitalOutput");
            var a = Import(st, "A", signals: io + S("An", "AnalogOutput"));
            var b = Import(st, "B", signals: io);
            var c = Import(st, "C", signals: io);
            var rc = new RsIrc5Controller("IRC5");
            // DI1 starts at 0 so the assertions below show that the connection set it.
            rc.IOValues["DI1"] = 0;
            st.Irc5Controllers.Add(rc);
            var toRc = new IOConnection(a, "Out", rc, "DI1");
            // The connections are A.Out to B.In, A.Out to controller input DI1, and C.Out back to
            // its own C.In. The self-loop reports nothing until C.In changes.
            foreach (var conn in new[] { new IOConnection(a, "Out", b, "In"), toRc, new IOConnection(c, "Out", c, "In") })
                st.Connections.Add(conn);
            a.IOSignals["In"].Pulse();
            Assert.Equal(1, b.IOSignals["In"].Value);
            Assert.Equal(1, rc.IOValues["DI1"]);
            Assert.Contains("B.In=1", Probe.Calls);
            // After the controller value is reset by hand, UpdateConnection sends A.Out to it
            // again.
            rc.IOValues["DI1"] = 0;
            Manager.UpdateConnection(toRc);
            Assert.Equal(1, rc.IOValues["DI1"]);
            Assert.Empty(Errors);
            // Through Probe, C.In drives C.Out, which is connected back to C.In. This is expected
            // to report IllegalIOConnection.
            c.IOSignals["In"].Pulse();
            st.Connections.Add(new IOConnection(a, "An", b, "In"));
            // An analog value of 1e20 on the connection to the digital B.In is expected to report
            // ConnectionFailed.
            a.IOSignals["An"].Value = 1e20;
            // The controller has no signal named "Nope", so the change on A.In reports
            // ConnectionFailed carrying an ArgumentException.
            st.Connections.Add(new IOConnection(a, "In", rc, "Nope"));
            a.IOSignals["In"].Value = 1;
            Assert.Equal(new[] { ErrorCode.IllegalIOConnection, ErrorCode.ConnectionFailed, ErrorCode.ConnectionFailed }, Codes());
            Assert.IsType<ArgumentException>(Errors[2].Exception);
        }

        [Fact]
        public void SimulationAndQueriesReachCodeBehind()
        {
            var st = Host.NewStation();
            // The Validate attribute routes value changes through QueryPropertyValueValid. obj is
            // the type name used for object-valued properties.
            string v = P("V", "System.Int32", "<Attribute key=\"Validate\" value=\"true\"/>"), obj = "ABB.Robotics.RobotStudio.Stations.GraphicComponent";
            var s = Import(st, "S", v + P("Last", obj), S("Go", "DigitalOutput"));
            var bad = Import(st, "Bad", v);
            // The empty code-behind location leaves None without one, so the manager's defaults
            // apply to it.
            var none = Import(st, "None", v, cb: "");
            var box = new Part(true) { Name = "Box" };
            st.GraphicComponents.Add(box);
            // Uses the built-in Source code-behind. Its Execute input is driven by S's Go pulses,
            // and its Copy output is bound to S.Last.
            var source = Import(st, "Src", P("Source", obj) + P("Copy", obj) + P("Parent", "ABB.Robotics.RobotStudio.Stations.IHasGraphicComponents")
                + P("Position", "ABB.Robotics.Math.Vector3") + P("Orientation", "ABB.Robotics.Math.Vector3") + P("Transient", "System.Boolean"),
                S("Execute", "DigitalInput") + S("Executed", "DigitalOutput"), cb: "RobotStudio.Services.Modeling.BuiltIn.Source, RobotStudio.Services.Modeling");
            source.Properties["Source"].Value = box;
            // Transient copies are expected not to remain in the station, which is checked below
            // by the absence of any Box_ component.
            source.Properties["Transient"].Value = true;
            st.Connections.Add(new IOConnection(s, "Go", source, "Execute"));
            st.Bindings.Add(new PropertyBinding(source, "Copy", s, "Last"));
            Simulator.Run(10);
            // Keeps only S's own entries that contain no "=", which drops property and signal
            // change logs. The result is Init from import, Start, one query/step/state cycle per
            // step, then Stop.
            Assert.Equal(new[] { "Init", "Start", "QStep", "Step4", "State", "QStep", "Step8", "State", "QStep", "Step10", "State", "Stop" },
                Probe.Calls.Where(c => c.StartsWith("S.") && !c.Contains("=")).Select(c => c.Substring(2)));
            // The Go pulses make Source copy Box, and the binding delivers the copy, whose name
            // starts with Box_, to S.Last.
            Assert.Contains("S.Last=Box_", string.Join(";", Probe.Calls));
            Assert.DoesNotContain(st.GraphicComponents, g => g.Name.StartsWith("Box_"));
            Assert.Empty(SmartComponent.GetCollectionObjects(s));
            Assert.Equal(ValueValidationResult.TooSmall, s.Properties["V"].TrySetValue(-1).Result);
            Assert.Equal("Max!", Manager.QueryPropertyAttributeValue(s, s.Properties["V"], "Max"));
            // A code-behind that throws during validation yields GenericValidationFailure. Without
            // a code-behind, validation succeeds even for -1.
            Assert.Equal(ValueValidationResult.GenericValidationFailure, bad.Properties["V"].TrySetValue(1).Result);
            Assert.True(none.Properties["V"].TrySetValue(-1).Success);
            // For a throwing or absent code-behind, the manager falls back to a step of 0,
            // SimulationStopped, the component itself as its collection, and an empty attribute
            // value.
            foreach (var x in new[] { bad, none })
            {
                Assert.Equal(0, Manager.QuerySimStep(x, 0));
                Assert.Equal(SimulationActorState.SimulationStopped, Manager.GetSimulationActorState(x));
                Assert.Equal(new[] { x }, SmartComponent.GetCollectionObjects(x));
                Assert.Equal("", Manager.QueryPropertyAttributeValue(x, x.Properties["V"], "Max"));
            }
            Assert.NotEmpty(Errors);
            // Only Bad's exceptions are reported, each as CodeBehindException naming the
            // component. None's missing code-behind reports nothing.
            Assert.All(Errors, e => Assert.True(e.ErrorCode == ErrorCode.CodeBehindException && e.Object == bad && e.Strings[0] == "Bad"));
        }

        [Fact]
        public void LoadCallsReachCodeBehind()
        {
            var st = Host.NewStation();
            var a = Import(st, "A");
            var b = Import(new Station(), "B");
            // OnInitialize runs during import, while OnLoad waits for LoadComplete.
            Assert.Equal(new[] { "A.Init", "B.Init" }, Probe.Calls);
            Manager.ComponentLoaded(a);
            Manager.ComponentLoaded(b);
            // A second LoadComplete on the same station is expected to add no second A.Load. B
            // belongs to another project, so only LoadComplete on its own project loads it.
            Manager.LoadComplete(st);
            Manager.LoadComplete(st);
            Assert.Equal("A.Load", Probe.Calls.Last());
            Manager.LoadComplete(b.ContainingProject);
            Manager.LibraryReplaced(a);
            Assert.Equal(new[] { "A.Init", "B.Init", "A.Load", "B.Load", "A.Replaced" }, Probe.Calls);
        }

        [Fact]
        public void UndoAndRedoEmptyStateCaches()
        {
            var st = Host.NewStation();
            var outer = Import(st, "O", inner: X("I"));
            var inner = (SmartComponent)outer.GraphicComponents[0];
            var elsewhere = Import(new Station(), "E");
            var stream = new MemoryStream();
            outer.StateCache["s"] = stream;
            inner.StateCache["n"] = elsewhere.StateCache["n"] = 1;
            Project.UndoContext.Undo();
            Assert.Empty(outer.StateCache);
            Assert.Empty(inner.StateCache);
            Assert.False(stream.CanRead);
            Assert.Single(elsewhere.StateCache);
            inner.StateCache["n"] = 2;
            // Redo clears I's cache again, including the value set after the undo.
            Project.UndoContext.Redo();
            Assert.Empty(inner.StateCache);
        }

        [Fact]
        public void BuiltInCodeBehindByNameElseReported()
        {
            // Both the current and the older assembly-qualified names are expected to resolve to
            // the built-in Counter.
            foreach (var cb in new[] { "RobotStudio.Services.Modeling.BuiltIn.Counter, RobotStudio.Services.Modeling", "ABBInternal.SmartComponentServices.BuiltIn.Counter, SmartComponentServices" })
            {
                var counter = Import(Host.NewStation(), "Counter", P("Count", "System.Int32"), S("Increase", "DigitalInput"), cb: cb);
                counter.IOSignals["Increase"].Pulse();
                Assert.Equal(1, counter.Properties["Count"].Value);
            }
            Assert.Empty(Errors);
            // Three locations that cannot resolve: one with no assembly part, one naming an
            // unknown type in the built-in assembly, and one naming an unknown assembly file. Each
            // reports CodeBehindNotFound, with the location as given in Strings[0].
            string[] missing = { "NoAssemblyPart", "RobotStudio.Services.Modeling.BuiltIn.Nope, RobotStudio.Services.Modeling", "Nope, missing.dll" };
            // ActionBase resolves by name but is expected to fail with CodeBehindException, not
            // CodeBehindNotFound.
            foreach (var cb in missing.Concat(new[] { "RobotStudio.Services.Modeling.BuiltIn.ActionBase, RobotStudio.Services.Modeling" }))
                new SmartComponent { Name = "M", CodeBehindLocation = cb }.InitializeCodeBehind();
            Assert.Equal(new[] { ErrorCode.CodeBehindNotFound, ErrorCode.CodeBehindNotFound, ErrorCode.CodeBehindNotFound, ErrorCode.CodeBehindException }, Codes());
            Assert.Equal(missing, Errors.Take(3).Select(e => e.Strings[0]));
        }

        /// <summary>
        /// Builds a component whose code-behind is "type, dll". When bytes are given, an Asset
        /// named after the dll holds the assembly; otherwise the dll string is used as is, for
        /// example as a file path. Returns Description, which Cb's OnInitialize sets to "cb", so ""
        /// means the code-behind did not run.
        /// </summary>
        static string Load(string type, string dll, byte[] asm = null)
        {
            var sc = new SmartComponent { Name = "N", CodeBehindLocation = type + ", " + dll };
            var asset = new Asset { Name = dll };
            asset.SetData(asm);
            if (asm != null) sc.Assets.Add(asset);
            sc.InitializeCodeBehind();
            return sc.Description;
        }

        /// <summary>
        /// Runs inside another AppDomain through DoCallBack. Statics are per AppDomain, so Answer,
        /// Asked and the event handlers here belong to that domain, with Asked starting at 0. The
        /// result, Description followed by Asked, goes back through domain data.
        /// </summary>
        static void LoadInNewHost()
        {
            Answer = Trust.No;
            var domain = AppDomain.CurrentDomain;
            domain.SetData("cb", Load("Cb", "t9.dll", (byte[])domain.GetData("asm")) + Asked);
        }

        [Fact]
        public void AssemblyCodeBehindIsRefusedUnlessTrusted()
        {
            // Compiles three types into a temporary dll: Plain, which is not a code-behind; Cb,
            // which sets Description; and Boom, whose constructor throws.
            var cp = new CompilerParameters(new[] { "System.dll", typeof(SmartComponent).Assembly.Location }, Path.GetTempFileName() + ".dll");
            var result = new CSharpCodeProvider().CompileAssemblyFromSource(cp, "using ABB.Robotics.RobotStudio.Stations; public class Plain { }"
                + "public class Cb : SmartComponentCodeBehind { public override void OnInitialize(SmartComponent c) { c.Description = \"cb\"; } }"
                + "public class Boom : SmartComponentCodeBehind { public Boom() { throw new System.Exception(\"boom\"); } }");
            Assert.Empty(result.Errors);
            byte[] asm = File.ReadAllBytes(result.PathToAssembly);
            Answer = Trust.No;
            // With No, the assembly is refused whether it comes from an asset or from the file
            // path.
            Assert.Equal("", Load("Cb", "t1.dll", asm));
            Assert.Equal("", Load("Cb", result.PathToAssembly));
            Answer = Trust.Yes;
            Assert.Equal("cb", Load("Cb", "t2.dll", asm));
            // Plain and Missing each give CodeBehindNotFound, and Boom gives CodeBehindException
            // with its message "boom".
            Load("Plain", "t3.dll", asm);
            Load("Missing", "t4.dll", asm);
            Load("Boom", "t5.dll", asm);
            Assert.Equal(new[] { ErrorCode.CodeBehindNotFound, ErrorCode.CodeBehindNotFound, ErrorCode.CodeBehindException }, Codes());
            Assert.Equal("boom", Errors[2].Strings[0]);
            Answer = Trust.No;
            Assert.Equal("", Load("Cb", "t6.dll", asm));
            // Seven loads so far, each prompting once, which shows that an answer of Yes is not
            // remembered.
            Assert.Equal(7, Asked);
            Answer = Trust.Always;
            // Always prompts once more. Afterwards the same bytes load under a new asset name
            // without any prompt even when the answer is No, so the count stays at 8.
            Assert.Equal("cb", Load("Cb", "t7.dll", asm));
            Answer = Trust.No;
            Assert.Equal("cb", Load("Cb", "t8.dll", asm));
            Assert.Equal(8, Asked);
            string whitelist = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ABB Industrial IT\\Robotics IT\\RobotStudio\\", "CertWhitelist.dat");
            // Trusting Always is not expected to leave the assembly's Base64 SHA-256 hash in the
            // whitelist file under local application data.
            Assert.DoesNotContain(Convert.ToBase64String(SHA256.Create().ComputeHash(asm)), File.ReadAllText(whitelist));
            // A new domain with the same setup receives the bytes. The result "cb0" means Cb
            // loaded there with no prompt, even though the answer in that domain is No.
            var host = AppDomain.CreateDomain("RobotStudio", null, AppDomain.CurrentDomain.SetupInformation);
            host.SetData("asm", asm);
            host.DoCallBack(LoadInNewHost);
            Assert.Equal("cb0", host.GetData("cb"));
            AppDomain.Unload(host);
        }

        [Fact]
        public void DataRecorderSourceListsAndRecordsSignals()
        {
            var st = Host.NewStation();
            // The MaxValue text "2,5" is expected to read as 2.5.
            string attrs = "<Attribute key=\"Quantity\" value=\"Time\"/><Attribute key=\"MinValue\" value=\"0\"/><Attribute key=\"MaxValue\" value=\"2,5\"/>";
            var r = Import(st, "R", P("T", "System.Double", attrs) + P("N", "System.Int32"), S("Go", "DigitalOutput"), X("In", P("F", "System.Single")));
            // For a protected component, its own X is expected in the signal list, but its child
            // Hidden's Y is not.
            Import(st, "Prot", signals: S("X", "DigitalInput"), inner: X("Hidden", signals: S("Y", "DigitalInput"))).IsProtected = true;
            var source = Simulator.DataRecorder.Sources.OfType<DataRecorderSmartComponentSource>().Single();
            var signals = source.GetSignals();
            string[] Path(DataRecorderSignal s) => s.DisplayPath.Split('\\');
            // DisplayPath ends in component, group and name, so element Length-3 is the component
            // name. N is expected to be absent from the list.
            Assert.Equal(new[] { "R.Go", "R.T", "In.F", "Prot.X" }, signals.Select(s => Path(s)[Path(s).Length - 3] + "." + Path(s).Last()));
            Assert.Equal("Smart Components", Path(signals[0])[0]);
            Assert.Equal(SignalDataType.Integer, signals[0].Info.DataType);
            Assert.Equal(new object[] { BuiltinQuantity.Time, 0.0, 2.5 }, new object[] { signals[1].Info.Quantity, signals[1].Info.MinValue, signals[1].Info.MaxValue });
            Simulator.Run(10);
            // Data entries are (time, id, value) tuples. Probe's first step writes 4.0 to T and
            // pulses Go, and both are recorded at time 0.004.
            Assert.Contains((0.004, signals[1].Id, (object)4.0), source.Data);
            Assert.Contains((0.004, signals[0].Id, (object)1), source.Data);
            string Up(string p) => p.Substring(0, p.LastIndexOf('\\'));
            // Expected image keys for each path level: the signal group, the properties group and
            // the component node.
            Assert.Equal(new[] { "IOSystem", "Properties", "SmartComponent" },
                new[] { Up(signals[0].DisplayPath), Up(signals[1].DisplayPath), Up(Up(signals[1].DisplayPath)) }.Select(source.GetImageKey));
        }

        [Fact]
        public void IsValidIdentifierRules()
        {
            // An identifier must start with a letter and continue with letters, digits or
            // underscores. The å in "aå" is rejected.
            foreach (var id in new[] { "a", "Z9", "ab_1", "A_" })
                Assert.True(SmartComponentManager.IsValidIdentifier(id), id);
            foreach (var id in new[] { "1a", "_a", "a-b", "a b", "aå" })
                Assert.False(SmartComponentManager.IsValidIdentifier(id), id);
        }
    }
}
