using System.Linq;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;
using Xunit;

namespace RobotStudio.Services.Modeling.Tests
{
    public class BuiltInLogicTests
    {
        /// <summary>
        /// The tests read TrySetValue results only on properties that carry this attribute.
        /// </summary>
        const string V = "<Attribute key=\"Validate\" value=\"true\"/>";

        // A built-in component imported into the active station (a new one when station is null).
        static SmartComponent Sc(string cls, string props, string sigs, bool sim = false, Station station = null)
            => Host.Import<SmartComponent>("<SmartComponent name=\"" + cls + "\" codeBehind=\"RobotStudio.Services.Modeling.BuiltIn." + cls
                + ", RobotStudio.Services.Modeling\" canBeSimulated=\"" + (sim ? "true" : "false") + "\" xmlns=\"urn:abb-robotics-robotstudio-graphiccomponent\"><Properties>"
                + props + "</Properties><Signals>" + sigs + "</Signals></SmartComponent>", station);

        static string P(string name, string type, string value = "", string attr = "")
            => "<DynamicProperty name=\"" + name + "\" valueType=\"" + (type.Contains(".") ? type : "System." + type) + "\" value=\"" + value + "\">" + attr + "</DynamicProperty>";

        static string S(string type, params string[] names)
            => string.Concat(names.Select(n => "<IOSignal name=\"" + n + "\" signalType=\"" + type + "\"/>"));

        static void Connect(SmartComponent from, string signal, SmartComponent to, string target)
            => from.Connections.Add(new IOConnection(from, signal, to, target));

        // A Counter in the same station whose Count counts the rising edges of from's signal.
        static DynamicProperty Edges(SmartComponent from, string signal)
        {
            // Placed in the active station rather than a new one, so from must already be in the
            // active station for the connection.
            var counter = Sc("Counter", P("Count", "Int32"), S("DigitalInput", "Increase"), false, Station.ActiveStation);
            Connect(from, signal, counter, "Increase");
            return counter.Properties["Count"];
        }

        /// <summary>
        /// Properties first and then signals, each in collection order. Every name-list assertion
        /// depends on this order.
        /// </summary>
        static string Names(SmartComponent sc) => string.Join(",", sc.Properties.Select(p => p.Name).Concat(sc.IOSignals.Select(s => s.Name)));

        [Fact]
        public void RepeaterPulsesOutputCountTimes()
        {
            var rep = Sc("Repeater", P("Count", "Int32", "3"), S("DigitalInput", "Execute") + S("DigitalOutput", "Output"));
            var count = Edges(rep, "Output");
            rep.IOSignals["Execute"].Pulse();
            // The Counter is never reset, so a second run of 2 pulses brings it from 3 to 5.
            Assert.Equal(3, count.Value);
            rep.Properties["Count"].Value = 2;
            rep.IOSignals["Execute"].Pulse();
            Assert.Equal(5, count.Value);
        }

        [Fact]
        public void TimerPulsesAtStartTimeThenEveryInterval()
        {
            var t = Sc("Timer", P("StartTime", "Double", "1") + P("Interval", "Double", "2") + P("Repeat", "Boolean", "true") + P("CurrentTime", "Double"),
                "<IOSignal name=\"Active\" signalType=\"DigitalInput\" value=\"1\"/>" + S("DigitalInput", "Reset") + S("DigitalOutput", "Output"), true);
            var count = Edges(t, "Output");
            // Fires at 1, 3 and 5 s within 5.5 s, so the count is 3. CurrentTime is in seconds
            // while Run takes milliseconds.
            Simulator.Run(5500);
            Assert.Equal(3, count.Value);
            Assert.Equal(5.5, (double)t.Properties["CurrentTime"].Value, 6);
            t.IOSignals["Reset"].Pulse();
            Assert.Equal(0.0, t.Properties["CurrentTime"].Value);
            t.Properties["Repeat"].Value = false;
            // With Repeat off, only the 1 s pulse happens, so the count goes from 3 to 4.
            Simulator.Run(5500);
            Assert.Equal(4, count.Value);
        }

