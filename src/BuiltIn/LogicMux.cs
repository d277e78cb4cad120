/*
 * Selects between two inputs: any signal change recomputes Output as InputA * (1 - Selector) +
 * InputB * Selector. Selector 0 passes InputA and Selector 1 passes InputB, so InputA 1, InputB 0
 * and Selector 1 give 0. Every input is reported as driving Output.
 */
using System.Collections.Generic;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;

namespace RobotStudio.Services.Modeling.BuiltIn
{
	internal class LogicMux : SmartComponentCodeBehind
	{
		public override void OnIOSignalValueChanged(SmartComponent component, IOSignal changedSignal)
		{
			int InputA = (int)component.IOSignals["InputA"].Value;
			int InputB = (int)component.IOSignals["InputB"].Value;
			int Selector = (int)component.IOSignals["Selector"].Value;

			component.IOSignals["Output"].Value = InputA * (1 - Selector) + InputB * Selector;
		}

		public override System.Collections.Generic.IEnumerable<IOSignal> QueryInternalConnections(SmartComponent component, IOSignal input)
		{
			return new List<IOSignal>(new IOSignal[] { component.IOSignals["Output"] });
		}
	}
}
