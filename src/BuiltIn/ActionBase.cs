/*
 * Base class for smart-component actions: a nonzero value on the Execute input runs the subclass's
 * Execute, and when that returns true the Executed output, if present, is pulsed.
 */
using System.Collections.Generic;
using RobotStudio.API;
using ABB.Robotics.RobotStudio.Stations;

namespace RobotStudio.Services.Modeling.BuiltIn 
{
	abstract class ActionBase : SmartComponentCodeBehind
	{
		protected abstract bool Execute(SmartComponent component);
		
		public override void OnIOSignalValueChanged(SmartComponent component, IOSignal signal)
		{
			if (signal.Name == "Execute" && (int)signal.Value != 0)
			{
				IOSignal output = component.IOSignals["Executed"];
				if (Execute(component) && output != null)
				{
					output.Pulse();
				}
			}
		}

		/// <summary>
		/// Reports Executed as the only signal driven internally by the Execute input; any other
		/// input, or a missing Executed signal, gives an empty list.
		/// </summary>
		public override IEnumerable<IOSignal> QueryInternalConnections(SmartComponent component, IOSignal input)
		{
			List<IOSignal> signals = new List<IOSignal>();
			if (input.Name == "Execute")
			{
				IOSignal output = component.IOSignals["Executed"];
				if (output != null)
				{
					signals.Add(output);
				}
			}
			return signals;
		}
	}
}