        [Fact]
        public void MultiTimerCountMakesTimesAndOutputsThatPulseOnce()
        {
            var m = Sc("MultiTimer", P("Count", "Int32") + P("CurrentTime", "Double"), S("DigitalInput", "Active", "Reset"), true);
            // Raising Count adds TimeN properties after CurrentTime and OutputN signals after the
            // inputs. Lowering it removes the highest ones.
            m.Properties["Count"].Value = 3;
            Assert.Equal("Count,CurrentTime,Time1,Time2,Time3,Active,Reset,Output1,Output2,Output3", Names(m));
            m.Properties["Count"].Value = 2;
            Assert.Equal("Count,CurrentTime,Time1,Time2,Active,Reset,Output1,Output2", Names(m));
            m.Properties["Time1"].Value = 0.5;
            m.Properties["Time2"].Value = 1.5;
            m.IOSignals["Active"].Value = 1;
            var c1 = Edges(m, "Output1");
            var c2 = Edges(m, "Output2");
            // Each Run restarts time at 0, so within one run Output1 fires at 0.5 s and Output2 at
            // 1.5 s, once each. After the second run the counts are 1+1 and 0+1.
            Simulator.Run(1000);
            Assert.Equal(new object[] { 1, 0 }, new[] { c1.Value, c2.Value });
            Simulator.Run(3000);
            Assert.Equal(new object[] { 2, 1 }, new[] { c1.Value, c2.Value });
        }

        [Fact]
        public void LogicGateDelaysOutputInSimulationAndFlushesAtStop()
        {
            var g = Sc("LogicGate", P("Operator", "String", "NOP") + P("Delay", "Double", "0.5"), S("DigitalInput", "InputA", "InputB") + S("DigitalOutput", "Output"), true);
            var t = Sc("Timer", P("StartTime", "Double", "1") + P("Interval", "Double") + P("Repeat", "Boolean") + P("CurrentTime", "Double"),
                "<IOSignal name=\"Active\" signalType=\"DigitalInput\" value=\"1\"/>" + S("DigitalOutput", "Output"), true, Station.ActiveStation);
            var stop = Sc("StopSimulation", "", S("DigitalInput", "Execute"), false, Station.ActiveStation);
            Connect(t, "Output", g, "InputA");
            Connect(g, "Output", stop, "Execute");
            var count = Edges(g, "Output");
            // The NOP gate passes the Timer pulse from 1 s to its output 0.5 s later. Stopping at
            // 1.2 s still makes that edge, but StopSimulation does not end the run there. A full
            // run ends at 1.5 s.
            Simulator.Run(1200);
            Assert.Equal(1200, Simulator.CurrentTime);
            Assert.Equal(1, count.Value);
            Simulator.Run(5000);
            Assert.Equal(1500, Simulator.CurrentTime);
            Assert.Equal(2, count.Value);
        }

        [Fact]
        public void LogicExpressionMakesSignalsPerVariable()
        {
            // X is not used by the expression, so it is dropped. A and B are added after Result.
            var e = Sc("LogicExpression", P("Expression", "String", "", V), S("DigitalInput", "X") + S("DigitalOutput", "Result"));
            e.Properties["Expression"].Value = "A and not B";
            Assert.Equal("Expression,Result,A,B", Names(e));
            e.IOSignals["A"].Value = 1;
            Assert.Equal(1, e.IOSignals["Result"].Value);
            e.IOSignals["B"].Value = 1;
            Assert.Equal(0, e.IOSignals["Result"].Value);
            // A rejected expression leaves the previous value and its signals in place.
            Assert.False(e.Properties["Expression"].TrySetValue("A and").Success);
            Assert.Equal("A and not B", e.Properties["Expression"].Value);
        }

        [Fact]
        public void LogicMuxSelectsInput()
        {
            var m = Sc("LogicMux", "", S("DigitalInput", "InputA", "InputB", "Selector") + S("DigitalOutput", "Output"));
            m.IOSignals["InputA"].Value = 1;
            Assert.Equal(1, m.IOSignals["Output"].Value);
            // Selector 0 routes InputA and Selector 1 routes InputB. InputB is 0 here.
            m.IOSignals["Selector"].Value = 1;
            Assert.Equal(0, m.IOSignals["Output"].Value);
        }

        [Fact]
        public void LogicSRLatchHoldsSetAndReset()
        {
            var l = Sc("LogicSRLatch", "", S("DigitalInput", "Set", "Reset") + S("DigitalOutput", "Output", "InvOutput"));
            // Output stays at 1 after Set falls again, until Reset.
            l.IOSignals["Set"].Pulse();
            Assert.Equal(new object[] { 1, 0 }, new[] { l.IOSignals["Output"].Value, l.IOSignals["InvOutput"].Value });
            l.IOSignals["Reset"].Pulse();
            Assert.Equal(new object[] { 0, 1 }, new[] { l.IOSignals["Output"].Value, l.IOSignals["InvOutput"].Value });
        }

