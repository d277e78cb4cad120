/*
 * Computes a one- or two-input logic gate from InputA, InputB and the Operator property, and
 * writes the result to Output. With Delay at 0 the output is set at once. With a positive Delay
 * during a running simulation, results are queued in the component's StateCache together with a
 * due time. OnSimulationStep releases them as simulation time reaches that time, and
 * OnSimulationStop flushes whatever is left.
 */
using System.Collections.Generic;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;

namespace RobotStudio.Services.Modeling.BuiltIn
{
	internal class LogicGate : SmartComponentCodeBehind
	{            
		public override void OnPropertyValueChanged(SmartComponent component, DynamicProperty changedProperty, object oldValue)
		{
			if (changedProperty.Name == "Operator")
			{
				// Just recalculate the output when the operator has been changed.
				Update(component);
				string value = (string)(changedProperty.Value);
				// NOT and NOP read only InputA, so InputB is hidden from the UI for them.
				if (value == "NOP" || value == "NOT")
				{
					component.IOSignals["InputB"].UIVisible = false;
				}
				else
				{
					component.IOSignals["InputB"].UIVisible = true;
				}
			}
			else if (changedProperty.Name == "Delay")
			{
                // If delay is set to 0, disable simulation - otherwise enable it
				component.CanBeSimulated = (double)(changedProperty.Value) > 0;
			}
		}

		public override void OnIOSignalValueChanged(SmartComponent component, IOSignal signal)
		{
			if (signal.Name == "InputA" || signal.Name == "InputB")
			{
				Update(component);
			}
		}

		public override IEnumerable<IOSignal> QueryInternalConnections(SmartComponent component, IOSignal input)
		{
			List<IOSignal> outputList = new List<IOSignal>();
			// Output is reported as a direct result of the inputs only when there is no delay;
			// with a delay it changes later, in a simulation step.
			if ((double)(component.Properties["Delay"].Value) == 0)
			{
				if (input.Name == "InputA" || input.Name == "InputB")
				{
					outputList.Add(component.IOSignals["Output"]);
				}
			}
			return outputList;
		}

        private static readonly string CacheKey = "OutputQueue";
        /// <summary>
        /// A pending output value together with the simulation time, in ms, at which it becomes
        /// due.
        /// </summary>
        private struct TimedOutput
        {
            internal TimedOutput(double t, int v)
            {
                time = t;
                value = v;
            }

            internal double time;
            internal int value;
        }

        /// <summary>
        /// The latest simulation time seen by OnSimulationStep, kept on this code-behind instance;
        /// Update uses it as the base for due times.
        /// </summary>
        private double simTime;
        public override void OnSimulationStep(SmartComponent component, double dSimTime, double dPrevSimTime)
		{
            simTime = dSimTime;
            // Find the outputs to set in the cache
            object queueObject;
            if (component.StateCache.TryGetValue(CacheKey, out queueObject) == true)
            {
                Queue<TimedOutput> outputQueue = (Queue<TimedOutput>)queueObject;
                // Entries are queued in call order, so every due entry is applied in turn and the
                // last one due wins. For example, Delay 0.5 s and an input change at 1000 ms give
                // an entry due at 1500 ms, applied by the first step at or after 1500.
                while (outputQueue.Count > 0 && outputQueue.Peek().time <= simTime)
                {
                    component.IOSignals["Output"].Value = outputQueue.Dequeue().value;
                }
            }
		}

        public override void OnSimulationStop(SmartComponent component)
        {
            // Flush the outputs in the cache
            object queueObject;
            if (component.StateCache.TryGetValue(CacheKey, out queueObject) == true)
            {
                Queue<TimedOutput> outputQueue = (Queue<TimedOutput>)queueObject;
                // On stop, every pending value is applied regardless of its due time, which leaves
                // Output at the last queued value.
                while (outputQueue.Count > 0)
                {
                    component.IOSignals["Output"].Value = outputQueue.Dequeue().value;
                }
            }
        }

		private void Update(SmartComponent component)
		{
			bool InputA = ((int)component.IOSignals["InputA"].Value) != 0;
			bool InputB = ((int)component.IOSignals["InputB"].Value) != 0;
			bool InputC = false;
			string _operator;
			_operator = ((string)component.Properties["Operator"].Value);
			// An Operator outside these five cases leaves the result false, so Output becomes 0.
			switch (_operator)
			{
				case "AND" :
					InputC = InputA & InputB;
					break;
				case "OR":
					InputC = InputA | InputB;
					break;
				case "XOR":
					InputC = InputA ^ InputB;
					break;
				case "NOT":
					InputC = !InputA;
					break;
				case "NOP":
					InputC = InputA;
					break;
			}

			int value = InputC ? 1 : 0;
            double delay = (double)(component.Properties["Delay"].Value);
            if (delay != 0)
            {
				// Values are queued only while the simulation is running or starting; in any other
				// state the delay is skipped and Output is set at once.
				if (Simulator.State == SimulationState.Running || Simulator.State == SimulationState.Starting)
				{
					Queue<TimedOutput> outputQueue;
					// put in queue with delay added
					object queueObject;
					if (component.StateCache.TryGetValue(CacheKey, out queueObject) == true)
					{
						outputQueue = (Queue<TimedOutput>)queueObject;
					}
					else
					{
						// The queue is created on first use and kept in StateCache under CacheKey.
						component.StateCache.Add(CacheKey, outputQueue = new Queue<TimedOutput>());
					}
					// add delay
					// Component delay is in seconds, but simulastion time is in ms. Hence delay ms = delay s * 1000.
					outputQueue.Enqueue(new TimedOutput(simTime + delay * 1000, value));
				}
				else
				{
					// set output value directly
					component.IOSignals["Output"].Value = value;
				}
            }
            else
            {
                // set output value directly
                component.IOSignals["Output"].Value = value;
            }
		}
	}
}
