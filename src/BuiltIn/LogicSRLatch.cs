/*
 * Holds one bit: on any signal change, Set 1 with Reset 0 drives Output to 1, and Set 0 with Reset
 * 1 drives it to 0. Both 0 or both 1 keep the previous Output. InvOutput is then rewritten as 1
 * minus Output, and every input is reported as driving both outputs.
 */
using System.Collections.Generic;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;

namespace RobotStudio.Services.Modeling.BuiltIn
{
	internal class LogicSRLatch : SmartComponentCodeBehind
	{
		public override void OnIOSignalValueChanged(SmartComponent component, IOSignal changedSignal)
		{
			int Set = (int)component.IOSignals["Set"].Value;
			int Reset = (int)component.IOSignals["Reset"].Value;

			if (Set == 1 && Reset == 0)
			{
				component.IOSignals["Output"].Value = 1;
			}
			else if (Set == 0 && Reset == 1)
			{
				component.IOSignals["Output"].Value = 0;
			}

			component.IOSignals["InvOutput"].Value = 1 - (int)(component.IOSignals["Output"].Value);
		}

		public override System.Collections.Generic.IEnumerable<IOSignal> QueryInternalConnections(SmartComponent component, IOSignal input)
		{
			return new List<IOSignal>(new IOSignal[] { component.IOSignals["Output"], component.IOSignals["InvOutput"] });
		}
	}
}