        [Fact]
        public void LogicSplitFollowsAndPulsesInput()
        {
            var s = Sc("LogicSplit", "", S("DigitalInput", "Input") + S("DigitalOutput", "OutputHigh", "OutputLow", "PulseHigh", "PulseLow"));
            // PulseHigh pulses only on rising input and PulseLow only on falling input.
            var high = Edges(s, "PulseHigh");
            var low = Edges(s, "PulseLow");
            s.IOSignals["Input"].Value = 1;
            Assert.Equal(new object[] { 1, 0, 1, 0 }, new[] { s.IOSignals["OutputHigh"].Value, s.IOSignals["OutputLow"].Value, high.Value, low.Value });
            s.IOSignals["Input"].Value = 0;
            Assert.Equal(new object[] { 0, 1, 1, 1 }, new[] { s.IOSignals["OutputHigh"].Value, s.IOSignals["OutputLow"].Value, high.Value, low.Value });
        }

        [Fact]
        public void ComparerComparesValues()
        {
            // "&lt;" is XML for "<": 3 < 5 gives 1, then 7 < 5 gives 0.
            var c = Sc("Comparer", P("ValueA", "Double", "3") + P("ValueB", "Double") + P("Operator", "String", "&lt;"), S("DigitalOutput", "Output"));
            c.Properties["ValueB"].Value = 5.0;
            Assert.Equal(1, c.IOSignals["Output"].Value);
            c.Properties["ValueA"].Value = 7.0;
            Assert.Equal(0, c.IOSignals["Output"].Value);
        }

        [Fact]
        public void ConverterBridgesSignalsAndProperties()
        {
            var c = Sc("Converter", P("AnalogProperty", "Double") + P("DigitalProperty", "Int32") + P("BooleanProperty", "Boolean") + P("GroupProperty", "Int32"),
                S("AnalogInput", "AnalogInput") + S("AnalogOutput", "AnalogOutput") + S("DigitalInput", "DigitalInput") + S("DigitalOutput", "DigitalOutput")
                + S("DigitalGroupInput", "GroupInput") + S("DigitalGroupOutput", "GroupOutput"));
            c.IOSignals["DigitalInput"].Value = 1;
            Assert.Equal(new object[] { 1, true, 1 }, new[] { c.Properties["DigitalProperty"].Value, c.Properties["BooleanProperty"].Value, c.IOSignals["DigitalOutput"].Value });
            // A change on BooleanProperty also reaches DigitalProperty and DigitalOutput.
            c.Properties["BooleanProperty"].Value = false;
            Assert.Equal(new object[] { 0, 0 }, new[] { c.Properties["DigitalProperty"].Value, c.IOSignals["DigitalOutput"].Value });
            c.IOSignals["AnalogInput"].Value = 2.5;
            c.IOSignals["GroupInput"].Value = 6;
            Assert.Equal(new object[] { 2.5, 2.5, 6, 6 }, new[] { c.Properties["AnalogProperty"].Value, c.IOSignals["AnalogOutput"].Value, c.Properties["GroupProperty"].Value, c.IOSignals["GroupOutput"].Value });
        }

        [Fact]
        public void VectorConverterSplitsAndJoins()
        {
            var v = Sc("VectorConverter", P("Vector", "ABB.Robotics.Math.Vector3") + P("X", "Double") + P("Y", "Double") + P("Z", "Double"), "");
            v.Properties["Vector"].Value = new Vector3(1, 2, 3);
            Assert.Equal(new object[] { 1.0, 2.0, 3.0 }, new[] { v.Properties["X"].Value, v.Properties["Y"].Value, v.Properties["Z"].Value });
            v.Properties["Z"].Value = 9.0;
            Assert.Equal(new Vector3(1, 2, 9), v.Properties["Vector"].Value);
        }

