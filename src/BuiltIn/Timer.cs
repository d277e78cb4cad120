using System;
using ABB.Robotics.RobotStudio.Stations;

namespace RobotStudio.Services.Modeling.BuiltIn
{
	internal class Timer : SmartComponentCodeBehind
	{
		public override SimulationActorState QuerySimulationState(SmartComponent component)
		{
			if ((int)component.IOSignals["Active"].Value != 1)
			{
				return SimulationActorState.NotParticipating;
			}
			return SimulationActorState.NotDone;
		}

		public override void OnIOSignalValueChanged(SmartComponent component, IOSignal changedSignal)
		{
			if (changedSignal.Name == "Reset" && (int)changedSignal.Value == 1)
			{
				component.Properties["CurrentTime"].Value = 0.0;
				component.StateCache["CurrentMs"] = 0.0;
			}
		}

		protected double GetCurrentTime(SmartComponent component)
		{
			if (!component.StateCache.TryGetValue("CurrentMs", out object value))
			{
				value = (double)component.Properties["CurrentTime"].Value * 1000.0;
			}
			return (double)value;
		}

		public override void OnSimulationStart(SmartComponent component)
		{
			component.Properties["CurrentTime"].Value = 0.0;
			component.StateCache.Clear();
		}

		public override double QuerySimulationStep(SmartComponent component, double dPrevSimTime)
		{
			if ((int)component.IOSignals["Active"].Value == 0)
			{
				return 0.0;
			}
			double currentTime = GetCurrentTime(component);
			double num = (double)component.Properties["StartTime"].Value * 1000.0;
			double num2 = (double)component.Properties["Interval"].Value * 1000.0;
			double num3 = ((bool)component.Properties["Repeat"].Value && num2 > 0.0) ? Math.Ceiling((currentTime - num) / num2) : 0.0;
			double num4 = num + num3 * num2;
			if (num4 <= currentTime)
			{
				return 0.0;
			}
			return num4 - currentTime;
		}

		public override void OnSimulationStep(SmartComponent component, double dSimTime, double dPrevSimTime)
		{
			if ((int)component.IOSignals["Active"].Value == 0)
			{
				return;
			}
			double num = GetCurrentTime(component);
			double num2 = num + (dSimTime - dPrevSimTime);
			component.Properties["CurrentTime"].Value = num2 * 0.001;
			component.StateCache["CurrentMs"] = num2;
			double num3 = (double)component.Properties["StartTime"].Value * 1000.0;
			double num4 = (double)component.Properties["Interval"].Value * 1000.0;
			double num5 = ((bool)component.Properties["Repeat"].Value && num4 > 0.0) ? Math.Ceiling((num - num3) / num4) : 0.0;
			double num6 = num3 + num5 * num4;
			if (num5 >= 0.0 && num < num6 && num6 <= num2 + 0.1)
			{
				component.IOSignals["Output"].Pulse();
			}
		}
	}
}
