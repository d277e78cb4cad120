/*
 * Fans one Input signal out: on each change of Input, OutputHigh copies it and OutputLow gets 1
 * minus it. PulseLow then pulses when the new value is 0, and PulseHigh pulses otherwise. All four
 * outputs are reported as driven by the input.
 */
using System.Collections.Generic;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;

namespace RobotStudio.Services.Modeling.BuiltIn
{
	internal class LogicSplit : SmartComponentCodeBehind
	{
		public override void OnIOSignalValueChanged(SmartComponent component, IOSignal signal)
		{
			if (signal.Name == "Input")
			{
				int InputA = (int)(signal.Value);

				component.IOSignals["OutputHigh"].Value = InputA;
				component.IOSignals["OutputLow"].Value = 1 - InputA;

				if (InputA == 0)
				{
					component.IOSignals["PulseLow"].Pulse();
				}
				else
				{
					component.IOSignals["PulseHigh"].Pulse();
				}
			}
		}

		public override System.Collections.Generic.IEnumerable<IOSignal> QueryInternalConnections(SmartComponent component, IOSignal input)
		{
			return new List<IOSignal>(new IOSignal[] { component.IOSignals["OutputHigh"], component.IOSignals["OutputLow"], component.IOSignals["PulseHigh"], component.IOSignals["PulseLow"] });
		}
	}
}