        [Fact]
        public void ExpressionMakesVariablesAndEvaluates()
        {
            foreach (string cls in new[] { "Expression", "ExplicitExpression" })
            {
                var e = Sc(cls, P("Expression", "String", "", V) + P("Result", "Double"), "");
                e.Properties["Expression"].Value = "a*b+1";
                Assert.Equal("Expression,Result,a,b", Names(e));
                e.Properties["a"].Value = 2.0;
                e.Properties["b"].Value = 3.0;
                // 2*3+1 = 7.
                Assert.Equal(7.0, e.Properties["Result"].Value);
                e.Properties["Expression"].Value = "a+1";
                Assert.Equal("Expression,Result,a", Names(e));
                // With b gone, a+1 with a = 2 gives 3.
                Assert.Equal(3.0, e.Properties["Result"].Value);
                Assert.False(e.Properties["Expression"].TrySetValue("a+").Success);
            }
        }

        [Fact]
        public void RandomSetsValueWithinMinMax()
        {
            var r = Sc("Random", P("Min", "Double", "5", V) + P("Max", "Double", "10", V) + P("Value", "Double"), S("DigitalInput", "Execute"));
            r.IOSignals["Execute"].Pulse();
            // Value lies in [Min, Max). The upper bound is kept just below Max.
            Assert.InRange((double)r.Properties["Value"].Value, 5, 10 - 1e-9);
            // A Min above Max is rejected. So is a Max equal to Min (5), so Max must stay strictly
            // greater.
            Assert.Equal(ValueValidationResult.GreaterOrEqual, r.Properties["Min"].TrySetValue(20.0).Result);
            Assert.True(r.Properties["Max"].TrySetValue(15.0).Success);
            Assert.Equal(ValueValidationResult.LessOrEqual, r.Properties["Max"].TrySetValue(5.0).Result);
        }

        [Fact]
        public void ObjectComparerSeesSameObject()
        {
            var c = Sc("ObjectComparer", P("ObjectA", "ABB.Robotics.RobotStudio.ProjectObject") + P("ObjectB", "ABB.Robotics.RobotStudio.ProjectObject"), S("DigitalOutput", "Output"));
            var box = new Part(true);
            c.Properties["ObjectA"].Value = box;
            c.Properties["ObjectB"].Value = box;
            Assert.Equal(1, c.IOSignals["Output"].Value);
            // A different Part gives 0 because the comparison is by identity.
            c.Properties["ObjectB"].Value = new Part(true);
            Assert.Equal(0, c.IOSignals["Output"].Value);
        }

        [Fact]
        public void LoggerFormatsAndLogsMessage()
        {
            var l = Sc("Logger", P("Format", "String") + P("Message", "String") + P("Severity", "Int32", "1"), S("DigitalInput", "Execute"));
            l.Properties["Format"].Value = "{a} is {b:d}";
            // ":d" makes b a Double, and a plain placeholder makes a String.
            Assert.Equal(new[] { typeof(string), typeof(double) }, new[] { l.Properties["a"].ValueType, l.Properties["b"].ValueType });
            l.Properties["a"].Value = "x";
            // Message is rebuilt when a property changes, without Execute. The unset b prints as
            // 0.
            Assert.Equal("x is 0", l.Properties["Message"].Value);
            l.Properties["b"].Value = 2.5;
            l.IOSignals["Execute"].Pulse();
            var m = ABB.Robotics.RobotStudio.Logger.Messages.Last();
            Assert.Equal("x is 2.5", m.Text);
            // A Severity of 1 logs as a warning.
            Assert.Equal(LogMessageSeverity.Warning, m.Severity);
        }

        [Fact]
        public void StopSimulationEndsRunEarly()
        {
            var t = Sc("Timer", P("StartTime", "Double", "1") + P("Interval", "Double") + P("Repeat", "Boolean") + P("CurrentTime", "Double"),
                "<IOSignal name=\"Active\" signalType=\"DigitalInput\" value=\"1\"/>" + S("DigitalOutput", "Output"), true);
            var stop = Sc("StopSimulation", "", S("DigitalInput", "Execute"), false, Station.ActiveStation);
            Connect(t, "Output", stop, "Execute");
            Simulator.Run(5000);
            // A non-repeating Timer stops the run at StartTime: 1 s and then 2 s.
            Assert.Equal(1000, Simulator.CurrentTime);
            t.Properties["StartTime"].Value = 2.0;
            Simulator.Run(5000);
            Assert.Equal(2000, Simulator.CurrentTime);
        }

        [Fact]
        public void ApiInvokerSetsPropertiesAndCallsMethods()
        {
            var a = Sc("ApiInvoker", P("Object", "ABB.Robotics.RobotStudio.ProjectObject") + P("Member", "String"), S("DigitalInput", "Execute"));
            var box = new Part(true);
            // The box is added to the station so that GetObjectFromUniqueId can find it later.
            Station.ActiveStation.GraphicComponents.Add(box);
            a.Properties["Object"].Value = box;
            Assert.Contains("Visible", a.Properties["Member"].Attributes[KnownAttributeKey.AllowedValues].Split(';'));
            a.Properties["Member"].Value = "Visible";
            // A settable member adds a "value" property that Execute writes.
            a.Properties["value"].Value = false;
            a.IOSignals["Execute"].Pulse();
            Assert.False(box.Visible);
            a.Properties["Object"].Value = Station.ActiveStation;
            a.Properties["Member"].Value = "GetObjectFromUniqueId(System.String uniqueId)";
            // A method member adds one property per parameter plus "return". Execute is cut out
            // because signals come last in Names.
            Assert.Equal("Object,Member,uniqueId,return", Names(a).Replace(",Execute", ""));
            a.Properties["uniqueId"].Value = box.UniqueId;
            a.IOSignals["Execute"].Pulse();
            Assert.Same(box, a.Properties["return"].Value);
        }

        [Fact]
        public void TimersStepOntoFireTimesWhileActive()
        {
            // Each Run ends when either timer reaches StopSimulation, so the end time shows where
            // the simulator stepped. 505 and 1005 ms are reached exactly, not rounded to a step.
            var t = Sc("Timer", P("StartTime", "Double", "1.005") + P("Interval", "Double") + P("Repeat", "Boolean") + P("CurrentTime", "Double"),
                "<IOSignal name=\"Active\" signalType=\"DigitalInput\" value=\"1\"/>" + S("DigitalInput", "Reset") + S("DigitalOutput", "Output"), true);
            var m = Sc("MultiTimer", P("Count", "Int32", "1") + P("CurrentTime", "Double") + P("Time1", "Double", "0.505"),
                "<IOSignal name=\"Active\" signalType=\"DigitalInput\" value=\"1\"/>" + S("DigitalInput", "Reset") + S("DigitalOutput", "Output1"), true, Station.ActiveStation);
            var stop = Sc("StopSimulation", "", S("DigitalInput", "Execute"), false, Station.ActiveStation);
            Connect(t, "Output", stop, "Execute");
            Connect(m, "Output1", stop, "Execute");
            Simulator.Run(5000);
            Assert.Equal(505, Simulator.CurrentTime, 6);
            m.Properties["Time1"].Value = 2.0;
            Simulator.Run(5000);
            Assert.Equal(1005, Simulator.CurrentTime, 6);
            t.IOSignals["Active"].Value = 0;
            m.IOSignals["Active"].Value = 0;
            // With Active at 0 nothing fires, the run lasts the full 3000 ms, and the Timer's
            // CurrentTime stays at 0.
            Simulator.Run(3000);
            Assert.Equal(3000, Simulator.CurrentTime);
            Assert.Equal(0.0, t.Properties["CurrentTime"].Value);
            // reset at 0.503 s of simulation, both step onto their own 1.005 s
            var a = Sc("Timer", P("StartTime", "Double", "0.503") + P("Interval", "Double") + P("Repeat", "Boolean") + P("CurrentTime", "Double"),
                "<IOSignal name=\"Active\" signalType=\"DigitalInput\" value=\"1\"/>" + S("DigitalOutput", "Output"), true, Station.ActiveStation);
            Connect(a, "Output", t, "Reset");
            Connect(a, "Output", m, "Reset");
            t.IOSignals["Active"].Value = 1;
            m.IOSignals["Active"].Value = 1;
            m.Properties["Time1"].Value = 1.005;
            Simulator.Run(5000);
            Assert.Equal(1.005, (double)t.Properties["CurrentTime"].Value, 6);
            Assert.Equal(1.005, (double)m.Properties["CurrentTime"].Value, 6);
        }

        [Fact]
        public void LoggerPlaceholderRules()
        {
            // n starts out as a String property, and ":i" turns it into an Int32. Neither "{1x}"
            // nor the unclosed "{z" makes a property or adds text, so Message is "0" + "(null)" +
            // " ".
            var l = Sc("Logger", P("Format", "String", "{n}") + P("Message", "String") + P("Severity", "Int32") + P("n", "String"), "");
            l.Properties["Format"].Value = "{n:i}{o:o}{1x} {z";
            Assert.Equal("Format,Message,Severity,n,o", Names(l));
            Assert.Equal(new[] { typeof(int), typeof(ProjectObject) }, new[] { l.Properties["n"].ValueType, l.Properties["o"].ValueType });
            Assert.Equal("0(null) ", l.Properties["Message"].Value);
        }

        [Fact]
        public void ApiInvokerMemberKinds()
        {
            var a = Sc("ApiInvoker", P("Object", "ABB.Robotics.RobotStudio.ProjectObject") + P("Member", "String"), S("DigitalInput", "Execute"));
            a.Properties["Object"].Value = Station.ActiveStation;
            var members = a.Properties["Member"].Attributes[KnownAttributeKey.AllowedValues].Split(';');
            Assert.Contains("GetObjectFromUniqueId(System.String uniqueId)", members);
            // Methods named FindGraphicComponentsByType are not offered as members.
            Assert.DoesNotContain(members, m => m.StartsWith("FindGraphicComponentsByType"));
            var box = new Part(true);
            a.Properties["Object"].Value = box;
            a.Properties["Member"].Value = "PhysicsMotionControl";
            // An enum member offers its names as allowed values and takes the value as a string.
            Assert.Equal("None;Kinematic;Dynamic", a.Properties["value"].Attributes[KnownAttributeKey.AllowedValues]);
            a.Properties["value"].Value = "Dynamic";
            a.IOSignals["Execute"].Pulse();
            Assert.Equal(RobotStudio.API.Internal.PhysicsMotionControl.Dynamic, box.PhysicsMotionControl);
            a.Properties["Member"].Value = "DisplayName";
            // A read-only member makes both value and Execute read-only.
            Assert.True(a.Properties["value"].ReadOnly && a.IOSignals["Execute"].ReadOnly);
        }

        [Fact]
        public void EmptyExpressionsAreValidAndKeepVariables()
        {
            var l = Sc("LogicExpression", P("Expression", "String", "A", V), S("DigitalInput", "A") + S("DigitalOutput", "Result"));
            // An empty expression is accepted and keeps the variable signals and properties it
            // already had.
            Assert.True(l.Properties["Expression"].TrySetValue("").Success);
            Assert.Equal("Expression,A,Result", Names(l));
            var e = Sc("Expression", P("Expression", "String", "a", V) + P("Result", "Double") + P("a", "Double"), "");
            Assert.True(e.Properties["Expression"].TrySetValue("").Success);
            Assert.Equal("Expression,Result,a", Names(e));
        }

        [Fact]
        public void LogicGateOperators()
        {
            var g = Sc("LogicGate", P("Operator", "String", "AND") + P("Delay", "Double"), S("DigitalInput", "InputA", "InputB") + S("DigitalOutput", "Output"));
            // Each row holds the operator and then Output for (A,B) = 00, 01, 10, 11, since i/2 is
            // A and i%2 is B. The unknown operator XYZ gives 0 for every input.
            foreach (string row in new[] { "AND 0001", "OR 0111", "XOR 0110", "NOT 1100", "NOP 0011", "XYZ 0000" })
            {
                g.Properties["Operator"].Value = row.Split(' ')[0];
                for (int i = 0; i < 4; i++)
                {
                    g.IOSignals["InputA"].Value = i / 2;
                    g.IOSignals["InputB"].Value = i % 2;
                    Assert.Equal(row[row.Length - 4 + i] - '0', g.IOSignals["Output"].Value);
                }
                // InputB is shown for every operator except NOT and NOP. That includes XYZ.
                Assert.Equal(!row.StartsWith("NO"), g.IOSignals["InputB"].UIVisible);
            }
        }

        [Fact]
        public void ComparerOperators()
        {
            var c = Sc("Comparer", P("ValueA", "Double") + P("ValueB", "Double", "5") + P("Operator", "String"), S("DigitalOutput", "Output"));
            // The digits are the Output for ValueA = 4, 5, 6 against ValueB = 5. The unknown "=<"
            // always gives 0.
            foreach (string row in new[] { "== 010", "!= 101", "< 100", "<= 110", "> 001", ">= 011", "=< 000" })
            {
                c.Properties["Operator"].Value = row.Split(' ')[0];
                for (int i = 0; i < 3; i++)
                {
                    c.Properties["ValueA"].Value = 4.0 + i;
                    Assert.Equal(row[row.Length - 3 + i] - '0', c.IOSignals["Output"].Value);
                }
            }
        }
    }
}
